// The contactless jobs of Renvonix.IDTech_ctls, each fed the replies a reader would send, laid out the
// way each method reads them.
using System;
using System.Threading;
using IDTechSDK;
using Renvonix;
using Xunit;

/// <summary>
/// Each test queues the reader's replies on Reader and then calls IDTech_ctls. Going by the indices
/// below, Command(i) is the i-th frame sent in the test, counting from zero, so every check depends
/// on the order of the calls.
/// </summary>
public class CtlsTests : ReaderTest
{
    /// <summary>
    /// Turns a hex string into bytes. Several inputs below put spaces between fields, so the helper
    /// has to skip them for those inputs to parse.
    /// </summary>
    static byte[] H(string hex) => ReaderStandIn.Hex(hex);
    /// <summary>
    /// Gives upper-case hex with no separators, the form every expected string in this class uses.
    /// </summary>
    static string X(byte[] data) => Convert.ToHexString(data);

    // Two AID groups (E1), both enabled (DFEE17 set): the AID list takes a group without FF78 or with FF78 2,
    // the application data a group without FF78 or with another FF78.
    const string GroupA = "E1 17 DF01 07 A0000000031010 9F06 05 A000000003 DFEE17 01 01";
    /// <summary>
    /// Each E1 length counts the bytes inside its group. GroupA is 10 (DF01) + 8 (9F06) + 5
    /// (DFEE17) = 23 = 0x17, and GroupB adds the four bytes of FF78 01 02 to reach 27 = 0x1B.
    /// </summary>
    const string GroupB = "E1 1B DF01 07 A0000000041010 9F06 05 A000000004 FF78 01 02 DFEE17 01 01";
    // C-B reply: 9 header bytes, status at [9], TLV, one trailing byte.
    const string CbHead = "000000000000000000 00 ";

    [Fact]
    public void ApplicationDataIsListedReadAndWritten()
    {
        // One reply per call: the AID list, the application-data read and the write. The first two
        // replies carry both groups and the last carries no TLV.
        Reader.Reply(CbHead + GroupA + GroupB + "00", CbHead + GroupA + GroupB + "00", CbHead + "00");
        byte[][] aids = null;
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_ctls.ctls_retrieveAIDList(ref aids));
        // Each entry is 32, five zero bytes, the 9F06 value, then the DF01 length and value, in
        // group order. Both groups qualify: A has no FF78 and B has FF78 2.
        Assert.Equal(new[] { "320000000000A00000000307A0000000031010", "320000000000A00000000407A0000000041010" }, Array.ConvertAll(aids, X));

        byte[] tlv = null;
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_ctls.ctls_retrieveApplicationData(H("A0000000031010"), ref tlv));
        // The group holding this DF01 comes back without its E1 wrapper, with its tags in
        // ascending order (9F06, DF01, DFEE17) rather than the order they arrived in.
        Assert.Equal("9F0605A000000003DF0107A0000000031010DFEE170101", X(tlv));

        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_ctls.ctls_setApplicationData(H("DF0107A0000000031010")));
        // The read sends DF 7A with no payload, so the AID is matched against the returned groups
        // on this side. That is why an AID that no group holds fails further down.
        Assert.Equal(Common.grsiP2Command(0xDF, 0x7A), Command(1));
        // The write passes the caller's TLV unchanged as the DF 7B payload.
        Assert.Equal(Common.grsiP2Command(0xDF, 0x7B, H("DF0107A0000000031010")), Command(2));

        Reader.Reply(CbHead + GroupA + GroupB + "00");   // the reader holds no data for this AID
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_FAIL, IDTech_ctls.ctls_retrieveApplicationData(H("A0000000991010"), ref tlv));
    }

    [Fact]
    public void ConfigurationGroupsAreListedReadAndChanged()
    {
        // All groups: first frame (12-byte head, status [2]) holds group 1, a second frame (3-byte head) group 2,
        // an empty message ends the list; each frame ends with two check bytes.
        Reader.Reply("0000 00 00 0000 90 0000000000 FFE4 01 01 9F1A 02 0840 0000|000000 FFE4 01 02 9C 01 00 0000|");
        // In the first frame the 12-byte head is 0000 00 00 0000 90 0000000000, so the status at
        // [2] is 00 and the TLV starts at [12]. The second frame's three zero bytes are its whole
        // head.
        byte[][] groups = null;
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_ctls.ctls_getAllConfigurationGroups(ref groups));
        // Each group is returned with its tags in ascending order, which puts FFE4 and the group
        // number last.
        Assert.Equal(new[] { "9F1A020840FFE40101", "9C0100FFE40102" }, Array.ConvertAll(groups, X));

        // One group: length (low byte first) at [10..11], status [14], payload after the status bytes from [17].
        Reader.Reply("000000000000000000 00 0700 00 00 00 00 00 FFE4 01 0C 9C 01 00", "0000000000000000000000000000000000",
            "0000000000000000000000000000000000", CbHead + "00", CbHead + "00", CbHead + "00");
        // The first reply's length 0700 is 7, read low byte first, and the seven bytes from [17]
        // are exactly FFE4 01 0C 9C 01 00.
        byte[] tlv = null;
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_ctls.ctls_getConfigurationGroup(12, ref tlv));
        // A single group keeps FFE4 first, as the reader sent it, unlike the ascending order of
        // the all-groups list.
        Assert.Equal("FFE4010C9C0100", X(tlv));
        // The payload is 34 followed by the group number as one byte, so 12 becomes 0C.
        Assert.Equal(Common.grsiP2Command(0x97, 0x95, H("340C")), Command(1));
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_ctls.ctls_removeConfigurationGroup(5));
        // Removal uses 97 93 with the same 34-plus-number payload that the read sends with 97 95.
        Assert.Equal(Common.grsiP2Command(0x97, 0x93, H("3405")), Command(2));
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_ctls.ctls_resetConfigurationGroup(5));
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_ctls.ctls_setConfigurationGroup(H("FFE401059C0100")));
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_ctls.ctls_setDefaultConfiguration());
        Assert.Equal(Common.grsiP2Command(0xDF, 0x7C), Command(5));
        // The list read is frame 0 and the five calls here are frames 1 to 5, so each sends
        // exactly one command, and the count runs across both Reply batches.
        Assert.Equal(6, Reader.Received.Count);
    }

    [Fact]
    public void TerminalDataIsReadAndTheL2ApplicationEnabled()
    {
        // [20] 00 selects the shifted layout: status [22], length (low byte first) [27..28], TLV from [29].
        Reader.Reply("0000000000000000000000000000000000000000 00 00 00 00000000 0A00 9F1A020840 5F2A020840", "0000000000 00 0000");
        byte[] tlv = null;
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_ctls.ctls_retrieveTerminalData(ref tlv));
        // The TLV is copied in the order received (9F1A before 5F2A) and is the ten bytes that the
        // length 0A00 gives.
        Assert.Equal("9F1A0208405F2A020840", X(tlv));
        Assert.Equal(Common.grsiP2Command(0x2B, 0x14), Command(0));
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_ctls.ctls_enableL2Application(true));
        Reader.Reply("0000");   // a reply too short to hold the status
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_FAIL, IDTech_ctls.ctls_enableL2Application(true));
    }

    [Fact]
    public void TransactionStartsAndItsCardDataReachesTheApplication()
    {
        IDTTransactionData card = null;
        ManualResetEventSlim got = new ManualResetEventSlim();
        // Only TRANSACTION_DATA events are kept, and the event lets the test block until the card
        // data arrives on another thread.
        IDT_Device.setCallback((state, data, cardData, emv, code, ip) => { if (state == DeviceState.TRANSACTION_DATA) { card = cardData; got.Set(); } });
        Reader.Reply("00000000000000000000000000000000000000000000000000");
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_ctls.ctls_activateTransaction(60, H("9F02060000000010009C0100"), false));
        // The timeout 60 goes out as the first payload byte 3C. The expected frame lists 9C before
        // 9F02, the reverse of the order the tags were passed in.
        Assert.Equal(Common.grsiP2Command(0xB2, 0x47, H("3C 9C0100 9F0206000000001000")), Command(0));
        // emvEvent stays set after activation while card data is awaited, and is cleared once that
        // data has been handled.
        Assert.True(IDT_Device.emvEvent);

        // Pushed without a command. 0015, read high byte first, is 21: the two 00 bytes plus 19
        // bytes of tags.
        Reader.Push("03 02 01 0015 00 00 9F0206000000001000 5F2A020840 9F1A020840");
        Assert.True(got.Wait(5000));
        // Decoding the unencrypted tags and encoding them again yields them in ascending order,
        // not in the pushed order.
        Assert.Equal("5F2A0208409F02060000000010009F1A020840", X(Common.encodeTags(Common.processTLVUnencrypted(card.emv_unencryptedTags))));
        Assert.True(SpinWait.SpinUntil(() => !IDT_Device.emvEvent, 2000));

        Reader.Reply("00000000000000000000000000000000000000000000000000", "0000 00 00");
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_ctls.ctls_activateTransactionKIII(90, H("9C0100"), false));
        // KIII sends its timeout the same way: 90 becomes 5A.
        Assert.Equal(Common.grsiP2Command(0xB2, 0x47, H("5A 9C0100")), Command(1));
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_ctls.ctls_updateBalance(0x05, H("313233343536"), H("240131"), H("235959")));
        // The whole sent frame is compared: the type byte, then the amount, date and time bytes
        // joined as given, with no grsiP2Command wrapping.
        Assert.Equal("05313233343536240131235959", X(Command(2)));
    }

    [Fact]
    public void FelicaCommandsGiveTheReaderStatus()
    {
        // C-C reply: status at [14], error code [12] and [16].
        string ok = "0000000000000000000000000000000000", bad = "000000000000000000000000 05 00 01 00 0A";
        Reader.Reply(ok, ok, ok, ok, bad);
        byte[] blocks = null;
        // A 24-byte key is accepted here, while 16 bytes is refused before sending, as the last
        // test shows.
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_ctls.fls_authentication(new byte[24]));
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_ctls.fls_read(H("8000")));
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_ctls.fls_write(H("8000"), new byte[16]));
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_ctls.fls_readWithMac(H("8000"), ref blocks));
        Assert.Equal((RETURN_CODE)0x030A, IDTech_ctls.fls_writeWithMac(0, new byte[16], null));
        // Five calls give five frames, so each Felica command sends one.
        Assert.Equal(5, Reader.Received.Count);
    }

    [Fact]
    public void GroupsFollowFfe4AcrossFrames()
    {
        // Kernel layout ([6] E3): every head is two bytes longer. One FFE4 group split over two frames.
        Reader.Reply("0000 00 00 00 00 E3 0000000000 0000 FFE4 01 07 9F1A 0000|0000000000 02 0840 0000|");
        byte[][] groups = null;
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_ctls.ctls_getAllConfigurationGroups(ref groups));
        // 9F1A's tag ends the first frame and its length and value open the second, yet the result
        // is one whole group, again with FFE4 moved last.
        Assert.Equal(new[] { "9F1A020840FFE40107" }, Array.ConvertAll(groups, X));

    }

    [Fact]
    public void StatusBytesAndShiftedLayoutsGiveTheReaderError()
    {
        byte[][] groups = null;
        byte[] tlv = null;
        Reader.Reply("000000", "0000 00 00 01 05 E3 00", "0000", "000000000000000000 69 000000 07 00", "0000",
            "0000 6D 00000000000000000000000000 01 00 0B", "000000000000000000000000000000000000000000000000",
            "0000000000000000000000000000000000000000 0C 00 0000 11 22", "0000000000000000000000000000000000000000 0C 00 0000 11");
        Assert.Equal(RETURN_CODE.IPC_KERNEL_APPLICATION_NOT_FOUND, IDTech_ctls.ctls_getAllConfigurationGroups(ref groups));
        // This reply carries 01 at [4], 05 at [5] and E3 at [6], and the 05 comes back as the low
        // byte of 0x0305.
        Assert.Equal((RETURN_CODE)0x0305, IDTech_ctls.ctls_getAllConfigurationGroups(ref groups));
        Assert.Equal(RETURN_CODE.RETURN_CODE_DID, IDTech_ctls.ctls_setDefaultConfiguration());
        // The C-B reply has 69 at [9], where the status sits, and 07 at [13], which gives 0x0307.
        Assert.Equal((RETURN_CODE)0x0307, IDTech_ctls.ctls_setDefaultConfiguration());
        // A two-byte reply gives NO_RESP_FROM_DEV here but RETURN_CODE_DID for
        // setDefaultConfiguration above, so the code for a short reply differs by method.
        Assert.Equal(RETURN_CODE.RETURN_CODE_NO_RESP_FROM_DEV, IDTech_ctls.ctls_removeConfigurationGroup(1));
        // Apart from zeros, the reply holds 6D at [2], 01 at [16] and 0B at [18], and the 0B
        // becomes 0x030B.
        Assert.Equal((RETURN_CODE)0x030B, IDTech_ctls.ctls_getConfigurationGroup(1, ref tlv));
        // This zero-filled 24-byte reply carries no TLV and gives RETURN_NO_TAGS rather than
        // success with an empty array.
        Assert.Equal(RETURN_CODE.RETURN_NO_TAGS, IDTech_ctls.ctls_retrieveTerminalData(ref tlv));
        // From [20] the reply reads 0C 00 0000 11 22, and the 22 after the 11 becomes 0x0322.
        // Timeout 30 with null tags is sent, whereas timeout 20 with null tags is refused before
        // sending in the last test.
        Assert.Equal((RETURN_CODE)0x0322, IDTech_ctls.ctls_activateTransaction(30, null, false));
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_FAIL, IDTech_ctls.ctls_activateTransaction(30, null, false));   // status set, no error code after it
        // None of the failed reads assigns the output, so tlv is still the null it started as.
        Assert.Null(tlv);
    }

    [Fact]
    public void InputMistakesSendNothing()
    {
        Assert.Equal(RETURN_CODE.RETURN_CODE_INPUT_PARAMS_ERR, IDTech_ctls.ctls_setApplicationData(new byte[0]));
        Assert.Equal(RETURN_CODE.RETURN_CODE_INPUT_PARAMS_ERR, IDTech_ctls.ctls_setConfigurationGroup(null));
        // Null tags with timeout 20 fail without sending, though timeout 30 with null tags is sent
        // in the test above.
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_FAIL, IDTech_ctls.ctls_activateTransaction(20, null, false));
        // A five-byte amount is refused, while the update in the transaction test sends six.
        Assert.Equal(RETURN_CODE.IPC_PARAMETER_DATA_ERROR, IDTech_ctls.ctls_updateBalance(0, new byte[5], null, null));
        Assert.Equal(RETURN_CODE.RETURN_CODE_INVALID_PARA, IDTech_ctls.fls_authentication(new byte[16]));
        // Gives a frame sent late time to show up in Received before it is checked.
        Thread.Sleep(100);
        Assert.Empty(Reader.Received);
    }
}
