/*
 * Checks the library's parsing and its end-of-stream handling without adb or the device. Replies
 * come from fixed strings: some are parsed directly, others are sent by a throwaway loopback
 * server that closes its sending side after the bytes. PeerChannel starts that server and opens an
 * AdbChannel to it. PeerCommunication hands out such a channel for every CreateChannelAsync, so
 * the FileSystemService and SyncService built by Files and Sync read the script as if it came from
 * adb. Within and Fault fail the test after 5 seconds, so a read that waits forever shows up as a
 * failure.
 */
namespace TotalAndDroid.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using System.Threading.Tasks;
    using AdbByClr;
    using AdbByClr.BufferPoolService;
    using AdbByClr.Communication;
    using AdbByClr.Device;
    using AdbByClr.FileSystem;
    using AdbByClr.Sync;
    using TotalByClr.Server.Interface.Unix;
    using Xunit;

    public class LibraryRulesTests
    {
        [Fact]
        public void DeviceListLinesGiveSerialAndState()
        {
            string payload = "127.0.0.1:5555\tdevice\nemulator-5554\toffline\n";
            // RemoveEmptyEntries drops the empty piece after the final newline.
            var lines = payload.Split(new[] { "\n", DeviceInfo.Separator }, System.StringSplitOptions.RemoveEmptyEntries);
            // Group 1 is the serial and group 2 the state text; "device" maps to Online and
            // "offline" to Offline.
            var devices = lines.Select(l => DeviceServiceConstants.DeviceListInfoRegEx.Match(l))
                .Select(m => new DeviceInfo(m.Groups[1].Value, m.Groups[2].Value)).ToArray();
            Assert.Equal(new[] { "127.0.0.1:5555", "emulator-5554" }, devices.Select(d => d.SerialNumber).ToArray());
            Assert.Equal(new[] { DeviceState.Online, DeviceState.Offline }, devices.Select(d => d.State).ToArray());
        }

        /// <summary>
        /// The top four bits give the type and the rest the permissions: 0x41ED is 0x4000, the
        /// directory type, plus 0x1ED, octal 755. In 0x43FF the 0x200 bit is the sticky bit, which
        /// shows as the final "t".
        /// </summary>
        [Theory]
        [InlineData(0x41ED, FileType.Directory, "rwxr-xr-x")] // drwxr-xr-x
        [InlineData(0x81A4, FileType.File, "rw-r--r--")] // -rw-r--r--
        [InlineData(0xA1FF, FileType.FileLink, "rwxrwxrwx")] // lrwxrwxrwx
        [InlineData(0x43FF, FileType.Directory, "rwxrwxrwt")] // drwxrwxrwt (sticky)
        public void UnixModeGivesTypeAndPermissions(uint mode, FileType type, string permissions)
        {
            Assert.Equal(type, FileTypeModeHelper.GetFileType(mode));
            Assert.Equal(permissions, new FilePermissions(FileTypeModeHelper.GetFilePermissionsMode(mode)).ToString());
            // GetMode gives back the type bits; only those are compared, since the permissions are
            // checked separately.
            Assert.Equal(mode & 0xF000, FileTypeModeHelper.GetMode(type) & 0xF000);
        }

        [Fact]
        public void FramebufferReplyGivesSizeAndPixels()
        {
            // Each pair holds an offset and a value: offset 8 gets 12, the pixel byte count (2
            // wide * 3 high * 2 bytes); offset 12 gets the width 2 and offset 16 the height 3.
            var header = new byte[52];
            foreach (var field in new[] { new[] { 0, 1 }, new[] { 4, 16 }, new[] { 8, 2 * 3 * 2 }, new[] { 12, 2 }, new[] { 16, 3 } })
            {
                ArrayHelper.Swap32bitsToArray(field[1], header, field[0]);
            }

            var progress = new Progress();
            var receiver = new SreenshotOutputBytesReceiver(CancellationToken.None, progress);
            // 55 bytes are the 52-byte header plus 3 pixel bytes; 9 of the 12 are still missing,
            // so it is not finished.
            receiver.AddOutput(header.Concat(new byte[] { 1, 2, 3 }).ToArray(), 0, 55);
            Assert.False(receiver.Finished);
            // Offset 1 skips the leading 0, so bytes 4 to 12 arrive and complete the 12.
            receiver.AddOutput(new byte[] { 0, 4, 5, 6, 7, 8, 9, 10, 11, 12 }, 1, 9);
            Assert.True(receiver.Finished);
            Assert.Equal(2u, receiver.Width);
            Assert.Equal(3u, receiver.Height);
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12 }, receiver.Buffer.ToArray());
            // The total comes from the header's byte count, and the reported counts add up to the
            // same 12.
            Assert.Equal(12, progress.Total);
            Assert.Equal(12, progress.Done);
            Assert.Equal(OperationResult.Success, receiver.CompleteAdding().Result);
        }

        [Fact]
        public void ReplyReadsEndWhenTheServerClosesEarly()
        {
            // "OK" is shorter than adb's four-byte status, so the read fails once the stream ends.
            // "00" is an incomplete length prefix and gives an empty string. "0005ab" announces 5
            // bytes, but only "ab" arrives, and that is returned.
            Assert.False(Within(() => PeerChannel("OK").ReadAdbReplyAsync()).IOSuccess);
            Assert.Equal(string.Empty, Within(() => PeerChannel("00").ReadToEndWithLenghtPrefix()));
            Assert.Equal("ab", Within(() => PeerChannel("0005ab").ReadToEndWithLenghtPrefix()));
        }

        [Fact]
        public void ListStatShellPullAndPushEndWhenTheDeviceCloses()
        {
            var device = new DeviceInfo("closing", "device");
            // GetTempFileName creates an empty file, which serves as the pull target and the push
            // source and is deleted in the finally block.
            string local = Path.GetTempFileName();
            try
            {
                // Both requests are accepted, then the DENT record is cut short: two bytes instead
                // of its four 32-bit fields. In the next script the fields arrive, but the name
                // announced as 5 bytes is only "ab". STAT is likewise cut after 2 of its 12 bytes.
                Assert.IsType<InvalidOperationException>(Fault(() => Files("OKAYOKAYDENT\x01\x02").GetFileEntriesStatInternal(device, "/x", CancellationToken.None)));
                Assert.IsType<InvalidOperationException>(Fault(() => Files("OKAYOKAYDENT" + new string('\0', 12) + "\x05\0\0\0ab").GetFileEntriesStatInternal(device, "/x", CancellationToken.None)));
                Assert.IsType<InvalidOperationException>(Fault(() => Files("OKAYOKAYSTAT\0\0").GetFileEntryAsync(device, "/x")));
                Assert.True(Within(() => Files("OKAYOKAY# ").RemoveFile(device, "/x")).Is(OperationResult.Failed)); // the shell ends before its prompt
                // DATA announces 10 bytes but 3 arrive; in the next script even the "DATA" id is
                // cut to "DA". Both give ReadError.
                Assert.True(Within(() => Sync("OKAYOKAYDATA\x0a\0\0\0abc").PullFile(device, "/x", local, CancellationToken.None, new System.Progress<int>())).Is(SyncOperationResult.ReadError));
                Assert.True(Within(() => Sync("OKAYOKAYDA").PullFile(device, "/x", local, CancellationToken.None, new System.Progress<int>())).Is(SyncOperationResult.ReadError));
                // After the two acceptances nothing more comes, so the push gets no reply and ends
                // with ReadError.
                Assert.True(Within(() => Sync("OKAYOKAY").PushFile(device, local, "/x", CancellationToken.None, new System.Progress<int>())).Is(SyncOperationResult.ReadError));
            }
            finally
            {
                File.Delete(local);
            }
        }

        [Fact]
        public void CanceledListingStillCompletesItsEntries()
        {
            var cancel = new CancellationTokenSource();
            cancel.Cancel();
            // The token is already canceled before any line arrives; completing gives Canceled,
            // and the added line does not end up in the entries.
            var receiver = new FileListingReceiver(null, cancel.Token);
            receiver.AddLine("-rw-r--r-- 1 root root 5 2020-01-01 00:00 a.txt");
            Assert.Equal(OperationResult.Canceled, Within(() => receiver.CompleteAdding()));
            Assert.Empty(receiver.FileEntires);
        }

        [Fact]
        public void LinkListingLineGivesNameAndTarget()
        {
            // The name group stops before " -> ", and the link group takes the target after it.
            var match = FileSystemConstants.FileListingRegEx.Match("lrwxrwxrwx 1 root root 21 2020-01-01 00:00 sdcard -> /storage/emulated/0");
            Assert.Equal("sdcard", match.Groups["name"].Value);
            Assert.Equal("/storage/emulated/0", match.Groups["link"].Value);
        }

        [Fact]
        public void GroupReadWriteModeIsReadAndWriteOfTheGroup()
        {
            // ReadWriteGroup sets only the group's read and write bits.
            Assert.Equal("---rw----", new UnixFilePermissions(UnixFilePermissionsMode.ReadWriteGroup).ToString());
        }

        private static T Within<T>(Func<Task<T>> call)
        {
            var task = Task.Run(call); // a read that never ends keeps a thread, not the test
            // Wait returns false after 5 seconds, which fails the assert with this message;
            // reading Result rethrows the call's fault wrapped in AggregateException.
            Assert.True(task.Wait(5000), "still waiting after 5 s");
            return task.Result;
        }

        private static Exception Fault(Func<Task> call)
        {
            var task = Task.Run(call);
            // The continuation completes whether the call succeeds or faults, so waiting on it
            // never throws; Fault expects the call to fail and returns the inner exception.
            Assert.True(task.ContinueWith(t => { }).Wait(5000), "still waiting after 5 s");
            return task.Exception.InnerException;
        }

        /// <summary>
        /// A channel to a server that sends these bytes, then closes its side.
        /// </summary>
        private static IAdbChannel PeerChannel(string script)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var endpoint = (IPEndPoint)listener.LocalEndpoint;
            // The server runs in the background and accepts a single connection, so each channel
            // gets its own server.
            listener.AcceptSocketAsync().ContinueWith(t =>
            {
                listener.Stop();
                using (var socket = t.Result)
                {
                    // Each character becomes one byte, so "\x05" is sent as byte 5; this holds for
                    // characters below 256.
                    socket.Send(script.Select(c => (byte)c).ToArray());
                    // After sending, the server closes its side; it then keeps reading until the
                    // client closes, so what the library sends still finds an open socket.
                    socket.Shutdown(SocketShutdown.Send);
                    var rest = new byte[4096];
                    while (socket.Receive(rest) > 0)
                    {
                    }
                }
            });
            var channel = new AdbChannel(new AdbSocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp), BuffersPoolServiceServiceFactory.CreateService(), true);
            // Waits until the connection is made, so the returned channel is open.
            channel.OpenAsync(endpoint).Wait();
            return channel;
        }

        private static FileSystemService Files(string script)
        {
            var communication = new PeerCommunication(script);
            // The file service and its sync service share the same PeerCommunication, so every
            // channel either one opens replays the same script.
            return new FileSystemService(communication, new SyncService(communication, new AdbByClr.Sync.FileSystem(), BuffersPoolServiceServiceFactory.CreateService()), BuffersPoolServiceServiceFactory.CreateService());
        }

        private static SyncService Sync(string script)
        {
            return new SyncService(new PeerCommunication(script), new AdbByClr.Sync.FileSystem(), BuffersPoolServiceServiceFactory.CreateService());
        }

        private class PeerCommunication : CommunicationService
        {
            private readonly string script;

            public PeerCommunication(string script)
                : base(BuffersPoolServiceServiceFactory.CreateService())
            {
                this.script = script;
            }

            /// <summary>
            /// Every call starts a new server that sends the same script.
            /// </summary>
            public override Task<IAdbChannel> CreateChannelAsync()
            {
                return Task.FromResult(PeerChannel(this.script));
            }
        }

        /// <summary>
        /// Records the total it is given and adds up the reported counts.
        /// </summary>
        private class Progress : ITotalProgress<int>
        {
            public int Total;
            public int Done;

            public void SetTotalWork(int totalWork)
            {
                this.Total = totalWork;
            }

            public void Report(int value)
            {
                this.Done += value;
            }
        }
    }
}
