// Firmware update (Sollavio.IDTech_device): each engine runs from its public entry on a background task, sends an
// image made here to the reader stand-in and reports through the application's FirmwareUpdateCallback.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using IDTechSDK;
using Sollavio;
using Xunit;

public class FirmwareTests : ReaderTest
{
    /// <summary>
    /// Tests marked TftpFact are skipped when this daemon is not installed.
    /// </summary>
    const string Tftpd = "/usr/sbin/in.tftpd";
    const RETURN_CODE OK = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
    /// <summary>
    /// Callback results in arrival order; every access takes the lock because the engines call back
    /// from their background task.
    /// </summary>
    readonly List<(RETURN_CODE code, byte[] data)> calls = new List<(RETURN_CODE, byte[])>();
    /// <summary>
    /// A fresh temporary directory for each test instance, removed in Dispose.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("fw").FullName;

    /// <summary>
    /// Every test reports through Record, so calls fills whichever entry point starts the update.
    /// </summary>
    public FirmwareTests() { IDT_Device.setFWUpdateCallback(Record, ""); }

    /// <summary>
    /// The data is cloned so the recorded bytes stay as they were when the callback ran.
    /// </summary>
    void Record(IDT_DEVICE_Types type, byte[] data, RETURN_CODE code, string ip) { lock (calls) calls.Add((code, data == null ? null : (byte[])data.Clone())); }

    // The reader the application selected: its model and the interface it is reached by.
    static void Use(IDT_DEVICE_Types type, DEVICE_INTERFACE_Types link = DEVICE_INTERFACE_Types.INTERFACE_ETHERNET) => IDT_Device.setDeviceType(type, link, DEVICE_PROTOCOL_Types.PROTOCOL_P2);

    /// <summary>
    /// Polls every 20 ms under the lock and returns a copy once done holds; past the deadline it
    /// fails and lists the codes seen so far. The condition is tested before the deadline, so a
    /// condition met on the last poll still passes.
    /// </summary>
    List<(RETURN_CODE code, byte[] data)> WaitForCallbacks(Func<List<(RETURN_CODE code, byte[] data)>, bool> done, int seconds)
    {
        for (DateTime end = DateTime.UtcNow.AddSeconds(seconds); ; Thread.Sleep(20))
        {
            lock (calls)
            {
                if (done(calls)) return calls.ToList();
                Assert.True(DateTime.UtcNow < end, "callbacks so far: " + string.Join(", ", calls.Select(c => c.code)));
            }
        }
    }

    static byte[] Image(int length, Action<byte[]> layout = null)
    {
        // A fixed pattern in which the i / 251 term breaks the 256-byte repeat of i * 7, so a
        // chunk taken from the wrong offset is unlikely to match. For example, byte 251 is 251 * 7
        // + 1 = 1758, stored as 222. The layout callback then writes the header fields.
        byte[] image = Enumerable.Range(0, length).Select(i => (byte)(i * 7 + i / 251)).ToArray();
        layout?.Invoke(image);
        return image;
    }

    /// <summary>
    /// Returns fewer bytes than length when the range runs past the end.
    /// </summary>
    static byte[] Part(byte[] data, int start, int length) => data.Skip(start).Take(length).ToArray();
    /// <summary>
    /// The payload pieces are joined in order into one array for grsiP2Command.
    /// </summary>
    static byte[] Frame(int command, int sub, params byte[][] data) => Common.grsiP2Command(command, sub, data.SelectMany(d => d).ToArray());
    /// <summary>
    /// Little-endian: Le(0x10200, 4) gives 00 02 01 00.
    /// </summary>
    static byte[] Le(int value, int count) => Enumerable.Range(0, count).Select(i => (byte)(value >> 8 * i)).ToArray();
    // The reader's reply to a revision request: a reader frame carrying the version text.
    static string Version(string text) => Convert.ToHexString(Frame(0x11, 0, Encoding.ASCII.GetBytes(text)));
    static string Repeat(string reply, int n) => string.Join(",", Enumerable.Repeat(reply, n));
    /// <summary>
    /// Replies are split on commas, so one string from Repeat can hold many; each goes to
    /// Reader.Reply as its own answer.
    /// </summary>
    void Replies(params string[] replies) => Reader.Reply(string.Join(",", replies).Split(','));

    [Fact]
    public void IdgTextImageSendsEveryLineThenClosesTheUpdate()
    {
        Use(IDT_DEVICE_Types.VP3300);
        string[] lines = Enumerable.Range(0, 17).Select(k => $"DATA = {k:X2}010004{k:X2}{k:X2}{k:X2}{k:X2}").ToArray();
        // Two tagged lines come before the seventeen DATA lines and one after, all with CRLF
        // endings.
        string text = "5F12 = 5F12000401020304\r\n5F13 = 5F13000411121314\r\n" + string.Join("\r\n", lines) + "\r\n5F15 = 5F15000421222324\r\n";
        string ack = "000000" + new string('0', 30);   // 18 bytes, status byte [2] = 0
        // One acknowledgement for each of the 23 commands counted below.
        Replies(Repeat(ack, 23));
        // Padding with newlines takes the text past the size check that refuses 511 bytes.
        Assert.Equal(RETURN_CODE.noERROR, IDTech_device.device_updateDeviceFirmware(Encoding.UTF8.GetBytes(text.PadRight(600, '\n')), ""));
        var got = WaitForCallbacks(c => c.Any(x => x.code == RETURN_CODE.RETURN_CODE_FIRMWARE_UPDATE_SUCCESS3), 45);

        // Expected order: NO_RESPONSE_DATA, one INPROCESS per DATA line, then the two success
        // codes.
        Assert.Equal(new[] { RETURN_CODE.RETURN_CODE_NO_RESPONSE_DATA }.Concat(Enumerable.Repeat(RETURN_CODE.RETURN_CODE_FIRMWARE_UPDATE_INPROCESS, 17))
            .Concat(new[] { RETURN_CODE.RETURN_CODE_FIRMWARE_UPDATE_SUCCESS2, RETURN_CODE.RETURN_CODE_FIRMWARE_UPDATE_SUCCESS3 }), got.Select(c => c.code));
        Assert.Equal(new byte[] { 0, 16, 0, 13 }, got[17].data);
        List<byte[]> sent = Reader.Received;
        Assert.Equal(23, sent.Count);
        Assert.Equal("A126", Convert.ToHexString(sent[0]));
        Assert.Equal("FF310300030201FF3103", Convert.ToHexString(sent[1]));
        // The 5F12 line is not sent as written: it goes out as four zero bytes, its length 0004
        // and the first two value bytes. 5F15 goes out the same way at sent[21], while 5F13 goes
        // out whole.
        Assert.Equal("0000000000040102", Convert.ToHexString(sent[2]));
        Assert.Equal("5F13000411121314", Convert.ToHexString(sent[3]));
        // Substring(7) drops "DATA = ", leaving the hex that each line sends.
        for (int k = 0; k < 17; k++) Assert.Equal(lines[k].Substring(7), Convert.ToHexString(sent[4 + k]));
        Assert.Equal("0000000000042122", Convert.ToHexString(sent[21]));
        Assert.Equal("FF310200303101", Convert.ToHexString(sent[22]));
    }

    [Fact]
    public void NeoIIImageGoesOutIn512ByteChunksOverTheNetworkLink()
    {
        Use(IDT_DEVICE_Types.IDT_DEVICE_NEO2, DEVICE_INTERFACE_Types.INTERFACE_WIFI);
        // [0..3] load address, [18..19] version, [22] + [23] * 65536 data size, [24..29] loader parameters, data from 30, 3 closing bytes.
        byte[] image = Image(30 + 65536 + 3, i => { i[0] = 0; i[1] = 1; i[2] = 0; i[3] = 0; i[22] = 0; i[23] = 1; });
        string ack = "21030000000000";   // the network acknowledgement: byte [6] = 0
        // The version answer (length 0000000C, twelve ASCII bytes) is followed by 131
        // acknowledgements: two for loader frames, 128 for chunks and one for the closing frame.
        Replies("0000" + "0000000C" + Convert.ToHexString(Encoding.ASCII.GetBytes("NEO2 SREDKEY")), Repeat(ack, 2 + 128 + 1));
        Assert.Equal(RETURN_CODE.noERROR, IDTech_device.device_updateDeviceFirmware(image, ""));
        var got = WaitForCallbacks(c => c.Count == 6, 20);

        Assert.Equal(new[] { OK, OK, OK, OK, RETURN_CODE.RETURN_CODE_NO_RESPONSE, OK }, got.Select(c => c.code));
        for (int p = 0; p < 4; p++) Assert.Equal(new byte[] { 0x0A, (byte)(p + 1) }, got[p].data);
        List<byte[]> sent = Reader.Received;
        // The size 0 + 1 * 65536 gives 128 chunks of 512, so there are 132 commands: the version
        // request and the 131 acknowledged frames.
        Assert.Equal(1 + 2 + 128 + 1, sent.Count);
        Assert.Equal(Frame(0x09, 0x20), sent[0]);
        // The first loader frame carries image bytes 24 to 26; the second carries 27 to 29,
        // followed by 24 to 26 again.
        Assert.Equal(Frame(0x21, 0x03, new byte[] { 0, 0x61, 0, 0 }, Part(image, 24, 3)), sent[1]);
        Assert.Equal(Frame(0x21, 0x03, new byte[] { 0x30 }, Part(image, 27, 3), Part(image, 24, 3)), sent[2]);
        // Image bytes 0 to 3 (00 01 00 00), read high byte first, give load address 0x10000. Chunk
        // k goes out with 0x10000 + 512k written low byte first, so chunk 127 names 0x1FE00.
        for (int k = 0; k < 128; k++) Assert.Equal(Frame(0x21, 0x03, Le(0x10000 + 512 * k, 4), Part(image, 30 + 512 * k, 512)), sent[3 + k]);
        // The three bytes after the data close the image.
        Assert.Equal(Frame(0x21, 0x03, new byte[] { 0x0B, 0x0B, 0x0B, 0x0B }, Part(image, 30 + 65536, 3)), sent[131]);
    }

    [Fact]
    public void UniPay1050BootFileSendsBothHeadersEveryBlockAndTheRest()
    {
        Use(IDT_DEVICE_Types.idtUniPayII1050, DEVICE_INTERFACE_Types.INTERFACE_WIFI);
        // 645 bytes: 256 of headers, three 128-byte blocks and five bytes left over.
        byte[] image = Image(256 + 3 * 128 + 5);
        string path = Path.Combine(dir, "boot.bin");
        File.WriteAllBytes(path, image);
        string ack = "EE0200000000";   // the network acknowledgement: byte [5] = 0
        // Version 05.10.005 takes this block-by-block route; seven acknowledgements follow, for
        // the seven frames after the version request.
        Replies(Version("RT1050 05.10.005"), Repeat(ack, 7));
        Assert.Equal(RETURN_CODE.noERROR, IDTech_device.device_updateFirmwareType(path, FIRMWARE_TYPE.BOOT_FW, Record, ""));
        var got = WaitForCallbacks(c => c.Count == 5, 10);

        Assert.All(got, c => Assert.Equal(OK, c.code));
        // Each block reports its number out of the three.
        for (int k = 0; k < 3; k++) Assert.Equal(new byte[] { 0, (byte)(k + 1), 3 }, got[k].data);
        List<byte[]> sent = Reader.Received;
        Assert.Equal(8, sent.Count);
        Assert.Equal(Frame(0x11, 0), sent[0]);
        // The opening frame states the whole file length, low byte first.
        Assert.Equal(Frame(0xEE, 0x00, new byte[] { 1 }, Le(image.Length, 4), new byte[1]), sent[1]);
        // The first 256 bytes go out as two 128-byte header blocks, marked 7 and 8.
        Assert.Equal(Frame(0xEE, 2, new byte[] { 1, 7, 0, 0 }, Part(image, 0, 128), new byte[1]), sent[2]);
        Assert.Equal(Frame(0xEE, 2, new byte[] { 1, 8, 0, 0 }, Part(image, 128, 128), new byte[1]), sent[3]);
        // Block k is marked 8192 + k, low byte first: 00 20, 01 20, 02 20.
        for (int k = 0; k < 3; k++) Assert.Equal(Frame(0xEE, 2, new byte[] { 1, 0xAA }, Le(8192 + k, 2), Part(image, 256 + 128 * k, 128)), sent[4 + k]);
        // The last five bytes, from offset 640, go out without a block mark.
        Assert.Equal(Frame(0xEE, 2, new byte[] { 1 }, Part(image, 640, 5)), sent[7]);
    }

    [Fact]
    public void NgaImageSendsBothHeadersEveryBlockAndTheClosingBlock()
    {
        Use(IDT_DEVICE_Types.NGA);
        // [0..1] id, [3] algorithm, [4] 02 = CRC, [5..6] data size 1025, [7] block size 2 * 256, [8..11] address,
        // [12..13] progress id; headers at 2048 and 4096, three 512-byte blocks from 4160, closing 64 bytes.
        byte[] image = Image(4160 + 3 * 512 + 64, i => { i[0] = 0x4E; i[1] = 0x47; i[3] = 1; i[4] = 2; i[5] = 0x01; i[6] = 0x04; i[7] = 2; i[8] = 0; i[9] = 1; i[10] = 0x20; i[11] = 0; i[12] = 0x0C; i[13] = 0x0D; });
        // Nine replies for the nine commands checked below.
        Replies("5700", "06", "06008001", Repeat("06", 6));
        Assert.Equal(RETURN_CODE.noERROR, IDTech_device.device_updateFirmware(image, "nga.bin", 0, null, ""));
        var got = WaitForCallbacks(c => c.Any(x => x.code == RETURN_CODE.RETURN_CODE_DO_SUCCESS_MSR), 10);

        Assert.Equal(new[] { OK, OK, OK, OK, RETURN_CODE.RETURN_CODE_DO_SUCCESS_MSR }, got.Select(c => c.code));
        // Each progress report carries the id from image bytes 0 and 1 and the progress id from
        // bytes 12 and 13.
        for (int k = 0; k < 3; k++) Assert.Equal(new byte[] { 0x4E, 0x47, 0x0C, 0x0D, (byte)((k + 1) * 2), 0 }, got[k].data);
        List<byte[]> sent = Reader.Received;
        Assert.Equal(9, sent.Count);
        // The first two commands are all zeros, 64 and 1200 bytes long.
        Assert.Equal(new byte[64], sent[0]);
        Assert.Equal(new byte[1200], sent[1]);
        Assert.Equal("7301230F706A6300", Convert.ToHexString(sent[2]));
        // The headers at 2048 and 4096 follow a five-byte prefix, which ends in 10 for the first
        // and 11 for the second.
        Assert.Equal(new byte[] { 0x7F, 4, 0, 0x10, 0x10 }.Concat(Part(image, 2048, 64)), sent[3].Take(69));
        Assert.Equal(new byte[] { 0x7F, 4, 0, 0x10, 0x11 }.Concat(Part(image, 4096, 64)), sent[4].Take(69));
        for (int k = 0; k < 3; k++)
            Assert.Equal(new byte[] { 0, 0, 0, 0, 0, 0x28 }.Concat(Le(0x12000 + 512 * k, 4)).Concat(Part(image, 4160 + 512 * k, 512)), sent[5 + k].Take(522));
        // The closing block carries the last 64 image bytes.
        Assert.Equal(new byte[] { 0x7F, 1, 0, 5 }.Concat(Part(image, 4160 + 3 * 512, 64)), sent[8].Take(68));
    }

    [Fact]
    public void Vp8800ImageStreamsAsTaggedPacketsThenFinishes()
    {
        Use(IDT_DEVICE_Types.IDT_DEVICE_VP8800);
        byte[] image = Image(9 * 64 + 24);
        Assert.Equal(RETURN_CODE.noERROR, IDTech_device.device_updateDeviceFirmware(image, ""));
        // The first ten commands need no reply, so the test waits for them before queuing the two
        // answers for the closing commands.
        Assert.True(Reader.WaitForCommands(10, 10000));
        Replies("0000", "0000");
        Reader.Push("0000");   // the reader's word that the image is in
        var got = WaitForCallbacks(c => c.Count == 33, 10);

        Assert.All(got, c => Assert.Equal(RETURN_CODE.noERROR, c.code));
        Assert.Equal(new byte[] { 0, 0, 29, 30 }, got[29].data);
        List<byte[]> sent = Reader.Received;
        Assert.Equal(12, sent.Count);
        Assert.Equal(Frame(0x06, 0x02).Concat(new byte[48]), sent[0]);
        // Each packet is 63 image bytes, zero-padded when short, then a tag byte: F2 first, F1 in
        // the middle, F3 last.
        byte[] Packet(int start, int length, byte tag) => Part(image, start, length).Concat(new byte[64 - length]).Take(63).Append(tag).ToArray();
        Assert.Equal(Packet(62, 64, 0xF2), sent[1]);
        for (int b = 2; b < 9; b++) Assert.Equal(Packet(b * 64 - 2, 64, 0xF1), sent[b]);
        Assert.Equal(Packet(9 * 64 - 2, 24, 0xF3), sent[9]);
        // Two frames close the transfer after the packets.
        Assert.Equal(Frame(0x06, 0x03), sent[10]);
        Assert.Equal(Frame(0x06, 0x01), sent[11]);
    }

    public sealed class TftpFactAttribute : FactAttribute
    {
        /// <summary>
        /// Setting Skip in the constructor makes xUnit report the test as skipped instead of
        /// running it.
        /// </summary>
        public TftpFactAttribute() { if (!File.Exists(Tftpd)) Skip = Tftpd + " is missing: install the Debian package tftpd-hpa"; }
    }

    [TftpFact]
    public void OldNetworkBootFirmwareGoesByTftpThenTheReaderIsReconnected()
    {
        Use(IDT_DEVICE_Types.idtUniPayII1050);
        byte[] image = Image(2 * 2048 + 1);
        // root is the directory the server serves and writes the upload into.
        string path = Path.Combine(dir, "boot.bin"), root = Directory.CreateDirectory(Path.Combine(dir, "server")).FullName;
        File.WriteAllBytes(path, image);
        // The TFTP server on the reader's side listens on UDP at the reader's address and port.
        using Process server = Process.Start(Tftpd, $"-L -a 127.0.0.1:{Reader.Port} -c -s -u root {root}");
        try
        {
            // Gives the server time to bind its port before the upload starts.
            Thread.Sleep(300);
            // Boot version 05.08.100 takes the TFTP route; the 00 answers the second command.
            Replies(Version("RT1050 05.08.100"), "00");
            // This route returns SDK_STILL_PROCESSING rather than noERROR.
            Assert.Equal(RETURN_CODE.SDK_STILL_PROCESSING, IDTech_device.device_updateFirmwareType(path, FIRMWARE_TYPE.BOOT_FW, Record, Reader.Address));
            var got = WaitForCallbacks(c => c.Any(x => x.code == RETURN_CODE.DEVICE_SUCCESSFUL_FW_UPDATE), 60);

            Assert.Equal(new[] { RETURN_CODE.DEVICE_STARTING_FW_UPDATE, RETURN_CODE.DEVICE_FINISHED_FW_UPDATE }, got.Take(2).Select(c => c.code));
            Assert.All(got.Skip(2).SkipLast(2), c => Assert.Equal(RETURN_CODE.DEVICE_FW_UPDATE_PROGRESS, c.code));
            Assert.Equal(new byte[] { 0, 4, 0, 8 }, got[2].data);
            Assert.Equal(new byte[] { 0, 8, 0, 8 }, got[got.Count - 3].data);
            Assert.Equal(new[] { RETURN_CODE.DEVICE_FINISHED_FW_UPDATE, RETURN_CODE.DEVICE_SUCCESSFUL_FW_UPDATE }, got.TakeLast(2).Select(c => c.code));
            // The file received on the reader's side equals the image byte for byte.
            Assert.Equal(image, File.ReadAllBytes(Path.Combine(root, "boot.bin")));
            Assert.Equal(Frame(0x11, 0), Command(0));
            // After the version request, the engine sends eight zero bytes.
            Assert.Equal(new byte[8], Command(1));
            string version = "";   // the link to the reader was opened again
            Replies(Version("RT1050 05.10.005"));
            Assert.Equal(OK, IDTech_device.device_getRT1050FirmwareVersion(ref version, ""));
            Assert.Equal("RT1050 05.10.005", version);
            Assert.Equal(IDT_DEVICE_Types.idtUniPayII1050, IDT_Device.getDeviceType());   // reconnected as the reader it was

            // Again, and the reader reports a failure (status 07) after the upload.
            lock (calls) calls.Clear();
            Replies(Version("RT1050 05.08.100"), "00");
            Assert.Equal(RETURN_CODE.SDK_STILL_PROCESSING, IDTech_device.device_updateFirmwareType(path, FIRMWARE_TYPE.BOOT_FW, Record, Reader.Address));
            // Waiting for both FINISHED callbacks makes the pushed status arrive after the upload.
            WaitForCallbacks(c => c.Count(x => x.code == RETURN_CODE.DEVICE_FINISHED_FW_UPDATE) == 2, 60);
            Reader.Push(Convert.ToHexString(Frame(0x11, 0x07)));
            got = WaitForCallbacks(c => c.Any(x => x.code == RETURN_CODE.ERROR_FAILURE_BASE), 10);
            // The failure callback carries the status byte from the pushed frame.
            Assert.Equal(new byte[] { 7 }, got.Last().data);
        }
        finally { server.Kill(); }
    }

    [Fact]
    public void AReaderRefusalEndsTheUpdateWithItsCode()
    {
        // NGA: the second block is refused (01 05).
        Use(IDT_DEVICE_Types.NGA);
        byte[] image = Image(4160 + 3 * 512 + 64, i => { i[3] = 1; i[4] = 2; i[5] = 0x01; i[6] = 0x04; i[7] = 2; });
        // Seven replies: the first six commands are accepted, and the seventh, the second data
        // block, gets 01 05.
        Replies("5700", "06", "06008001", "06", "06", "06", "0105");
        Assert.Equal(RETURN_CODE.noERROR, IDTech_device.device_updateFirmware(image, "nga.bin", 0, null, ""));
        var got = WaitForCallbacks(c => c.Count == 2, 10);
        Assert.Equal(new[] { OK, (RETURN_CODE)0x0105 }, got.Select(c => c.code));
        // Nothing is sent after the refused block.
        Assert.Equal(7, Reader.Received.Count);

        // IDG: the reader refuses the update command (status 01, code 22): no resume follows.
        lock (calls) calls.Clear();
        Use(IDT_DEVICE_Types.VP3300);
        // The answer to A126 carries status 01 and code 22.
        Replies("A126" + "0122" + new string('0', 28));
        string text = string.Concat(Enumerable.Range(0, 17).Select(k => "DATA = 00000001FF\n"));
        Assert.Equal(RETURN_CODE.noERROR, IDTech_device.device_updateDeviceFirmware(Encoding.UTF8.GetBytes(text.PadRight(512)), ""));
        got = WaitForCallbacks(c => c.Count == 2, 5);
        // The code is 0x22 + 4096 = 4130, which is 0x1022.
        Assert.Equal(new[] { RETURN_CODE.RETURN_CODE_NO_RESPONSE_DATA, (RETURN_CODE)(0x22 + 4096) }, got.Select(c => c.code));

        // Boot firmware 05.09.000 to 05.10.002 cannot be updated over the network.
        Use(IDT_DEVICE_Types.idtUniPayII1050);
        File.WriteAllBytes(Path.Combine(dir, "boot.bin"), Image(600));
        // 05.09.500 lies in the refused range, so the call fails at once.
        Replies(Version("RT1050 05.09.500"));
        Assert.Equal(RETURN_CODE.UNSUPPORTED_DEVICE_CONNECTION_ERR, IDTech_device.device_updateFirmwareType(Path.Combine(dir, "boot.bin"), FIRMWARE_TYPE.BOOT_FW, Record, Reader.Address));

        // VP8800: the reader never says that the image is in (12 s), though it answers the commands after it.
        lock (calls) calls.Clear();
        Use(IDT_DEVICE_Types.IDT_DEVICE_VP8800);
        // Counting the earlier commands makes the wait target the ten new ones.
        int before = Reader.Received.Count;
        Assert.Equal(RETURN_CODE.noERROR, IDTech_device.device_updateDeviceFirmware(Image(9 * 64 + 24), ""));
        Assert.True(Reader.WaitForCommands(before + 10, 10000));
        Replies("0000", "0000");
        // Twenty seconds covers the engine's twelve-second wait; the 33rd report is the timeout.
        got = WaitForCallbacks(c => c.Count == 33, 20);
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_TIMEOUT, got[32].code);

        // NEO II on the network: a chunk's acknowledgement comes in two parts of three bytes in all, twice.
        lock (calls) calls.Clear();
        Use(IDT_DEVICE_Types.IDT_DEVICE_NEO2, DEVICE_INTERFACE_Types.INTERFACE_WIFI);
        Replies("0000" + "0000000C" + Convert.ToHexString(Encoding.ASCII.GetBytes("NEO2 SREDKEY")), Repeat("21030000000000", 2), Repeat("2103|00", 2));
        // Byte [22] = 200 with [23] = 0 gives 200 data bytes.
        Assert.Equal(RETURN_CODE.noERROR, IDTech_device.device_updateDeviceFirmware(Image(30 + 512 + 3, i => i[22] = 200), ""));
        // The split acknowledgement makes the first callback DO_FAIL.
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_FAIL, WaitForCallbacks(c => c.Count > 0, 10)[0].code);
    }

    [Fact]
    public void InputMistakesAreRefusedBeforeAnythingIsSent()
    {
        // 511 bytes is below the accepted size.
        Assert.Equal(RETURN_CODE.err_INVALID_PARAMETERS, IDTech_device.device_updateDeviceFirmware(new byte[511], ""));
        Assert.Equal(RETURN_CODE.PARAMETER_ERROR, IDTech_device.device_updateFirmwareType("", FIRMWARE_TYPE.DEVICE_FW, Record, ""));
        string path = Path.Combine(dir, "small.bin");
        File.WriteAllBytes(path, new byte[511]);
        Assert.Equal(RETURN_CODE.err_INVALID_PARAMETERS, IDTech_device.device_updateFirmwareType(path, FIRMWARE_TYPE.FIRMWARE_TYPE_BOOT_BOOTLOADER, Record, ""));
        // Gives any background task time to send or call back, so the empty checks below mean
        // something.
        Thread.Sleep(200);
        Assert.Empty(Reader.Received);
        Assert.Empty(calls);
    }

    public override void Dispose()
    {
        Thread.Sleep(500);   // an engine's last step (resetting the SDK status) runs just after its final callback
        // Unregistering keeps later tests from reporting into this instance's list.
        IDT_Device.setFWUpdateCallback(null, "");
        IDTechComm.commandTimeoutValue = 0;   // the NEO II and 1050 engines leave their own command timeout behind
        base.Dispose();
        // Deleted recursively after base.Dispose, together with the images written here.
        Directory.Delete(dir, true);
    }
}
