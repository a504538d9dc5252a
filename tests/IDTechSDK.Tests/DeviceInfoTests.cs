// Reader information, settings and keys of the device class (issue 8): each job through its public
// methods, with the replies a reader would send laid out the way each method reads them.
using System;
using System.Security.Cryptography;
using System.Text;
using IDTechSDK;
using Sollavio;
using Xunit;

/// <summary>
/// Each test queues the replies for its calls in call order. Layouts differ per method, so every
/// reply string is built for the method it answers.
/// </summary>
public class DeviceInfoTests : ReaderTest
{
    const RETURN_CODE OK = RETURN_CODE.RETURN_CODE_DO_SUCCESS;

    /// <summary>
    /// Lets a reply carry text as the ASCII bytes a reader would send.
    /// </summary>
    static string Hex(string text) => Convert.ToHexString(Encoding.ASCII.GetBytes(text));

    // A P2 reply: "ViVOtech2\0", command, status, data length (2 bytes, high first), data, check value (not read).
    static string P2(string cmd, string status, string data) => Hex("ViVOtech2\0") + cmd + status + (data.Length / 2).ToString("X4") + data + "0000";

    // Replies of the getters that read status [4], length [5..6] low byte first and data from [7].
    static string Getx(string data) => "00000000 00" + (data.Length / 2).ToString("X2") + "00" + data;

    [Fact]
    public void VersionsAndIdentity()
    {
        // Eleven replies answer the eleven calls below, in call order. The bootloader version is
        // the text after a six-byte head whose 0005 gives its length, getVersions splits the
        // NUL-ended strings after B0, and getVersion(0) takes the text after three bytes.
        Reader.Reply("0000 0000 0005" + Hex("1.2.3"), "B0" + Hex("FW 1.0") + "00" + Hex("BL 2.1") + "00", "000000" + Hex("V3.1"),
            P2("11", "00", Hex("05.10.003")), Getx("4D34"), Getx(Hex("HW1")), Getx("1A2B3C4D"), Getx(Hex("M1.2")), Getx("0102"),
            "06 04 01 02 00 5650", "00000000 9F1E023132");
        string boot = null, fw = null, rt = null, hw = null, uid = null, module = null, usbBoot = null;
        SpectrumInfoExt info = null;
        byte[] processor = new byte[2], product = new byte[2], terminal = null;
        Assert.Equal(OK, IDTech_device.device_getBootloaderVersion(ref boot));
        Assert.Equal(OK, IDTech_device.device_getVersions(ref info));
        Assert.Equal(OK, IDTech_device.device_getVersion(0, ref fw));
        Assert.Equal(OK, IDTech_device.device_getRT1050FirmwareVersion(ref rt, ""));
        Assert.Equal(OK, IDTech_device.device_getProcessorType(ref processor));
        Assert.Equal(OK, IDTech_device.device_getHardwareInfor(ref hw));
        Assert.Equal(OK, IDTech_device.device_getUIDofMCU(ref uid));
        Assert.Equal(OK, IDTech_device.device_getModuleVer(ref module));
        Assert.Equal(OK, IDTech_device.device_getUsbBootLoader(ref usbBoot));
        Assert.Equal(OK, IDTech_device.device_getProductType(ref product));
        Assert.Equal(OK, IDTech_device.device_terminalInfo(ref terminal));
        Assert.Equal(("1.2.3", "V3.1", "05.10.003"), (boot, fw, rt));
        // Each NUL ends one version string, so two NULs give two entries.
        Assert.Equal(new[] { "FW 1.0", "BL 2.1" }, info.versions);
        Assert.Equal(new byte[] { 0x4D, 0x34 }, processor);
        // The UID comes back as lower-case hex of the bytes 1A2B3C4D and the USB bootloader value
        // as the hex of the bytes 01 02, while the hardware and module values are their bytes read
        // as text.
        Assert.Equal(("HW1", "1a2b3c4d", "M1.2", "0102"), (hw, uid, module, usbBoot));
        // The product type is the last two bytes of its seven-byte reply.
        Assert.Equal(new byte[] { 0x56, 0x50 }, product);
        // The terminal info is every byte after the first four.
        Assert.Equal(Convert.FromHexString("9F1E023132"), terminal);
        // After the ten bytes of the ViVOtech2 prefix and its NUL, the RT1050 request carries 11
        // and 00, the same layout the P2 reply uses.
        Assert.Equal(new byte[] { 0x11, 0x00 }, Command(3)[10..12]);
        Assert.Equal("IDTechSDK 1.0.0.0", IDTech_device.DLL_Version());
    }

    [Fact]
    public void StatusReadings()
    {
        // Each key record is nine bytes, and its {0} byte is FF in the first record and 00 in the
        // second.
        string record = "01000000 9000 {0} 0000";
        Reader.Reply("680028E400 0033002E00370030 0056", "00".PadRight(62, '0') + "00 012C", "00000000 010203FF",
            "00000000 0012" + string.Format(record, "FF") + string.Format(record, "00"), "0000 0000 0007 20240517103000", "00");
        string voltage = null;
        ushort light = 0;
        byte[] keys = null, keysNew = null;
        DateTime time = DateTime.MinValue;
        Assert.Equal(OK, IDTech_device.device_getBatteryVoltage(ref voltage));
        // The voltage text comes from the 00-led pairs after the five-byte head, one character per
        // pair, from 33 through to 56.
        Assert.Equal("3.70V", voltage);
        // The light reply is 31 zero bytes, status 00 at [31] and 012C at [32..33], which reads as
        // 300 high byte first.
        Assert.Equal(OK, IDTech_device.device_getLightSensorVal(ref light, ""));
        Assert.Equal(300, light);
        Assert.Equal(OK, IDTech_device.device_getKeyStatus(ref keys));
        // The key status is the four bytes after a four-byte head, copied as they are.
        Assert.Equal(new byte[] { 1, 2, 3, 0xFF }, keys);
        // The flag is static on IDT_Device and is set as a side effect of reading the key status.
        Assert.True(IDT_Device.isCheckDataKeyExist);
        // Two 9-byte key records; the second one read decides the data-key flag.
        Assert.Equal(OK, IDTech_device.device_getKeyStatus_new(ref keysNew));
        // 20 is the two-byte count 0012 (18) plus its 18 bytes of records, that is, everything
        // after the first four bytes.
        Assert.Equal(20, keysNew.Length);
        Assert.False(IDT_Device.isCheckDataKeyExist);
        Assert.Equal(OK, IDTech_device.device_getDeviceTime(ref time, ""));
        // The seven time bytes read digit for digit as year, month, day, hour, minute and second,
        // and the result is marked UTC.
        Assert.Equal(new DateTime(2024, 5, 17, 10, 30, 0, DateTimeKind.Utc), time);
        Assert.Equal(OK, IDTech_device.device_selfCheck());
    }

    [Fact]
    public void TerminalDataAndAidList()
    {
        // The E1 length 0A covers 9F06 07 and its seven-byte AID.
        string tlv = "9F1A0208405F2A020840", group = "E10A9F0607A00000000{1}1010";   // the E1 groups the contactless class reads too
        Reader.Reply("000000000000", "00000000002B00000A" + tlv,
            "00000000000000000000000000" + string.Format(group, "01", "3") + string.Format(group, "02", "4") + "00");
        byte[] read = null;
        byte[][] aids = null;
        Assert.Equal(OK, IDTech_device.device_setTerminalData(Convert.FromHexString(tlv)));
        // From byte 10 and without the last two bytes, the sent frame is command 2A 15, the TLV
        // length 10 as 000A high byte first, then the TLV.
        Assert.Equal("2A15000A" + tlv, Convert.ToHexString(Command(0)[10..^2]));
        Assert.Equal(OK, IDTech_device.device_retrieveTerminalData(ref read));
        // The read takes the TLV that follows the length byte 0A at [8].
        Assert.Equal(tlv, Convert.ToHexString(read));
        Assert.Equal(OK, IDTech_device.device_retrieveAIDList(ref aids));
        // Each entry here is the 9F06 length 07, two zero bytes and the AID, a different shape
        // from the contactless class's list.
        Assert.Equal(new[] { "070000A0000000031010", "070000A0000000041010" }, Array.ConvertAll(aids, Convert.ToHexString));
    }

    [Fact]
    public void ReaderModes()
    {
        string pollMode = "00000000002B000005DFEE7E01";
        // setPollMode uses the first two replies and sends two frames, so the getter's reply is
        // the third, and its last byte 00 is the mode.
        Reader.Reply(pollMode + "01", "000000000000", pollMode + "00", "000000", "BD0000000000", "00", "0001", "000000000000", "00000000");
        byte mode = 9;
        bool quickChip = false;
        Assert.Equal(OK, IDTech_device.device_setPollMode(1));
        // The write frame carries 2A 01, then 00 01 and the mode byte 01.
        Assert.Equal("2A01000101", Convert.ToHexString(Command(1)[10..15]));
        Assert.Equal(OK, IDTech_device.device_getPollMode(ref mode));
        // mode started at 9, so 0 shows that the getter wrote the last byte of its reply.
        Assert.Equal(0, mode);
        Assert.Equal(OK, IDTech_device.device_setBurstMode(0));
        // Burst mode goes out as F8 0C, then 00 01 and the value 00.
        Assert.Equal("F80C000100", Convert.ToHexString(Command(3)[10..15]));
        // With NEO2 over serial set, cardNotification sends the raw bytes BC 1C followed by its
        // 0x05 argument, with no P2 framing.
        IDT_Device.setDeviceType(IDT_DEVICE_Types.IDT_DEVICE_NEO2, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_SERIAL_PORT, DEVICE_PROTOCOL_Types.PROTOCOL_P2);
        Assert.Equal(OK, IDTech_device.device_cardNotification(true, 0x05, false));
        Assert.Equal("BC1C05", Convert.ToHexString(Command(4)));
        Assert.Equal(OK, IDTech_device.device_setQuickChipMode(true));
        Assert.Equal(OK, IDTech_device.device_getQuickChipMode(ref quickChip));
        // The getter's reply 0001 reads as on.
        Assert.True(quickChip);
        Assert.Equal(OK, IDTech_device.device_setLanguage(1));
        Assert.Equal(OK, IDTech_device.device_extendedErrorCondition(true, ""));
        // extendedErrorCondition(true) sends the single ASCII character Y rather than a framed
        // command.
        Assert.Equal("Y", Encoding.ASCII.GetString(Command(8)));
    }

    [Fact]
    public void MerchantRecords()
    {
        Reader.Reply(P2("15", "00", ""), P2("15", "00", "0201000003414243"));
        Assert.Equal(OK, IDTech_device.device_setMerchantRecord(2, true, "M123", "shop/1"));
        // After the 10-byte prefix come command 15, sub-command 01 and two length bytes, so the
        // data starts at [14]; the last two bytes are left out.
        byte[] data = Command(0)[14..^2], record = null;
        // The record data is 128 bytes for this call.
        Assert.Equal((0x15, 0x01, 128), (Command(0)[10], Command(0)[11], data.Length));
        // The first eleven bytes are the index 02, the enabled flag 01, two zero bytes, the length
        // 06 and the six bytes of shop/1.
        Assert.Equal("020100000673686F702F31", Convert.ToHexString(data[0..11]));
        // The last 32 bytes, from [96], are the SHA-256 of the merchant ID's UTF-8 bytes.
        Assert.Equal(SHA256.HashData(Encoding.UTF8.GetBytes("M123")), data[96..]);
        Assert.Equal(OK, IDTech_device.device_getMerchantRecord(2, ref record));
        // The getter returns the reply's data, eight bytes as the P2 length 0008 says.
        Assert.Equal("0201000003414243", Convert.ToHexString(record));
        // The get frame is 15 02, the length 0001 and the index 02.
        Assert.Equal("1502000102", Convert.ToHexString(Command(1)[10..^2]));
    }

    [Fact]
    public void TransArmor()
    {
        // In the ID reply, 2C sits at [5] and the length 0D (13) at [9], matching the 13
        // characters that follow.
        Reader.Reply("000000", "00000000002C000000 0D" + Hex("TA12345678901"), "000000");
        string tid = null;
        // A 32-character ID is accepted, while 31 characters are refused before sending.
        Assert.Equal(OK, IDTech_device.device_setTransArmorID(new string('1', 32)));
        Assert.Equal(OK, IDTech_device.device_getTransArmorID(ref tid));
        Assert.Equal("TA12345678901", tid);
        Assert.Equal(OK, IDTech_device.device_setTransArmorEncryption(new byte[] { 1, 2, 3 }));
        // Each of the three calls sends one frame.
        Assert.Equal(3, Reader.Received.Count);
    }

    [Fact]
    public void MagneticHeadAndPanSettings()
    {
        // In the MSR reply the status is at [0] and the length 0003, read high byte first, comes
        // before three data bytes. In the PAN reply, pre-PAN 06 is at [2] and post-PAN 04 at [3].
        Reader.Reply("00 0300 AABBCC", "000006 04", "0000");
        byte[] tlv = null;
        byte prePan = 0, postPan = 0;
        Assert.Equal(OK, IDTech_device.device_getMsrSecurePar(true, false, true, false, ref tlv));
        Assert.Equal(new byte[] { 0xAA, 0xBB, 0xCC }, tlv);
        Assert.Equal(OK, IDTech_device.device_getPanLength(ref prePan, ref postPan));
        Assert.Equal((6, 4), (prePan, postPan));
        Assert.Equal(OK, IDTech_device.device_calibrateParameters(0x10));
        // The calibration value goes out as the two raw bytes 00 and the argument.
        Assert.Equal(new byte[] { 0x00, 0x10 }, Command(2));
        IDT_Device.setDeviceType(IDT_DEVICE_Types.IDT_DEVICE_MSR, DEVICE_INTERFACE_Types.INTERFACE_ETHERNET, DEVICE_PROTOCOL_Types.PROTOCOL_P2);
        Assert.Equal(OK, IDTech_device.device_enableSecureHeadForMSII());
    }

    [Fact]
    public void RiskAndInjectionParameters()
    {
        // Getx writes the length low byte first, and the timeout 2C01 is read the same way, so
        // 0x012C gives 300.
        Reader.Reply(Getx("2C01"), Getx("9F1B0400001388"), Getx("DF0101039F1A020840"));
        int timeout = 0;
        byte[] cash = null, drl = null;
        Assert.Equal(OK, IDTech_device.device_getRemoteKeyInjectionTO(ref timeout));
        Assert.Equal(300, timeout);
        Assert.Equal(OK, IDTech_device.device_getCashTranRiskPara(ref cash));
        Assert.Equal("9F1B0400001388", Convert.ToHexString(cash));
        // DRL index 1 is accepted, while 0x0B is refused with RETURN_CODE_NG before sending.
        Assert.Equal(OK, IDTech_device.device_getDrlReaderRiskPara(1, ref drl));
        Assert.Equal("DF0101039F1A020840", Convert.ToHexString(drl));
    }

    [Fact]
    public void KeysAndSecurity()
    {
        string ksn = "FFFF9876543210E00001", mac = "FFFF9876543210E00007", nonce = "00112233445566778899AABBCCDDEEFF";
        // Each key reply is FF, a length byte and the data: 0A gives ten bytes and 04 gives four.
        // The nonce reply has two zero bytes between its length 10 and its sixteen bytes, and the
        // three single 00 replies answer the commands that return no data.
        Reader.Reply("FF0A" + ksn, "FF0A" + mac, "FF0411223344", "FF100000" + nonce, "00", "00", "00");
        byte[] spectrum = null, macKsn = null, drs = null, device = null;
        SpectrumInfo info = new SpectrumInfo();
        Assert.Equal(OK, IDTech_device.device_getSpectrumProKSN(0, ref spectrum));
        Assert.Equal(OK, IDTech_device.device_getMAC_KSN(0, 1, ref macKsn));
        Assert.Equal(OK, IDTech_device.device_getDRS(ref drs));
        Assert.Equal(OK, IDTech_device.device_getNonce(new byte[16], ref device));
        Assert.Equal((ksn, mac, "11223344", nonce),
            (Convert.ToHexString(spectrum), Convert.ToHexString(macKsn), Convert.ToHexString(drs), Convert.ToHexString(device)));
        Assert.Equal(OK, IDTech_device.device_verifyBackdoorKey());
        Assert.Equal(OK, IDTech_device.device_enableAdminKey(true));
        Assert.Equal(OK, IDTech_device.device_setUID("0123456789ABCDEF012345", 0, ref info, 60));
        // Seven calls give seven frames.
        Assert.Equal(7, Reader.Received.Count);
    }

    [Fact]
    public void InputMistakesAreRefusedBeforeAnythingIsSent()
    {
        byte[] record = null, tlv = null;
        // Index 8 gives NOT_SUPPORT_ERR, while index 2 is accepted in the merchant-record test.
        Assert.Equal(RETURN_CODE.RETURN_CODE_NOT_SUPPORT_ERR, IDTech_device.device_getMerchantRecord(8, ref record));
        Assert.Equal(RETURN_CODE.RETURN_CODE_BAD_PARAMETER, IDTech_device.device_setTransArmorID(new string('1', 31)));
        Assert.Equal(RETURN_CODE.RETURN_CODE_NG, IDTech_device.device_getDrlReaderRiskPara(0x0B, ref tlv));
        Assert.Equal(RETURN_CODE.ERROR_INVALID_CONNECTION_OPTION, IDTech_device.device_cardNotification(true, 1, false));
        // Received is empty, so every refusal here happens before sending.
        Assert.Empty(Reader.Received);
    }

    [Fact]
    public void NonZeroStatusGivesTheReaderErrorCode()
    {
        // In each reply the reader's one-byte code lands in the low byte of 0x03xx: 0A from the P2
        // status, 0B at [6] after status 01 at [4], 0C at [6], 05 after status 01 at [0], and 07
        // at the light reading's status byte [31].
        Reader.Reply(P2("15", "0A", ""), "00000000 01000B", "00000000002B0C", "01 05 00", "00".PadRight(62, '0') + "07 0000");
        byte[] record = null, tlv = null;
        string hw = null;
        ushort light = 0;
        Assert.Equal((RETURN_CODE)0x030A, IDTech_device.device_getMerchantRecord(1, ref record));
        Assert.Equal((RETURN_CODE)0x030B, IDTech_device.device_getHardwareInfor(ref hw));
        Assert.Equal((RETURN_CODE)0x030C, IDTech_device.device_retrieveTerminalData(ref tlv));
        Assert.Equal((RETURN_CODE)0x0305, IDTech_device.device_getMsrSecurePar(false, false, false, false, ref tlv));
        Assert.Equal((RETURN_CODE)0x0307, IDTech_device.device_getLightSensorVal(ref light, ""));
        // The failed reads leave their outputs null.
        Assert.Null(record);
        Assert.Null(hw);
    }

    [Fact]
    public void MarkerBytesShiftTheLayout()
    {
        // Light sensor: F0 at [9] moves status and value 9 on; TransArmor ID: a trailing line feed moves them 1 on;
        // RT1050 version: a P2 reply without the NUL at [9] keeps status, length and data one byte earlier.
        string unmarked = Hex("ViVOtech2") + "11" + "00" + "0003" + Hex("5.9") + "0000";
        // For the light reply, nine zero bytes, then F0 and thirty zero bytes, put the status at
        // [40] and 0190 (400) at [41..42], nine on from [31] and [32]. The unmarked P2 reply has
        // its command 11 at [9], status at [10], length 0003 at [11..12] and 5.9 from [13].
        Reader.Reply("00".PadRight(18, '0') + "F0".PadRight(62, '0') + "00 0190", "00000000002C 00 00 00 0004" + Hex("ABCD") + "0A", unmarked,
            Hex("ViVOtech2") + "15" + "00" + "0004" + "02010000" + "0000");
        ushort light = 0;
        string tid = null, rt = null;
        byte[] record = null;
        Assert.Equal(OK, IDTech_device.device_getLightSensorVal(ref light, ""));
        Assert.Equal(400, light);
        Assert.Equal(OK, IDTech_device.device_getTransArmorID(ref tid));
        Assert.Equal("ABCD", tid);
        Assert.Equal(OK, IDTech_device.device_getRT1050FirmwareVersion(ref rt, ""));
        Assert.Equal("5.9", rt);
        Assert.Equal(OK, IDTech_device.device_getMerchantRecord(2, ref record));
        // The unmarked merchant reply gives the four data bytes that its length 0004 says.
        Assert.Equal("02010000", Convert.ToHexString(record));
    }

    [Fact]
    public void ShortFramesCarryABigEndianCode()
    {
        Reader.Reply("000000000102000000", "0000007900000000000000 0A0B", "01000A0B", "0700", "00", "0A0B", "000000000000000000000000", "0600");
        byte[] nonce = null, keys = null, cash = null;
        SpectrumInfoExt info = null;
        bool on = false;
        string version = null;
        // The nonce reply's 01 02 at [4..5] become 0x0102, high byte first.
        Assert.Equal((RETURN_CODE)0x0102, IDTech_device.device_getNonce(new byte[16], ref nonce));
        // With 79 at [3], the last two bytes 0A 0B are the code.
        Assert.Equal((RETURN_CODE)0x0A0B, IDTech_device.device_getVersions(ref info));
        // Status 01 at [0] puts the code in [2..3].
        Assert.Equal((RETURN_CODE)0x0A0B, IDTech_device.device_getKeyStatus(ref keys));
        // A two-byte reply is taken whole as the code, high byte first.
        Assert.Equal((RETURN_CODE)0x0700, IDTech_device.device_getQuickChipMode(ref on));
        // A one-byte 00 reply is no answer; a 12-byte reply starting 00 is success with no data.
        Assert.Equal(RETURN_CODE.RETURN_CODE_EXE_EXE_TIMEOUT, IDTech_device.device_getMerchantRecord(1, ref keys));
        Assert.Equal(RETURN_CODE.RETURN_CODE_FW_RESP_BAD, IDTech_device.device_getMerchantRecord(1, ref keys));   // too short to hold a status
        // SUCCESS here is not DO_SUCCESS, and cash is left null.
        Assert.Equal(RETURN_CODE.RETURN_CODE_SUCCESS, IDTech_device.device_getCashTranRiskPara(ref cash));
        Assert.Equal(RETURN_CODE.RETURN_CODE_PARSING_ERROR, IDTech_device.device_getProductType(ref keys));   // "0600": too short for a status
        Assert.Null(nonce);
        Assert.Null(cash);
    }
}
