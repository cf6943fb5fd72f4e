// Stands in for adbd's transport: ADB packets (CNXN, OPEN, OKAY, WRTE, CLSE) on one connection from the adb server,
// with several streams at once, each served on its own thread.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading;

namespace AndroidDevice
{
    public class AdbConnection
    {
        public const uint CNXN = 0x4e584e43, OPEN = 0x4e45504f, OKAY = 0x59414b4f, WRTE = 0x45545257, CLSE = 0x45534c43;

        private readonly Stream net;
        private readonly object sendLock = new object();
        private readonly ConcurrentDictionary<uint, AdbStream> streams = new ConcurrentDictionary<uint, AdbStream>();
        private int lastId;

        public AdbConnection(Stream net)
        {
            this.net = net;
            this.MaxData = 256 * 1024;
        }

        public int MaxData { get; private set; }

        public void Run()
        {
            try
            {
                byte[] header;
                // Incoming headers are taken as they come: the magic word is not compared with the
                // command XOR 0xffffffff, whereas adbd drops a packet whose magic does not match.
                while ((header = ReadExactly(this.net, 24)) != null)
                {
                    uint command = BitConverter.ToUInt32(header, 0), arg0 = BitConverter.ToUInt32(header, 4), arg1 = BitConverter.ToUInt32(header, 8);
                    byte[] data = ReadExactly(this.net, BitConverter.ToInt32(header, 12));
                    if (data == null)
                    {
                        break;
                    }

                    AdbStream stream;
                    switch (command)
                    {
                        // CNXN is answered at once with the banner and no AUTH exchange takes
                        // place, unlike a device with adb authentication enabled, whose adbd first
                        // answers with an AUTH token.
                        case CNXN:
                            this.MaxData = (int)Math.Min(arg1, 256 * 1024);
                            var props = Program.ReadProperties();
                            string banner = string.Format("device::ro.product.name={0};ro.product.model={1};ro.product.device={2};", props["ro.product.name"], props["ro.product.model"], props["ro.product.device"]);
                            this.Send(CNXN, 0x01000000, (uint)this.MaxData, Encoding.UTF8.GetBytes(banner));
                            break;
                        // OPEN is served whether or not a CNXN came first, while adbd only opens
                        // streams on a connection that is already online.
                        case OPEN:
                            string service = Encoding.UTF8.GetString(data).TrimEnd('\0');
                            Program.Log("open " + service);
                            Action<AdbStream> handler = Services.Find(service);
                            if (handler == null)
                            {
                                this.Send(CLSE, 0, arg0, null);
                                break;
                            }

                            stream = new AdbStream(this, (uint)Interlocked.Increment(ref this.lastId), arg0);
                            this.streams[stream.LocalId] = stream;
                            this.Send(OKAY, stream.LocalId, arg0, null);
                            new Thread(() =>
                            {
                                try
                                {
                                    handler(stream);
                                }
                                catch (Exception e)
                                {
                                    Program.Log(service + ": " + e.Message);
                                    stream.Close();
                                }
                            }) { IsBackground = true }.Start();
                            break;
                        case OKAY:
                            if (this.streams.TryGetValue(arg1, out stream))
                            {
                                stream.OnOkay();
                            }

                            break;
                        case WRTE:
                            if (this.streams.TryGetValue(arg1, out stream))
                            {
                                stream.OnData(data);
                            }

                            break;
                        case CLSE:
                            if (this.streams.TryRemove(arg1, out stream))
                            {
                                stream.OnClose();
                            }

                            break;
                    }
                }
            }
            catch (IOException)
            {
            }

            foreach (AdbStream stream in this.streams.Values)
            {
                stream.OnClose();
            }

            this.net.Close();
        }

        public void Remove(AdbStream stream)
        {
            AdbStream removed;
            this.streams.TryRemove(stream.LocalId, out removed);
        }

        public void Send(uint command, uint arg0, uint arg1, byte[] data, int offset = 0, int count = -1)
        {
            if (count < 0)
            {
                count = data == null ? 0 : data.Length;
            }

            byte[] packet = new byte[24 + count];
            uint checksum = 0;
            for (int i = 0; i < count; i++)
            {
                checksum += data[offset + i];
            }

            BitConverter.GetBytes(command).CopyTo(packet, 0);
            BitConverter.GetBytes(arg0).CopyTo(packet, 4);
            BitConverter.GetBytes(arg1).CopyTo(packet, 8);
            BitConverter.GetBytes(count).CopyTo(packet, 12);
            BitConverter.GetBytes(checksum).CopyTo(packet, 16);
            BitConverter.GetBytes(command ^ 0xffffffff).CopyTo(packet, 20);
            if (count > 0)
            {
                Array.Copy(data, offset, packet, 24, count);
            }

            lock (this.sendLock)
            {
                try
                {
                    this.net.Write(packet, 0, packet.Length);
                }
                catch (IOException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        public static byte[] ReadExactly(Stream input, int count)
        {
            byte[] buffer = new byte[count];
            int done = 0;
            while (done < count)
            {
                int read = input.Read(buffer, done, count - done);
                if (read <= 0)
                {
                    return null;
                }

                done += read;
            }

            return buffer;
        }
    }

    // One stream of a connection: WRTE data in, WRTE data out (one packet in flight until the peer's OKAY), CLSE.
    public class AdbStream
    {
        private readonly AdbConnection connection;
        private readonly BlockingCollection<byte[]> input = new BlockingCollection<byte[]>();
        private readonly SemaphoreSlim ready = new SemaphoreSlim(1);
        private byte[] rest = new byte[0];
        private int restOffset;
        private volatile bool closed;

        public AdbStream(AdbConnection connection, uint localId, uint remoteId)
        {
            this.connection = connection;
            this.LocalId = localId;
            this.RemoteId = remoteId;
        }

        public uint LocalId { get; private set; }

        public uint RemoteId { get; private set; }

        // The next bytes the peer wrote, or null once it closed.
        public byte[] ReadChunk()
        {
            if (this.restOffset < this.rest.Length)
            {
                byte[] chunk = new byte[this.rest.Length - this.restOffset];
                Array.Copy(this.rest, this.restOffset, chunk, 0, chunk.Length);
                this.restOffset = this.rest.Length;
                return chunk;
            }

            byte[] data;
            return this.input.TryTake(out data, Timeout.Infinite) ? data : null;
        }

        public byte[] ReadExactly(int count)
        {
            byte[] buffer = new byte[count];
            int done = 0;
            while (done < count)
            {
                if (this.restOffset == this.rest.Length)
                {
                    this.rest = this.ReadChunk();
                    this.restOffset = 0;
                    if (this.rest == null)
                    {
                        this.rest = new byte[0];
                        return null;
                    }
                }

                int n = Math.Min(count - done, this.rest.Length - this.restOffset);
                Array.Copy(this.rest, this.restOffset, buffer, done, n);
                this.restOffset += n;
                done += n;
            }

            return buffer;
        }

        public void Write(byte[] data, int offset, int count)
        {
            while (count > 0)
            {
                int n = Math.Min(count, this.connection.MaxData);
                this.ready.Wait();
                if (this.closed)
                {
                    return;
                }

                this.connection.Send(AdbConnection.WRTE, this.LocalId, this.RemoteId, data, offset, n);
                offset += n;
                count -= n;
            }
        }

        public void Write(byte[] data)
        {
            this.Write(data, 0, data.Length);
        }

        public void Close()
        {
            this.ready.Wait();
            if (!this.closed)
            {
                this.OnClose();
                this.connection.Remove(this);
                this.connection.Send(AdbConnection.CLSE, this.LocalId, this.RemoteId, null);
            }
        }

        public void OnData(byte[] data)
        {
            lock (this.input)
            {
                if (!this.closed)
                {
                    this.input.Add(data);
                    this.connection.Send(AdbConnection.OKAY, this.LocalId, this.RemoteId, null);
                }
            }
        }

        public void OnOkay()
        {
            this.ready.Release();
        }

        public void OnClose()
        {
            lock (this.input)
            {
                this.closed = true;
                this.input.CompleteAdding();
            }

            this.ready.Release();
        }
    }
}
