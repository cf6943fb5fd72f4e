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

[Export(typeof(ITotalFileSystemService))]
public sealed class TotalFileSystemService2 : ITotalFileSystemService
{
    [Import]
    public IFsService FsService { get; set; }

    public int NetGuid(Guid guid)
    {
        throw new NotImplementedException();
    }

    internal IFileUtility fileUtility;
    public TotalFileSystemService2()
    {
        fileUtility = new FileUtility();
    }

    private long lastSearchHandle;
    private ConcurrentDictionary<long, IEnumerator<NetFileSystemInfo>> searches;
    private int pluginNumber;
    internal LogProcHandler LogTarget;
    internal ProgressProcHandler ProgressTarget;
    internal RequestProcHandler RequestTarget;
    public void Initialize(int number, string first, string second, LogProcHandler logProc, ProgressProcHandler progressProc, RequestProcHandler requestProc, uint flags)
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
        var flag = false;
        long handle = 0;
        while (!flag)
        {
            handle = Interlocked.Increment(ref lastSearchHandle);
            flag = handle != 2 && handle != 18 && searches.TryAdd(handle, enumerator); // 2 and 18 answer a failed search
        }

        var num = handle;
        return num;
    }

    public bool NetFsFindNext(long searchHandle, ref NET_WIN32_FIND_DATAW findData, uint context)
    {
        IEnumerator<NetFileSystemInfo> value;
        var result = false;
        if (searches.TryGetValue(searchHandle, out value) && value.MoveNext())
        {
            findData = (NET_WIN32_FIND_DATAW) value.Current;
            result = true;
        }

        return result;
    }

    public int NetFsFindClose(long searchHandle, uint context)
    {
        IEnumerator<NetFileSystemInfo> enumerator;
        if (searches.TryRemove(searchHandle, out enumerator))
        {
            enumerator.Dispose();
            Interlocked.Decrement(ref lastSearchHandle);
        }

        var num = 0;
        return num;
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

    public int NetFsPutFile(string localName, string remoteName, int copyFlags, uint context)
    {
        try
        {
            var flag = fileUtility.FileExists(localName);
            if (!flag)
            {
                return 2;
            }

            var fileExistence = FsService.Exists(remoteName);
            var fileMode = FileMode.CreateNew;
            var fileExistenceHint = FileExistenceHint.None;
            bool flag2;
            if (FlagExtensions.HasFlag(copyFlags, 1) || FlagExtensions.HasFlag(copyFlags, 2))
            {
                flag2 = FlagExtensions.HasFlag(copyFlags, 1);
                if (flag2)
                {
                    fileMode = FileMode.Create;
                    flag2 = FlagExtensions.HasFlag(copyFlags, 8);
                    if (flag2)
                    {
                        fileExistenceHint = FileExistenceHint.ExistsSameCase;
                    }
                    else
                    {
                        flag2 = FlagExtensions.HasFlag(copyFlags, 16);
                        if (flag2)
                        {
                            fileExistenceHint = FileExistenceHint.ExistsDifferentCase;
                        }
                    }
                }
                else
                {
                    flag2 = FlagExtensions.HasFlag(copyFlags, 2);
                    if (flag2)
                    {
                        flag2 = fileExistence != FileExistence.ExistsSupportsResume;
                        if (flag2)
                        {
                            return 6;
                        }

                        fileMode = FileMode.Append;
                    }
                }
            }
            else
            {
                flag2 = fileExistence == FileExistence.Exists;
                if (flag2)
                {
                    return 1;
                }

                flag2 = fileExistence == FileExistence.ExistsSupportsResume;
                if (flag2)
                {
                    return 7;
                }
            }

            flag2 = OnProgress(localName, remoteName, 0);
            if (flag2)
            {
                return 5;
            }

            var fileOperationResult = FsService.PutFile(localName, remoteName, fileMode, fileExistenceHint);
            if (OnProgress(localName, remoteName, 100))
            {
                fileOperationResult = FileOperationResult.UserAbort;
            }

            if (fileOperationResult == FileOperationResult.UserAbort)
            {
                return 5;
            }

            var flag3 = FlagExtensions.HasFlag(copyFlags, 4) && fileOperationResult == FileOperationResult.Ok;
            if (flag3)
            {
                fileUtility.RemoveFile(localName);
            }

            return ToResultCode(fileOperationResult);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(ex.ToString());
        }
    }

    public int NetFsGetFile(string remoteName, string localName, int copyFlags, ref NetRemoteInfoStruct remoteInfo, uint context)
    {
        try
        {
            var fileExistence = FsService.Exists(remoteName);
            var flag = fileExistence == FileExistence.NotExists;
            if (flag)
            {
                return 2;
            }

            var fileMode = FileMode.CreateNew;
            bool flag3;
            if (FlagExtensions.HasFlag(copyFlags, 1) || FlagExtensions.HasFlag(copyFlags, 2))
            {
                var flag2 = FlagExtensions.HasFlag(copyFlags, 1);
                if (flag2)
                {
                    fileMode = FileMode.Create;
                }
                else
                {
                    flag2 = FlagExtensions.HasFlag(copyFlags, 2);
                    if (flag2)
                    {
                        flag3 = fileExistence != FileExistence.Exists && fileExistence != FileExistence.ExistsSupportsResume;
                        if (flag3)
                        {
                            return 6;
                        }

                        fileMode = FileMode.Append;
                    }
                }
            }
            else
            {
                flag3 = fileUtility.FileExists(localName);
                if (flag3)
                {
                    flag3 = fileExistence == FileExistence.Exists;
                    if (flag3)
                    {
                        return 1;
                    }

                    flag3 = fileExistence == FileExistence.ExistsSupportsResume;
                    if (flag3)
                    {
                        return 7;
                    }
                }
            }

            var flag4 = OnProgress(remoteName, localName, 0);
            if (flag4)
            {
                return 5;
            }

            var fileOperationResult = FsService.GetFile(remoteName, localName, fileMode, (NetRemoteFileSystemInfo) remoteInfo, FlagExtensions.HasFlag(copyFlags, 4));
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

    public int NetFsRenMoveFile(string oldName, string newName, bool move, bool overwrite, ref NetRemoteInfoStruct remoteInfo, uint context)
    {
        try
        {
            var fileExistence = FsService.Exists(oldName);
            var flag = fileExistence == FileExistence.NotExists;
            if (flag)
            {
                return 2;
            }

            var fileMode = FileMode.CreateNew;
            bool flag2;
            if (!overwrite)
            {
                var fileExistence2 = FsService.Exists(newName);
                flag2 = fileExistence2 != FileExistence.NotExists;
                if (flag2)
                {
                    return 1;
                }
            }
            else
            {
                fileMode = FileMode.Create;
            }

            flag2 = OnProgress(oldName, newName, 0);
            if (flag2)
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

    public bool NetFsDisconnect(string disconnectRoot, uint context)
    {
        ((IDisposable) FsService).Dispose();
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

    public int NetFsExecuteFile(IntPtr mainWindow, ref string remoteName, string verb, uint context)
    {
        string argument;
        var executionVerb = ParseExecutionVerb(verb, out argument);
        return (int) FsService.Execute(ref remoteName, executionVerb, argument, mainWindow);
    }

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

    private bool OnRequest(RequestType requestType, string title, string text, ref string returnedText, int maxLength)
    {
        var flag = false;
        var threadData = (uint) CallContext.LogicalGetData(Strings.DecodedText);
        RequestTarget(pluginNumber, threadData, (int) requestType, title, text, ref returnedText, maxLength, ref flag);
        var result = flag;
        return result;
    }

    private bool OnProgress(string sourceName, string targetName, int percentDone)
    {
        var num = 0;
        var threadData = (uint) CallContext.LogicalGetData(Strings.DecodedText);
        ProgressTarget(pluginNumber, threadData, sourceName, targetName, percentDone, ref num);
        var flag = num == 1;
        var result = flag;
        return result;
    }

    private void OnLogMessage(LogMessageType messageType, string message)
    {
        var threadData = (uint) CallContext.LogicalGetData(Strings.DecodedText);
        LogTarget(pluginNumber, threadData, (int) messageType, message);
    }
}

[ComVisible(false)]
public class SingleInstanceGuard
{
    private static int instanceCount = 0;

    public static AutoResetEvent Signal = new AutoResetEvent(false);

    public static Mutex InstanceMutex = null;

    public void OpenMutexAndSignal(string mutexName)
    {
        InstanceMutex = Mutex.OpenExisting(mutexName);
        Signal.Set();
    }

    ~SingleInstanceGuard()
    {
        var num = Interlocked.Decrement(ref instanceCount);
        var num2 = num;
        if (num2 != 0)
        {
            return;
        }

        Signal.Set();
    }
}

internal static class FlagExtensions
{
    internal static bool HasFlag(this int value, int flag)
    {
        var flag2 = (value & flag) == flag;
        var result = flag2;
        return result;
    }
}

internal sealed class FileUtility : IFileUtility
{
    public bool FileExists(string path)
    {
        bool result = File.Exists(path);
        return result;
    }

    public void RemoveFile(string path)
    {
        File.Delete(path);
    }
}
