namespace TotalAndDroid.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using Xunit;

    [CollectionDefinition("device")]
    public class DeviceCollection : ICollectionFixture<DeviceFixture>
    {
    }

    /// <summary>
    /// Starts the adb server (if none runs), the device stand-in on a free port with a temporary data folder,
    /// and connects the two; stops what it started. The maker's web site is a local HTTP server reached through
    /// http_proxy, and the plug-in's settings live in a temporary folder.
    /// </summary>
    public class DeviceFixture : IDisposable
    {
        private readonly List<Process> devices = new List<Process>();
        private readonly List<string> dataDirs = new List<string>();
        private readonly bool startedServer;

        private readonly TcpListener site = new TcpListener(IPAddress.Loopback, 0);
        private readonly string settingsDir;

        public DeviceFixture()
        {
            this.site.Start();
            new Thread(this.ServeSite) { IsBackground = true }.Start();
            Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + ((IPEndPoint)this.site.LocalEndpoint).Port);
            this.settingsDir = Path.Combine(Path.GetTempPath(), "totalanddroid-settings-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", this.settingsDir);
            Console.SetIn(new StringReader(string.Empty)); // the plug-in's dialogs read their answer here: dismissed
            this.RepositoryRoot = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(this.RepositoryRoot, "TotalAndDroid.sln")))
            {
                this.RepositoryRoot = Path.GetDirectoryName(this.RepositoryRoot.TrimEnd(Path.DirectorySeparatorChar));
            }

            this.startedServer = !IsListening(5037);
            if (this.startedServer)
            {
                Adb("start-server");
            }

            string dataDir;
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
        /// The version file the maker's site serves; every request the site gets is added to SiteRequests.
        /// </summary>
        public string VersionFile { get; set; } = "0.0.0.0";

        public List<string> SiteRequests { get; } = new List<string>();

        /// <summary>
        /// Starts one more device stand-in, not connected to the adb server, and returns its port.
        /// </summary>
        public int StartDevice(out string dataDir, string path = null)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            dataDir = Path.Combine(Path.GetTempPath(), "androiddevice-" + port);
            string exe = Path.Combine(this.RepositoryRoot, "stubs", "AndroidDevice", "bin", "Debug", "net48", "AndroidDevice.exe");
            var start = new ProcessStartInfo("mono", string.Format("\"{0}\" {1} \"{2}\"", exe, port, dataDir)) { UseShellExecute = false, RedirectStandardOutput = true };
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

        public static string Adb(string arguments)
        {
            var adb = Process.Start(new ProcessStartInfo("adb", arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            string output = adb.StandardOutput.ReadToEnd() + adb.StandardError.ReadToEnd();
            adb.WaitForExit();
            return output;
        }

        public void Dispose()
        {
            Adb("disconnect " + this.Serial);
            foreach (var device in this.devices)
            {
                device.Kill();
                device.WaitForExit();
            }

            this.dataDirs.ForEach(dir => Directory.Delete(dir, true));
            this.site.Stop();
            if (Directory.Exists(this.settingsDir))
            {
                Directory.Delete(this.settingsDir, true);
            }

            if (this.startedServer)
            {
                Adb("kill-server");
            }
        }

        private void ServeSite()
        {
            while (true)
            {
                using (var client = this.site.AcceptTcpClient())
                using (var stream = client.GetStream())
                {
                    var reader = new StreamReader(stream);
                    this.SiteRequests.Add(reader.ReadLine());
                    while (!string.IsNullOrEmpty(reader.ReadLine()))
                    {
                    }

                    byte[] body = Encoding.ASCII.GetBytes(this.VersionFile);
                    byte[] head = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                    stream.Write(head, 0, head.Length);
                    stream.Write(body, 0, body.Length);
                }
            }
        }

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
