/*
 * Adapts calls that use numeric result codes, handle-based directory searches and ref structs onto
 * an imported IFsService, which does the actual file work. Directory listings are kept as live
 * enumerators in a concurrent dictionary keyed by a counter, so FindFirst, FindNext and FindClose
 * share that state across calls. Put, get and rename/move each check existence, turn flag bits
 * into a FileMode, report progress at 0 and 100 percent, and map the service's FileOperationResult
 * to an integer. Log, progress and request callbacks given to Initialize are wrapped so the
 * service can call back with the plugin number and an operation id read from the logical call
 * context.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Messaging;
using System.Threading;
using TotalByClr.Server;
using TotalByClr.Server.Interface;
using TotalByClr.Server.Win32;

/// <summary>
/// Exported through MEF as the ITotalFileSystemService implementation; FsService is set by MEF
/// import, so every method that uses it needs composition to have run first.
/// </summary>
[Export(typeof(ITotalFileSystemService))]
public sealed class TotalFileSystemService2 : ITotalFileSystemService
{
    [Import]
    public IFsService FsService { get; set; }

    public int NetGuid(Guid guid)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Local-disk existence checks and deletes go through this interface field, which the
    /// constructor sets to the File-based FileUtility.
    /// </summary>
    internal IFileUtility fileUtility;
    public TotalFileSystemService2()
    {
        fileUtility = new FileUtility();
    }

    private long lastSearchHandle;
    /// <summary>
    /// Maps each live search handle to its enumerator, left positioned on the entry most recently
    /// copied out to the caller.
    /// </summary>
    private ConcurrentDictionary<long, IEnumerator<NetFileSystemInfo>> searches;
    private int pluginNumber;
    internal LogProcHandler LogTarget;
    internal ProgressProcHandler ProgressTarget;
    internal RequestProcHandler RequestTarget;
    /// <summary>
    /// Must run before any search call, because it creates the searches dictionary; it also hands
    /// FsService the current pluginNumber, which is still 0 unless NetFsInit ran earlier.
    /// </summary>
    public void Initialize(int processId, string pluginFullPath, string exitMutexName, LogProcHandler logProc, ProgressProcHandler progressProc, RequestProcHandler requestProc, uint operationId)
    {
        LogTarget = logProc;
        ProgressTarget = progressProc;
        RequestTarget = requestProc;
        OnLogMessage(LogMessageType.Details, FsService.Name);
        searches = new ConcurrentDictionary<long, IEnumerator<NetFileSystemInfo>>();
        FsService.Initialize(pluginNumber, OnProgress, OnLogMessage, OnRequest);
    }

    public int NetFsInit(int number, uint context)
    {
        pluginNumber = number;
        return 0;
    }

    public void NetFsSetDefaultsParams(ref NetFsDefaultParamStruct defaultParams, uint context)
    {
        FsService.InitializeParameters(new ServiceParameters
        {
            SettingsLocation = defaultParams.DefaultIniName,
            InterfaceVersion = new Version((int) defaultParams.PluginInterfaceVersionHi, (int) defaultParams.PluginInterfaceVersionLow)
        });
    }

    public void NetFsSetCryptCallback(CryptCallback callback, int cryptoNumber, int flags, uint context)
    {

    }

    /// <summary>
    /// Returns 2 when the service gives no sequence and 18 when the sequence is empty, disposing
    /// that enumerator; otherwise the first entry is copied out and the enumerator stays open under
    /// the new handle until NetFsFindClose.
    /// </summary>
    public long NetFsFindFirst(string path, ref NET_WIN32_FIND_DATAW findData, uint context)
    {
        var files = FsService.GetFileSystemInfos(path);
        if (files == null)
        {
            return 2;
        }

        var enumerator = files.GetEnumerator();
        if (enumerator.MoveNext())
        {
            var searchHandle = RegisterSearch(enumerator);
            findData = (NET_WIN32_FIND_DATAW) enumerator.Current;
            return searchHandle;
        }

        enumerator.Dispose();
        return 18;
    }

    /// <summary>
    /// Registers a directory content enumerator under a new search handle.
    /// </summary>
    private long RegisterSearch(IEnumerator<NetFileSystemInfo> enumerator)
    {
        var added = false;
        long handle = 0;
        // Handles 2 and 18 are skipped so a valid handle never equals a failure code; a TryAdd
        // that fails on an existing key also moves on to the next number. Example: counter at 1,
        // increment gives 2, rejected, then 3 is stored.
        while (!added)
        {
            handle = Interlocked.Increment(ref lastSearchHandle);
            added = handle != 2 && handle != 18 && searches.TryAdd(handle, enumerator); // 2 and 18 answer a failed search
        }

        return handle;
    }

    /// <summary>
    /// Returns false, leaving findData untouched, both for an unknown handle and for an enumerator
    /// that has no more entries.
    /// </summary>
    public bool NetFsFindNext(long searchHandle, ref NET_WIN32_FIND_DATAW findData, uint context)
    {
        IEnumerator<NetFileSystemInfo> enumerator;
        var result = false;
        if (searches.TryGetValue(searchHandle, out enumerator) && enumerator.MoveNext())
        {
            findData = (NET_WIN32_FIND_DATAW) enumerator.Current;
            result = true;
        }

        return result;
    }

    /// <summary>
    /// Unknown or already closed handles are ignored and still return 0.
    /// </summary>
    public int NetFsFindClose(long searchHandle, uint context)
    {
        IEnumerator<NetFileSystemInfo> enumerator;
        if (searches.TryRemove(searchHandle, out enumerator))
        {
            enumerator.Dispose();
            Interlocked.Decrement(ref lastSearchHandle);
        }

        return 0;
    }

    public bool NetFsMkDir(string path, uint context)
    {
        return FsService.CreateDirectory(path);
    }

    public bool NetFsRemoveDir(string path, uint context)
    {
        return FsService.RemoveDirectory(path);
    }

    public bool NetFsDeleteFile(string path, uint context)
    {
        return FsService.DeleteFile(path);
    }

    /// <summary>
    /// Early exits use the same integers ToResultCode gives: 2 missing local file, 1 target exists,
    /// 6 resume not supported, 5 user abort; 7 has no FileOperationResult counterpart.
    /// </summary>
    public int NetFsPutFile(string localName, string remoteName, int copyFlags, uint context)
    {
        try
        {
            if (!fileUtility.FileExists(localName))
            {
                return 2;
            }

            var fileExistence = FsService.Exists(remoteName);
            var fileMode = FileMode.CreateNew;
            var fileExistenceHint = FileExistenceHint.None;
            // Bit 1 is checked before bit 2, so copyFlags 3 means Create with no resume check;
            // only bit 2 without bit 1 leads to Append.
            if (copyFlags.HasFlag(1) || copyFlags.HasFlag(2))
            {
                if (copyFlags.HasFlag(1))
                {
                    fileMode = FileMode.Create;
                    // Bit 8 is tested before bit 16, so with both set the hint is ExistsSameCase.
                    if (copyFlags.HasFlag(8))
                    {
                        fileExistenceHint = FileExistenceHint.ExistsSameCase;
                    }
                    else
                    {
                        if (copyFlags.HasFlag(16))
                        {
                            fileExistenceHint = FileExistenceHint.ExistsDifferentCase;
                        }
                    }
                }
                else
                {
                    if (copyFlags.HasFlag(2))
                    {
                        if (fileExistence != FileExistence.ExistsSupportsResume)
                        {
                            return 6;
                        }

                        fileMode = FileMode.Append;
                    }
                }
            }
            else
            {
                // With neither bit 1 nor bit 2, a plain existing target gives 1, a resumable one
                // gives 7, and otherwise CreateNew is used.
                if (fileExistence == FileExistence.Exists)
                {
                    return 1;
                }

                if (fileExistence == FileExistence.ExistsSupportsResume)
                {
                    return 7;
                }
            }

            if (OnProgress(localName, remoteName, 0))
            {
                return 5;
            }

            var fileOperationResult = FsService.PutFile(localName, remoteName, fileMode, fileExistenceHint);
            // An abort reported at 100 percent replaces even an Ok result, so the local file is
            // then not removed by the bit 4 step.
            if (OnProgress(localName, remoteName, 100))
            {
                fileOperationResult = FileOperationResult.UserAbort;
            }

            if (fileOperationResult == FileOperationResult.UserAbort)
            {
                return 5;
            }

            // Example: copyFlags 5 creates with overwrite and deletes the local file only when the
            // service returned Ok.
            if (copyFlags.HasFlag(4) && fileOperationResult == FileOperationResult.Ok)
            {
                fileUtility.RemoveFile(localName);
            }

            return ToResultCode(fileOperationResult);
        }
        catch (Exception ex)
        {
            // The original exception is not attached as an inner exception; only its full text,
            // stack trace included, travels in the message.
            throw new InvalidOperationException(ex.ToString());
        }
    }

    /// <summary>
    /// Unlike NetFsPutFile, append is allowed when the remote file merely Exists, the no-flag
    /// conflict check also requires the local file to exist, and bit 4 is passed to the service
    /// rather than acted on here.
    /// </summary>
    public int NetFsGetFile(string remoteName, string localName, int copyFlags, ref NetRemoteInfoStruct remoteInfo, uint context)
    {
        try
        {
            var fileExistence = FsService.Exists(remoteName);
            if (fileExistence == FileExistence.NotExists)
            {
                return 2;
            }

            var fileMode = FileMode.CreateNew;
            if (copyFlags.HasFlag(1) || copyFlags.HasFlag(2))
            {
                if (copyFlags.HasFlag(1))
                {
                    fileMode = FileMode.Create;
                }
                else
                {
                    if (copyFlags.HasFlag(2))
                    {
                        if (fileExistence != FileExistence.Exists && fileExistence != FileExistence.ExistsSupportsResume)
                        {
                            return 6;
                        }

                        fileMode = FileMode.Append;
                    }
                }
            }
            else
            {
                if (fileUtility.FileExists(localName))
                {
                    if (fileExistence == FileExistence.Exists)
                    {
                        return 1;
                    }

                    if (fileExistence == FileExistence.ExistsSupportsResume)
                    {
                        return 7;
                    }
                }
            }

            if (OnProgress(remoteName, localName, 0))
            {
                return 5;
            }

            var fileOperationResult = FsService.GetFile(remoteName, localName, fileMode, (NetRemoteFileSystemInfo) remoteInfo, copyFlags.HasFlag(4));
            if (OnProgress(remoteName, localName, 100))
            {
                fileOperationResult = FileOperationResult.UserAbort;
            }

            return ToResultCode(fileOperationResult);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(ex.ToString());
        }
    }

    /// <summary>
    /// Without overwrite, any state of newName other than NotExists returns 1; with overwrite,
    /// Create lets the service replace it.
    /// </summary>
    public int NetFsRenMoveFile(string oldName, string newName, bool move, bool overwrite, ref NetRemoteInfoStruct remoteInfo, uint context)
    {
        try
        {
            var fileExistence = FsService.Exists(oldName);
            if (fileExistence == FileExistence.NotExists)
            {
                return 2;
            }

            var fileMode = FileMode.CreateNew;
            if (!overwrite)
            {
                if (FsService.Exists(newName) != FileExistence.NotExists)
                {
                    return 1;
                }
            }
            else
            {
                fileMode = FileMode.Create;
            }

            if (OnProgress(oldName, newName, 0))
            {
                return 5;
            }

            FileOperationResult fileOperationResult;
            if (move)
            {
                fileOperationResult = FsService.Move(oldName, newName, fileMode, (NetRemoteFileSystemInfo) remoteInfo);
            }
            else
            {
                fileOperationResult = FsService.Copy(oldName, newName, fileMode, (NetRemoteFileSystemInfo) remoteInfo);
            }

            if (OnProgress(oldName, newName, 100))
            {
                fileOperationResult = FileOperationResult.UserAbort;
            }

            return ToResultCode(fileOperationResult);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(ex.ToString());
        }
    }

    /// <summary>
    /// Disposes the whole service whatever root is named and always reports success.
    /// </summary>
    public bool NetFsDisconnect(string disconnectRoot, uint context)
    {
        FsService.Dispose();
        return true;
    }

    public bool NetFsSetAttr(string path, int newAttributes, uint context)
    {
        return true;
    }

    public bool NetFsSetTime(string path, ref NET_FILETIME creationTime, ref NET_FILETIME lastAccessTime, ref NET_FILETIME lastWriteTime, uint context)
    {
        return true;
    }

    public void NetFsStatusInfo(string remoteDir, int infoStartEnd, int infoOperation, uint context)
    {
    }

    /// <summary>
    /// remoteName is passed by ref so the service can change it for the caller; the service's
    /// result is cast straight to int.
    /// </summary>
    public int NetFsExecuteFile(IntPtr mainWindow, ref string remoteName, string verb, uint context)
    {
        string argument;
        var executionVerb = ParseExecutionVerb(verb, out argument);
        return (int) FsService.Execute(ref remoteName, executionVerb, argument, mainWindow);
    }

    /// <summary>
    /// Open and Properties need an exact, case-sensitive match; the other verbs are
    /// case-insensitive prefixes whose remaining text becomes the argument, and verbs with no
    /// argument set it to null.
    /// </summary>
    private ExecutionVerbs ParseExecutionVerb(string verb, out string argument)
    {
        if (verb == StringTable.GetString(557331704))
        {
            argument = null;
            return ExecutionVerbs.Open;
        }

        if (verb == StringTable.GetString(557331701))
        {
            argument = null;
            return ExecutionVerbs.Properties;
        }

        if (verb.StartsWith(StringTable.GetString(557331684), StringComparison.OrdinalIgnoreCase))
        {
            // Math.Min keeps the start index within the string, so a short verb yields an empty
            // argument instead of an exception.
            argument = verb.Substring(Math.Min(verb.Length, StringTable.GetString(557331600).Length));
            return ExecutionVerbs.Chmod;
        }

        if (!verb.StartsWith(StringTable.GetString(557331599), StringComparison.OrdinalIgnoreCase))
        {
            argument = null;
            return ExecutionVerbs.Unknown;
        }

        argument = verb.Substring(StringTable.GetString(557331599).Length);
        return ExecutionVerbs.Quote;
    }

    public int NetFsGetBackgroundFlags(uint context)
    {
        return 0;
    }

    public int NetFsGetImage(byte[] image, uint context)
    {
        throw new NotImplementedException();
    }

    public void Dispose(uint context)
    {
    }

    /// <summary>
    /// Ok through NotSupported map in order to 0 through 6; any other value throws with its name
    /// formatted into the message.
    /// </summary>
    private int ToResultCode(FileOperationResult result)
    {
        switch (result)
        {
            case FileOperationResult.Ok:
                return 0;
            case FileOperationResult.Exists:
                return 1;
            case FileOperationResult.LocalFileNotFound:
                return 2;
            case FileOperationResult.ReadError:
                return 3;
            case FileOperationResult.WriteError:
                return 4;
            case FileOperationResult.UserAbort:
                return 5;
            case FileOperationResult.NotSupported:
                return 6;
            default:
                throw new InvalidOperationException(string.Format(StringTable.GetString(557331643), result));
        }
    }

    /// <summary>
    /// result starts false and only the callback can set it; returnedText is passed by ref so the
    /// reply text flows back to the service.
    /// </summary>
    private bool OnRequest(RequestType requestType, string title, string text, ref string returnedText, int maxLength)
    {
        var result = false;
        // The unboxing cast throws unless a uint is stored in the logical call context under this
        // key, so callbacks work only inside a call where that id was set.
        var operationId = (uint) CallContext.LogicalGetData(Strings.DecodedText);
        RequestTarget(pluginNumber, operationId, (int) requestType, title, text, ref returnedText, maxLength, ref result);
        return result;
    }

    /// <summary>
    /// True means the callback set result to 1; every caller treats that as a user abort.
    /// </summary>
    private bool OnProgress(string sourceName, string targetName, int percentDone)
    {
        var result = 0;
        var operationId = (uint) CallContext.LogicalGetData(Strings.DecodedText);
        ProgressTarget(pluginNumber, operationId, sourceName, targetName, percentDone, ref result);
        return result == 1;
    }

    private void OnLogMessage(LogMessageType messageType, string message)
    {
        var operationId = (uint) CallContext.LogicalGetData(Strings.DecodedText);
        LogTarget(pluginNumber, operationId, (int) messageType, message);
    }
}

/// <summary>
/// Signal and InstanceMutex are static, so every instance shares them and any instance's call
/// affects all waiters.
/// </summary>
[ComVisible(false)]
public class SingleInstanceGuard
{
    private static int instanceCount = 0;

    public static AutoResetEvent Signal = new AutoResetEvent(false);

    public static Mutex InstanceMutex = null;

    /// <summary>
    /// Mutex.OpenExisting throws if no mutex of that name exists, in which case Signal is not set.
    /// </summary>
    public void OpenMutexAndSignal(string mutexName)
    {
        InstanceMutex = Mutex.OpenExisting(mutexName);
        Signal.Set();
    }

    /// <summary>
    /// The finalizer lowers the shared count and sets Signal only when the decrement lands on
    /// exactly zero.
    /// </summary>
    ~SingleInstanceGuard()
    {
        if (Interlocked.Decrement(ref instanceCount) != 0)
        {
            return;
        }

        Signal.Set();
    }
}

internal static class FlagExtensions
{
    /// <summary>
    /// True only when every bit of flag is present in value; for 5, HasFlag(4) is true and
    /// HasFlag(2) false, and a flag of 0 is always true.
    /// </summary>
    internal static bool HasFlag(this int value, int flag)
    {
        return (value & flag) == flag;
    }
}

/// <summary>
/// Thin wrappers over System.IO.File; File.Delete does not throw when the file is already absent.
/// </summary>
internal sealed class FileUtility : IFileUtility
{
    public bool FileExists(string path)
    {
        return File.Exists(path);
    }

    public void RemoveFile(string path)
    {
        File.Delete(path);
    }
}
