// Transactions from the device class (Sollavio.IDTech_device): start, poll, read results, enter a PIN and
// cancel, through IDTechComm and the reader stand-in. Replies are laid out the way each method reads them.
using System;
using System.Linq;
using System.Text;
using System.Threading;
using IDTechSDK;
using Sollavio;
using Xunit;

public class TransactionTests : ReaderTest
{
    const RETURN_CODE OK = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
    static byte[] H(string hex) => ReaderStandIn.Hex(hex);
    /// <summary>
    /// Uppercase hex that passes null through, so that null fields can be asserted as null.
    /// </summary>
    static string Hex(byte[] data) => data == null ? null : Convert.ToHexString(data);
    // A track as the results reply carries it: one length byte, then the ASCII text.
    static string Track(string text) => ((byte)text.Length).ToString("X2") + Hex(Encoding.ASCII.GetBytes(text));
    // Results reply: [1] length low, [2] length high, [3] attribute, then the tracks, a TLV flag, the TLVs and one closing byte.
    static string Results(string body) { int n = H(body).Length; return "00" + (n & 0xFF).ToString("X2") + (n >> 8).ToString("X2") + "00" + body; }

    /// <summary>
    /// The spaces are only for reading; expectations strip them with Replace, and replies that
    /// contain spaces are handed to Reader.Reply the same way.
    /// </summary>
    const string T1 = "%B4111111111111111^DOE/JOHN^2512?", T2 = ";4111111111111111=2512?", TLVS = "5A084111111111111111 9F390107";

    // A started transaction leaves the library waiting for card data, with its timeout and online flag set: back to idle.
    public override void Dispose() { IDT_Device.resetSDKStatus(); IDT_Device._forceOnline = false; IDT_Device._timeout = 0; base.Dispose(); }

    [Fact]
    public void TransactionStartsOnTheContactlessPath()
    {
        // One reply for each of the two commands.
        Reader.Reply("B2000000", "B2000000");
        Assert.Equal(OK, IDTech_device.device_activateTransaction(60, H("9F1A020840 5F2A020840 9F0206000000001000 9F0306000000000000 9C0100"), null));
        // The amount 12.34 is sent as 9F02 000000001234; the given 5F2A is sent alongside the
        // default tags, sorted by tag.
        Assert.Equal(OK, IDTech_device.device_startTransaction(12.34, 0, 2, 0, 30, H("5F2A020840"), null));
        // Contactless activate frame: B2 47, the timeout byte, then the tags sorted.
        Assert.Equal("B247" + "5F2A020840 9C0100 9F0206000000001000 9F0306000000000000 9F1A020840".Replace(" ", ""), Hex(Command(0)[10..12]) + Hex(Command(0)[15..^2]));
        // The slices skip the frame header and the timeout byte, and drop the last two bytes of
        // each frame.
        Assert.Equal("B247" + "5F2A020840 9C0100 9F0206000000001234 9F0306000000000000".Replace(" ", ""), Hex(Command(1)[10..12]) + Hex(Command(1)[15..^2]));
    }

    [Fact]
    public void CardIsWaitedForAndTheReaderPolled()
    {
        byte card = 0, iccStatus = 0;
        byte[] serial = null, status = null;
        // Poll reply: status 00, then length 9 covering the status, card type 02 and the seven
        // serial bytes; the other two replies end with the reader status 0180 and the ICC status
        // 08.
        Reader.Reply("00050009 00 02 04A1B2C3D4E5F6", "66 00000000 0180", "00000009 000000000000000008");
        Assert.Equal(OK, IDTech_device.device_pollForToken(5, ref card, ref serial));
        Assert.Equal(2, card);
        Assert.Equal("04A1B2C3D4E5F6", Hex(serial));
        Assert.Equal(OK, IDTech_device.device_pollCardReader(ref status));
        Assert.Equal("0180", Hex(status));
        Assert.Equal(OK, IDT_Device.SharedController.icc_getICCReaderStatus(ref iccStatus));
        Assert.Equal(8, iccStatus);
        // The poll command is 00 05, with the 5-second timeout as one byte.
        Assert.Equal(Common.grsiP2Command(0x00, 0x05, new byte[] { 5 }), Command(0));
        Assert.Equal("100024E0", Hex(Command(1)));
    }

    [Fact]
    public void ResultsGiveTheTracksAndTags()
    {
        IDTTransactionData results = new IDTTransactionData();
        // Results worked example: a 300-byte body gives the header 00 2C 01 00; the 01 before TLVS
        // marks that tags follow, and FF is the closing byte.
        Reader.Reply(Results(Track(T1) + Track(T2) + "01" + TLVS + "FF"));
        Assert.Equal(OK, IDTech_device.device_getTransactionResults(ref results));
        Assert.Equal(T1, results.msr_track1);
        Assert.Equal(T2.Length, results.msr_track2Length);
        Assert.Equal(T2, results.msr_track2);
        Assert.Equal(TLVS.Replace(" ", ""), Hex(results.emv_unencryptedTags));
        Assert.Equal(EVENT_TRANSACTION_DATA_Types.DATA, results.Event);
        Assert.Equal(Common.grsiP2Command(0x01, 0x02), Command(0));
    }

    [Fact]
    public void PinPromptIsAcceptedAndTheEnteredPinReachesTheApplication()
    {
        IDTTransactionData pin = null;
        ManualResetEventSlim got = new ManualResetEventSlim();
        // Only TRANSACTION_DATA reports are kept, and the event lets the test wait for the
        // callback, which arrives from the background.
        IDT_Device.setCallback((state, data, cardData, emv, code, ip) => { if (state == DeviceState.TRANSACTION_DATA) { pin = cardData; got.Set(); } });
        Reader.Reply("E102 20100001 0A", "B0");
        // The reply's status 0A becomes 0x030A.
        Assert.Equal((RETURN_CODE)0x030A, IDTech_device.device_cancelTransaction(""));   // a refused cancel leaves the listener running
        Assert.Equal(OK, IDTech_device.device_capturePINFromLast12(4, 12, 30, "411111111111"));
        // Pushed without a request: a 83 00 frame whose 32 ASCII characters split into the pin
        // block and the KSN, 16 characters each.
        Reader.Push(Hex(Common.grsiP2Command(0x83, 0x00, Encoding.ASCII.GetBytes("0123456789ABCDEF" + "FFFF9876543210E0"))));
        Assert.True(got.Wait(5000));
        Assert.Equal("0123456789ABCDEF", pin.pin_pinblock);
        Assert.Equal("FFFF9876543210E0", pin.pin_KSN);
        Assert.Equal(EVENT_TRANSACTION_DATA_Types.PIN_DATA, pin.Event);
    }

    [Fact]
    public void CancelEndsTheTransactionAndTellsTheApplication()
    {
        int told = 0;
        IDT_Device.setCallback((state, data, cardData, emv, code, ip) => { if (state == DeviceState.ERROR && code == RETURN_CODE.EMV_TIMEOUT_WAITING_FOR_TOKEN) told++; });
        // Replies in order: start, cancel, start, cancel, then the in-callback cancel.
        Reader.Reply("B2000000", "20100001 00", "B2000000", "20100001 00", "20100001 00");
        for (int i = 0; i < 2; i++)
        {
            Assert.Equal(OK, IDTech_device.device_startTransaction(5, 0, 2, 0, 30, H("5F2A020840"), null));
            Assert.Equal(OK, IDTech_device.device_cancelTransaction(""));
        }
        // Each successful cancel after a start reports EMV_TIMEOUT_WAITING_FOR_TOKEN once, so two
        // rounds give 2.
        Assert.Equal(2, told);
        Assert.Equal(OK, IDTech_device.device_cancelTransactionInCallback());
        // Commands 1 and 4 are the two cancels, each a bare 20 10.
        Assert.Equal(Common.grsiP2Command(0x20, 0x10), Command(1));
        Assert.Equal(Common.grsiP2Command(0x20, 0x10), Command(4));
    }

    [Fact]
    public void InputMistakesAreRefusedBeforeAnythingIsSent()
    {
        byte card = 0;
        byte[] serial = null;
        // A negative amount, an activate timeout of 10 (60 is accepted earlier), a four-digit PAN
        // and a poll timeout of 0 are each refused before any frame is written.
        Assert.Equal(RETURN_CODE.RETURN_CODE_INCORRECT_PARAM_LEN, IDTech_device.device_startTransaction(-1, 0, 2, 0, 30, null, null));
        Assert.Equal(RETURN_CODE.RETURN_CODE_INCORRECT_TIMEOUT_SPECIFIED, IDTech_device.device_activateTransaction(10, null, null));
        Assert.Equal(RETURN_CODE.FAIL, IDTech_device.device_capturePINFromLast12(4, 12, 30, "4111"));
        Assert.Equal(RETURN_CODE.BAD_HOST_PARAMETER, IDTech_device.device_pollForToken(0, ref card, ref serial));
        Assert.Empty(Reader.Received);
    }

    [Fact]
    public void StatusByteGivesTheReaderError()
    {
        byte card = 7;
        byte[] serial = null;
        IDTTransactionData results = new IDTTransactionData();
        // A nonzero status byte s becomes the code 0x0300 + s: 08 gives 0x0308 and 0C gives
        // 0x030C.
        Reader.Reply("00050001 08", "E102 20100001 0A", "00 00 05 0C");
        Assert.Equal((RETURN_CODE)0x0308, IDTech_device.device_pollForToken(5, ref card, ref serial));
        // On that error the card type and serial refs keep their prior values.
        Assert.Equal(7, card);
        Assert.Null(serial);
        Assert.Equal((RETURN_CODE)0x030A, IDTech_device.device_cancelTransaction(""));
        Assert.Equal((RETURN_CODE)0x030C, IDTech_device.device_getTransactionResults(ref results));
        Assert.Null(results.msr_track1);
    }

    [Fact]
    public void LeadBytesShiftTheLayoutAndNothingElseDoes()
    {
        byte card = 0;
        byte[] serial = null;
        IDTTransactionData shifted = new IDTTransactionData(), tlvOnly = new IDTTransactionData(), attributes = new IDTTransactionData();
        // 5F20 with long-form length 81 F7 (247) plus 9F390107 comes to 2 + 2 + 247 + 4 = 255
        // bytes.
        string tlv255 = "5F2081F7" + string.Concat(Enumerable.Repeat("41", 247)) + "9F390107";
        // The E1 02 in front of the poll reply still yields card 1 and a four-byte serial; the
        // first results reply puts FF 01 before a normal layout whose TLV flag is 00.
        Reader.Reply("E102 00050006 00 01 A1B2C3D4", "FF01000000" + Results(Track(T1) + Track(T2) + "00"), "00010100" + tlv255,
            "FF01000100" + "00020100" + tlv255 + "00");
        Assert.Equal(OK, IDTech_device.device_pollForToken(5, ref card, ref serial));
        Assert.Equal(1, card);
        Assert.Equal("A1B2C3D4", Hex(serial));
        Assert.Equal(OK, IDTech_device.device_getTransactionResults(ref shifted));
        Assert.Equal(T1, shifted.msr_track1);
        Assert.Equal(T2, shifted.msr_track2);
        // A TLV flag of 00 leaves the tags null even though tracks are present.
        Assert.Null(shifted.emv_unencryptedTags);
        // Length low byte 01 without the FF before it: the TLV-only layout, read where it stands.
        Assert.Equal(OK, IDTech_device.device_getTransactionResults(ref tlvOnly));
        Assert.Equal(tlv255, Hex(tlvOnly.emv_unencryptedTags));
        // Behind the FF 01 lead bytes the attribute byte (00: not contactless) stands 5 further on.
        Assert.Equal(OK, IDTech_device.device_getTransactionResults(ref attributes));
        Assert.Equal(2, attributes.isCTLS);
    }

    [Fact]
    public void ReaderErrorFramesGiveTheirTwoByteCode()
    {
        byte[] status = null;
        byte icc = 0;
        // Each error frame holds its two code bytes at a different place: the last two bytes after
        // seven zero bytes, bytes 3 and 4 (56 78), and bytes 4 and 5 (9A BC).
        Reader.Reply("00000079 00000000000000 1234", "67000056 78 00", "01000010 9ABC 00000000000000000000000000");
        Assert.Equal((RETURN_CODE)0x1234, IDTech_device.device_capturePINFromLast12(4, 12, 30, "411111111111"));
        Assert.Equal((RETURN_CODE)0x5678, IDTech_device.device_pollCardReader(ref status));
        Assert.Equal((RETURN_CODE)0x9ABC, IDT_Device.SharedController.icc_getICCReaderStatus(ref icc));
        // An error leaves the status ref null.
        Assert.Null(status);
    }
}
