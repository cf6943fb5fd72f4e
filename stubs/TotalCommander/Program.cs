// Stands in for Total Commander and its native wfx plug-in, which reach TotalByClr.Server through COM:
// does the host's part in-process (mutex, Initialize with callbacks, NetFsInit, NetFsSetDefaultsParams)
// and maps one typed command per line onto one plug-in call.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using TotalByClr.Server;
using TotalByClr.Server.Win32;

namespace TotalCommander
{
    public static class Program
    {
        private const string Help = "commands: ls PATH | get REMOTE LOCAL [FLAGS] | put LOCAL REMOTE [FLAGS] | mkdir PATH | rmdir PATH | rm PATH | mv OLD NEW | cp OLD NEW | exec PATH VERB (open, properties, chmod MODE, quote CMD) | quit\n"
            + "paths with spaces in double quotes; FLAGS: 1 overwrite, 2 resume, 4 move";

        private static uint operationId;
        private static TotalFileSystemService plugin;
        private static string lastMessage;

        public static void Main(string[] args)
        {
            string directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string mutexName = "TotalCommander" + Process.GetCurrentProcess().Id;
            using (var mutex = new Mutex(true, mutexName))
            {
                plugin = new TotalFileSystemService();
                plugin.Initialize(Process.GetCurrentProcess().Id, Path.Combine(directory, "TotalAndDroid.wfx"), mutexName, OnLog, OnProgress, OnRequest, ++operationId);
                plugin.NetFsInit(0, ++operationId);
                var defaults = new NetFsDefaultParamStruct { DefaultIniName = Path.Combine(directory, "fsplugin.ini"), PluginInterfaceVersionHi = 2, PluginInterfaceVersionLow = 0 };
                plugin.NetFsSetDefaultsParams(ref defaults, ++operationId);
                Console.WriteLine(Help);
                string line;
                while (Prompt() && (line = Console.ReadLine()) != null)
                {
                    var words = new List<string>();
                    foreach (Match match in Regex.Matches(line, "\"([^\"]*)\"|(\\S+)"))
                    {
                        words.Add(match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value);
                    }

                    if (words.Count == 0)
                    {
                        continue;
                    }

                    if (words[0] == "quit")
                    {
                        break;
                    }

                    try
                    {
                        lastMessage = null;
                        Run(words);
                    }
                    catch (Exception exception)
                    {
                        Console.WriteLine("error: " + exception.Message);
                    }
                }

                plugin.NetFsDisconnect("\\", ++operationId);
                plugin.Dispose(++operationId);
            }
        }

        private static bool Prompt()
        {
            Console.Write("tc> ");
            return true;
        }

        private static void Run(List<string> w)
        {
            var ri = new NetRemoteInfoStruct();
            switch (w[0])
            {
                case "ls":
                    var findData = new NET_WIN32_FIND_DATAW();
                    long handle = plugin.NetFsFindFirst(w[1], ref findData, ++operationId);
                    if (handle == 2 || handle == 18)
                    {
                        Console.WriteLine("(no files)");
                        return;
                    }

                    do
                    {
                        bool directory = (findData.dwFileAttributes & 0x10) != 0;
                        long size = ((long)findData.nFileSizeHigh << 32) | findData.nFileSizeLow;
                        DateTime time = findData.ftLastWriteTime.dwHighDateTime == uint.MaxValue ? DateTime.MinValue : (DateTime)findData.ftLastWriteTime;
                        Console.WriteLine("{0,-16} {1,12} {2}", time == DateTime.MinValue ? "" : time.ToString("yyyy-MM-dd HH:mm"), directory ? "<DIR>" + (size > 0 ? " " + size : string.Empty) : size.ToString(), findData.cFileName);
                    }
                    while (plugin.NetFsFindNext(handle, ref findData, ++operationId));
                    plugin.NetFsFindClose(handle, ++operationId);
                    return;
                case "get":
                    Console.WriteLine("result {0}", plugin.NetFsGetFile(w[1], w[2], w.Count > 3 ? int.Parse(w[3]) : 0, ref ri, ++operationId));
                    return;
                case "put":
                    Console.WriteLine("result {0}", plugin.NetFsPutFile(w[1], w[2], w.Count > 3 ? int.Parse(w[3]) : 0, ++operationId));
                    return;
                case "mkdir":
                    Console.WriteLine(plugin.NetFsMkDir(w[1], ++operationId));
                    return;
                case "rmdir":
                    Console.WriteLine(plugin.NetFsRemoveDir(w[1], ++operationId));
                    return;
                case "rm":
                    Console.WriteLine(plugin.NetFsDeleteFile(w[1], ++operationId));
                    return;
                case "mv":
                case "cp":
                    // OverWrite is always false here, so an existing target only shows in the
                    // result; Total Commander asks the user at that point and calls again with
                    // overwrite set.
                    Console.WriteLine("result {0}", plugin.NetFsRenMoveFile(w[1], w[2], w[0] == "mv", false, ref ri, ++operationId));
                    return;
                case "exec":
                    string path = w[1];
                    // No owner window is passed (zero), while Total Commander passes its own main
                    // window handle to FsExecuteFile.
                    int result = plugin.NetFsExecuteFile(IntPtr.Zero, ref path, string.Join(" ", w.GetRange(2, w.Count - 2)), ++operationId);
                    Console.WriteLine("result {0}, path {1}", result, path);
                    return;
                default:
                    Console.WriteLine(Help);
                    return;
            }
        }

        private static void OnLog(int pluginNr, uint operation, int msgType, string logString)
        {
            Console.WriteLine("[log {0}] {1}", msgType, logString);
        }

        /// <summary>
        /// The result is left as it came in; Total Commander lets the user cancel a transfer from
        /// its progress dialog and reports that through the return value.
        /// </summary>
        private static void OnProgress(int pluginNr, uint operation, string sourceName, string targetName, int percentDone, ref int result)
        {
            Console.WriteLine("[progress] {0} -> {1} {2}%", sourceName, targetName, percentDone);
        }

        private static void OnRequest(int pluginNr, uint operation, int requestType, string customTitle, string customText, ref string returnedText, int maxlen, ref bool result)
        {
            if (requestType == 8)
            {
                // MsgOK only shows the message; the plug-in repeats it while a dialog is open, so it is shown once
                if (customText != lastMessage)
                {
                    Console.WriteLine("[{0}] {1}", customTitle, customText);
                }

                lastMessage = customText;
                Thread.Sleep(100);
                result = true;
                return;
            }

            lastMessage = null;
            Console.WriteLine("[{0}] {1}", customTitle, customText);

            Console.Write(requestType == 9 || requestType == 10 ? "(y/n) " : string.Format("[{0}] ", returnedText));
            string answer = Console.ReadLine();
            if (requestType == 9 || requestType == 10)
            {
                result = answer != null && answer.Trim().StartsWith("y", StringComparison.OrdinalIgnoreCase);
                return;
            }

            result = answer != null;
            if (!string.IsNullOrEmpty(answer))
            {
                returnedText = answer;
            }
        }
    }
}
