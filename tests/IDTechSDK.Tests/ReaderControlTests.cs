// Reader control from the device class: lights and sound, card-removal watch, power and schedule,
// the reader log, its file system, and raw and pass-through commands.
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using IDTechSDK;
using Sollavio;
using Xunit;

/// <summary>
/// Replies are queued as hex strings and used in call order, and Sent(n) returns the n-th command
/// as hex so it can be compared with frames built by Common.
/// </summary>
public class ReaderControlTests : ReaderTest
{
    const RETURN_CODE OK = RETURN_CODE.RETURN_CODE_DO_SUCCESS;

    /// <summary>
    /// Z(n) is n zero bytes written as hex, so Z(32) is 64 '0' characters.
    /// </summary>
    static string Z(int n) => new string('0', 2 * n);
    static string Ascii(string s) => Convert.ToHexString(Encoding.ASCII.GetBytes(s));
    /// <summary>
    /// The expected P2 frame is built with the library's own Common.grsiP2Command, so the checks
    /// test which command and data were chosen rather than the framing.
    /// </summary>
    static string P2(int cmd, int sub, string data = null) => Convert.ToHexString(Common.grsiP2Command(cmd, sub, data == null ? null : ReaderStandIn.Hex(data)));
    string Sent(int n) => Convert.ToHexString(Command(n));

    /// <summary>
    /// The test clears the file-transfer callback and the static LED state it may have changed
    /// before the base closes the devices, because static library state outlives each test.
    /// </summary>
    public override void Dispose()
    {
        IDT_Device.setFileTransferCallback(null);
        IDT_Device._ledStatus = 0;
        base.Dispose();
    }

    [Fact]
    public void LightsAndSoundCommandsSucceed()
    {
        // There are fourteen replies, one per call in array order, since C# evaluates an array
        // initializer from left to right; the two yellow LED calls and buzzerOnOff take 32 zero
        // bytes, and setBuzzerLED takes 11.
        Reader.Reply("00", "0000", Z(32), Z(32), Z(32), "000000", "00", "00", "00", Z(11), "00", "0000", "0000", "0053");
        RETURN_CODE[] results =
        {
            IDTech_device.device_controlLED(1, 2), IDTech_device.device_controlIndicator(1, true),
            IDTech_device.device_onYellowLED(), IDTech_device.device_offYellowLED(), IDTech_device.device_buzzerOnOff(),
            IDTech_device.device_sendBeep(1), IDTech_device.device_controlBeeperEnable(true), IDTech_device.device_controlBeep(0, 1000, 100),
            IDTech_device.device_controlLED_ICC(1, 500), IDTech_device.device_setBuzzerLED(1, 1, true), IDTech_device.device_buzzer(),
            IDTech_device.device_disBlueLED(), IDTech_device.device_enaBlueLED(new byte[] { 1 }),
            IDTech_device.device_controlUserInterface(new byte[] { 0x00, 0x64, 0x01, 0x00, 0x03 }),
        };
        Assert.All(results, r => Assert.Equal(OK, r));
        Assert.Equal(14, Reader.Received.Count);
        // controlLED(1, 2) sends its two arguments as the data bytes 01 02 under command C5 02.
        Assert.Equal(P2(0xC5, 0x02, "0102"), Sent(0));
        // device_buzzer, the eleventh call, sends a bare 03 0C frame that carries no data.
        Assert.Equal(P2(0x03, 0x0C), Sent(10));
        // device_enaBlueLED sends its array as the raw byte 01, without a P2 frame around it.
        Assert.Equal("01", Sent(12));
        // The five bytes of the user-interface array go out unchanged as the data of command 53
        // 00.
        Assert.Equal(P2(0x53, 0x00, "0064010003"), Sent(13));
    }

    [Fact]
    public void CardRemovalWatchTellsTheApplication()
    {
        List<IDTTransactionData> heard = new List<IDTTransactionData>();
        IDT_Device.setCallback((state, data, card, emv, code, ip) => { if (state == DeviceState.ICC) heard.Add(card); });
        IDT_Device._ledStatus = 1;   // the chip-card LED is lit: nothing in the project sets this state
        // blink the LED, card still in (status byte 12 = 01), card gone (00), LED back on
        Reader.Reply("00", Z(12) + "01", Z(13), "00");
        // The asserts come straight after this call with no wait, so the watch has already run
        // through all four exchanges and the callback has already fired by the time it returns.
        IDTech_device.device_listenForCardRemoval();
        Assert.Equal(EVENT_NOTIFICATION_Types.ICC_CARD_REMOVED, Assert.Single(heard).Notification);
        // Removing the card also resets the static LED state to 0.
        Assert.Equal(0, IDT_Device._ledStatus);
        Assert.Equal(4, Reader.Received.Count);
    }

    [Fact]
    public void PowerCommandsAndRebootReconnect()
    {
        // The five replies answer standby, stop, sleep time, low power and reboot; the reboot
        // reply is a framed reply that carries 0F 00.
        Reader.Reply(Z(32), "00", "00", "00", "5669564F746563683200" + "0F00" + Z(2));
        Assert.Equal(OK, IDTech_device.device_enterStandbyMode(""));
        // Standby is recorded per reader address in IDT_Device.StandbyDictionary.
        Assert.True(IDT_Device.StandbyDictionary[Reader.Address]);
        Assert.Equal(OK, IDTech_device.device_enterStopMode());
        Assert.Equal(OK, IDTech_device.device_setSleepModeTime(30));
        Assert.Equal(OK, IDTech_device.device_lowPowerMode(true, true));
        Assert.Equal(OK, IDTech_device.device_rebootDevice());
        Assert.Equal(P2(0x01, 0x0F), Sent(4));
        // the reader is found again at its address and keeps its type
        Reader.Reply("00");
        Assert.Equal(OK, IDTech_device.device_controlLED(1, 1));
        Assert.Equal(IDT_DEVICE_Types.IDT_DEVICE_NEO2, IDT_Device.getDeviceType());
        Reader.Reply("00");   // a lone 00 acknowledges the reset; no address given: no reconnect
        Assert.Equal(OK, IDTech_device.device_rebootDevice(null));
    }

    [Fact]
    public void SelfCheckTimeIsSetAndReadBack()
    {
        // A Z(12) reply gives SC_OK, which is a different success code from the DO_SUCCESS the
        // other calls return.
        Reader.Reply(Z(12));
        Assert.Equal(RETURN_CODE.SC_OK, IDTech_device.device_setSelfCheckTime(2, 30, ""));
        // Hours and minutes go out as bytes whose hex digits are the decimal values, so 2 h 30 min
        // becomes 02 30, followed by 14 zero bytes.
        Assert.Equal(P2(0x01, 0x09, "0230" + Z(14)), Sent(0));
        Reader.Reply(Z(12));
        Assert.Equal(RETURN_CODE.SC_OK, IDTech_device.device_setSelfCheckTime(2, 30, null));   // no address: no reconnect
        byte hours = 0, minutes = 0;
        // The time comes after 13 zero bytes and is read the same way, so 07 45 gives 7 h 45 min.
        Reader.Reply(Z(13) + "0745");
        Assert.Equal(OK, IDTech_device.device_getSelfCheckTime(ref hours, ref minutes, ""));
        Assert.Equal(P2(0x01, 0x0A), Sent(2));
        Assert.Equal((7, 45), (hours, minutes));
    }

    [Fact]
    public void LogIsReadClearedAndEnabled()
    {
        List<string> lines = new List<string>();
        ManualResetEventSlim done = new ManualResetEventSlim();
        // The log reply is a prefix, a | and the log text; each CRLF-ended line reaches the
        // callback on its own, and the test waits for the second line.
        Reader.Reply("0000|" + Ascii("10:01 boot\r\n10:02 card read\r\n"));
        Assert.Equal(OK, IDTech_device.device_logRead(line => { lines.Add(line); if (lines.Count == 2) done.Set(); }, ""));
        Assert.True(done.Wait(5000));
        Assert.Equal(new[] { "10:01 boot", "10:02 card read" }, lines);
        Reader.Reply("00000000", "00000000");
        Assert.Equal(OK, IDTech_device.device_logClear(""));
        Assert.Equal(OK, IDTech_device.device_logEnable(true, ""));
        // Clear and enable are sent as the single bytes 74 and 5F, without a P2 frame.
        Assert.Equal("74", Sent(1));
        Assert.Equal("5F", Sent(2));
    }

    [Fact]
    public void FileIsSentInPacketsWithProgress()
    {
        // The file is 9740 bytes of counting values, so each packet's content can be checked as a
        // slice of it.
        byte[] file = new byte[9740];
        for (int i = 0; i < file.Length; i++) file[i] = (byte)i;
        List<string> progress = new List<string>();
        ManualResetEventSlim done = new ManualResetEventSlim();
        IDT_Device.setFileTransferCallback((type, data, code, ip) =>
        {
            // Progress can be reported from another thread, so the list is locked and the wait
            // ends on the fourth entry.
            lock (progress) { progress.Add((int)code + ":" + Convert.ToHexString(data)); if (progress.Count == 4) done.Set(); }
        });
        // There are three 9-byte zero replies, one for each of the three commands the transfer
        // sends.
        Reader.Reply(Z(9), Z(9), Z(9));
        Assert.Equal(OK, IDTech_device.device_transferFile("A.BIN", file, ""));
        Assert.True(done.Wait(5000));
        Assert.Equal(new[] { "0:020001", "0:000001", "0:000002", "0:000004" }, progress);
        // Packet 0000 carries the name, the total size 9740 and the first 9737 bytes, and packet
        // 0001 carries the remaining 3, since 9737 + 3 = 9740.
        Assert.Equal(P2(0x41, 0x02, Ascii("A.BIN,9740,0000,") + Convert.ToHexString(file, 0, 9737)), Sent(1));
        Assert.Equal(P2(0x41, 0x02, Ascii("A.BIN,9740,0001,") + Convert.ToHexString(file, 9737, 3)), Sent(2));
    }

    [Fact]
    public void FileSystemListsDeletesAndCounts()
    {
        string directory = null;
        int free = 0, used = 0;
        // The first three replies answer the delete and create calls; in the listing, 0x000F is
        // 15, the byte count of BOOT.CFG NUL (9 bytes) and A.TXT NUL (6 bytes).
        Reader.Reply("00000000", "00000000", "00000000", "000F" + "4C00" + Ascii("BOOT.CFG\0A.TXT\0"),
            Z(9) + "0008" + Ascii("1000\024\0"));
        Assert.Equal(OK, IDTech_device.device_deleteFile("A.BIN", ""));
        Assert.Equal(OK, IDTech_device.device_deleteDirectory("LOGS", ""));
        Assert.Equal(OK, IDTech_device.device_createDirectory("LOGS"));
        Assert.Equal(OK, IDTech_device.device_listDirectory("", false, false, ref directory, ""));
        // Each NUL in the listing becomes a backslash in the returned string.
        Assert.Equal("BOOT.CFG\\A.TXT\\", directory);
        // The free-space reply carries 0x0008 bytes of NUL-ended decimal text, 1000 and 24, which
        // are parsed into numbers.
        Assert.Equal(OK, IDTech_device.device_getDriveFreeSpace(ref free, ref used));
        Assert.Equal((1000, 24), (free, used));
    }

    [Fact]
    public void RawAndVivoCommandsReturnTheReply()
    {
        string frame = "5669564F746563683200" + "9A00" + "0000" + "ABCD", version = "00000000000B" + Ascii("NEO 1.2.3 A");
        byte[] r1 = null, r2 = null, r3 = null, r4 = null, p2 = null, p2x = null, p3 = null, p3x = null, p4 = null, p4x = null;
        string pae = null, fw = null;
        // There are fifteen replies in call order; the pass-through firmware query uses the two
        // version replies.
        Reader.Reply("0600010200AA", frame, "06000102", "0600010200", "0001AABB", "0001", "0001CC", "0001", "E0DDEE", "0001AB",
            Ascii("OK\r"), frame, frame, version, version);
        Assert.Equal(OK, IDTech_device.device_sendDataCommand("0102", false, ref r1));
        Assert.Equal("0600010200AA", Convert.ToHexString(r1));
        // The _ext form returns the whole reply frame unchanged, while the plain form returns the
        // shorter reply as it is.
        Assert.Equal(OK, IDTech_device.device_sendDataCommand_ext("0304", false, ref r2, 1000, false));
        Assert.Equal(frame, Convert.ToHexString(r2));
        Assert.Equal(OK, IDTech_device.device_sendRawCommand("0102", (int)ProtocolConstants.PROTOCOL_GENERIC_HID, ref r3, 0, false));
        // Under the generic HID protocol the raw data 01 02 goes out wrapped in extra bytes rather
        // than bare.
        Assert.Equal("0202000102030303", Sent(2));
        Assert.Equal(OK, IDTech_device.device_sendMacDataCommand(0x01, new byte[] { 0x02 }, new byte[] { 0x03 }, false, ref r4));
        Assert.Equal("0600010200", Convert.ToHexString(r4));
        Assert.Equal("014D0200", Sent(3));
        Assert.Equal(OK, IDT_Device.SharedController.device_sendVivoCommandP2(0x12, 0x01, null, ref p2, ""));
        Assert.Equal(P2(0x12, 0x01), Sent(4));
        Assert.Equal("AABB", Convert.ToHexString(p2));
        Assert.Equal(OK, IDTech_device.device_sendVivoCommandP2_ext(0x12, 0x02, new byte[] { 9 }, ref p2x, 2000, false));
        Assert.Equal(P2(0x12, 0x02, "09"), Sent(5));
        // The P3 reply 0001CC gives the data CC once the two bytes before it are removed.
        Assert.Equal(OK, IDTech_device.device_sendVivoCommandP3(0x12, 0x01, null, ref p3));
        Assert.Equal("CC", Convert.ToHexString(p3));
        Assert.Equal(Convert.ToHexString(Common.grsiP3Command(0x12, 0x01)), Sent(6));
        Assert.Equal(OK, IDTech_device.device_sendVivoCommandP3_ext(0x12, 0x01, null, ref p3x, 0, false));
        Assert.Equal(OK, IDTech_device.device_sendVivoCommandP4(0x12, 0x01, null, ref p4));
        // The P4 reply E0DDEE gives DDEE once the lead E0 is removed.
        Assert.Equal("DDEE", Convert.ToHexString(p4));
        Assert.Equal(OK, IDTech_device.device_sendVivoCommandP4_ext(0x12, 0x01, null, ref p4x, 0, false));
        Assert.Equal("AB", Convert.ToHexString(p4x));
        // The PAE text goes out with a carriage return appended, and the reply comes back as text
        // with its own carriage return kept.
        Assert.Equal(OK, IDTech_device.device_sendPAE("PING", ref pae, 2, ""));
        Assert.Equal(Ascii("PING\r"), Sent(10));
        Assert.Equal("OK\r", pae);
        Assert.Equal(OK, IDTech_device.device_enablePassThrough(true));
        // Both pass-through enables send the same frame, 9A 00 with data 01.
        Assert.Equal(P2(0x9A, 0x00, "01"), Sent(11));
        Assert.Equal(OK, IDTech_device.device_enableL100PassThrough(true));
        Assert.Equal(P2(0x9A, 0x00, "01"), Sent(12));
        Assert.Equal(OK, IDTech_device.device_getFirmwareVersion(ref fw));   // through the pass-through
        Assert.Equal(("02010009000001A805", "NEO 1.2.3 A"), (Sent(14), fw));
        DateTime start = DateTime.UtcNow;   // no response asked: the call returns once the command is written
        Assert.True(IDTech_device.device_sendDataCommand_ext("0506", false, ref r2, 5000, true) == OK && DateTime.UtcNow - start < TimeSpan.FromSeconds(1));
    }

    [Fact]
    public void InputMistakesAreRefusedBeforeAnythingIsSent()
    {
        byte[] response = null;
        // Each mistake is refused locally: hour 24, an empty file name, beep frequency 199 where
        // 1000 is accepted elsewhere, protocol 5, and empty command data.
        Assert.Equal(RETURN_CODE.SC_TECH_ERROR, IDTech_device.device_setSelfCheckTime(24, 0, ""));
        Assert.Equal(RETURN_CODE.SDK_PRAM_ERR, IDTech_device.device_transferFile("", new byte[] { 1 }, ""));
        Assert.Equal(RETURN_CODE.RETURN_CODE__ERROR_INVALID_PARAMETER, IDTech_device.device_controlBeep(0, 199, 100));
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_FAIL, IDTech_device.device_sendRawCommand("0102", 5, ref response, 0, false));
        Assert.Equal(RETURN_CODE.RETURN_CODE_DEVICE_RESPONSE_INCORRECT_PARAMETER, IDTech_device.device_sendDataCommand("", false, ref response));
        // The pause gives any stray write time to arrive before the test checks that nothing was
        // sent.
        Thread.Sleep(100);
        Assert.Empty(Reader.Received);
    }

    // A non-zero status byte becomes the reader error 0x03xx, wherever each reply layout keeps it.
    [Fact]
    public void StatusByteGivesTheReaderError()
    {
        byte[] r = null;
        // Each call keeps its status byte at a different offset: the yellow LED reply has it at
        // [31], so Z(31) + 0F gives 0x030F, and self-check has it at [11], so Z(11) + 10 gives
        // 0x0310.
        Reader.Reply("02000A", "0000410B", Z(8) + "0C000C", "0D01", "0600010E01", Z(31) + "0F", Z(11) + "10", "000A0500");
        Assert.Equal((RETURN_CODE)0x030A, IDTech_device.device_controlLED(1, 1));
        Assert.Equal((RETURN_CODE)0x030B, IDTech_device.device_logClear(""));
        Assert.Equal((RETURN_CODE)0x030C, IDTech_device.device_buzzer());
        Assert.Equal((RETURN_CODE)0x030D, IDTech_device.device_sendVivoCommandP2(0x12, 0x01, null, ref r));
        Assert.Equal((RETURN_CODE)0x030E, IDTech_device.device_sendDataCommand("0102", false, ref r));
        Assert.Equal((RETURN_CODE)0x030F, IDTech_device.device_onYellowLED());
        Assert.Equal((RETURN_CODE)0x0310, IDTech_device.device_setSelfCheckTime(1, 0, ""));
        Assert.Equal((RETURN_CODE)0x0300, IDTech_device.device_controlLED(1, 1));   // a zero error byte after a failed status
    }

    // Lead bytes that move the status (and the data after it) further on.
    [Fact]
    public void ShiftedLayoutsMoveStatusAndData()
    {
        byte[] p2 = null;
        string directory = null;
        byte hours = 0, minutes = 0;
        // Lead bytes shift the status and the data after it, yet the results still come through:
        // the P2 reply led by 84 still yields AABB, and the self-check reply with F1 still reads
        // 23 15 as 23:15.
        Reader.Reply("0100", "E5000007" + "00", "22" + Z(7) + "05" + Z(97), "84" + "0102" + "00" + "11AABB",
            Z(9) + "F0" + Z(21) + "07" + Z(8) + "00", Z(9) + "F1" + "01" + "0B" + Z(8) + "00" + "00" + "2315",
            "E5" + "0006" + "4C" + "00" + Ascii("A.TXT\0"));
        Assert.Equal(OK, IDTech_device.device_controlLED(1, 1));
        Assert.Equal(OK, IDTech_device.device_logEnable(false, ""));
        Assert.Equal(OK, IDTech_device.device_buzzer());
        Assert.Equal(OK, IDTech_device.device_sendVivoCommandP2(0x12, 0x01, null, ref p2));
        Assert.Equal("AABB", Convert.ToHexString(p2));
        Assert.Equal(OK, IDTech_device.device_offYellowLED());
        Assert.Equal(OK, IDTech_device.device_getSelfCheckTime(ref hours, ref minutes, ""));
        Assert.Equal((23, 15), (hours, minutes));
        Assert.Equal(OK, IDTech_device.device_listDirectory("", false, false, ref directory, ""));
        Assert.Equal("A.TXT\\", directory);
    }

    // Error replies that carry a two-byte device code instead of a status byte.
    [Fact]
    public void DeviceCodesComeFromErrorReplies()
    {
        byte[] r = null;
        // Each code is taken from the error bytes of that reply's layout, so E0 F0 12 34 gives
        // 0x1234, E0 F0 AB CD gives 0xABCD, and the MAC reply 52 0F gives 0x300F.
        Reader.Reply("01001234", "0500", "0600", "000001210456", "E0F01234", "E0F0ABCD", "123452", "520F0000");
        Assert.Equal((RETURN_CODE)0x1234, IDTech_device.device_enterStopMode());
        Assert.Equal((RETURN_CODE)0x0500, IDTech_device.device_controlBeeperEnable(true));   // two bytes: status, then 00
        Assert.Equal((RETURN_CODE)0x0600, IDTech_device.device_enterStopMode());
        Assert.Equal((RETURN_CODE)0x0456, IDTech_device.device_sendBeep(1));
        Assert.Equal((RETURN_CODE)0x1234, IDTech_device.device_sendVivoCommandP3(0x12, 0x01, null, ref r));
        Assert.Equal((RETURN_CODE)0xABCD, IDTech_device.device_sendVivoCommandP4(0x12, 0x01, null, ref r));
        Assert.Equal((RETURN_CODE)0x1234, IDTech_device.device_sendDataCommand("0102", false, ref r));
        Assert.Equal((RETURN_CODE)0x300F, IDTech_device.device_sendMacDataCommand(1, new byte[] { 2 }, new byte[0], false, ref r));
        // IDTechComm.inRKI is static, so the finally clears it even if an assert fails and later
        // tests do not see it set.
        IDTechComm.inRKI = true;   // a key-injection step is under way
        try
        {
            // With the flag set, the reply 05 30 05 gives 0x3005, which is read differently from
            // the 123452 data-command reply above.
            Reader.Reply("053005");
            Assert.Equal((RETURN_CODE)0x3005, IDTech_device.device_sendDataCommand("0102", false, ref r));
        }
        finally { IDTechComm.inRKI = false; }
    }
}
