// Stands in for adbd on an Android device: listens on 127.0.0.1:PORT for the adb server (adb connect),
// keeps its properties, packages and log in DATADIR. Usage: AndroidDevice.exe PORT DATADIR [WIDTHxHEIGHT]
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace AndroidDevice
{
    public static class Program
    {
        private static readonly object logLock = new object();

        public static string DataDir { get; private set; }

        public static string ToolsDir { get; private set; }

        /// <summary>
        /// The screen size comes only from the command line, 320 by 480 when none is given; no
        /// display is read, as it is on a real device.
        /// </summary>
        public static int Width = 320, Height = 480;

        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: AndroidDevice.exe PORT DATADIR [WIDTHxHEIGHT]");
                return 2;
            }

            int port = int.Parse(args[0]);
            DataDir = Path.GetFullPath(args[1]);
            ToolsDir = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "tools"));
            if (args.Length > 2)
            {
                string[] size = args[2].Split('x');
                Width = int.Parse(size[0]);
                Height = int.Parse(size[1]);
            }

            Directory.CreateDirectory(DataDir);
            string propFile = Path.Combine(DataDir, "build.prop");
            if (!File.Exists(propFile))
            {
                // Properties come from this text file, written once, with the serial made from the
                // port (STANDIN5555 for port 5555).
                File.WriteAllText(propFile, "ro.serialno=STANDIN" + port + "\nro.product.model=AndroidDevice\nro.product.name=standin\nro.product.device=standin\nro.build.version.release=4.4.2\nro.build.version.sdk=19\n");
            }

            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Log("listening on 127.0.0.1:" + port);
            Console.WriteLine("listening on 127.0.0.1:" + port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                client.NoDelay = true;
                new Thread(() => new AdbConnection(client.GetStream()).Run()) { IsBackground = true }.Start();
            }
        }

        public static Dictionary<string, string> ReadProperties()
        {
            var props = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines(Path.Combine(DataDir, "build.prop")))
            {
                int eq = line.IndexOf('=');
                if (eq > 0)
                {
                    props[line.Substring(0, eq)] = line.Substring(eq + 1);
                }
            }

            return props;
        }

        public static void Log(string message)
        {
            string line = string.Format("I/AndroidDevice({0,5}): {1}\n", Process.GetCurrentProcess().Id, message);
            lock (logLock)
            {
                File.AppendAllText(Path.Combine(DataDir, "log"), line);
            }
        }
    }
}
