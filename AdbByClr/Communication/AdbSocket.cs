namespace AdbByClr.Communication
{
    using System;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;

    /// <summary>
    /// The API for Socket communication with ADB servers
    /// </summary>
    public class AdbSocket: ISocket
    {
        /// <summary>
        /// An ADB socket to execute off
        /// </summary>
        private readonly Socket adbSocket;

        /// <summary>
        /// Initializes a new instance of the <see cref="AdbSocket"/> class.
        /// </summary>
        /// <param name="addressFamiliy">
        /// The address familiy var.
        /// </param>
        /// <param name="socketType">
        /// The socket type.
        /// </param>
        /// <param name="protocolType">
        /// The protocol type.
        /// </param>
        public AdbSocket(AddressFamily addressFamiliy, SocketType socketType, ProtocolType protocolType)
        {
            // This is the only socket the wrapper ever owns. Every interface member forwards to
            // it.
            this.adbSocket = new Socket(addressFamiliy, socketType, protocolType);
        }
        #region ISocket Interface Members

        /// <summary>
        /// Support BeginReceive from a socket object
        /// </summary>
        /// <param name="data">
        /// The data.
        /// </param>
        /// <param name="offset">
        /// The offset.
        /// </param>
        /// <param name="size">
        /// The size.
        /// </param>
        /// <param name="state">
        /// The state.
        /// </param>
        public IAsyncResult BeginReceive(byte[] data, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object state)
        {
            return this.adbSocket.BeginReceive(data, offset, size, socketFlags, callback, state);
        }

        /// <summary>
        /// The end receive.
        /// </summary>
        /// <param name="asyncResult">
        /// The async result.
        /// </param>
        /// <returns>
        /// The <see cref="int"/>.
        /// </returns>
        public int EndReceive(IAsyncResult asyncResult)
        {
            // A result of 0 means the remote side closed the connection and no more data will
            // arrive.
            return this.adbSocket.EndReceive(asyncResult);
        }

        /// <summary>
        /// The receive.
        /// </summary>
        /// <param name="data">
        /// The data.
        /// </param>
        /// <param name="offset">
        /// The offset.
        /// </param>
        /// <param name="size">
        /// The size.
        /// </param>
        /// <param name="socketFlags">
        /// The socket flags.
        /// </param>
        public int Receive(byte[] data, int offset, int size, SocketFlags socketFlags)
        {
            // Blocks until data arrives. Returns 0 once the remote side has closed the connection.
            return this.adbSocket.Receive(data, offset, size, socketFlags);
        }

        /// <summary>
        /// The begin connect.
        /// </summary>
        /// <param name="address">
        /// The address.
        /// </param>
        /// <param name="callback">
        /// The callback.
        /// </param>
        /// <param name="state">
        /// The state.
        /// </param>
        /// <returns>
        /// The <see cref="IAsyncResult"/>.
        /// </returns>
        public IAsyncResult BeginConnect(IPEndPoint address, AsyncCallback callback, object state)
        {
            return this.adbSocket.BeginConnect(address, callback, state);
        }

        /// <summary>
        /// The end connect.
        /// </summary>
        /// <param name="asyncResult">
        /// The async result.
        /// </param>
        public void EndConnect(IAsyncResult asyncResult)
        {
            this.adbSocket.EndConnect(asyncResult);
        }

        public void Connect(IPEndPoint address)
        {
            this.adbSocket.Connect(address);
        }

        public IAsyncResult BeginSend(byte[] data, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object state)
        {
            return this.adbSocket.BeginSend(data, offset, size, socketFlags, callback, state);
        }

        /// <param name="asyncResult">
        /// The async result.
        /// </param>
        public int EndSend(IAsyncResult asyncResult)
        {
            return this.adbSocket.EndSend(asyncResult);
        }

        public int Send(byte[] data, int offset, int size, SocketFlags socketFlags)
        {
            // Returns the count of bytes actually sent, which callers should compare against size.
            return this.adbSocket.Send(data, offset, size, socketFlags);
        }

        public IAsyncResult BeginDisconnect(bool reuseSocket, AsyncCallback callback, object state)
        {
            // Shuts down both directions first so no further sends or receives start while the
            // disconnect is in flight. This expects a connected socket.
            this.adbSocket.Shutdown(SocketShutdown.Both);
            return this.adbSocket.BeginDisconnect(reuseSocket, callback, state);
        }

        /// <param name="asyncResult">
        /// The async result.
        /// </param>
        public void EndDisconnect(IAsyncResult asyncResult)
        {
            this.adbSocket.EndDisconnect(asyncResult);
            // Closing after EndDisconnect releases the socket, so the reuseSocket flag given to
            // BeginDisconnect has no lasting effect. Because the field is readonly, this instance
            // cannot connect again after an async disconnect.
            this.adbSocket.Close();
        }

        public void Disconnect(bool reuseSocket)
        {
            this.adbSocket.Shutdown(SocketShutdown.Both);
            // Unlike the async path, this does not close the socket, so with reuseSocket true the
            // same instance can connect again.
            this.adbSocket.Disconnect(reuseSocket);
        }

        #endregion
    }
}
