namespace TotalAndDroid.Tests
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition.Hosting;
    using System.Diagnostics;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using AdbByClr.Communication;
    using TotalAndDroid.FileSystem;
    using TotalByClr.Server.Interface;
    using Xunit;

    /// <summary>
    /// The jobs of the plug-in's logic, TotalAndDroidFsService, as MEF composes it with the library, against the device stand-in.
    /// </summary>
    [Collection("device")]
    public class ServiceTests : IDisposable
    {
        private readonly DeviceFixture fixture;
        /// <summary>
        /// Composed anew for each test and disposed in Dispose.
        /// </summary>
        private readonly TotalAndDroidFsService service;
        /// <summary>
        /// Holds each logged line as "type text", though NewerVersionOffersTheUpgradeItem
        /// re-initializes the service so that only the text is stored.
        /// </summary>
        private readonly List<string> log = new List<string>();
        /// <summary>
        /// One answer per input prompt, in order. A prompt with nothing queued makes Queue.Dequeue
        /// throw InvalidOperationException, which fails the test.
        /// </summary>
        private readonly Queue<string> answers = new Queue<string>();
        /// <summary>
        /// Texts of the OK message boxes, with repeats in a row dropped.
        /// </summary>
        private readonly List<string> messages = new List<string>();
        private readonly string dir = Path.Combine(Path.GetTempPath(), "service-" + Guid.NewGuid().ToString("N"));

        public ServiceTests(DeviceFixture fixture)
        {
            this.fixture = fixture;
            this.service = Compose();
            // Plug-in number 1. The progress callback always returns false, so no transfer is
            // aborted.
            this.service.Initialize(1, (source, target, percent) => false, (type, text) => this.log.Add(type + " " + text), this.Request);
            Directory.CreateDirectory(this.dir);
        }

        private string Device
        {
            // The root path of the fixture's device, e.g. \SERIAL.
            get { return @"\" + this.fixture.Serial; }
        }

        public void Dispose()
        {
            this.service.Dispose();
            Directory.Delete(this.dir, true);
            // Leaves empty Console input, so a later dialog reads end of input instead of answers
            // left over from this test.
            Console.SetIn(new StringReader(string.Empty));
        }

        [Fact]
        public void RootListsDevicesConnectItemAndOptions()
        {
            var root = this.service.GetFileSystemInfos(@"\").ToList();
            // The device appears as a folder, and the connect item and Options appear as files.
            Assert.Contains(root, i => i.Name == this.fixture.Serial && i is NetDirectoryInfo);
            Assert.Contains(root, i => i.Name == "Connect TCPIP Device" && i is NetFileInfo);
            Assert.Contains(root, i => i.Name == "Options" && i is NetFileInfo);
        }

        [Fact]
        public void DeviceFolderListsFilesWithSizeDateAndPermissions()
        {
            string file = this.Local("a.txt", "12345");
            File.SetLastWriteTime(file, new DateTime(2021, 2, 3, 4, 5, 6));
            Directory.CreateDirectory(Path.Combine(this.dir, "sub"));
            this.service.GetFileSystemInfos(@"\");
            var entries = this.service.GetFileSystemInfos(this.Remote("")).ToDictionary(i => i.Name);
            var a = (NetFileInfo)entries["a.txt"];
            Assert.Equal(5, a.Length);
            Assert.Equal(new DateTime(2021, 2, 3, 4, 5, 6), a.LastWriteTime);
            // The new file's mode must come back in rwx form, here 644.
            Assert.Equal("rw-r--r--", a.UnixPermissions.ToString());
            Assert.IsType<NetDirectoryInfo>(entries["sub"]);
        }

        [Fact]
        public void DeviceRootShowsTheVirtualFolderWithFeatures()
        {
            this.service.GetFileSystemInfos(@"\");
            Assert.Contains(this.service.GetFileSystemInfos(this.Device), i => i.Name == "[Device]" && i is NetDirectoryInfo);
            var features = this.service.GetFileSystemInfos(this.Device + @"\[Device]").Select(i => i.Name).ToList();
            // The order matters: the feature folder must list exactly these items in this
            // sequence.
            Assert.Equal(new[] { "logcat.txt", "bugreport.txt", "dmesg.txt", "Reboot", "screenshot.png", "Reboot Recovery", "Reboot Bootloader", "Reboot Sideload", "Applications", "Reboot Safe Mode", "Reboot Sideload Auto Reboot" }, features);
        }

        [Fact]
        public void FeatureFolderLacksTheBusyboxItemsWithoutBusybox()
        {
            string bin = Path.Combine(this.dir, "bin"), dataDir;
            // Builds a bin folder that links every tool from /usr/bin except busybox. A second
            // device is started on that folder, and its port is joined to loopback to form the adb
            // serial.
            Process.Start("sh", string.Format("-c 'mkdir {0} && ln -s /usr/bin/* {0}/ && rm {0}/busybox'", bin)).WaitForExit();
            string other = "127.0.0.1:" + this.fixture.StartDevice(out dataDir, bin);
            DeviceFixture.Adb("connect " + other);
            try
            {
                this.service.GetFileSystemInfos(@"\");
                // Plain reboots stay listed, while the two items missing on this device need
                // busybox there.
                var features = this.service.GetFileSystemInfos(@"\" + other + @"\[Device]").Select(i => i.Name).ToList();
                Assert.Contains("Reboot Sideload", features);
                Assert.DoesNotContain("Reboot Safe Mode", features);
                Assert.DoesNotContain("Reboot Sideload Auto Reboot", features);
            }
            finally
            {
                // Disconnected in finally, so later root listings do not show this device.
                DeviceFixture.Adb("disconnect " + other);
            }
        }

        [Fact]
        public void ApplicationsFolderListsInstalledPackages()
        {
            File.AppendAllText(Path.Combine(this.fixture.DataDir, "packages"), "org.example.listed\n");
            this.service.GetFileSystemInfos(@"\");
            Assert.Contains(this.service.GetFileSystemInfos(this.Device + @"\[Device]\Applications"), i => i.Name == "org.example.listed");
        }

        [Fact]
        public void FilesArePutAndGotWithTheirDate()
        {
            string local = this.Local("up.txt", "uploaded");
            this.service.GetFileSystemInfos(@"\");
            Assert.Equal(FileOperationResult.Ok, this.service.PutFile(local, this.Remote("put.txt")));
            Assert.Equal("uploaded", File.ReadAllText(Path.Combine(this.dir, "put.txt")));
            // The remote file gets a known date, which GetFile must copy onto the local file.
            File.SetLastWriteTime(Path.Combine(this.dir, "put.txt"), new DateTime(2019, 1, 2, 3, 4, 5));
            string back = Path.Combine(this.dir, "back.txt");
            // Length 8 matches the eight characters of "uploaded".
            Assert.Equal(FileOperationResult.Ok, this.service.GetFile(this.Remote("put.txt"), back, FileMode.Create, new NetRemoteFileSystemInfo { Length = 8 }));
            Assert.Equal("uploaded", File.ReadAllText(back));
            Assert.Equal(new DateTime(2019, 1, 2, 3, 4, 5), File.GetLastWriteTime(back));
        }

        [Fact]
        public void FoldersAreMadeAndRemovedAndFilesDeleted()
        {
            this.service.GetFileSystemInfos(@"\");
            // Both levels are made in one call, and repeating the call on an existing folder still
            // returns true.
            Assert.True(this.service.CreateDirectory(this.Remote(@"new\deeper")));
            Assert.True(Directory.Exists(Path.Combine(this.dir, "new", "deeper")));
            Assert.True(this.service.CreateDirectory(this.Remote(@"new\deeper")));
            Assert.True(this.service.RemoveDirectory(this.Remote(@"new\deeper")));
            Assert.False(Directory.Exists(Path.Combine(this.dir, "new", "deeper")));
            this.Local("gone.txt", "x");
            // Exists reports the state seen on the device before and after the delete.
            Assert.Equal(FileExistence.Exists, this.service.Exists(this.Remote("gone.txt")));
            Assert.True(this.service.DeleteFile(this.Remote("gone.txt")));
            Assert.Equal(FileExistence.NotExists, this.service.Exists(this.Remote("gone.txt")));
        }

        [Fact]
        public void FilesAreMovedAndCopiedOnTheDevice()
        {
            this.Local("m.txt", "moved");
            this.service.GetFileSystemInfos(@"\");
            Assert.Equal(FileOperationResult.Ok, this.service.Move(this.Remote("m.txt"), this.Remote("n.txt")));
            Assert.False(File.Exists(Path.Combine(this.dir, "m.txt")));
            // Copying on one device with CreateNew and no remote info leaves the source in place.
            Assert.Equal(FileOperationResult.Ok, this.service.Copy(this.Remote("n.txt"), this.Remote("o.txt"), FileMode.CreateNew, null));
            Assert.Equal("moved", File.ReadAllText(Path.Combine(this.dir, "n.txt")));
            Assert.Equal("moved", File.ReadAllText(Path.Combine(this.dir, "o.txt")));
        }

        [Fact]
        public void FilesAreCopiedAndMovedBetweenTwoDevices()
        {
            string dataDir;
            string other = @"\127.0.0.1:" + this.fixture.StartDevice(out dataDir);
            DeviceFixture.Adb("connect " + other.Substring(1));
            try
            {
                this.Local("c.txt", "between");
                this.service.GetFileSystemInfos(@"\");
                // Length 7 is the length of "between".
                var info = new NetRemoteFileSystemInfo { Length = 7 };
                string target = other + this.Remote("d.txt").Substring(this.Device.Length);
                Assert.Equal(FileOperationResult.Ok, this.service.Copy(this.Remote("c.txt"), target, FileMode.CreateNew, info));
                Assert.Equal("between", File.ReadAllText(Path.Combine(this.dir, "d.txt")));
                // A move from the second device back to the first deletes the source.
                Assert.Equal(FileOperationResult.Ok, this.service.Move(target, this.Remote("e.txt"), FileMode.CreateNew, info));
                Assert.False(File.Exists(Path.Combine(this.dir, "d.txt")));
                Assert.Equal("between", File.ReadAllText(Path.Combine(this.dir, "e.txt")));
                // The two-argument Move also crosses devices.
                Assert.Equal(FileOperationResult.Ok, this.service.Move(this.Remote("e.txt"), other + this.Remote("f.txt").Substring(this.Device.Length)));
                Assert.Equal("between", File.ReadAllText(Path.Combine(this.dir, "f.txt")));
            }
            finally
            {
                DeviceFixture.Adb("disconnect " + other.Substring(1));
            }
        }

        [Fact]
        public void OfflineDeviceIsListedBesideARenamedOne()
        {
            // Port 0 lets the system pick a free port, which is then read back from LocalEndpoint.
            var silent = new TcpListener(IPAddress.Loopback, 0); // takes the connection and never answers: adb lists it offline
            silent.Start();
            string offline = "127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port;
            // adb connect is started without waiting, and the loop below waits for adb to report
            // the device offline.
            Process.Start(new ProcessStartInfo("adb", "connect " + offline) { UseShellExecute = false, RedirectStandardOutput = true });
            this.service.GetFileSystemInfos(@"\");
            // Moving a device entry at the root renames it. The name is restored in finally, so
            // later tests find the serial again.
            Assert.Equal(FileOperationResult.Ok, this.service.Move(this.Device, @"\Renamed Phone"));
            try
            {
                // Waits up to 5 seconds for "serial<TAB>offline" in adb's device list.
                Assert.True(SpinWait.SpinUntil(() => DeviceFixture.Adb("devices").Contains(offline + "\toffline"), 5000));
                // The offline device must still show at the root, even while another device
                // carries a custom name.
                Assert.Contains(this.service.GetFileSystemInfos(@"\"), i => i.Name == offline);
            }
            finally
            {
                this.service.Move(@"\Renamed Phone", this.Device);
                DeviceFixture.Adb("disconnect " + offline);
                silent.Stop();
            }
        }

        [Fact]
        public void RenamedDeviceKeepsItsNameInTheSettings()
        {
            this.service.GetFileSystemInfos(@"\");
            Assert.Equal(FileOperationResult.Ok, this.service.Move(this.Device, @"\My Phone"));
            try
            {
                // A second service, composed fresh with plug-in number 2, must show the custom
                // name instead of the serial, so the name is kept in the settings rather than only
                // in memory.
                var another = Compose();
                another.Initialize(2, (s, t, p) => false, (type, text) => { }, this.Request);
                var root = another.GetFileSystemInfos(@"\").Select(i => i.Name).ToList();
                Assert.Contains("My Phone", root);
                Assert.DoesNotContain(this.fixture.Serial, root);
                Assert.Contains(another.GetFileSystemInfos(@"\My Phone"), i => i.Name == "[Device]");
                another.Dispose();
            }
            finally
            {
                this.service.Move(@"\My Phone", this.Device);
            }
        }

        [Fact]
        public void DeviceLogKernelLogAndBugReportComeAsFiles()
        {
            this.service.GetFileSystemInfos(@"\");
            foreach (var name in new[] { "logcat.txt", "dmesg.txt", "bugreport.txt" })
            {
                // The three virtual files are fetched like normal files through the two-argument
                // GetFile.
                Assert.Equal(FileOperationResult.Ok, this.service.GetFile(this.Device + @"\[Device]\" + name, Path.Combine(this.dir, name)));
            }

            // Each file's content must carry text typical of its source.
            Assert.Contains("open shell:logcat", File.ReadAllText(Path.Combine(this.dir, "logcat.txt")));
            Assert.NotEmpty(File.ReadAllLines(Path.Combine(this.dir, "dmesg.txt")));
            Assert.Contains("------ SYSTEM PROPERTIES", File.ReadAllText(Path.Combine(this.dir, "bugreport.txt")));
        }

        [Fact]
        public void ScreenshotComesAsAnImageFile()
        {
            this.service.GetFileSystemInfos(@"\");
            string png = Path.Combine(this.dir, "screenshot.png");
            Assert.Equal(FileOperationResult.Ok, this.service.GetFile(this.Device + @"\[Device]\screenshot.png", png));
            using (var image = Image.FromFile(png))
            {
                Assert.Equal(new Size(320, 480), image.Size);
                Assert.Equal(Color.FromArgb(255, 255, 0, 0), ((Bitmap)image).GetPixel(50, 400));
                Assert.Equal(Color.FromArgb(255, 0, 255, 0), ((Bitmap)image).GetPixel(160, 400));
                Assert.Equal(Color.FromArgb(255, 0, 0, 255), ((Bitmap)image).GetPixel(270, 400));
            }
        }

        [Fact]
        public void RebootItemsRebootOnlyWhenConfirmed()
        {
            // Maps each reboot item to the command line it must leave in the device log. Safe mode
            // is expected as a property set rather than a reboot.
            var items = new Dictionary<string, string>
            {
                { "Reboot", "reboot" }, { "Reboot Recovery", "reboot recovery" }, { "Reboot Bootloader", "reboot bootloader" },
                { "Reboot Sideload", "reboot sideload" }, { "Reboot Sideload Auto Reboot", "reboot sideload-auto-reboot" }, { "Reboot Safe Mode", "setprop persist.sys.safemode 1" },
            };
            this.service.GetFileSystemInfos(@"\");
            foreach (var item in items)
            {
                string path = this.Device + @"\[Device]\" + item.Key;
                // Remembers the log length, so only lines written after this point are searched.
                int before = this.DeviceLog().Count;
                // "no" makes Request return false: the item then answers Ok. "yes" answers
                // SymbolicLink and sends the panel back to the root.
                this.answers.Enqueue("no");
                Assert.Equal(ExecutionResult.Ok, this.service.Execute(ref path, ExecutionVerbs.Open, null));
                this.answers.Enqueue("yes");
                Assert.Equal(ExecutionResult.SymbolicLink, this.service.Execute(ref path, ExecutionVerbs.Open, null));
                Assert.Equal(@"\", path);
                // Waits up to 5 seconds for a new log line ending in "): " followed by the
                // expected command. The item name is the failure message.
                Assert.True(SpinWait.SpinUntil(() => this.DeviceLog().Skip(before).Any(l => l.EndsWith("): " + item.Value)), 5000), item.Key);
            }
        }

        [Fact]
        public void TcpIpDeviceIsConnectedThroughTheIpPortQuestion()
        {
            string dataDir;
            int port = this.fixture.StartDevice(out dataDir);
            string path = @"\Connect TCPIP Device";
            this.answers.Enqueue("127.0.0.1:" + port);
            Assert.Equal(ExecutionResult.SymbolicLink, this.service.Execute(ref path, ExecutionVerbs.Open, null));
            try
            {
                Assert.Contains(this.service.GetFileSystemInfos(@"\"), i => i.Name == "127.0.0.1:" + port);
                Assert.Contains(this.log, l => l.Contains("Connected to 127.0.0.1:" + port));
            }
            finally
            {
                // Disconnected in finally, so the extra device does not leak into later root
                // listings.
                DeviceFixture.Adb("disconnect 127.0.0.1:" + port);
            }
        }

        [Fact]
        public void QuoteRunsAShellCommandInTheFolderAndChmodChangesTheMode()
        {
            this.Local("f.txt", "x");
            this.service.GetFileSystemInfos(@"\");
            string folder = this.Remote("");
            // The command runs with the folder as its working directory: the file appears there,
            // and the echoed text reaches the log.
            Assert.Equal(ExecutionResult.Ok, this.service.Execute(ref folder, ExecutionVerbs.Quote, "touch made.txt; echo done here"));
            Assert.True(File.Exists(Path.Combine(this.dir, "made.txt")));
            Assert.Contains(this.log, l => l.Contains("done here"));
            string file = this.Remote("f.txt");
            Assert.Equal(ExecutionResult.Ok, this.service.Execute(ref file, ExecutionVerbs.Chmod, "600"));
            // The new mode shows in a fresh listing of the folder.
            Assert.Equal("rw-------", this.service.GetFileSystemInfos(folder).Single(i => i.Name == "f.txt").UnixPermissions.ToString());
            // A mode the device's chmod rejects answers Error.
            Assert.Equal(ExecutionResult.Error, this.service.Execute(ref file, ExecutionVerbs.Chmod, "u+q"));
        }

        [Fact]
        public void NewerVersionOffersTheUpgradeItem()
        {
            // Settings is reached by reflection, and the last check date is cleared so the next
            // Initialize checks for a version again.
            var settings = typeof(TotalAndDroidFsService).Assembly.GetType("TotalAndDroid.Properties.Settings").GetProperty("Default").GetValue(null);
            settings.GetType().GetProperty("LastUpdateCheckDate").SetValue(settings, DateTime.MinValue);
            // The version file served by the fixture gets a higher version and a line of notes.
            this.fixture.VersionFile = "9.9.9.9\r\nfaster transfers";
            this.service.Initialize(1, (s, t, p) => false, (type, text) => this.log.Add(text), this.Request);
            try
            {
                // The check runs in the background, so the test waits up to 10 seconds for it to
                // report the new version.
                Assert.True(SpinWait.SpinUntil(() => this.service.VersionService.ExistNewVersion, 10000));
                Assert.Contains(this.service.GetFileSystemInfos(@"\"), i => i.Name == "New Version.txt");
                string notes = Path.Combine(this.dir, "notes.txt");
                // The notes are fetched as a root-level file that carries the version and its
                // text.
                Assert.Equal(FileOperationResult.Ok, this.service.GetFile(@"\New Version.txt", notes));
                Assert.Contains("9.9.9.9", File.ReadAllText(notes));
                Assert.Contains("faster transfers", File.ReadAllText(notes));
                string upgrade = @"\New Version.txt";
                Assert.Equal(ExecutionResult.SymbolicLink, this.service.Execute(ref upgrade, ExecutionVerbs.Open, null));
                Assert.Equal(@"\", upgrade);
            }
            finally
            {
                // Restores a low version and clears the stored new version, so later tests see no
                // upgrade item.
                this.fixture.VersionFile = "0.0.0.0";
                settings.GetType().GetProperty("NewVersion").SetValue(settings, null);
            }
        }

        [Fact]
        public void BadPathsAreRefused()
        {
            this.service.GetFileSystemInfos(@"\");
            // A folder on an unknown device lists a single "[No Files]" placeholder instead of
            // failing.
            Assert.Equal("[No Files]", this.service.GetFileSystemInfos(@"\NOSUCHDEVICE\x").Single().Name);
            Assert.Equal(FileOperationResult.ReadError, this.service.Move(@"\NOSUCHDEVICE\x", this.Remote("x")));
            Assert.Equal(FileOperationResult.ReadError, this.service.Copy(@"\NOSUCHDEVICE\x", this.Remote("x"), FileMode.CreateNew, null));
            // The virtual [Device] folder accepts neither a new folder nor an uploaded file.
            Assert.False(this.service.CreateDirectory(this.Device + @"\[Device]\x"));
            Assert.Equal(FileOperationResult.WriteError, this.service.PutFile(this.Local("p.txt", "p"), this.Device + @"\[Device]\p.txt"));
            Assert.Equal(FileOperationResult.LocalFileNotFound, this.service.PutFile(Path.Combine(this.dir, "none"), this.Remote("none")));
            // The same file path, but under a device that does not exist.
            string gone = @"\NOSUCHDEVICE" + this.Remote("q.txt").Substring(this.Device.Length);
            Assert.Equal(FileOperationResult.ReadError, this.service.Move(this.Remote("p.txt"), gone));
            Assert.Equal(FileOperationResult.ReadError, this.service.Copy(this.Remote("p.txt"), gone, FileMode.CreateNew, null));
            // A failed move or copy keeps the source and creates no target.
            Assert.True(File.Exists(Path.Combine(this.dir, "p.txt")));
            Assert.False(File.Exists(Path.Combine(this.dir, "q.txt")));
            string missing = Path.Combine(this.dir, "pulled.txt");
            // A failed pull must not leave an empty local file behind.
            Assert.Equal(FileOperationResult.ReadError, this.service.GetFile(this.Remote("missing.txt"), missing, FileMode.Create, new NetRemoteFileSystemInfo()));
            Assert.False(File.Exists(missing));
            string connect = @"\Connect TCPIP Device";
            this.answers.Enqueue("not-an-address");
            // A malformed address is refused with a log line that quotes it.
            this.service.Execute(ref connect, ExecutionVerbs.Open, null);
            Assert.Contains(this.log, l => l.Contains("Invalid address 'not-an-address'"));
        }

        [Fact]
        public void InstallDialogInstallsWithTheChosenOption()
        {
            string path = this.Remote("org.example.dialog.apk");
            this.Local("org.example.dialog.apk", "apk");
            this.service.GetFileSystemInfos(@"\");
            // An empty line leaves the package uninstalled, and choice 1 installs it.
            this.Answer(path, ExecutionVerbs.Open, null, "\n");
            Assert.DoesNotContain("org.example.dialog", this.Packages());
            this.Answer(path, ExecutionVerbs.Open, null, "1\n");
            Assert.Contains("org.example.dialog", this.Packages());
            // Installing again with choice 1 only shows a message, while choice 3 installs again.
            // messages.Last is the latest distinct box.
            this.Answer(path, ExecutionVerbs.Open, null, "1\n");
            Assert.Equal("Application already installed.", this.messages.Last());
            this.Answer(path, ExecutionVerbs.Open, null, "3\n");
            Assert.Equal("Application installed.", this.messages.Last());
        }

        [Fact]
        public void UninstallDialogRemovesThePackageOnlyOnYes()
        {
            File.AppendAllText(Path.Combine(this.fixture.DataDir, "packages"), "org.example.gone\n");
            string path = this.Device + @"\[Device]\Applications\org.example.gone";
            this.service.GetFileSystemInfos(@"\");
            // Choice 2 keeps the package, and choice 1 removes it from both the package file and
            // the Applications listing.
            this.Answer(path, ExecutionVerbs.Open, null, "2\n");
            Assert.Contains("org.example.gone", this.Packages());
            this.Answer(path, ExecutionVerbs.Open, null, "1\n");
            Assert.DoesNotContain("org.example.gone", this.Packages());
            Assert.DoesNotContain(this.service.GetFileSystemInfos(this.Device + @"\[Device]\Applications"), i => i.Name == "org.example.gone");
        }

        [Fact]
        public void OptionsDialogClearsDeviceNamesOrResetsTheSettings()
        {
            var settings = typeof(TotalAndDroidFsService).Assembly.GetType("TotalAndDroid.Properties.Settings").GetProperty("Default").GetValue(null);
            this.service.GetFileSystemInfos(@"\");
            Assert.Equal(FileOperationResult.Ok, this.service.Move(this.Device, @"\Named Phone"));
            try
            {
                // Choice 2 clears the custom device names, so the serial is listed again.
                this.Answer(@"\Options", ExecutionVerbs.Open, null, "2\n");
                Assert.Contains(this.service.GetFileSystemInfos(@"\"), i => i.Name == this.fixture.Serial);
            }
            finally
            {
                this.service.Move(@"\Named Phone", this.Device); // no device has that name once it works
            }

            // Choice 1 resets the settings, which empties the last address used.
            settings.GetType().GetProperty("LastUsedIPPort").SetValue(settings, "127.0.0.1:1");
            this.Answer(@"\Options", ExecutionVerbs.Open, null, "1\n");
            Assert.Equal(string.Empty, settings.GetType().GetProperty("LastUsedIPPort").GetValue(settings));
        }

        [Fact]
        public void DeleteMenuComputesFolderSizesAndDeletesTheFolderOnYes()
        {
            string folder = Path.Combine(this.dir, "menu");
            Directory.CreateDirectory(Path.Combine(folder, "big"));
            // Writes 100000 zero bytes, which is about 97.7 KiB.
            File.WriteAllBytes(Path.Combine(folder, "big", "data.bin"), new byte[100000]);
            this.service.GetFileSystemInfos(@"\");
            // Choice 1 makes the next listing show folder sizes and a [Refresh] entry.
            this.Answer(this.Remote("menu"), ExecutionVerbs.Quote, "deletemenu", "1\n");
            var entries = this.service.GetFileSystemInfos(this.Remote("menu")).ToList();
            Assert.InRange(entries.OfType<NetDirectoryInfo>().Single(i => i.Name == "big").Length, 90, 110); // du counts kilobytes
            Assert.Contains(entries, i => i.Name == "[Refresh]");
            // Choice 2 followed by a second answer: 2 keeps the folder and 1 deletes it.
            this.Answer(this.Remote("menu"), ExecutionVerbs.Quote, "deletemenu", "2\n2\n");
            Assert.True(Directory.Exists(folder));
            this.Answer(this.Remote("menu"), ExecutionVerbs.Quote, "deletemenu", "2\n1\n");
            Assert.False(Directory.Exists(folder));
        }

        private void Answer(string path, ExecutionVerbs verb, string args, string input)
        {
            // Every dialog run through here must end with SymbolicLink.
            Console.SetIn(new StringReader(input));
            Assert.Equal(ExecutionResult.SymbolicLink, this.service.Execute(ref path, verb, args));
        }

        private List<string> Packages()
        {
            string packages = Path.Combine(this.fixture.DataDir, "packages");
            return File.Exists(packages) ? File.ReadAllLines(packages).ToList() : new List<string>();
        }

        private static TotalAndDroidFsService Compose()
        {
            // Builds the same composition as the plug-in from its own assembly and the library
            // that holds CommunicationService, then takes the IFsService export.
            var catalog = new AggregateCatalog(new AssemblyCatalog(typeof(TotalAndDroidFsService).Assembly), new AssemblyCatalog(typeof(CommunicationService).Assembly));
            return (TotalAndDroidFsService)new CompositionContainer(catalog).GetExportedValue<IFsService>();
        }

        private bool Request(RequestType type, string title, string text, ref string returned, int maxLength)
        {
            // Message boxes only inform, so they are recorded and confirmed. Every other request
            // type takes the next queued answer.
            if (type == RequestType.MessageOk)
            {
                if (this.messages.LastOrDefault() != text)
                {
                    this.messages.Add(text); // the wait loops repeat their message while a dialog is open
                }

                return true;
            }

            string answer = this.answers.Dequeue();
            returned = answer;
            // Returning false for "no" is how a question is declined, while any other answer is
            // accepted and handed back as the typed text.
            return answer != "no";
        }

        private List<string> DeviceLog()
        {
            return File.ReadAllLines(Path.Combine(this.fixture.DataDir, "log")).ToList();
        }

        private string Local(string name, string content)
        {
            string path = Path.Combine(this.dir, name);
            File.WriteAllText(path, content);
            return path;
        }

        private string Remote(string name)
        {
            // Maps a name in the scratch folder to its device path, e.g. Remote(@"new\deeper")
            // gives \SERIAL\tmp\service-x\new\deeper. Remote("") gives the folder itself, because
            // the trailing slash is trimmed first.
            return this.Device + Path.Combine(this.dir, name).TrimEnd('/').Replace('/', '\\');
        }
    }
}
