/*
 * Exposes a file-system plugin interface over COM and forwards every call to an implementation of
 * the same interface that MEF composition finds at run time. Initialize must run first. It stores
 * the client's callbacks, signals the exit mutex, registers the process id, builds the catalog and
 * imports FileSystemService. The imported service gets this class's On…Event methods as its
 * callbacks, so its log, progress, request and crypt notifications pass back through here to the
 * client's delegates. Each forwarding method first stores the operation id in the logical call
 * context and turns any failure into a COMException that carries the method name and key
 * arguments.
 */
using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Messaging;
using System.Text;
using TotalByClr.Server.Interface;
using TotalByClr.Server.Win32;
using TotalAndDroid.FileSystem;

namespace TotalByClr.Server
{
    [Guid("A01ADA40-F30B-4CB9-ADFC-6342D7821402")]
    [ComSourceInterfaces(typeof(ITotalFileSystemServiceEvents))]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class TotalFileSystemService : SingleInstanceGuard, ITotalFileSystemService
    {
        /// <summary>
        /// Created in Initialize and kept for the object's lifetime; it is null before Initialize
        /// runs.
        /// </summary>
        CompositionContainer _container;

        /// <summary>
        /// AllowDefault = true makes composition leave this null instead of failing when no export
        /// matches, and AllowRecomposition = false means it is set once by ComposeParts. Dispose
        /// tolerates a null value.
        /// </summary>
        [Import(typeof(ITotalFileSystemService), AllowRecomposition = false, AllowDefault = true)]
        public ITotalFileSystemService FileSystemService { get; set; }

        /// <summary>
        /// These hold the client's callbacks. Initialize assigns them directly, so a second
        /// Initialize replaces the earlier delegates rather than adding to them.
        /// </summary>
        public event LogProcHandler LogProc;
        public event ProgressProcHandler ProgressProc;
        public event RequestProcHandler RequestProc;
        /// <summary>
        /// Set in NetFsSetCryptCallback rather than in Initialize.
        /// </summary>
        public event CryptCallback CryptProc;

        /// <summary>
        /// Kept in the logical call context, not a field, so concurrent calls on different threads
        /// each see their own id and the value flows into work started from that call. The getter
        /// unboxes to uint, so it needs a prior set in the same logical context.
        /// </summary>
        public uint OperationId
        {
            get { return (uint)CallContext.LogicalGetData(Strings.DecodedText); }
            set { CallContext.LogicalSetData(Strings.DecodedText, value); }
        }


        public void Initialize(int processId, string pluginFullPath, string exitMutexName,
            LogProcHandler logProcCallback, ProgressProcHandler progressProc, RequestProcHandler requestProc,
            uint operationId)
        {
            try
            {
                OperationId = operationId;
                LogProc = logProcCallback;
                ProgressProc = progressProc;
                RequestProc = requestProc;
                OpenMutexAndSignal(exitMutexName);
                Program.RegisterProcessId(processId);
                // Parts are looked up beside the plugin when a path is given, otherwise beside
                // this assembly; for example "C:\p\plugin.wfx" gives "C:\p".
                string startPath = string.IsNullOrEmpty(pluginFullPath) ? Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) : Path.GetDirectoryName(pluginFullPath);
                AggregateCatalog catalog = new AggregateCatalog();
                catalog.Catalogs.Add(new AssemblyCatalog(typeof(TotalAndDroidFsService).Assembly));
                catalog.Catalogs.Add(new AssemblyCatalog(this.GetType().Assembly));
                catalog.Catalogs.Add(new AssemblyCatalog(typeof(AdbByClr.Communication.CommunicationService).Assembly));
                // Three fixed assemblies are added by type, plus every file in the start directory
                // matching the TotalByClr*.dll pattern.
                catalog.Catalogs.Add(new DirectoryCatalog(startPath, "TotalByClr*.dll"));

                _container = new CompositionContainer(catalog);
                // Fills the imports on this object, which sets FileSystemService. Failures surface
                // as the two exception types caught below.
                _container.ComposeParts(this);

                // Passes this class's handlers rather than the client delegates, so that events
                // raised by the inner service reach the client through LogProc, ProgressProc and
                // RequestProc.
                FileSystemService.Initialize(processId, pluginFullPath, exitMutexName, OnLogProcEvent, OnProgressProcEvent, OnRequestProcEvent, operationId);
            }
            catch (ReflectionTypeLoadException rex)
            {
                // Flattens every loader exception with its list position into one message, because
                // the COM client only receives text and an HRESULT. Other exception types leave
                // Initialize unwrapped.
                StringBuilder sb = new StringBuilder();
                sb.AppendLine(rex.ToString());
                sb.AppendLine("LoaderExceptions:");
                var loaderExceptions = rex.LoaderExceptions.ToList();
                foreach (Exception ex in loaderExceptions)
                {
                    sb.AppendFormat("[{0}]:", loaderExceptions.IndexOf(ex));
                    sb.AppendLine(ex.ToString());
                }
                // 0x80004005 is the generic E_FAIL HRESULT.
                throw new COMException(sb.ToString(), unchecked((int)0x80004005));
            }
            catch (CompositionException compositionException)
            {
                // Each composition error contributes its index, description and exception text. No
                // line break is added between entries.
                StringBuilder sb = new StringBuilder();
                sb.AppendLine(compositionException.ToString());
                sb.AppendLine("CompositionErrors:");
                foreach (var error in compositionException.Errors)
                {
                    sb.AppendFormat("[{0}]", compositionException.Errors.IndexOf(error));
                    sb.AppendFormat("Description:{0}", error.Description);
                    sb.AppendFormat("Exception:{0}", error.Exception);
                }
                throw new COMException(sb.ToString(), unchecked((int)0x80004005));
            }
        }

        public int NetFsInit(int PluginNr, uint operationId)
        {
            try
            {
                // This is the same pattern as every method below. The id is stored before
                // forwarding so that code running under this call, including callbacks, can read
                // it from the call context.
                OperationId = operationId;
                return FileSystemService.NetFsInit(PluginNr, operationId);
            }
            catch (Exception ex)
            {
                // The original exception is kept as the inner exception, and its full text is also
                // copied into the message for COM clients that only see the message.
                throw new COMException(string.Format("Error in {0}:{1}", MethodBase.GetCurrentMethod().Name, ex.ToString()), ex);
            }
        }

        public void NetFsSetDefaultsParams(ref NetFsDefaultParamStruct dps, uint operationId)
        {
            try
            {
                OperationId = operationId;
                FileSystemService.NetFsSetDefaultsParams(ref dps, operationId);
            }
            catch (Exception ex)
            {
                throw new COMException(string.Format("Error in {0}:{1}", MethodBase.GetCurrentMethod().Name, ex.ToString()), ex);
            }
        }

        public void NetFsSetCryptCallback(CryptCallback cryptProcCallback, int CryptoNr, int Flags, uint operationId)
        {
            try
            {
                OperationId = operationId;
                // The client's delegate is stored while OnCryptProcEvent goes to the inner
                // service, so crypt requests are relayed through CryptProc.
                CryptProc = cryptProcCallback;
                FileSystemService.NetFsSetCryptCallback(OnCryptProcEvent, CryptoNr, Flags, operationId);
            }
            catch (Exception ex)
            {
                throw new COMException(string.Format("Error in {0}:{1}", MethodBase.GetCurrentMethod().Name, ex.ToString()), ex);
            }
        }

        /// <summary>
        /// The returned handle is whatever the inner service issues. It has to be passed back
        /// unchanged to NetFsFindNext and NetFsFindClose.
        /// </summary>
        public long NetFsFindFirst(string Path, ref NET_WIN32_FIND_DATAW FindData, uint operationId)
        {
            try
            {
                OperationId = operationId;
                return FileSystemService.NetFsFindFirst(Path, ref FindData, operationId);
            }
            catch (Exception ex)
            {
                // Puts the requested path into the message to help diagnose failed listings.
                throw new COMException(string.Format("Error in {0}.This path was:{1}. {2}", MethodBase.GetCurrentMethod().Name, Path, ex.ToString()), ex);
            }
        }

        public bool NetFsFindNext(long Hdl, ref NET_WIN32_FIND_DATAW FindData, uint operationId)
        {
            try
            {
                OperationId = operationId;
                return FileSystemService.NetFsFindNext(Hdl, ref FindData, operationId);
            }
            catch (Exception ex)
            {
                throw new COMException(string.Format("Error in {0}:{1}", MethodBase.GetCurrentMethod().Name, ex.ToString()), ex);
            }
        }

        public int NetFsFindClose(long Hdl, uint operationId)
        {
            try
            {
                OperationId = operationId;
                return FileSystemService.NetFsFindClose(Hdl, operationId);
            }
            catch (Exception ex)
            {
                throw new COMException(string.Format("Error in {0}:{1}", MethodBase.GetCurrentMethod().Name, ex.ToString()), ex);
            }
        }

        public bool NetFsMkDir(string Path, uint operationId)
        {
            try
            {
                OperationId = operationId;
                return FileSystemService.NetFsMkDir(Path, operationId);
            }
            catch (Exception ex)
            {
                throw new COMException(string.Format("Error in {0} for desired path {1}. {2}", MethodBase.GetCurrentMethod().Name, Path, ex.ToString()), ex);
            }
        }

        public bool NetFsRemoveDir(string Path, uint operationId)
        {
            try
            {
                OperationId = operationId;
                return FileSystemService.NetFsRemoveDir(Path, operationId);
            }
            catch (Exception ex)
            {
                throw new COMException(string.Format("Error in {0} for desired path \"{1}\".{2}{3}", MethodBase.GetCurrentMethod().Name, Path, Environment.NewLine, ex.ToString()), ex);
            }
        }

        public bool NetFsDeleteFile(string Path, uint operationId)
        {
            try
            {
                OperationId = operationId;
                return FileSystemService.NetFsDeleteFile(Path, operationId);
            }
            catch (Exception ex)
            {
                throw new COMException(string.Format("Error in {0} for path \"{1}\".{2}{3}", MethodBase.GetCurrentMethod().Name, Path, Environment.NewLine, ex.ToString()), ex);
            }
        }

        public int NetFsPutFile(string LocalName, string RemoteName, int CopyFlags, uint operationId)
        {
            try
            {
                OperationId = operationId;
                return FileSystemService.NetFsPutFile(LocalName, RemoteName, CopyFlags, operationId);
            }
            catch (Exception ex)
            {
                throw new COMException(string.Format("Error in {0} with localName:\"{1}\" and remoteName:\"{2}\". {3}", MethodBase.GetCurrentMethod().Name, LocalName, RemoteName, ex.ToString()), ex);
            }
        }

        public int NetFsGetFile(string RemoteName, string LocalName, int CopyFlags, ref NetRemoteInfoStruct ri, uint operationId)
        {
            try
            {
                OperationId = operationId;
                return FileSystemService.NetFsGetFile(RemoteName, LocalName, CopyFlags, ref ri, operationId);
            }
            catch (Exception ex)
            {
                throw new COMException(string.Format("Error in {0} with remoteName:\"{1}\" and localName:\"{2}\". {3}", MethodBase.GetCurrentMethod().Name, RemoteName, LocalName, ex.ToString()), ex);
            }
        }

        public int NetFsRenMoveFile(string OldName, string NewName, bool Move, bool OverWrite, ref NetRemoteInfoStruct ri, uint operationId)
        {
            try
            {
                OperationId = operationId;
                // Uses an ordinal, case-sensitive comparison. For example, "a.txt" to "a.txt"
                // returns 0 without reaching the inner service, while "a.txt" to "A.txt" is still
                // forwarded. A null OldName throws and is reported as a COMException.
                if (OldName.Equals(NewName, StringComparison.Ordinal))
                {
                    return 0;
                }
                else
                {
                    return FileSystemService.NetFsRenMoveFile(OldName, NewName, Move, OverWrite, ref ri, operationId);
                }
            }
            catch (Exception ex)
            {
                throw new COMException(string.Format("Error in {0} with oldName:\"{1}\" and newName:\"{2}\". {3}", MethodBase.GetCurrentMethod().Name, OldName, NewName, ex.ToString()), ex);
            }
        }

        public bool NetFsDisconnect(string DisconnectRoot, uint operationId)
        {
            try
            {
                OperationId = operationId;
                return FileSystemService.NetFsDisconnect(DisconnectRoot, operationId);
            }
            catch (Exception ex)
            {
                throw new COMException(string.Format("Error in {0} for root path {1}. {2}", MethodBase.GetCurrentMethod().Name, DisconnectRoot, ex.ToString()), ex);
            }
        }

        public bool NetFsSetAttr(string RemoteName, int NewAttr, uint operationId)
        {
            try
            {
                OperationId = operationId;
                return FileSystemService.NetFsSetAttr(RemoteName, NewAttr, operationId);
            }
            catch (Exception ex)
            {
                throw new COMException(string.Format("Error in {0} for remote path {1}. {2}", MethodBase.GetCurrentMethod().Name, RemoteName, ex.ToString()), ex);
            }
        }

        public bool NetFsSetTime(string RemoteName, ref NET_FILETIME CreationTime, ref NET_FILETIME LastAccessTime,
            ref NET_FILETIME LastWriteTime, uint operationId)
        {
            try
            {
                OperationId = operationId;
                return FileSystemService.NetFsSetTime(RemoteName, ref CreationTime, ref LastAccessTime, ref LastWriteTime, operationId);
            }
            catch (Exception ex)
            {
                throw new COMException(string.Format("Error in {0} for remote path {1}. {2}", MethodBase.GetCurrentMethod().Name, RemoteName, ex.ToString()), ex);
            }
        }

        public void NetFsStatusInfo(string RemoteDir, int InfoStartEnd, int InfoOperation, uint operationId)
        {
            try
            {
                OperationId = operationId;
                FileSystemService.NetFsStatusInfo(RemoteDir, InfoStartEnd, InfoOperation, operationId);
            }
            catch (Exception ex)
            {
                throw new COMException(string.Format("Error in {0} for remote path {1}. {2}", MethodBase.GetCurrentMethod().Name, RemoteDir, ex.ToString()), ex);
            }
        }

        public int NetFsGetBackgroundFlags(uint operationId)
        {
            try
            {
                OperationId = operationId;
                return FileSystemService.NetFsGetBackgroundFlags(operationId);
            }
            catch (Exception ex)
            {
                throw new COMException(string.Format("Error in {0}:{1}", MethodBase.GetCurrentMethod().Name, ex.ToString()), ex);
            }
        }

        public int NetFsExecuteFile(IntPtr MainWin, ref string RemoteName, string Verb, uint operationId)
        {
            try
            {
                OperationId = operationId;
                // RemoteName is passed by reference, so any change the inner service makes flows
                // back to the caller.
                return FileSystemService.NetFsExecuteFile(MainWin, ref RemoteName, Verb, operationId);
            }
            catch (Exception ex)
            {
                throw new COMException(string.Format("Error in {0}:{1}", MethodBase.GetCurrentMethod().Name, ex.ToString()), ex);
            }
        }

        public int NetFsGetImage(byte[] data, uint operationId)
        {
            OperationId = operationId;
            throw new NotImplementedException();
        }

        public void Dispose(uint operationId)
        {
            // Set outside the try block so the id is available to the inner Dispose.
            OperationId = operationId;
            try
            {
                if (FileSystemService != null)
                {
                    FileSystemService.Dispose(operationId);
                }
            }
            finally
            {
                if (LogProc != null && LogProc.Target != null)
                    Marshal.FinalReleaseComObject(LogProc.Target);
                if (ProgressProc != null && ProgressProc.Target != null)
                    Marshal.FinalReleaseComObject(ProgressProc.Target);
                if (RequestProc != null && RequestProc.Target != null)
                    Marshal.FinalReleaseComObject(RequestProc.Target);
            }
        }


        protected internal virtual void OnRequestProcEvent(int pluginNr, uint operationId, int requestType, string customTitle, string customText, ref string returnedText, int maxlen, ref bool result)
        {
            // Copying to a local means the null check and the invocation see the same delegate
            // even if another thread changes the event in between. When no handler is attached,
            // the ref values stay as the inner service passed them. The other three handlers
            // follow the same pattern.
            RequestProcHandler handler = RequestProc;
            if (handler != null)
                handler(pluginNr, operationId, requestType, customTitle, customText, ref returnedText, maxlen, ref result);
        }

        protected internal virtual void OnProgressProcEvent(int pluginNr, uint operationId, string sourceName, string targetName, int percentDone, ref int result)
        {
            ProgressProcHandler handler = ProgressProc;
            if (handler != null)
                handler(pluginNr, operationId, sourceName, targetName, percentDone, ref result);
        }

        protected internal virtual void OnLogProcEvent(int pluginNr, uint operationId, int msgType, string logString)
        {
            LogProcHandler handler = LogProc;
            if (handler != null)
                handler(pluginNr, operationId, msgType, logString);
        }

        protected internal virtual void OnCryptProcEvent(int pluginNr, uint operationId, int cryptoNumber, int mode, string connectionName, string password, int maxlen, ref int result)
        {
            CryptCallback handler = CryptProc;
            if (handler != null)
                handler(pluginNr, operationId, cryptoNumber, mode, connectionName, password, maxlen, ref result);
        }
    }
}
