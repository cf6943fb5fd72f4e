using System;
using System.Runtime.InteropServices;
using TotalByClr.Server.Win32;

namespace TotalByClr.Server
{
    /// <summary>
    /// These are the callback signatures handed over in Initialize and NetFsSetCryptCallback. Their
    /// ref parameters carry the answer back to the caller.
    /// </summary>
    public delegate void LogProcHandler(int pluginNr, uint operationId, int msgType, string logString);

    public delegate void ProgressProcHandler(int pluginNr, uint operationId, string sourceName, string targetName, int percentDone, ref int result);

    public delegate void RequestProcHandler(int pluginNr, uint operationId, int requestType, string customTitle, string customText, ref string returnedText, int maxlen, ref bool result);

    public delegate void CryptCallback(int pluginNr, uint operationId, int cryptoNumber, int mode, string connectionName, string password, int maxlen, ref int result);

    /// <summary>
    /// The Guid and the method order define the COM interface that clients are built against.
    /// Changing either, or inserting a method, breaks existing clients.
    /// </summary>
    [Guid("5B0F3A61-2C7E-4D52-9A8B-0E4C6F1D2A37")]
    [ComVisible(true)]
    public interface ITotalFileSystemService
    {
        /// <summary>
        /// Every method takes operationId last, so the operationId passed to a call can be passed
        /// back to the callbacks.
        /// </summary>
        void Initialize(int processId, string pluginFullPath, string exitMutexName, LogProcHandler logProcCallback, ProgressProcHandler progressProc, RequestProcHandler requestProc, uint operationId);
        int NetFsInit(int PluginNr, uint operationId);
        void NetFsSetDefaultsParams(ref NetFsDefaultParamStruct dps, uint operationId);
        void NetFsSetCryptCallback(CryptCallback cryptProcCallback, int CryptoNr, int Flags, uint operationId);
        long NetFsFindFirst(string Path, ref NET_WIN32_FIND_DATAW FindData, uint operationId);
        bool NetFsFindNext(long Hdl, ref NET_WIN32_FIND_DATAW FindData, uint operationId);
        int NetFsFindClose(long Hdl, uint operationId);
        bool NetFsMkDir(string Path, uint operationId);
        bool NetFsRemoveDir(string Path, uint operationId);
        bool NetFsDeleteFile(string Path, uint operationId);
        int NetFsPutFile(string LocalName, string RemoteName, int CopyFlags, uint operationId);
        int NetFsGetFile(string RemoteName, string LocalName, int CopyFlags, ref NetRemoteInfoStruct ri, uint operationId);
        int NetFsRenMoveFile(string OldName, string NewName, bool Move, bool OverWrite, ref NetRemoteInfoStruct ri, uint operationId);
        bool NetFsDisconnect(string DisconnectRoot, uint operationId);
        bool NetFsSetAttr(string RemoteName, int NewAttr, uint operationId);
        bool NetFsSetTime(string RemoteName, ref NET_FILETIME CreationTime, ref NET_FILETIME LastAccessTime, ref NET_FILETIME LastWriteTime, uint operationId);
        void NetFsStatusInfo(string RemoteDir, int InfoStartEnd, int InfoOperation, uint operationId);
        int NetFsGetBackgroundFlags(uint operationId);
        int NetFsExecuteFile(IntPtr MainWin, ref string RemoteName, string Verb, uint operationId);
        int NetFsGetImage(byte[] data, uint operationId);
        void Dispose(uint operationId);
    }

    /// <summary>
    /// This is an IDispatch-only event interface, so callers bind by dispatch id rather than by
    /// vtable slot.
    /// </summary>
    [Guid("9C2E7B14-6F3A-4E8D-B1C5-7A0D3E9F2B68")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [ComVisible(true)]
    public interface ITotalFileSystemServiceEvents
    {
        void LogProc(int pluginNr, uint operationId, int msgType, string logString);
        void ProgressProc(int pluginNr, uint operationId, string sourceName, string targetName, int percentDone, ref int result);
        void RequestProc(int pluginNr, uint operationId, int requestType, string customTitle, string customText, ref string returnedText, int maxlen, ref bool result);
        void CryptProc(int pluginNr, uint operationId, int cryptoNumber, int mode, string connectionName, string password, int maxlen, ref int result);
    }

    /// <summary>
    /// Internal, so it is not part of the COM surface.
    /// </summary>
    internal interface IFileUtility
    {
        bool FileExists(string path);
        void RemoveFile(string path);
    }
}
