// The EMV jobs that do not read the hidden tables, through Torrirel.IDTech_emv and the
// reader stand-in. Replies are laid out the way each method reads them.
using System;
using IDTechSDK;
using Torrirel;
using Xunit;

public class EmvTests : ReaderTest
{
    const RETURN_CODE OK = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
    /// <summary>
    /// Spaces are stripped so hex can be written in groups; Convert.FromHexString throws on an odd
    /// digit count or a non-hex character.
    /// </summary>
    static byte[] H(string hex) => Convert.FromHexString(hex.Replace(" ", ""));
    /// <summary>
    /// Null passes through, so a ref output that was never set compares as null instead of
    /// throwing.
    /// </summary>
    static string Hex(byte[] data) => data == null ? null : Convert.ToHexString(data);

    [Fact]
    public void TerminalDataIsSetAndReadBack()
    {
        byte[] tlv = null;
        // The first reply answers the set; in the second, the length 000A counts the ten TLV bytes
        // handed back.
        Reader.Reply("000000", "45074103 0000 000A 9F1A020840 5F2A020840");
        Assert.Equal(OK, IDTech_emv.emv_setTerminalData(H("9F1A020840 5F2A020840")));
        Assert.Equal(OK, IDTech_emv.emv_retrieveTerminalData(ref tlv));
        Assert.Equal("9F1A0208405F2A020840", Hex(tlv));
        // The set command is a fixed 1024-byte frame, far longer than the ten TLV bytes it
        // carries.
        Assert.Equal(1024, Command(0).Length);
        Assert.Equal("450741030000015D", Hex(Command(1)));
    }

    [Fact]
    public void ApplicationDataIsThePayloadBetweenStatusAndCheckValue()
    {
        byte[] tlv = null;
        // The three status bytes in front and the last two bytes are dropped; what lies between is
        // the TLV returned.
        Reader.Reply("000000 9F0607A0000000031010 9F09020096 1234");
        Assert.Equal(OK, IDTech_emv.emv_retrieveApplicationData(H("A0000000031010"), ref tlv));
        Assert.Equal("9F0607A00000000310109F09020096", Hex(tlv));
    }

    [Fact]
    public void CapksAreSetReadAndListed()
    {
        byte[] key = null, keys = null;
        // Five replies: one for the set, one for the retrieve, then three for the list. Of those
        // three, one names the RIDs A000000003 and A000000004 and one per RID gives its indexes.
        Reader.Reply("000000", "000000 0101 0008 00000003 1122334455667788 1234",
            "0000000000000000 45324100 A00000000300 A00000000400",
            "45074100 0000 0002 9294", "45074100 0000 0001 05");
        Assert.Equal(OK, IDTech_emv.emv_setCAPK(H("A00000000392 0101")));
        Assert.Equal(OK, IDTech_emv.emv_retrieveCAPK(H("A00000000392"), ref key));
        // Traced from the reply: the status bytes and the last two bytes are dropped, and the
        // two-byte field 0008 comes back as the single byte 08.
        Assert.Equal("0101080000000003" + "1122334455667788", Hex(key));
        Assert.Equal(OK, IDTech_emv.emv_retrieveCAPKList(ref keys));
        // Each RID is joined with each of its indexes into a six-byte entry: 92 and 94 for the
        // first RID, 05 for the second.
        Assert.Equal("A00000000392" + "A00000000394" + "A00000000405", Hex(keys));
        Assert.Equal("45074132000012000000000000", Hex(Command(2)));
        // Each per-RID request carries its RID at bytes 105 to 109.
        Assert.Equal("A000000003", Hex(Command(3)[105..110]));
        Assert.Equal("A000000004", Hex(Command(4)[105..110]));
    }

    [Fact]
    public void RevocationListIsSetListedAndItsStatusRead()
    {
        byte[] list = null, status = null;
        // The list reply and the status reply both start with nine status bytes; the list entries
        // after them are nine bytes each.
        Reader.Reply("000000", "000000000000000000 A00000000392123456 A00000000405654321", "000000000000000000 0002");
        Assert.Equal(OK, IDTech_emv.emv_setCRL(H("A00000000392123456")));
        Assert.Equal(OK, IDTech_emv.emv_retrieveCRLList(ref list));
        Assert.Equal("A00000000392123456" + "A00000000405654321", Hex(list));
        Assert.Equal(OK, IDTech_emv.emv_getCRLStatus(ref status));
        Assert.Equal("0002", Hex(status));
        Assert.Equal("9667000000000000030004AF", Hex(Command(1)));
        Assert.Equal("9668", Hex(Command(2)[0..2]));
    }

    [Fact]
    public void ExceptionsAreSetRemovedAndListed()
    {
        byte[] entry = H("A0000000039201000001"), list = null;
        // Set, remove and remove-all each get eight zero bytes; the list reply has nine status
        // bytes, then ten-byte entries.
        Reader.Reply("0000000000000000", "0000000000000000", "0000000000000000", "000000000000000000 A0000000039201000001 A0000000040501000000");
        Assert.Equal(OK, IDTech_emv.emv_setException(entry));
        Assert.Equal(OK, IDTech_emv.emv_removeException(entry));
        Assert.Equal(OK, IDTech_emv.emv_removeAllExceptions());
        Assert.Equal(OK, IDTech_emv.emv_retrieveExceptionList(ref list));
        Assert.Equal("A0000000039201000001" + "A0000000040501000000", Hex(list));
        // The ten-byte entry sits at bytes 11 to 20 of the set command.
        Assert.Equal("08F0000000001400000000A00000000392010000010300", Hex(Command(0)[0..23]));
        Assert.Equal("08F1", Hex(Command(1)[0..2]));
        Assert.Equal("08F1000000000A00000300A634", Hex(Command(2)));
        Assert.Equal("08F2", Hex(Command(3)[0..2]));
    }

    [Fact]
    public void LogsReportStatusClearAndHandOutARecord()
    {
        byte[] txStatus = null, exStatus = null, record = null;
        int remaining = -1;
        // In the record reply, the four bytes 02000000 after the nine status bytes and the 00 give
        // a remaining count of 2, so they are read low byte first.
        Reader.Reply("000000 0105 1234", "000000 0002 1234", "0000000000",
            "000000000000000000 00 02000000 9F02060000000010009A03240101");
        Assert.Equal(OK, IDTech_emv.emv_getTransactionLogStatus(ref txStatus));
        Assert.Equal(OK, IDTech_emv.emv_getExemptionLogStatus(ref exStatus));
        Assert.Equal(OK, IDTech_emv.emv_clearTransactionLog());
        Assert.Equal(OK, IDTech_emv.emv_getTransactionLogRecord(ref record, ref remaining));
        Assert.Equal(("0105", "0002"), (Hex(txStatus), Hex(exStatus)));
        Assert.Equal(2, remaining);
        Assert.Equal("9F02060000000010009A03240101", Hex(record));
        Assert.Equal("FF17000000020000", Hex(Command(3)[0..8]));
    }

    [Fact]
    public void TransactionStepsAfterTheStartReachTheReader()
    {
        // Four replies, for authenticate, cancel and the two continues.
        Reader.Reply("00", "5669564F746563683200200000000000", "45074124000000", "4507412400 0C");
        Assert.Equal(OK, IDTech_emv.emv_authenticateTransaction(H("9F0206000000001000")));
        Assert.Equal(OK, IDTech_emv.emv_cancelTransaction());
        Assert.Equal(OK, IDTech_emv.emv_continueTransactionForCV(0, H("1122334455667788")));
        Assert.True(IDT_Device.emvEvent);   // the transaction's result that follows is EMV data
        // A null value is sent rather than refused; the reply's last byte 0C gives 0x030C.
        Assert.Equal((RETURN_CODE)0x030C, IDTech_emv.emv_continueTransactionForCV(0, null));
        Assert.Equal(OK, IDTech_emv.emv_completeTransaction(false, H("3030"), null, null, H("8A023030")));   // no reply awaited
        // "800303" + "80034101428" + the timeout byte is an odd number of digits: getByteArray adds a leading 0.
        Assert.Equal("080030380034101428" + IDT_Device._timeout.ToString("X2") + "9F0206000000001000", Hex(Command(0)));
        Assert.Equal("5669564F74656368320020100000", Hex(Command(1)[0..14]));
        Assert.Equal("450741240000090011223344556677 88".Replace(" ", ""), Hex(Command(2)));
        // The completion frame carries the response code 3030 after DF02, then the TLV given last,
        // unchanged.
        Assert.Equal("8003010428DF0230308A023030", Hex(Command(4)));
        // Closing the link last lets the earlier calls reach the reader; after it, the LCD
        // response is refused as not connected.
        IDT_Device.ip_closeSocket(Reader.Address, IDT_DEVICE_Types.IDT_DEVICE_NEO2, DEVICE_PROTOCOL_Types.PROTOCOL_P2);
        Assert.Equal(RETURN_CODE.RETURN_CODE_DEVICE_NOT_CONNECTED, IDTech_emv.emv_callbackResponseLCD(EMV_LCD_DISPLAY_MODE.EMV_LCD_RETURN, 0));
    }

    [Fact]
    public void InputMistakesAreRefusedBeforeAnythingIsSent()
    {
        byte[] key = null;
        // A five-byte RID without its index byte is refused; retrieval takes six bytes, as in the
        // CAPK test.
        Assert.Equal(RETURN_CODE.RETURN_CODE_INPUT_PARAMETER_ERR, IDTech_emv.emv_retrieveCAPK(H("A000000003"), ref key));
        // Exception entries are ten bytes; nine are refused.
        Assert.Equal(RETURN_CODE.RETURN_CODE_BAD_PARAMETER, IDTech_emv.emv_setException(H("A00000000392010000")));
        // The length byte 05 claims five value bytes, but only one follows.
        Assert.Equal(RETURN_CODE.RETURN_CODE_INCORRECT_TLV_FORMAT, IDTech_emv.emv_setTerminalData(H("9F1A0508")));
        // The CV value must be eight bytes; seven are refused.
        Assert.Equal(RETURN_CODE.RETURN_CODE_BAD_PARAM, IDTech_emv.emv_continueTransactionForCV(0, H("11223344556677")));
        // Nothing reached the reader, so each check runs before any send.
        Assert.Empty(Reader.Received);
    }

    // IDTech_emv.ExceptionsCRLAndLogRecords.cs frames: a nonzero first byte makes the error pair [6],[7] count, or [9],[10] after a 0xFF
    // at [7] or [8]; the retrievals also turn a nonzero [5] into an error.
    [Fact]
    public void FramedRepliesGiveTheErrorPairOrTheRetrievalStatus()
    {
        byte[] list = null;
        Reader.Reply("0100000000000305", "01000000000000FF000306", "00000000000A000000", "0100000000030B00", "01000000000000FF0003");
        // The first byte is 01 and [7] is not FF, so the pair at [6],[7] is 03 05.
        Assert.Equal((RETURN_CODE)0x305, IDTech_emv.emv_setException(H("A0000000039201000001")));
        // 0xFF at [7] moves the pair to [9],[10]: 03 06.
        Assert.Equal((RETURN_CODE)0x306, IDTech_emv.emv_removeAllExceptions());
        // The first byte is 00, so only the retrieval check applies: [5] is 0A, and the list stays
        // null.
        Assert.Equal((RETURN_CODE)0x30A, IDTech_emv.emv_retrieveExceptionList(ref list));
        Assert.Null(list);
        Assert.Equal((RETURN_CODE)0x30B, IDTech_emv.emv_getCRLStatus(ref list));   // 8 bytes: no marker test at [8]
        Assert.Equal(OK, IDTech_emv.emv_removeAllExceptions());   // shifted pair cut off: no error byte to read
    }

    // IDTech_emv.LogStatusCAPKAndApplicationData.cs replies: status at [2] (error code at [3]), both two later after an E0/E1 at [2]; a
    // two-byte zero reply is success without data; the log clear has its own IDG error form.
    [Fact]
    public void StatusRepliesFollowTheTagShiftAndTheErrorForms()
    {
        byte[] status = null;
        Reader.Reply("0100010A1234", "00B98EF1FBE9B110CFCF", "0000", "0100011234000000", "000001000000", "0000");
        // Status 01 at [2] with error code 0A at [3] gives 0x30A.
        Assert.Equal((RETURN_CODE)0x30A, IDTech_emv.emv_getTransactionLogStatus(ref status));
        // E0 at [2] moves the status to [4]; the data is AA BB CC, the bytes after it and before
        // the last two.
        Assert.Equal(OK, IDTech_emv.emv_getExemptionLogStatus(ref status));
        Assert.Equal("AABBCC", Hex(status));
        status = null;
        Assert.Equal(OK, IDTech_emv.emv_getTransactionLogStatus(ref status));
        Assert.Null(status);
        // The bytes 12 34 at [3] and [4] come back as the code.
        Assert.Equal((RETURN_CODE)0x1234, IDTech_emv.emv_clearTransactionLog());
        // This six-byte reply is refused as an incorrect response.
        Assert.Equal(RETURN_CODE.RETURN_CODE_DEVICE_RESPONSE_INCORRECT, IDTech_emv.emv_clearTransactionLog());
        Assert.Equal(OK, IDTech_emv.emv_clearTransactionLog());
    }

    // IDTech_emv.CAPKListTerminalDataAndCV.cs replies: status at [5], or [7] when [2] is the WR marker; a lone success byte is OK.
    [Fact]
    public void AdminRepliesFollowTheWriteMarkerShift()
    {
        byte[] tlv = null, keys = null;
        Reader.Reply("4507410300 0A 0000", "4507570300000000 0005 9F1A020840",
            "00", "0000000000000000 45324100 A00000000300", "4507570000010000 0001 05",
            "0000000000000000 45324100 A00000000300", "00");
        // With no marker at [2], the status is [5], which is 0A.
        Assert.Equal((RETURN_CODE)0x30A, IDTech_emv.emv_retrieveTerminalData(ref tlv));
        // The marker at [2] moves the status to [7]; the length 0005 then counts the TLV returned.
        Assert.Equal(OK, IDTech_emv.emv_retrieveTerminalData(ref tlv));
        Assert.Equal("9F1A020840", Hex(tlv));
        // A lone 00 answering the RID list means no keys.
        Assert.Equal(OK, IDTech_emv.emv_retrieveCAPKList(ref keys));
        Assert.Empty(keys);
        // In the index reply [5] is 01, but the marker at [2] makes [7] the status, so it succeeds
        // with index 05.
        Assert.Equal(OK, IDTech_emv.emv_retrieveCAPKList(ref keys));
        Assert.Equal("A00000000305", Hex(keys));
        Assert.Equal(OK, IDTech_emv.emv_retrieveCAPKList(ref keys));   // the lone success byte for a RID's indexes
        Assert.Empty(keys);
    }
}
