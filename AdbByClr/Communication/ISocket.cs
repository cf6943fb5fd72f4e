/*
 * Abstraction over a socket with both the Begin/End asynchronous pattern and blocking calls for
 * connect, receive, send and disconnect, using the same parameter shapes as
 * System.Net.Sockets.Socket. In each Begin/End pair, the IAsyncResult returned by the Begin call
 * is handed to the matching End call, which for receive and send yields the number of bytes
 * transferred.
 */
namespace AdbByClr.Communication
{
    using System;
    using System.Net;
    using System.Net.Sockets;

    public interface ISocket
    {
        IAsyncResult BeginReceive(byte[] data, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object state);

        int EndReceive(IAsyncResult asyncResult);

        IAsyncResult BeginConnect(IPEndPoint address, AsyncCallback callback, object state);

        void EndConnect(IAsyncResult asyncResult);

        IAsyncResult BeginSend(byte[] data, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object state);

        int EndSend(IAsyncResult asyncResult);

        IAsyncResult BeginDisconnect(bool reuseSocket, AsyncCallback callback, object state);

        void EndDisconnect(IAsyncResult asyncResult);

        void Connect(IPEndPoint address);

        int Receive(byte[] data, int offset, int size, SocketFlags socketFlags);

        int Send(byte[] data, int offset, int size, SocketFlags socketFlags);

        void Disconnect(bool reuseSocket);
    }
}
