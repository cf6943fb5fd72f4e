namespace TotalAndDroid.Tests
{
    using System.Linq;
    using System.Threading;
    using AdbByClr;
    using AdbByClr.Communication;
    using AdbByClr.Device;
    using AdbByClr.FileSystem;
    using Xunit;

    public class LibraryRulesTests
    {
        [Fact]
        public void DeviceListLinesGiveSerialAndState()
        {
            string payload = "127.0.0.1:5555\tdevice\nemulator-5554\toffline\n";
            var lines = payload.Split(new[] { "\n", DeviceInfo.Separator }, System.StringSplitOptions.RemoveEmptyEntries);
            var devices = lines.Select(l => DeviceServiceConstants.DeviceListInfoRegEx.Match(l))
                .Select(m => new DeviceInfo(m.Groups[1].Value, m.Groups[2].Value)).ToArray();
            Assert.Equal(new[] { "127.0.0.1:5555", "emulator-5554" }, devices.Select(d => d.SerialNumber).ToArray());
            Assert.Equal(new[] { DeviceState.Online, DeviceState.Offline }, devices.Select(d => d.State).ToArray());
        }

        [Theory]
        [InlineData(0x41ED, FileType.Directory, "rwxr-xr-x")] // drwxr-xr-x
        [InlineData(0x81A4, FileType.File, "rw-r--r--")] // -rw-r--r--
        [InlineData(0xA1FF, FileType.FileLink, "rwxrwxrwx")] // lrwxrwxrwx
        [InlineData(0x43FF, FileType.Directory, "rwxrwxrwt")] // drwxrwxrwt (sticky)
        public void UnixModeGivesTypeAndPermissions(uint mode, FileType type, string permissions)
        {
            Assert.Equal(type, FileTypeModeHelper.GetFileType(mode));
            Assert.Equal(permissions, new FilePermissions(FileTypeModeHelper.GetFilePermissionsMode(mode)).ToString());
            Assert.Equal(mode & 0xF000, FileTypeModeHelper.GetMode(type) & 0xF000);
        }

        [Fact]
        public void FramebufferReplyGivesSizeAndPixels()
        {
            var header = new byte[52];
            foreach (var field in new[] { new[] { 0, 1 }, new[] { 4, 16 }, new[] { 8, 2 * 3 * 2 }, new[] { 12, 2 }, new[] { 16, 3 } })
            {
                ArrayHelper.Swap32bitsToArray(field[1], header, field[0]);
            }

            var progress = new Progress();
            var receiver = new SreenshotOutputBytesReceiver(CancellationToken.None, progress);
            receiver.AddOutput(header.Concat(new byte[] { 1, 2, 3 }).ToArray(), 0, 55);
            Assert.False(receiver.Finished);
            receiver.AddOutput(new byte[] { 0, 4, 5, 6, 7, 8, 9, 10, 11, 12 }, 1, 9);
            Assert.True(receiver.Finished);
            Assert.Equal(2u, receiver.Width);
            Assert.Equal(3u, receiver.Height);
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12 }, receiver.Buffer.ToArray());
            Assert.Equal(12, progress.Total);
            Assert.Equal(12, progress.Done);
            Assert.Equal(OperationResult.Success, receiver.CompleteAdding().Result);
        }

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
