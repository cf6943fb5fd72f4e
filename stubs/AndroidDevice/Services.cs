// Stands in for adbd's services: shell:[CMD] (this machine's /bin/sh with tools/ first on PATH), sync: on this
// machine's files, framebuffer: (an RGB565 screen of three upright bands, red, green and blue), remount:, root:,
// reboot:[TARGET] (only logged).
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Mono.Unix;
using Mono.Unix.Native;

namespace AndroidDevice
{
    public static class Services
    {
        public static Action<AdbStream> Find(string service)
        {
            if (service.StartsWith("shell:"))
            {
                return stream => Shell(stream, service.Substring(6));
            }

            if (service.StartsWith("reboot:"))
            {
                return stream =>
                {
                    Program.Log(("reboot " + service.Substring(7)).TrimEnd());
                    stream.Close();
                };
            }

            switch (service)
            {
                case "sync:":
                    return Sync;
                case "framebuffer:":
                    return Framebuffer;
                // Here remount: changes no mount and always reports success, and root: always
                // claims root; adbd remounts the system partition or reports why it cannot, and
                // restarts itself as root or refuses on a production build.
                case "remount:":
                    return stream => Reply(stream, "remount succeeded\n");
                case "root:":
                    return stream => Reply(stream, "adbd is already running as root\n");
                default:
                    return null;
            }
        }

        private static void Reply(AdbStream stream, string text)
        {
            stream.Write(Encoding.UTF8.GetBytes(text));
            stream.Close();
        }

        private static void Shell(AdbStream stream, string command)
        {
            // stderr goes into the same pipe as stdout, so their order is kept; +m: no job control (no tty here);
            // setsid: its own process group, killed as a whole when the peer closes the stream
            var info = new ProcessStartInfo("setsid", "/bin/sh -c \"exec 2>&1; exec /bin/sh " + (command.Length == 0 ? "+m -i" : "-c \\\"$ANDROID_SHELL_COMMAND\\\"") + "\"");
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            info.WorkingDirectory = "/";
            info.EnvironmentVariables["PATH"] = Program.ToolsDir + ":" + info.EnvironmentVariables["PATH"];
            info.EnvironmentVariables["PS1"] = "# ";
            info.EnvironmentVariables["ANDROID_DATA_DIR"] = Program.DataDir;
            info.EnvironmentVariables["ANDROID_SHELL_COMMAND"] = command;
            using (Process process = Process.Start(info))
            {
                new Thread(() =>
                {
                    Stream stdin = process.StandardInput.BaseStream;
                    byte[] data;
                    try
                    {
                        while ((data = stream.ReadChunk()) != null)
                        {
                            stdin.Write(data, 0, data.Length);
                            stdin.Flush();
                        }

                        Syscall.kill(-process.Id, Signum.SIGKILL);
                    }
                    catch (Exception)
                    {
                    }
                }) { IsBackground = true }.Start();

                Stream stdout = process.StandardOutput.BaseStream;
                byte[] buffer = new byte[16384];
                int count;
                while ((count = stdout.Read(buffer, 0, buffer.Length)) > 0)
                {
                    stream.Write(buffer, 0, count);
                }

                process.WaitForExit();
                stream.Close();
            }
        }

        private static void Framebuffer(AdbStream stream)
        {
            uint size = (uint)(Program.Width * Program.Height * 2);
            var header = new MemoryStream();
            Put(new BinaryWriter(header), string.Empty, 1, 16, size, (uint)Program.Width, (uint)Program.Height, 11, 5, 0, 5, 5, 6, 0, 0);
            stream.Write(header.ToArray());
            var pixels = new byte[size];
            for (int i = 0; i < Program.Width * Program.Height; i++)
            {
                int band = i % Program.Width * 3 / Program.Width;
                int color = band == 0 ? 0xF800 : band == 1 ? 0x07E0 : 0x001F;
                pixels[2 * i] = (byte)color;
                pixels[2 * i + 1] = (byte)(color >> 8);
            }

            stream.Write(pixels);
            stream.Close();
        }

        private static void Sync(AdbStream stream)
        {
            byte[] request;
            while ((request = stream.ReadExactly(8)) != null)
            {
                string id = Encoding.ASCII.GetString(request, 0, 4);
                byte[] name = id == "QUIT" ? null : stream.ReadExactly(BitConverter.ToInt32(request, 4));
                if (name == null)
                {
                    break;
                }

                string path = Encoding.UTF8.GetString(name);
                var reply = new MemoryStream();
                var writer = new BinaryWriter(reply);
                Stat stat;
                switch (id)
                {
                    case "LIST":
                        IntPtr dir = Syscall.opendir(path);
                        Dirent entry;
                        while (dir != IntPtr.Zero && (entry = Syscall.readdir(dir)) != null)
                        {
                            if (Syscall.lstat(path + "/" + entry.d_name, out stat) == 0)
                            {
                                byte[] entryName = Encoding.UTF8.GetBytes(entry.d_name);
                                Put(writer, "DENT", (uint)stat.st_mode, (uint)stat.st_size, (uint)stat.st_mtime, (uint)entryName.Length);
                                writer.Write(entryName);
                            }
                        }

                        if (dir != IntPtr.Zero)
                        {
                            Syscall.closedir(dir);
                        }

                        Put(writer, "DONE", 0, 0, 0, 0);
                        break;
                    case "STAT":
                        if (Syscall.lstat(path, out stat) != 0)
                        {
                            stat = new Stat();
                        }

                        Put(writer, "STAT", (uint)stat.st_mode, (uint)stat.st_size, (uint)stat.st_mtime);
                        break;
                    case "RECV":
                        Receive(stream, path, reply, writer);
                        break;
                    case "SEND":
                        if (!Send(stream, path, writer))
                        {
                            return;
                        }

                        break;
                    default:
                        stream.Close();
                        return;
                }

                stream.Write(reply.ToArray());
            }

            stream.Close();
        }

        private static void Receive(AdbStream stream, string path, MemoryStream reply, BinaryWriter writer)
        {
            int fd = Syscall.open(path, OpenFlags.O_RDONLY);
            if (fd < 0)
            {
                Fail(writer, UnixMarshal.GetErrorDescription(Stdlib.GetLastError()));
                return;
            }

            byte[] buffer = new byte[64 * 1024];
            GCHandle pinned = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            long count;
            while ((count = Syscall.read(fd, pinned.AddrOfPinnedObject(), (ulong)buffer.Length)) > 0)
            {
                Put(writer, "DATA", (uint)count);
                writer.Write(buffer, 0, (int)count);
                stream.Write(reply.ToArray());
                reply.SetLength(0);
            }

            Errno errno = Stdlib.GetLastError();
            pinned.Free();
            Syscall.close(fd);
            if (count < 0)
            {
                Fail(writer, UnixMarshal.GetErrorDescription(errno));
                return;
            }

            Put(writer, "DONE", 0);
        }

        // SEND "path,mode", DATA..., DONE mtime: like old adbd, creates missing parent folders, then opens the file.
        private static bool Send(AdbStream stream, string pathAndMode, BinaryWriter writer)
        {
            int comma = pathAndMode.LastIndexOf(',');
            string path = pathAndMode.Substring(0, comma);
            // Masking with 0xfff drops the file-type bits, so a symlink sent with its link mode is
            // written here as a regular file holding the link target; adbd instead creates a
            // symbolic link for such a mode and keeps only the 0777 permission bits.
            var mode = (FilePermissions)(uint.Parse(pathAndMode.Substring(comma + 1)) & 0xfff);
            int fd = Syscall.open(path, OpenFlags.O_WRONLY | OpenFlags.O_CREAT | OpenFlags.O_TRUNC, mode);
            if (fd < 0 && Stdlib.GetLastError() == Errno.ENOENT)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                }
                catch (Exception)
                {
                }

                fd = Syscall.open(path, OpenFlags.O_WRONLY | OpenFlags.O_CREAT | OpenFlags.O_TRUNC, mode);
            }

            string error = fd < 0 ? UnixMarshal.GetErrorDescription(Stdlib.GetLastError()) : null;
            UnixStream file = fd < 0 ? null : new UnixStream(fd);
            byte[] request;
            while ((request = stream.ReadExactly(8)) != null && Encoding.ASCII.GetString(request, 0, 4) == "DATA")
            {
                byte[] data = stream.ReadExactly(BitConverter.ToInt32(request, 4));
                if (data != null && error == null)
                {
                    try
                    {
                        file.Write(data, 0, data.Length);
                    }
                    catch (UnixIOException e)
                    {
                        error = UnixMarshal.GetErrorDescription(e.ErrorCode);
                    }
                }
            }

            if (file != null)
            {
                Syscall.fchmod(fd, mode);
                file.Close();
                if (request != null)
                {
                    long mtime = BitConverter.ToUInt32(request, 4);
                    var times = new Utimbuf { actime = mtime, modtime = mtime };
                    Syscall.utime(path, ref times);
                }
            }

            if (request == null)
            {
                return false;
            }

            if (error != null)
            {
                Fail(writer, error);
            }
            else
            {
                Put(writer, "OKAY", 0);
            }

            return true;
        }

        private static void Fail(BinaryWriter writer, string message)
        {
            byte[] text = Encoding.UTF8.GetBytes(message);
            Put(writer, "FAIL", (uint)text.Length);
            writer.Write(text);
        }

        private static void Put(BinaryWriter writer, string id, params uint[] values)
        {
            writer.Write(Encoding.ASCII.GetBytes(id));
            foreach (uint value in values)
            {
                writer.Write(value);
            }
        }
    }
}
