namespace TotalAndDroid.Tests
{
    using System;
    using System.ComponentModel.Composition.Hosting;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Threading;
    using AdbByClr.Communication;
    using AdbByClr.Device;
    using AdbByClr.FileSystem;
    using AdbByClr.Sync;
    using Xunit;

    /// <summary>
    /// The jobs of the ADB client library, through its classes as MEF composes them, against the device stand-in.
    /// </summary>
    [Collection("device")]
    public class LibraryJobsTests : IDisposable
    {
        /// <summary>
        /// Static, so the whole class shares one container, built from the assembly that holds
        /// CommunicationService.
        /// </summary>
        private static readonly CompositionContainer Container = new CompositionContainer(new AssemblyCatalog(typeof(CommunicationService).Assembly));

        private readonly DeviceFixture fixture;
        private readonly IDeviceService devices = Container.GetExportedValue<IDeviceService>();
        private readonly IFileSystemService files = Container.GetExportedValue<IFileSystemService>();
        private readonly ISyncService sync = Container.GetExportedValue<ISyncService>();
        /// <summary>
        /// Made by hand from the fixture's serial with state "device", not fetched from adb.
        /// </summary>
        private readonly DeviceInfo device;
        private readonly string dir = Path.Combine(Path.GetTempPath(), "libjobs-" + Guid.NewGuid().ToString("N"));

        public LibraryJobsTests(DeviceFixture fixture)
        {
            this.fixture = fixture;
            this.device = new DeviceInfo(fixture.Serial, "device");
            Directory.CreateDirectory(this.dir);
        }

        public void Dispose()
        {
            Directory.Delete(this.dir, true);
        }

        [Fact]
        public void DevicesAreListedWithStateBusyboxAndId()
        {
            var listed = this.devices.GetDevicesAsync().Result.Single(d => d.SerialNumber == this.fixture.Serial);
            Assert.Equal(DeviceState.Online, listed.State);
            Assert.True(listed.BusyBoxAvailable);
            Assert.Equal("STANDIN" + this.fixture.Port, listed.DeviceId);
            // The parallel listing has to find the same id as the sequential one.
            var inParallel = this.devices.GetDevicesInParallel().Result.Single(d => d.SerialNumber == this.fixture.Serial);
            Assert.Equal(listed.DeviceId, inParallel.DeviceId);
        }

        [Fact]
        public void TcpIpDeviceConnects()
        {
            string dataDir;
            int port = this.fixture.StartDevice(out dataDir);
            var communication = Container.GetExportedValue<ICommunicationService>();
            Assert.True(communication.ConnectDeviceAsync(new IPEndPoint(IPAddress.Loopback, port)).Result.IsSuccess);
            Assert.Contains("127.0.0.1:" + port + "\tdevice", DeviceFixture.Adb("devices"));
            // Only the adb connection is dropped here; the fixture stops the process and deletes
            // its folder.
            DeviceFixture.Adb("disconnect 127.0.0.1:" + port);
        }

        [Fact]
        public void FolderIsListedWithSizesDatesTypesAndPermissions()
        {
            string file = Path.Combine(this.dir, "a.txt");
            File.WriteAllText(file, "12345");
            // The reported date is later compared with this same local time, to the second.
            File.SetLastWriteTime(file, new DateTime(2020, 5, 6, 7, 8, 9));
            Directory.CreateDirectory(Path.Combine(this.dir, "sub"));
            // Changed through the device shell: octal 640 is read and write for the owner and read
            // for the group, hence "rw-r-----".
            DeviceFixture.Adb("-s " + this.fixture.Serial + " shell chmod 640 " + file);

            // ToDictionary would throw on a repeated name, so each entry must appear once.
            var entries = this.files.GetFileEntriesStatInternal(this.device, this.dir, CancellationToken.None).Result.ToDictionary(e => e.Name);
            // Sorted, so the listing's order does not matter; exactly these two names may appear,
            // with no other entries.
            Assert.Equal(new[] { "a.txt", "sub" }, entries.Keys.OrderBy(k => k).ToArray());
            Assert.Equal(FileType.File, entries["a.txt"].FileType);
            Assert.Equal(5, entries["a.txt"].Size);
            Assert.Equal(new DateTime(2020, 5, 6, 7, 8, 9), entries["a.txt"].Date);
            Assert.Equal("rw-r-----", entries["a.txt"].Permissions.ToString());
            Assert.Equal(FileType.Directory, entries["sub"].FileType);
        }

        [Fact]
        public void StatAndExistsTellFilesFromMissingOnes()
        {
            string file = Path.Combine(this.dir, "b.bin");
            // 300 zero bytes; the entry must report this size.
            File.WriteAllBytes(file, new byte[300]);
            var entry = this.files.GetFileEntryAsync(this.device, file).Result;
            Assert.Equal("b.bin", entry.Name);
            Assert.Equal(300, entry.Size);
            Assert.True(this.files.Exists(this.device, file).Result.Is(OperationResult.Exists));
            // A missing file gives NotFound from Exists and null from GetFileEntryAsync, not an
            // exception.
            Assert.True(this.files.Exists(this.device, file + ".missing").Result.Is(OperationResult.NotFound));
            Assert.Null(this.files.GetFileEntryAsync(this.device, file + ".missing").Result);
            string big = Path.Combine(this.dir, "big.bin");
            using (var stream = File.Create(big))
            {
                stream.SetLength(3L << 30); // sparse: no disk space taken
            }

            // 3L << 30 is 3221225472 bytes, above int.MaxValue (2147483647), so both stat and the
            // folder listing must carry sizes as 64-bit values.
            Assert.Equal(3L << 30, this.files.GetFileEntryAsync(this.device, big).Result.Size);
            Assert.Equal(3L << 30, this.files.GetFileEntriesStatInternal(this.device, this.dir, CancellationToken.None).Result.Single(e => e.Name == "big.bin").Size);
        }

        [Fact]
        public void FoldersAreMadeAndRemoved()
        {
            string folder = Path.Combine(this.dir, "x", "y");
            // Neither x nor y exists yet, so one call must create both levels.
            Assert.True(this.files.MakeDirectory(this.device, folder).Result.IsSuccess);
            Assert.True(Directory.Exists(folder));
            // Removes y only; x stays inside the test folder until Dispose deletes it.
            Assert.True(this.files.RemoveDirectory(this.device, folder).Result.IsSuccess);
            Assert.False(Directory.Exists(folder));
        }

        [Fact]
        public void FilesAndTreesAreRemoved()
        {
            string file = Path.Combine(this.dir, "c.txt");
            File.WriteAllText(file, "c");
            Assert.True(this.files.RemoveFile(this.device, file).Result.IsSuccess);
            Assert.False(File.Exists(file));

            string tree = Path.Combine(this.dir, "tree");
            Directory.CreateDirectory(Path.Combine(tree, "deep"));
            File.WriteAllText(Path.Combine(tree, "deep", "d.txt"), "d");
            // The tree is not empty (a subfolder holding a file), and one call must remove all of
            // it.
            Assert.True(this.files.RemoveAllFileEntries(this.device, tree).Result.IsSuccess);
            Assert.False(Directory.Exists(tree));
        }

        [Fact]
        public void FilesAreMovedCopiedAndChmodded()
        {
            string a = Path.Combine(this.dir, "a"), b = Path.Combine(this.dir, "b"), c = Path.Combine(this.dir, "c");
            File.WriteAllText(a, "move me");
            // After the move the source is gone; after the copy both b and c hold the text.
            Assert.True(this.files.Move(this.device, a, b).Result.IsSuccess);
            Assert.False(File.Exists(a));
            Assert.True(this.files.Copy(this.device, b, c).Result.IsSuccess);
            Assert.Equal("move me", File.ReadAllText(b));
            Assert.Equal("move me", File.ReadAllText(c));
            // Octal 600 is read and write for the owner only, so the entry afterwards shows
            // "rw-------".
            Assert.True(this.files.Chmod(this.device, c, "600").Result.IsSuccess);
            Assert.Equal("rw-------", this.files.GetFileEntryAsync(this.device, c).Result.Permissions.ToString());
        }

        [Fact]
        public void FolderSizeComesFromDu()
        {
            // 200 * 1024 bytes is 200 KiB, the lower bound of the range below; the upper bound of
            // 260 leaves room for the folder's own blocks.
            File.WriteAllBytes(Path.Combine(this.dir, "big"), new byte[200 * 1024]);
            var reply = this.files.GetFileEntrySizeAsync(this.device, this.dir, CancellationToken.None).Result;
            Assert.True(reply.IsSuccess);
            Assert.InRange(reply.Size, 200, 260); // du counts kilobytes
        }

        [Fact]
        public void FileIsPushedAndPulledBackByteForByte()
        {
            // Seed 1 gives the same bytes on every run. 200000 bytes spans several sync data
            // packets, which adb limits to 64 KiB each.
            var data = new byte[200000];
            new Random(1).NextBytes(data);
            // The remote folder does not exist before the push, so pushing must create it.
            string local = Path.Combine(this.dir, "local.bin"), remote = Path.Combine(this.dir, "remote", "pushed.bin"), back = Path.Combine(this.dir, "back.bin");
            File.WriteAllBytes(local, data);
            int pushed = 0, pulled = 0;
            Assert.True(this.sync.PushFile(this.device, local, remote, CancellationToken.None, new SyncProgress(n => pushed += n)).Result.IsSuccess);
            Assert.Equal(data, File.ReadAllBytes(remote));
            Assert.True(this.sync.PullFile(this.device, remote, back, CancellationToken.None, new SyncProgress(n => pulled += n)).Result.IsSuccess);
            Assert.Equal(data, File.ReadAllBytes(back));
            // Every packet is reported once: the reported counts add up to the file length in both
            // directions.
            Assert.Equal(data.Length, pushed);
            Assert.Equal(data.Length, pulled);
        }

        [Fact]
        public void LogsAndReportsAreRead()
        {
            Assert.Contains(this.devices.GetLogcatAsync(this.device).Result, l => l.Contains("shell:logcat"));
            Assert.NotEmpty(this.devices.GetKernelLogAsync(this.device).Result);
            var report = this.devices.GetBugreportAsync(this.device).Result.ToList();
            // The bug report includes the device properties, among them ro.serialno.
            Assert.Contains(report, l => l.Contains("ro.serialno"));
        }

        [Fact]
        public void ScreenIsCaptured()
        {
            var reply = this.devices.CaptureScreenAsync(this.device, CancellationToken.None, new SyncProgress(n => { })).Result;
            Assert.True(reply.IsSuccess);
            Assert.Equal(320u, reply.Width);
            Assert.Equal(480u, reply.Height);
            Assert.Equal(320 * 480 * 2, reply.Image.Length);
        }

        [Fact]
        public void EachRebootOptionReachesTheDevice()
        {
            // Each option is paired with the text the device must log after that reboot request.
            var expected = new[]
            {
                Tuple.Create(RebootOption.None, "reboot"), Tuple.Create(RebootOption.Recovery, "reboot recovery"),
                Tuple.Create(RebootOption.Bootloader, "reboot bootloader"), Tuple.Create(RebootOption.Download, "reboot download"),
                Tuple.Create(RebootOption.HotReboot, "ctl.restart"), Tuple.Create(RebootOption.PowerOff, "reboot -p"),
                Tuple.Create(RebootOption.SafeMode, "persist.sys.safemode"), Tuple.Create(RebootOption.Sideload, "reboot sideload"),
                Tuple.Create(RebootOption.SideloadAutoReboot, "reboot sideload-auto-reboot"),
            };
            foreach (var option in expected)
            {
                this.devices.RebootAsync(this.device, option.Item1).Wait();
                var log = this.devices.GetLogcatAsync(this.device).Result.ToList();
                // The text must end a log line or be followed by a space within it.
                Assert.Contains(log, l => l.EndsWith(option.Item2) || l.Contains(option.Item2 + " "));
            }
        }

        [Fact]
        public void ApplicationsAreInstalledListedAndUninstalled()
        {
            string apk = Path.Combine(this.dir, "com.example.app.apk");
            File.WriteAllText(apk, "apk");
            // A second plain install of the same package gives Exists. With Reinstall set it
            // succeeds again, even with InstallOnSdcard also set.
            Assert.True(this.devices.InstallApplicationAsync(this.device, apk).Result.IsSuccess);
            Assert.True(this.devices.InstallApplicationAsync(this.device, apk).Result.Is(OperationResult.Exists));
            Assert.True(this.devices.InstallApplicationAsync(this.device, apk, new InstallationOptions { Reinstall = true, InstallOnSdcard = true }).Result.IsSuccess);
            // The listed name is the apk's file name without ".apk"; the file itself holds only
            // the text "apk".
            Assert.Contains(this.devices.GetInstalledApplicationsAsync(this.device).Result, a => a.Name == "com.example.app");
            Assert.True(this.devices.UninstallApplicationAsync(this.device, "com.example.app").Result.IsSuccess);
            Assert.DoesNotContain(this.devices.GetInstalledApplicationsAsync(this.device).Result, a => a.Name == "com.example.app");
        }

        [Fact]
        public void CustomShellCommandGivesItsOutput()
        {
            File.WriteAllText(Path.Combine(this.dir, "shown.txt"), "x");
            Assert.Contains("shown.txt", this.devices.ExecuteCustomShellCommandAsync(this.device, "ls " + this.dir).Result);
            // printf writes no line end, and the returned output must still hold that unfinished
            // last line.
            Assert.Contains("no-line-end", this.devices.ExecuteCustomShellCommandAsync(this.device, "printf no-line-end").Result);
        }

        [Fact]
        public void ErrorsAreReported()
        {
            string missing = Path.Combine(this.dir, "missing");
            // Removing a missing file gives NotFound, and pushing from a missing local file gives
            // the sync result NotFound.
            Assert.True(this.files.RemoveFile(this.device, missing).Result.Is(OperationResult.NotFound));
            Assert.True(this.sync.PushFile(this.device, missing, missing, CancellationToken.None, new SyncProgress(n => { })).Result.Is(SyncOperationResult.NotFound));
            // A mode that is not valid, followed by another command, must give Failed.
            Assert.True(this.files.Chmod(this.device, this.dir, "u+q; rm -rf /").Result.Is(OperationResult.Failed));
            // No device listens on port 1, so the call fails; reading Result wraps the error, and
            // ThrowsAny accepts any exception type.
            var absent = new DeviceInfo("127.0.0.1:1", "device");
            Assert.ThrowsAny<Exception>(() => this.files.GetFileEntryAsync(absent, this.dir).Result);
        }

        /// <summary>
        /// Passes each reported count to the callback and ignores the total.
        /// </summary>
        private class SyncProgress : ITotalProgress<int>
        {
            private readonly Action<int> report;

            public SyncProgress(Action<int> report)
            {
                this.report = report;
            }

            public void SetTotalWork(int totalWork)
            {
            }

            public void Report(int value)
            {
                this.report(value);
            }
        }
    }
}
