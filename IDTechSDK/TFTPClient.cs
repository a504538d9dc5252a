// TFTP client (RFC 1350, octet mode, block size option RFC 2348) that sends firmware to a networked reader.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace IDTechSDK
{
    /// <summary>
    /// Transfer sets the udp, peer and nextReport fields that Exchange and Report read, so one
    /// instance runs one transfer at a time.
    /// </summary>
    internal class TFTPClient
    {
        internal class Settings
        {
            internal EventHandler<ProgressEventArgs> OnProgress;
            internal TimeSpan ProgressInterval = TimeSpan.FromSeconds(1), ResponseTimeout = TimeSpan.FromSeconds(5);
            /// <summary>
            /// BlockSize is only requested; the size actually used comes from the server's OACK.
            /// Retries counts resends after the first send, so the default of 5 allows six sends
            /// before TimeoutException.
            /// </summary>
            internal int BlockSize = 512, Retries = 5, Ttl = 64;
            internal bool DontFragment;
        }

        internal class ProgressEventArgs : EventArgs
        {
            /// <summary>
            /// During a download TransferSize stays 0 until the final report, which passes
            /// Transferred for both.
            /// </summary>
            internal long Transferred, TransferSize;
            internal ProgressEventArgs(long transferred, long transferSize) { Transferred = transferred; TransferSize = transferSize; }
        }

        private const int RRQ = 1, WRQ = 2, DATA = 3, ACK = 4, ERROR = 5, OACK = 6;
        private readonly Settings settings;
        private UdpClient udp;
        private IPEndPoint peer;
        private DateTime nextReport;

        internal TFTPClient(Settings settings) { this.settings = settings ?? new Settings(); }

        internal void Upload(IPEndPoint server, string remoteFile, Stream source) { Transfer(server, remoteFile, source, false); }

        internal void Download(IPEndPoint server, string remoteFile, Stream target) { Transfer(server, remoteFile, target, true); }

        private void Transfer(IPEndPoint server, string remoteFile, Stream file, bool download)
        {
            using (udp = new UdpClient(server.AddressFamily))
            {
                udp.Client.ReceiveTimeout = (int)settings.ResponseTimeout.TotalMilliseconds;
                udp.Ttl = (short)settings.Ttl;
                if (server.AddressFamily == AddressFamily.InterNetwork) udp.DontFragment = settings.DontFragment;
                // Exchange replaces peer with the source of the first accepted reply, so later
                // packets go to the port the server answered from.
                peer = server;
                nextReport = DateTime.Now;
                // Stays 512 unless the server's OACK names blksize.
                int blockSize = 512;
                long done = 0, size = download ? 0 : file.Length;
                ushort block = 1;
                byte[] packet = Request(download ? RRQ : WRQ, remoteFile);
                // The first reply may come from any port of the server: an OACK, or DATA block 1
                // for a download, or ACK block 0 for an upload.
                byte[] reply = Exchange(packet, true, r => Op(r) == OACK || Op(r) == (download ? DATA : ACK) && Block(r) == (download ? 1 : 0));
                if (Op(reply) == OACK) blockSize = Option(reply, "blksize", 512);
                if (download)
                {
                    // After an OACK, the download must ACK block 0 before the server sends DATA
                    // block 1.
                    if (Op(reply) == OACK) reply = Exchange(Packet(ACK, 0, null, 0), false, r => Op(r) == DATA && Block(r) == 1);
                    while (true)
                    {
                        file.Write(reply, 4, reply.Length - 4);
                        done += reply.Length - 4;
                        packet = Packet(ACK, block, null, 0);
                        // A block shorter than blockSize ends the download. With 512-byte blocks,
                        // a 1000-byte file arrives as 512 then 488 bytes.
                        if (reply.Length - 4 < blockSize) break;
                        Report(done, size, false);
                        // block is a ushort and wraps from 65535 to 0, which Block still matches.
                        ushort next = ++block;
                        reply = Exchange(packet, false, r => Op(r) == DATA && Block(r) == next);
                    }
                    // The final ACK goes out once, since no reply follows it.
                    udp.Send(packet, packet.Length, peer);
                    Report(done, done, true);
                    return;
                }
                byte[] buffer = new byte[blockSize];
                int n;
                // Loops while blocks are full, so a 1024-byte file at 512 bytes per block ends
                // with an empty third block.
                do
                {
                    n = 0;
                    // Read may return fewer bytes than asked, so this keeps reading until the
                    // block is full or the stream ends.
                    for (int r; n < blockSize && (r = file.Read(buffer, n, blockSize - n)) > 0; n += r) { }
                    ushort current = block;
                    Exchange(Packet(DATA, current, buffer, n), false, r => Op(r) == ACK && Block(r) == current);
                    done += n;
                    block++;
                    Report(done, size, n < blockSize);
                } while (n == blockSize);
            }
        }

        // Sends the packet and waits for a reply the filter accepts, sending it again on each timeout.
        private byte[] Exchange(byte[] packet, bool first, Func<byte[], bool> accept)
        {
            for (int attempt = 0; ; attempt++)
            {
                udp.Send(packet, packet.Length, peer);
                try
                {
                    while (true)
                    {
                        IPEndPoint from = new IPEndPoint(peer.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
                        byte[] reply = udp.Receive(ref from);
                        // Stray packets are dropped without resending. Once the transfer port is
                        // known, packets from other ports count as stray.
                        if (!from.Address.Equals(peer.Address) || (!first && from.Port != peer.Port) || reply.Length < 4) continue;
                        // An ERROR packet ends the transfer with IOException.
                        if (Op(reply) == ERROR)
                            throw new IOException("TFTP error " + Block(reply) + ": " + Encoding.ASCII.GetString(reply, 4, reply.Length - 4).TrimEnd('\0'));
                        if (!accept(reply)) continue;
                        peer = from;
                        return reply;
                    }
                }
                catch (SocketException e) when (e.SocketErrorCode == SocketError.TimedOut)
                {
                    // Only timeouts are retried; other socket errors propagate.
                    if (attempt >= settings.Retries) throw new TimeoutException("TFTP: no response from " + peer);
                }
            }
        }

        private void Report(long done, long size, bool last)
        {
            // Sends at most one report per ProgressInterval, but the last report always goes out.
            if (!last && DateTime.Now < nextReport) return;
            nextReport = DateTime.Now + settings.ProgressInterval;
            settings.OnProgress?.Invoke(this, new ProgressEventArgs(done, size));
        }

        private byte[] Request(int op, string file)
        {
            // With BlockSize 1024 and name fw.bin, the body is fw.bin\0octet\0blksize\01024\0. A
            // count of −1 leaves out the block field.
            string text = file + "\0octet\0" + (settings.BlockSize != 512 ? "blksize\0" + settings.BlockSize + "\0" : "");
            return Packet(op, 0, Encoding.ASCII.GetBytes(text), -1);
        }

        // op, then the block number (omitted when count < 0) and count bytes of data (all of it when count < 0).
        private static byte[] Packet(int op, int block, byte[] data, int count)
        {
            // Packet(DATA, 3, buf, 100) gives 104 bytes: 00 03 00 03, then the first 100 bytes of
            // buf. block keeps only its low 16 bits.
            int head = count < 0 ? 2 : 4, n = count < 0 ? data.Length : count;
            byte[] p = new byte[head + n];
            p[1] = (byte)op;
            if (count >= 0) { p[2] = (byte)(block >> 8); p[3] = (byte)block; }
            if (n > 0) Array.Copy(data, 0, p, head, n);
            return p;
        }

        private static int Op(byte[] p) { return p[0] << 8 | p[1]; }

        private static int Block(byte[] p) { return p[2] << 8 | p[3]; }

        private static int Option(byte[] oack, string name, int fallback)
        {
            // The OACK holds NUL-separated name/value pairs after the opcode. The empty part left
            // by the trailing NUL is skipped by the i + 1 bound, and names match regardless of
            // case.
            string[] parts = Encoding.ASCII.GetString(oack, 2, oack.Length - 2).Split('\0');
            for (int i = 0; i + 1 < parts.Length; i += 2)
                if (string.Equals(parts[i], name, StringComparison.OrdinalIgnoreCase)) return int.Parse(parts[i + 1]);
            return fallback;
        }
    }
}

namespace Sollavio
{
    // One TFTP transfer between a local file and the reader, run on a background task by IDTech_device.startTFTP.
    internal class TFTPProcess
    {
        internal IPEndPoint endpoint;
        internal string localFilename, remoteFilename;
        internal bool isDownload;
        internal IDTechSDK.TFTPClient.Settings settings;

        internal void run()
        {
            IDTechSDK.TFTPClient client = new IDTechSDK.TFTPClient(settings);
            // A download creates or truncates the local file first, and transfer exceptions
            // propagate out of run.
            using (FileStream file = isDownload ? File.Create(localFilename) : File.OpenRead(localFilename))
            {
                if (isDownload) client.Download(endpoint, remoteFilename, file);
                else client.Upload(endpoint, remoteFilename, file);
            }
        }
    }
}
