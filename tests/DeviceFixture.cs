namespace TotalAndDroid.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using Xunit;

    [CollectionDefinition("device")]
    public class DeviceCollection : ICollectionFixture<DeviceFixture>
    {
    }

    /// <summary>
    /// Starts the adb server (if none runs), the device stand-in on a free port with a temporary data folder,
    /// and connects the two; stops what it started. The maker's web site is its stand-in (stubs/MakerSite) serving a
    /// temporary folder through http_proxy, and the plug-in's settings live in a temporary folder.
    /// </summary>
    public class DeviceFixture : IDisposable
    {
        /// <summary>
        /// Filled by StartDevice, one process and one data folder per device, including extra
        /// devices that tests start.
        /// </summary>
        private readonly List<Process> devices = new List<Process>();
        private readonly List<string> dataDirs = new List<string>();
        /// <summary>
        /// True only when nothing was listening on adb's server port 5037 at construction, so
        /// Dispose never kills an adb server that was already running.
        /// </summary>
        private readonly bool startedServer;

        private readonly Process site;
        private readonly string siteDir = Path.Combine(Path.GetTempPath(), "makersite-" + Guid.NewGuid().ToString("N"));
        private readonly string settingsDir;

        public DeviceFixture()
        {
            this.RepositoryRoot = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(this.RepositoryRoot, "TotalAndDroid.sln")))
            {
                // BaseDirectory ends with a separator, and GetDirectoryName of "/r/tests/bin/"
                // would only drop that separator; trimmed to "/r/tests/bin" it gives "/r/tests".
                this.RepositoryRoot = Path.GetDirectoryName(this.RepositoryRoot.TrimEnd(Path.DirectorySeparatorChar));
            }

            Directory.CreateDirectory(this.siteDir);
            // The setter writes version.txt at once, so the site has a version file before any
            // test sets one.
            this.VersionFile = "0.0.0.0";
            string siteExe = Path.Combine(this.RepositoryRoot, "stubs", "MakerSite", "bin", "Debug", "net48", "MakerSite.exe");
            // Port 0 lets the site choose a free port, and it prints the endpoint it got on its
            // first output line.
            this.site = Process.Start(new ProcessStartInfo("mono", string.Format("\"{0}\" 0 \"{1}\"", siteExe, this.siteDir)) { UseShellExecute = false, RedirectStandardOutput = true });
            Environment.SetEnvironmentVariable("http_proxy", "http://" + this.site.StandardOutput.ReadLine().Substring("listening on ".Length));
            this.settingsDir = Path.Combine(Path.GetTempPath(), "totalanddroid-settings-" + Guid.NewGuid().ToString("N"));
            // The settings folder is not created here, which is why Dispose checks that it exists
            // before deleting it.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", this.settingsDir);
            Console.SetIn(new StringReader(string.Empty)); // the plug-in's dialogs read their answer here: dismissed

            this.startedServer = !IsListening(5037);
            if (this.startedServer)
            {
                Adb("start-server");
            }

            string dataDir;
            // StartDevice does not connect the device, so the connect and wait-for-device steps
            // follow; the wait returns only once adb sees the device.
            this.Port = this.StartDevice(out dataDir);
            this.DataDir = dataDir;
            this.Serial = "127.0.0.1:" + this.Port;
            Adb("connect " + this.Serial);
            Adb("-s " + this.Serial + " wait-for-device");
        }

        public string RepositoryRoot { get; private set; }

        public int Port { get; private set; }

        public string Serial { get; private set; }

        public string DataDir { get; private set; }

        /// <summary>
        /// Writes the version file the maker's site serves.
        /// </summary>
        public string VersionFile
        {
            set { File.WriteAllText(Path.Combine(this.siteDir, "version.txt"), value); }
        }

        /// <summary>
        /// Starts one more device stand-in, not connected to the adb server, and returns its port.
        /// </summary>
        public int StartDevice(out string dataDir, string path = null)
        {
            // Binding to port 0 gets a free port from the system; the listener is stopped again so
            // the device process can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // The data folder is named after the port, for example androiddevice-40123 in the temp
            // folder.
            dataDir = Path.Combine(Path.GetTempPath(), "androiddevice-" + port);
            string exe = Path.Combine(this.RepositoryRoot, "stubs", "AndroidDevice", "bin", "Debug", "net48", "AndroidDevice.exe");
            var start = new ProcessStartInfo("mono", string.Format("\"{0}\" {1} \"{2}\"", exe, port, dataDir)) { UseShellExecute = false, RedirectStandardOutput = true };
            // A non-null path replaces the device process's PATH; null keeps the inherited one.
            if (path != null)
            {
                start.EnvironmentVariables["PATH"] = path;
            }

            var device = Process.Start(start);
            this.devices.Add(device);
            this.dataDirs.Add(dataDir);
            device.StandardOutput.ReadLine(); // "listening on ..."
            return port;
        }

        /// <summary>
        /// Runs adb from PATH and returns its standard output followed by its standard error as one
        /// string.
        /// </summary>
        public static string Adb(string arguments)
        {
            var adb = Process.Start(new ProcessStartInfo("adb", arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            string output = adb.StandardOutput.ReadToEnd() + adb.StandardError.ReadToEnd();
            adb.WaitForExit();
            return output;
        }

        public void Dispose()
        {
            // Disconnects first, while the adb server and the device still run.
            Adb("disconnect " + this.Serial);
            foreach (var device in this.devices)
            {
                device.Kill();
                device.WaitForExit();
            }

            this.dataDirs.ForEach(dir => Directory.Delete(dir, true));
            this.site.Kill();
            this.site.WaitForExit();
            Directory.Delete(this.siteDir, true);
            if (Directory.Exists(this.settingsDir))
            {
                Directory.Delete(this.settingsDir, true);
            }

            if (this.startedServer)
            {
                // Stops the adb server only if this fixture started it.
                Adb("kill-server");
            }
        }

        /// <summary>
        /// Connecting succeeds only if something accepts on the loopback port; a refusal raises
        /// SocketException, which gives false.
        /// </summary>
        private static bool IsListening(int port)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, port);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }
}
