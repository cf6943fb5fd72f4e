namespace TotalAndDroid.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Text.RegularExpressions;
    using System.Threading;
    using TotalByClr.Server;
    using TotalByClr.Server.Win32;
    using Xunit;

    /// <summary>
    /// The plug-in calls of TotalByClr.Server, created the way the native plug-in does it, against the device stand-in.
    /// </summary>
    [Collection("device")]
    public class ServerTests : IDisposable
    {
        /// <summary>
        /// Filled by OnLog as "msgType text", e.g. a type 3 line from a shell command becomes "3
        /// a.txt". It is static because the callbacks handed to Initialize are static methods.
        /// </summary>
        private static readonly List<string> Logs = new List<string>();
        /// <summary>
        /// Filled by OnProgress with pairs of operation id and percent, so a test can check that a
        /// given call reported completion.
        /// </summary>
        private static readonly List<Tuple<uint, int>> Progress = new List<Tuple<uint, int>>();
        /// <summary>
        /// Percent at which OnProgress tells the service to abort. int.MaxValue never aborts, 0
        /// aborts at the first report and 100 aborts only at the completion report.
        /// </summary>
        private static int abortFrom;

        private readonly DeviceFixture fixture;
        private readonly Mutex mutex;
        private readonly TotalFileSystemService server = new TotalFileSystemService();
        private readonly string dir = Path.Combine(Path.GetTempPath(), "server-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Pre-incremented before every call, so each call gets its own id and the current value is
        /// the id of the call just made.
        /// </summary>
        private uint operationId;

        public ServerTests(DeviceFixture fixture)
        {
            this.fixture = fixture;
            Logs.Clear();
            Progress.Clear();
            abortFrom = int.MaxValue;
            Directory.CreateDirectory(this.dir);
            string mutexName = "ServerTests" + Guid.NewGuid().ToString("N");
            // Created already owned by the test and kept until Dispose. Its random name is what
            // reaches the server.
            this.mutex = new Mutex(true, mutexName);
            this.server.Initialize(Process.GetCurrentProcess().Id, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TotalAndDroid.wfx"), mutexName, OnLog, OnProgress, OnRequest, ++this.operationId);
            this.server.NetFsInit(0, ++this.operationId);
            // Points the plug-in's ini file into the scratch folder, so the settings each test
            // writes are deleted with it.
            var defaults = new NetFsDefaultParamStruct { DefaultIniName = Path.Combine(this.dir, "fsplugin.ini"), PluginInterfaceVersionHi = 2 };
            this.server.NetFsSetDefaultsParams(ref defaults, ++this.operationId);
            this.List(@"\"); // Total Commander lists the root before anything else
        }

        public void Dispose()
        {
            // The server is disposed before the mutex is released and the folder is removed.
            this.server.Dispose(++this.operationId);
            this.mutex.Dispose();
            Directory.Delete(this.dir, true);
        }

        [Fact]
        public void RootAndFolderAreListed()
        {
            var root = this.List(@"\");
            // 0x10 is the directory attribute bit: the device serial is a folder, while Options is
            // a plain entry.
            Assert.Equal(0x10u, root[this.fixture.Serial].dwFileAttributes & 0x10);
            Assert.Equal(0u, root["Options"].dwFileAttributes & 0x10);
            Assert.Equal(0xFFFFFFFFu, root["Connect TCPIP Device"].ftLastWriteTime.dwHighDateTime); // no time

            string file = Path.Combine(this.dir, "a.txt");
            File.WriteAllText(file, "12345");
            File.SetLastWriteTime(file, new DateTime(2020, 5, 6, 7, 8, 9));
            Directory.CreateDirectory(Path.Combine(this.dir, "sub"));
            // Mode 640 is octal, so 6*64 + 4*8 = 416, which is the 0x1A0 checked in the low 12
            // bits of dwReserved0 below.
            DeviceFixture.Adb("-s " + this.fixture.Serial + " shell chmod 640 " + file);
            var folder = this.List(this.Remote(this.dir));
            Assert.Equal(new[] { "a.txt", "sub" }, folder.Keys.OrderBy(k => k).ToArray());
            Assert.Equal(0u, folder["a.txt"].dwFileAttributes & 0x10);
            Assert.Equal(5u, folder["a.txt"].nFileSizeLow);
            Assert.Equal(new DateTime(2020, 5, 6, 7, 8, 9), (DateTime)folder["a.txt"].ftLastWriteTime);
            // The high attribute bit has to be set on a device file, together with the mode found
            // in dwReserved0.
            Assert.Equal(0x80000000u, folder["a.txt"].dwFileAttributes & 0x80000000);
            Assert.Equal(0x1A0u, folder["a.txt"].dwReserved0 & 0xFFF);
            Assert.Equal(0x10u, folder["sub"].dwFileAttributes & 0x10);

            var findData = new NET_WIN32_FIND_DATAW();
            // Opens a listing and closes it at once, before any entry after the first has been
            // read.
            long handle = this.server.NetFsFindFirst(this.Remote(this.dir), ref findData, ++this.operationId);
            Assert.Equal(0, this.server.NetFsFindClose(handle, ++this.operationId));
            Assert.False(this.server.NetFsFindNext(handle, ref findData, ++this.operationId)); // closed before its second entry
            // The empty folder "sub" answers 18, which List takes as a listing with no entries.
            Assert.Equal(18, this.server.NetFsFindFirst(this.Remote(Path.Combine(this.dir, "sub")), ref findData, ++this.operationId));
            long open = this.server.NetFsFindFirst(this.Remote(this.dir), ref findData, ++this.operationId);
            long nested = this.server.NetFsFindFirst(this.Remote(this.dir), ref findData, ++this.operationId);
            // A second listing opened while the first is still open must not answer either failure
            // value.
            Assert.DoesNotContain(nested, new long[] { 2, 18 }); // a listing while another is open is no failed search
            this.server.NetFsFindClose(nested, ++this.operationId);
            this.server.NetFsFindClose(open, ++this.operationId);
        }

        [Fact]
        public void PutFileAnswersEachCopyFlag()
        {
            string local = Path.Combine(this.dir, "local.txt"), remote = Path.Combine(this.dir, "remote", "put.txt");
            File.WriteAllText(local, "one");
            // The copy flags checked here: 0 refuses to replace an existing target (1), 2 answers
            // 6, 1 overwrites, 4 moves, and a missing local source gives 2.
            Assert.Equal(2, this.Put(local + ".missing", remote, 0));
            // The folder "remote" does not exist yet, and the put still succeeds into it.
            Assert.Equal(0, this.Put(local, remote, 0));
            Assert.Equal("one", File.ReadAllText(remote));
            File.WriteAllText(local, "two");
            Assert.Equal(1, this.Put(local, remote, 0));
            Assert.Equal(6, this.Put(local, remote, 2)); // the service never offers resume
            Assert.Equal("one", File.ReadAllText(remote));
            Assert.Equal(0, this.Put(local, remote, 1));
            Assert.Equal("two", File.ReadAllText(remote));
            // The virtual [Device] folder refuses the write with 4, even with the overwrite and
            // move flags set.
            Assert.Equal(4, this.Put(local, "/[Device]/put.txt", 5));
            Assert.True(File.Exists(local)); // a failed move keeps its source
            Assert.Equal(0, this.Put(local, remote + ".moved", 4));
            Assert.False(File.Exists(local));
            Assert.Equal("two", File.ReadAllText(remote + ".moved"));
            // The last put must have reported 100 percent under its own operation id.
            Assert.Contains(Tuple.Create(this.operationId, 100), Progress);
        }

        [Fact]
        public void GetFileAnswersEachCopyFlag()
        {
            string remote = Path.Combine(this.dir, "remote.txt"), local = Path.Combine(this.dir, "local.txt");
            File.WriteAllText(remote, "one");
            // Mirrors the put test. 0 refuses an existing local file, 1 overwrites it, and 4
            // deletes the remote source after the copy.
            Assert.Equal(2, this.Get(remote + ".missing", local, 0));
            Assert.Equal(0, this.Get(remote, local, 0));
            Assert.Equal("one", File.ReadAllText(local));
            File.WriteAllText(remote, "two");
            Assert.Equal(1, this.Get(remote, local, 0));
            Assert.Equal("one", File.ReadAllText(local));
            Assert.Equal(0, this.Get(remote, local, 1));
            Assert.Equal("two", File.ReadAllText(local));
            Assert.Equal(0, this.Get(remote, local, 2)); // resume is allowed for an existing remote file
            Assert.Equal(0, this.Get(remote, local + ".moved", 4));
            Assert.False(File.Exists(remote));
            Assert.Equal("two", File.ReadAllText(local + ".moved"));
        }

        [Fact]
        public void ProgressAnswerAbortsTheTransfer()
        {
            string local = Path.Combine(this.dir, "local.txt"), remote = Path.Combine(this.dir, "remote.txt");
            File.WriteAllText(local, "data");
            // With 0, OnProgress answers abort at the first report, so each transfer below returns
            // 5 and leaves no target.
            abortFrom = 0;
            Assert.Equal(5, this.Put(local, remote, 0));
            Assert.False(File.Exists(remote));
            File.WriteAllText(remote, "data");
            Assert.Equal(5, this.Get(remote, local + ".got", 0));
            Assert.False(File.Exists(local + ".got"));
            // An aborted move also keeps its source file.
            Assert.Equal(5, this.RenMove(remote, remote + ".moved", true, false));
            Assert.True(File.Exists(remote));
            // With 100, only the completion report aborts. The move then returns 5 and still keeps
            // its local source.
            abortFrom = 100;
            Assert.Equal(5, this.Put(local, remote + ".late", 4));
            Assert.True(File.Exists(local));
        }

        [Fact]
        public void FilesAreRenamedMovedAndCopied()
        {
            string a = Path.Combine(this.dir, "a"), b = Path.Combine(this.dir, "b"), c = Path.Combine(this.dir, "c");
            File.WriteAllText(a, "a");
            // Both arguments are bool: move then overwrite. A move renames, and a missing source
            // returns 2.
            Assert.Equal(0, this.RenMove(a, b, true, false));
            Assert.False(File.Exists(a));
            Assert.Equal(2, this.RenMove(a, c, true, false));
            // Copy without overwrite: it succeeds on a new target, and on an existing target it
            // returns 1 and leaves the target as it was.
            Assert.Equal(0, this.RenMove(b, c, false, false));
            Assert.Equal("a", File.ReadAllText(b));
            File.WriteAllText(b, "b");
            Assert.Equal(1, this.RenMove(b, c, false, false));
            Assert.Equal("a", File.ReadAllText(c));
            // A move with overwrite replaces c and removes b.
            Assert.Equal(0, this.RenMove(b, c, true, true));
            Assert.Equal("b", File.ReadAllText(c));
            Assert.False(File.Exists(b));
            Assert.Equal(0, this.RenMove(c, c, false, false)); // the same name: nothing to do
        }

        [Fact]
        public void FoldersAreMadeAndRemovedAndFilesDeleted()
        {
            string folder = Path.Combine(this.dir, "new"), file = Path.Combine(this.dir, "f.txt");
            // Each call returns true on success, and the folder or file change is visible on the
            // host at once.
            Assert.True(this.server.NetFsMkDir(this.Remote(folder), ++this.operationId));
            Assert.True(Directory.Exists(folder));
            Assert.True(this.server.NetFsRemoveDir(this.Remote(folder), ++this.operationId));
            Assert.False(Directory.Exists(folder));
            File.WriteAllText(file, "f");
            Assert.True(this.server.NetFsDeleteFile(this.Remote(file), ++this.operationId));
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void VerbsAreParsedAndExecuted()
        {
            string file = Path.Combine(this.dir, "a.txt");
            File.WriteAllText(file, "a");
            string path = @"\Connect TCPIP Device";
            // Opening the connect item answers -2 and rewrites the path to the root.
            Assert.Equal(-2, this.Execute(ref path, "open"));
            Assert.Equal(@"\", path);
            path = @"\";
            Assert.Equal(-2, this.Execute(ref path, "properties"));
            path = this.Remote(file);
            // chmod runs on the device. The result is read back with stat, which prints the octal
            // mode.
            Assert.Equal(0, this.Execute(ref path, "chmod 604"));
            Assert.Equal("604", DeviceFixture.Adb("-s " + this.fixture.Serial + " shell stat -c %a " + file).Trim());
            // A mode of 9 is refused with 1, and a verb the service does not know answers -1.
            Assert.Equal(1, this.Execute(ref path, "chmod 9"));
            Assert.Equal(-1, this.Execute(ref path, "print"));
            path = this.Remote(this.dir);
            // quote runs a shell command in the folder. Its output comes back line by line through
            // the log callback with message type 3.
            Assert.Equal(0, this.Execute(ref path, "quote ls"));
            Assert.Contains("3 a.txt", Logs);
        }

        [Fact]
        public void DisconnectEndsTheDeviceShells()
        {
            string file = Path.Combine(this.dir, "a.txt");
            File.WriteAllText(file, "a");
            string path = this.Remote(file);
            // The chmod leaves an interactive shell running on the device, and that shell is
            // counted before the disconnect.
            Assert.Equal(0, this.Execute(ref path, "chmod 600")); // an interactive shell on the device
            int open = this.DeviceShells();
            Assert.True(this.server.NetFsDisconnect(@"\", ++this.operationId));
            // Polls up to 50 times at 100 ms, about 5 seconds, for the shell count to change.
            for (int i = 0; i < 50 && this.DeviceShells() == open; i++)
            {
                Thread.Sleep(100);
            }

            Assert.True(this.DeviceShells() < open);
        }

        [Fact]
        public void CallsWithoutWorkAnswerAsTheCodeSays()
        {
            string path = this.Remote(this.dir);
            var time = new NET_FILETIME();
            // These calls are only checked for their return values. The status and crypt calls
            // only must not throw.
            Assert.True(this.server.NetFsSetAttr(path, 0, ++this.operationId));
            Assert.True(this.server.NetFsSetTime(path, ref time, ref time, ref time, ++this.operationId));
            this.server.NetFsStatusInfo(path, 0, 0, ++this.operationId);
            Assert.Equal(0, this.server.NetFsGetBackgroundFlags(++this.operationId));
            this.server.NetFsSetCryptCallback(null, 0, 0, ++this.operationId);
        }

        [Fact]
        public void EveryStringIdDecodesToItsText()
        {
            // the first use must come from the own assembly, as in the server: a first use through reflection is
            // taken for a foreign caller, and every id then decodes to "X0X"
            Assert.Equal("OperationId", global::Strings.DecodedText);
            // Each nonempty line is "id<TAB>escaped text". It is split at the first tab only, and
            // the text is unescaped with Regex.Unescape.
            var texts = File.ReadAllLines(Path.Combine(this.fixture.RepositoryRoot, "TotalByClr.Server", "StringTable.txt")).Where(l => l.Length != 0)
                .Select(l => l.Split(new[] { '\t' }, 2)).ToDictionary(p => int.Parse(p[0]), p => Regex.Unescape(p[1]));
            // Collects every distinct literal id passed to StringTable.GetString in the server's
            // sources.
            var ids = Directory.GetFiles(Path.Combine(this.fixture.RepositoryRoot, "TotalByClr.Server"), "*.cs", SearchOption.AllDirectories)
                .SelectMany(f => Regex.Matches(File.ReadAllText(f), @"StringTable\.GetString\((\d+)\)").Cast<Match>()).Select(m => int.Parse(m.Groups[1].Value)).Distinct().ToList();
            // The count is fixed, so an id added to or removed from the sources must also change
            // this number.
            Assert.Equal(55, ids.Count);
            // GetString is private, so it is reached by reflection. The first use has already
            // happened above through the assembly's own code.
            var getString = typeof(TotalFileSystemService).Assembly.GetType("StringTable").GetMethod("GetString", BindingFlags.Static | BindingFlags.NonPublic);
            foreach (int id in ids)
            {
                Assert.Equal(texts[id], (string)getString.Invoke(null, new object[] { id }));
            }
        }

        /// <summary>
        /// Reads a whole listing into a dictionary keyed by file name. A repeated name would make
        /// Dictionary.Add throw.
        /// </summary>
        private Dictionary<string, NET_WIN32_FIND_DATAW> List(string path)
        {
            var found = new Dictionary<string, NET_WIN32_FIND_DATAW>();
            var findData = new NET_WIN32_FIND_DATAW();
            long handle = this.server.NetFsFindFirst(path, ref findData, ++this.operationId);
            // 18 means there are no entries and no handle to close. Otherwise the first entry is
            // already in findData, which is why a do/while loop is used.
            if (handle != 18)
            {
                do
                {
                    found.Add(findData.cFileName, findData);
                }
                while (this.server.NetFsFindNext(handle, ref findData, ++this.operationId));
                // Closed only when the listing had entries.
                this.server.NetFsFindClose(handle, ++this.operationId);
            }

            return found;
        }

        private int Put(string local, string remote, int flags)
        {
            return this.server.NetFsPutFile(local, this.Remote(remote), flags, ++this.operationId);
        }

        private int Get(string remote, string local, int flags)
        {
            var ri = new NetRemoteInfoStruct();
            return this.server.NetFsGetFile(this.Remote(remote), local, flags, ref ri, ++this.operationId);
        }

        /// <summary>
        /// move false copies the file, and overwrite allows replacing an existing target.
        /// </summary>
        private int RenMove(string from, string to, bool move, bool overwrite)
        {
            var ri = new NetRemoteInfoStruct();
            return this.server.NetFsRenMoveFile(this.Remote(from), this.Remote(to), move, overwrite, ref ri, ++this.operationId);
        }

        private int Execute(ref string path, string verb)
        {
            return this.server.NetFsExecuteFile(IntPtr.Zero, ref path, verb, ++this.operationId);
        }

        private int DeviceShells()
        {
            // the device stand-in's interactive shells: /bin/sh +m -i with this device's data folder
            return Directory.GetDirectories("/proc").Count(p =>
            {
                try
                {
                    return File.ReadAllText(p + "/cmdline") == "/bin/sh\0+m\0-i\0" && File.ReadAllText(p + "/environ").Contains("ANDROID_DATA_DIR=" + this.fixture.DataDir + "\0");
                }
                catch (Exception)
                {
                    return false;
                }
            });
        }

        private string Remote(string local)
        {
            return @"\" + this.fixture.Serial + local.Replace('/', '\\');
        }

        private static void OnLog(int pluginNr, uint operation, int msgType, string logString)
        {
            Logs.Add(msgType + " " + logString);
        }

        private static void OnProgress(int pluginNr, uint operation, string sourceName, string targetName, int percentDone, ref int result)
        {
            Progress.Add(Tuple.Create(operation, percentDone));
            // Answers 1 (abort) once percentDone reaches abortFrom. With abortFrom 100, a 50
            // percent report gets 0 and the 100 percent report gets 1.
            result = percentDone >= abortFrom ? 1 : 0;
        }

        private static void OnRequest(int pluginNr, uint operation, int requestType, string customTitle, string customText, ref string returnedText, int maxlen, ref bool result)
        {
            // Every request dialog is answered as cancelled.
            result = false;
        }
    }
}
