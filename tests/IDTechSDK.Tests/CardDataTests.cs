// Card data that the reader sends unasked: the stand-in pushes it, the connection's listener hands it to
// the parser, and the application's callback (IDT_Device.setCallback) receives what the parser made of it.
using System;
using System.Collections.Concurrent;
using System.Text;
using IDTechSDK;
using Xunit;

public class CardDataTests : ReaderTest
{
    /// <summary>
    /// Each callback adds one tuple here, and Next takes them out in arrival order, so a test sees
    /// every callback, including ones it did not expect.
    /// </summary>
    readonly BlockingCollection<(DeviceState State, byte[] Data, IDTTransactionData Card, RETURN_CODE Code)> calls = new();

    /// <summary>
    /// xUnit builds a new instance for each test, so each test registers a callback that feeds its
    /// own collection.
    /// </summary>
    public CardDataTests() { IDT_Device.setCallback((s, d, c, e, rc, ip) => calls.Add((s, d, c, rc))); }

    /// <summary>
    /// Connects to the reader at Reader.Address as the given model and protocol, failing the test
    /// if the connection is refused.
    /// </summary>
    void Use(IDT_DEVICE_Types type, DEVICE_PROTOCOL_Types protocol = DEVICE_PROTOCOL_Types.PROTOCOL_P2) =>
        Assert.True(IDT_Device.SharedController.ip_connectToSocket(Reader.Address, false, 5000, type, protocol));

    /// <summary>
    /// ASCII text as hex digits, for example "%B" gives "2542".
    /// </summary>
    static string A(string text) => Convert.ToHexString(Encoding.ASCII.GetBytes(text));
    /// <summary>
    /// Byte count of a hex string as two hex digits, for example "0D0A" gives "02". A count above
    /// 255 would give more digits.
    /// </summary>
    static string L(string hex) => (hex.Replace(" ", "").Length / 2).ToString("X2");
    // A reader frame: "ViVOtech2\0", command, status, data length (2 bytes, high first), data, check value.
    static string Vivo(string cmdStatus, string data) { data = data.Replace(" ", ""); return "5669564F746563683200" + cmdStatus + (data.Length / 2).ToString("X4") + data + "0000"; }

    (DeviceState State, byte[] Data, IDTTransactionData Card, RETURN_CODE Code) Next()
    {
        // Waits up to three seconds for the next callback and fails with "no callback" if none
        // comes.
        Assert.True(calls.TryTake(out var call, 3000), "no callback");
        return call;
    }

    // Pushes card data; the application receives it as transaction data.
    (DeviceState State, byte[] Data, IDTTransactionData Card, RETURN_CODE Code) Frame(string hex)
    {
        Reader.Push(hex);
        var call = Next();
        // Card data must be the first thing to arrive after the push, or the test fails here.
        Assert.Equal(DeviceState.TRANSACTION_DATA, call.State);
        return call;
    }

    IDTTransactionData Card(string hex) => Frame(hex).Card;

    // The application starts a contactless transaction (the reader acknowledges): card data is expected from then on.
    void Activate()
    {
        // The reply is queued before the command goes out because each command is answered with
        // the next queued reply. Here that is command 02 with status 00 and no data.
        Reader.Reply(Vivo("0200", ""));
        // The bytes are TLV items: 9F02 and 9F03 with six bytes each, 9C with one, and 5F2A with
        // two.
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, Renvonix.IDTech_ctls.ctls_activateTransaction(30, Convert.FromHexString("9F02060000000010009F03060000000000009C01005F2A020840"), false));
    }

    // Nothing else reached the application before a notification pushed after the data.
    void NothingMore()
    {
        // Notification type 01 is pushed last; if anything else were still waiting, Next would
        // return that first and the state check would fail.
        Reader.Push(Vivo("6000", "01"));
        Assert.Equal(DeviceState.NOTIFICATION, Next().State);
    }

    [Fact]
    public void PlainSwipeGivesTracksAndLengths()
    {
        Use(IDT_DEVICE_Types.NGA);
        string t1 = "%B4111111111111111^DOE/J^2512101?", t2 = ";4111111111111111=2512201?";
        // t1 has 33 characters and t2 has 26, so the length bytes are 21 and 1A. Each track is
        // followed by 0D in the data, but the expected tracks and lengths leave it out.
        string msr = "00 0000" + L(A(t1)) + L(A(t2)) + "00 030000" + A(t1) + "0D" + A(t2) + "0D";
        // L(msr) followed by 00 writes the data length as two bytes, low byte first: 70 bytes give
        // 46 00.
        string frame = "02" + L(msr) + "00" + msr + "000003";
        IDTTransactionData card = Card(frame);
        Assert.Equal(t1, card.msr_track1);
        Assert.Equal(t2, card.msr_track2);
        Assert.Equal(t1.Length, card.msr_track1Length);
        Assert.Equal(t2.Length, card.msr_track2Length);
        Assert.Equal(1, card.iccPresent);
        // The encrypted swipe below differs in its first data byte, 80 instead of 00, and there
        // TDES is expected.
        Assert.Equal(CAPTURE_ENCRYPT_TYPE.NONE, card.captureEncryptType);
        Assert.Equal(EVENT_TRANSACTION_DATA_Types.DATA, card.Event);
    }

    [Fact]
    public void EncryptedSwipeGivesMaskedAndEncryptedTracksAndKsn()
    {
        Use(IDT_DEVICE_Types.NGA);
        string t1 = "%B4111********1111^DOE/J^*******?", t2 = ";4111********1111=*******?";
        string enc1 = new string('A', 2 * 40), enc2 = new string('B', 2 * 32), ksn = "FFFF9876543210E00001";
        // After the masked tracks come 40 bytes of encrypted track 1, 32 bytes of encrypted track
        // 2 and a 10-byte KSN, each expected back unchanged.
        string msr = "80 0000" + L(A(t1)) + L(A(t2)) + "00 03 83 03" + A(t1) + A(t2) + enc1 + enc2 + ksn;
        IDTTransactionData card = Card("02" + L(msr) + "00" + msr + "000003");
        Assert.Equal(t1, card.msr_track1);
        Assert.Equal(t2, card.msr_track2);
        Assert.Equal(t2.Length, card.msr_track2Length);
        Assert.Equal(enc1, Convert.ToHexString(card.msr_encTrack1));
        Assert.Equal(enc2, Convert.ToHexString(card.msr_encTrack2));
        Assert.Equal(ksn, Convert.ToHexString(card.msr_KSN));
        Assert.Equal(CAPTURE_ENCRYPT_TYPE.TDES, card.captureEncryptType);
    }

    [Fact]
    public void ContactlessEmvResultGivesResultCodeTrackAndTags()
    {
        string t2 = ";4111111111111111=2512201?", tlv = "9F0206000000001000 5A084111111111111111 DF300101";
        string raw = "00" + L(A(t2)) + A(t2) + tlv;
        // Here the length is two bytes, high byte first. raw holds 1 + 1 + 26 + 23 = 51 bytes,
        // giving 0033.
        IDTTransactionData card = Card("03 02 05" + L(raw).PadLeft(4, '0') + raw + "0000");
        Assert.Equal(EMV_RESULT_CODE.APPROVED, card.emv_resultCode);
        Assert.Equal(t2, card.msr_track2);
        Assert.Equal(tlv.Replace(" ", ""), Convert.ToHexString(card.emv_unencryptedTags));
        Assert.Equal(1, card.isCTLS);
        // The kernel expected, 5, is the 05 that follows 03 02 in the frame.
        Assert.Equal((CTLS_APPLICATION)5, card.ctlsApplication);
        NothingMore();
        raw = raw.Replace("DF300101", "DF30010C");   // the interface tag, last, names the chip
        // Only the value byte changes, so the frame keeps its length and only isCTLS moves from 1
        // to 2.
        Assert.Equal(2, Card("03 02 05" + L(raw).PadLeft(4, '0') + raw + "0000").isCTLS);
    }

    [Fact]
    public void ContactEmvResultComesOnceWithTagResultAndFlags()
    {
        Use(IDT_DEVICE_Types.IDT_DEVICE_AUGUSTA, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDTECH);
        string tlv = "DFEE25020103 9F270100 9F0206000000002500";
        // DFEE25 carries 01 03 and the test expects DECLINED (3) with an advise flag. The tag list
        // is still returned whole, DFEE25 included.
        IDTTransactionData card = Card("02 1800 06 0002 00" + tlv + "000003");
        Assert.Equal(EMV_RESULT_CODE.DECLINED, card.emv_resultCode);
        Assert.True(card.emv_hasAdvise);
        Assert.False(card.emv_hasReversal);
        Assert.Equal(tlv.Replace(" ", ""), Convert.ToHexString(card.emv_unencryptedTags));
        Assert.Equal(1, card.iccPresent);
        Assert.Equal(CAPTURE_ENCRYPT_TYPE.TDES, card.captureEncryptType);
        NothingMore();
        // The status bytes 01 02 line up the same way: first byte 01 with advise, second byte with
        // the result (2, approved).
        card = Card("02 0A00 06 0102 00 9F270100 000003");   // no DFEE25: the status bytes carry result and flags
        Assert.Equal((EMV_RESULT_CODE.APPROVED, true, false), (card.emv_resultCode, card.emv_hasAdvise, card.emv_hasReversal));
    }

    [Theory]
    [InlineData(1)] // time-out
    [InlineData(2)] // cancelled
    [InlineData(3)] // failure
    public void NotificationReachesTheApplication(int type)
    {
        // The type byte pushed, 01 to 03, is expected back as the EVENT_NOTIFICATION_Types of the
        // same value.
        Reader.Push(Vivo("6000", type.ToString("X2")));
        var call = Next();
        Assert.Equal(DeviceState.NOTIFICATION, call.State);
        Assert.Equal((EVENT_NOTIFICATION_Types)type, call.Card.Notification);
    }

    [Fact]
    public void TimeoutDuringTransactionGivesEmvTimeoutAndCancels()
    {
        Activate();
        // This queues the answer to the cancel the library sends once the single unframed byte 15
        // is pushed.
        Reader.Reply(Vivo("2000", ""));
        Reader.Push("15");
        Assert.Equal(DeviceState.EMV_TIMEOUT, Next().State);
        // The second command received has, after its 10-byte ViVOtech2 header, command 20 with
        // sub-command 10.
        Assert.Equal(Convert.FromHexString("2010"), Command(1)[10..12]);
        Reader.Push(Vivo("6000", "01")); // the cancel is done once this notification comes through
        // Callbacks are drained until the notification comes, so none is left over.
        while (Next().State != DeviceState.NOTIFICATION) { }
    }

    [Fact]
    public void PinEnteredAfterCaptureGivesPinBlockAndKsn()
    {
        Use(IDT_DEVICE_Types.IDT_DEVICE_UNIPAY_III, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDTECH);
        // B000 answers the PIN capture command before the PIN data is pushed.
        Reader.Reply("B000");
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, Sollavio.IDTech_device.device_capturePINFromLast12(4, 12, 30, "411111111111"));
        // The KSN and PIN block travel as ASCII text and are expected back as that text, not
        // converted to bytes.
        IDTTransactionData card = Card("02 2800 00" + A("FFFF9876543210E00002") + A("1A2B3C4D5E6F7081") + "000003");
        Assert.Equal(EVENT_TRANSACTION_DATA_Types.PIN_DATA, card.Event);
        Assert.Equal("FFFF9876543210E00002", card.pin_KSN);
        Assert.Equal("1A2B3C4D5E6F7081", card.pin_pinblock);
    }

    [Fact]
    public void ShortSwipeReplyStillReachesTheApplication()
    {
        Use(IDT_DEVICE_Types.IDT_DEVICE_UNIPAY_III);
        Activate();
        // msr_rawData is expected to hold the whole frame exactly as pushed.
        Assert.Equal("020C0006010203040506000003", Convert.ToHexString(Card("02 0C00 06 0102030405 06 00 0003").msr_rawData));
    }

    [Fact]
    public void ResultWhoseLengthRunsPastTheDataIsDropped()
    {
        // The declared length 0040 (64 bytes) is longer than the 21 bytes that follow, so no
        // callback may come before the notification.
        Reader.Push("03 02 05 0040 00 05" + A(";4111=2512?") + "0000000000000000");
        NothingMore();
    }

    // Reader frame with card data: status, attribute byte (bit 0 contactless), clear (FFEE12), encrypted (FFEE13) and masked (FFEE14) groups.
    [Theory]
    [InlineData(0x00, 2, 0x0000)] // approved
    [InlineData(0x23, 9, 0x0C23)] // contactless online
    [InlineData(0x0A, 6, 0x0C0A)] // not accepted
    public void CardFrameStatusGivesResultAndCode(int status, int result, int code)
    {
        Activate();
        // Data byte 01 sets bit 0 (contactless). FFEE12 holds 9F02 and 9C, FFEE13 holds 57, and
        // FFEE14 holds 5A, each group with its own length byte.
        var call = Frame(Vivo("02" + status.ToString("X2"), "01 FFEE120C9F02060000000010009C0100 FFEE130A57084111111111111111 FFEE14055A03411111"));
        // In the cases listed, a nonzero status s gives 0x0C00 | s (0x23 gives 0x0C23), status 00
        // gives 0, and the result follows the status: 23 gives 9 and 0A gives 6.
        Assert.Equal((RETURN_CODE)code, call.Code);
        Assert.Equal((EMV_RESULT_CODE)result, call.Card.emv_resultCode);
        Assert.Equal(EVENT_TRANSACTION_DATA_Types.EMV_DATA, call.Card.Event);
        Assert.Equal("9C01009F0206000000001000", Convert.ToHexString(call.Card.emv_unencryptedTags)); // sorted
        Assert.Equal("57084111111111111111", Convert.ToHexString(call.Card.emv_encryptedTags));
        Assert.Equal("5A03411111", Convert.ToHexString(call.Card.emv_maskedTags));
        Assert.Equal(1, call.Card.isCTLS);
    }

    [Fact]
    public void FailedCardFrameGivesErrorStatusWordsAndTags()
    {
        Activate();
        // Data: error code 05, status words 6A 82, RF state 02, then the tags. Status 08 is
        // expected as code 0x0D08.
        var call = Frame(Vivo("0208", "05 6A82 02 9F0206000000001000"));
        Assert.Equal((RETURN_CODE)0x0D08, call.Code);
        Assert.Equal(5, call.Card.msr_errorCode);
        Assert.Equal(0x6A, call.Card.SW1);
        Assert.Equal(0x82, call.Card.SW2);
        Assert.Equal(2, call.Card.emv_rfStateCode);
        Assert.Equal("9F0206000000001000", Convert.ToHexString(call.Card.emv_unencryptedTags));
    }

    [Fact]
    public void AttributeTagBelongsToItsOwnMessage()
    {
        Activate();
        // Both frames have attribute byte 00. Only the first carries DFEE26 01 01, and that alone
        // sets isCTLS to 1.
        Assert.Equal(1, Frame(Vivo("0200", "00 FFEE120A9F02020100DFEE260101")).Card.isCTLS);
        System.Threading.Thread.Sleep(300);   // the parser resets the SDK status just after its callback
        Activate();
        // Without DFEE26, isCTLS is 2, so nothing from the previous message may carry over.
        Assert.Equal(2, Frame(Vivo("0200", "00 FFEE12059F02020100")).Card.isCTLS);
    }

    // Contactless tracks as text: the service code's first digit (2 or 6) marks a chip card; a track 2 too short to hold one marks nothing.
    [Theory]
    [InlineData("=2512201?", 1)]
    [InlineData("=2512101?", 2)]
    [InlineData("=49?", 0)]
    public void ServiceCodeOfTrack2MarksAChipCard(string rest, int iccPresent)
    {
        Use(IDT_DEVICE_Types.IDT_DEVICE_NEO2, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDTECH);
        // Track 2 starts at ";" and ends where the frame's two trailing zero bytes begin. Track 1
        // always has service code 201, yet "=2512101?" gives 2, so only track 2's code counts. In
        // "=49?" no service code fits, which gives 0.
        IDTTransactionData card = Card("01 00 05" + A("%B4111111111111111^DOE/J^2512201?;4111111111111111" + rest) + "0000");
        Assert.Equal("%B4111111111111111^DOE/J^2512201?", card.msr_track1);
        Assert.Equal(";4111111111111111" + rest, card.msr_track2);
        Assert.Equal(iccPresent, card.iccPresent);
        Assert.Equal(1, card.isCTLS);
    }

    // Contactless tracks with length bytes: track 1, track 2, a clearing-record flag (01) with its record, then the tags.
    [Fact]
    public void LengthPrefixedTracksGiveClearingRecordAndTags()
    {
        Use(IDT_DEVICE_Types.IDT_DEVICE_NEO2, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDTECH);
        // Track 1 length is 00 and track 2 length is 0E (14). Flag 01 is followed by E1, a 9-byte
        // record, and then the remaining tag 9F270140.
        string data = "00 0E" + A(";4111=2512201?") + "01 E1 09 9F0206000000000010 9F270140";
        IDTTransactionData card = Card("01 00 05 00" + L(data) + data + "0000");
        Assert.Equal(";4111=2512201?", card.msr_track2);
        Assert.Equal(14, card.msr_track2Length);
        Assert.Equal("9F0206000000000010", Convert.ToHexString(card.emv_clearingRecord));
        Assert.Equal("9F270140", Convert.ToHexString(card.emv_unencryptedTags));
        // iccPresent is 1 here, matching service code 201 in track 2.
        Assert.Equal(1, card.iccPresent);
    }

    // PIN data in a reader frame: the data length tells a TDES block (16 characters) from an AES block (32).
    [Theory]
    [InlineData("1A2B3C4D5E6F7081", 1)]
    [InlineData("1A2B3C4D5E6F70811A2B3C4D5E6F7081", 2)]
    public void PinFrameGivesBlockOfItsCipher(string block, int cipher)
    {
        Reader.Reply("B000");
        Sollavio.IDTech_device.device_capturePINFromLast12(4, 12, 30, "411111111111");
        // The block and KSN come as ASCII text: 16 characters give cipher 1 (TDES) and 32 give
        // cipher 2 (AES).
        IDTTransactionData card = Card(Vivo("8300", A(block) + A("9876543210E00002")));
        Assert.Equal(block, card.pin_pinblock);
        Assert.Equal("9876543210E00002", card.pin_KSN);
        Assert.Equal((CAPTURE_ENCRYPT_TYPE)cipher, card.captureEncryptType);
    }

    [Fact]
    public void CancelledPinEntryIsReported()
    {
        Reader.Reply("B000");
        Sollavio.IDTech_device.device_capturePINFromLast12(4, 12, 30, "411111111111");
        // Status 0A on command 83, with no data, is expected as PIN_CANCELLED rather than PIN
        // data.
        Reader.Push(Vivo("830A", ""));
        Assert.Equal(DeviceState.PIN_CANCELLED, Next().State);
    }

    [Fact]
    public void EmvKernelCallbackFrameReachesTheApplicationWhole()
    {
        string frame = Vivo("6100", "0102" + A("INSERT CARD"));
        Reader.Push(frame);
        var call = Next();
        Assert.Equal(DeviceState.EMV_CALLBACK, call.State);
        // Data is the pushed frame byte for byte, header and check value included.
        Assert.Equal(frame.Replace(" ", ""), Convert.ToHexString(call.Data));
    }

    [Fact]
    public void TagGroupsGiveOneTagDataCallbackEach()
    {
        Reader.Push(Vivo("0300", "FFE40101 9F0206000000001000 FFE40102 9C0100"));
        var first = Next();
        Assert.Equal(DeviceState.TAG_DATA, first.State);
        // Each FFE4 group produces its own callback, whose data is the group's tags followed by
        // its FFE4 tag, moved last.
        Assert.Equal("9F0206000000001000FFE40101", Convert.ToHexString(first.Data));
        Assert.Equal("9C0100FFE40102", Convert.ToHexString(Next().Data));
    }

    // A payment terminal's transaction result: status byte, then tracks 1-3 with their lengths and the tags (approved),
    // or the tags alone (online results).
    [Theory]
    [InlineData("00", "00 0B" + "3B343131313D323531323F" + "00", 2, 0x0000)]
    [InlineData("31", "", 0x81, 0x0D31)]
    public void TerminalResultComesOnceWithItsCode(string status, string tracks, int result, int code)
    {
        Use(IDT_DEVICE_Types.IDT_DEVICE_VP8800);
        // In the first case the tracks are lengths 00, 0B (11 characters of track 2), then 00 for
        // track 3. In the second case status 31 comes with tags only and is expected as 0x81 with
        // code 0x0D31.
        var call = Frame(Vivo("02" + status, tracks + "9F0206000000001000 9F2701 40"));
        Assert.Equal((RETURN_CODE)code, call.Code);
        Assert.Equal((EMV_RESULT_CODE)result, call.Card.emv_resultCode);
        Assert.Equal("9F02060000000010009F270140", Convert.ToHexString(call.Card.emv_unencryptedTags));
        if (tracks.Length > 0) Assert.Equal(";4111=2512?", call.Card.msr_track2);
        // The result must come only once: the next callback has to be the pushed notification.
        NothingMore();
    }
}
