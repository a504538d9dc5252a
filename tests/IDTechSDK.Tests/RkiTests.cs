// Key injection and device certificates (IDTech_device .12, .13, .23, .24): the reader stand-in answers
// for the reader, the key-injection server stand-in for the server the library finds through
// RKI_SERVER_URL and RKI_PKI_URL.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Text.Json;
using IDTechSDK;
using Sollavio;
using Xunit;

public class RkiTests : ReaderTest
{
    /// <summary>
    /// Each test builds its own server; the constructor points RKI_SERVER_URL and RKI_PKI_URL at
    /// its Url, and Dispose releases it last, after the callback is cleared and the base class is
    /// disposed.
    /// </summary>
    readonly RKIServerStandIn Server = new RKIServerStandIn();
    /// <summary>
    /// Filled by the RKI callback that the constructor registers, in arrival order; the data bytes
    /// are decoded as ASCII, and a null data array becomes a null string, which several tests
    /// compare against directly.
    /// </summary>
    readonly BlockingCollection<(RETURN_CODE, string)> callbacks = new BlockingCollection<(RETURN_CODE, string)>();

    // Serial-number reply: status 0, command 0x12, "SN0001". Version reply: len len, status 0, length 10, "VER 1.0.00".
    const string SerialReply = "0012534e30303031", VersionReply = "00000000000a56455220312e302e3030";
    /// <summary>
    /// 32 bytes of a5, written as 64 lowercase hex characters; replies put its length, 0x0020, in
    /// front of it low byte first as "2000".
    /// </summary>
    static readonly string Csk = string.Concat(Enumerable.Repeat("a5", 32));

    /// <summary>
    /// The environment variables are process-wide, so every test sets them again to this instance's
    /// server before it calls the library.
    /// </summary>
    public RkiTests()
    {
        // These two paths come back in the recorded requests, as "/rki?step=..." for the symmetric
        // steps and "POST /pki" for the certificate task.
        Environment.SetEnvironmentVariable("RKI_SERVER_URL", Server.Url + "rki");
        Environment.SetEnvironmentVariable("RKI_PKI_URL", Server.Url + "pki");
        IDT_Device.setRKICallback((type, data, code, ip) => callbacks.Add((code, data == null ? null : Encoding.ASCII.GetString(data))));
    }

    /// <summary>
    /// The callback is cleared first, so a report from a task still running no longer lands in this
    /// test's collection.
    /// </summary>
    public override void Dispose()
    {
        IDT_Device.setRKICallback(null);
        base.Dispose();
        Server.Dispose();
    }

    /// <summary>
    /// Selects the device type and protocol over Ethernet at the reader's address; the protocol
    /// changes the command framing, so IDG tests look for the command bytes at offset 10 of each
    /// sent frame.
    /// </summary>
    void Use(IDT_DEVICE_Types type, DEVICE_PROTOCOL_Types protocol) => IDT_Device.setDeviceType(type, DEVICE_INTERFACE_Types.INTERFACE_ETHERNET, protocol, Reader.Address);

    (RETURN_CODE, string) NextCallback() { Assert.True(callbacks.TryTake(out var c, 5000)); return c; }

    /// <summary>
    /// Lowercase hex, so expectations are lowercase except where the library itself returns
    /// uppercase, as in the built command string and the JSON certificates.
    /// </summary>
    static string Hex(byte[] data) => Convert.ToHexStringLower(data);

    [Fact]
    public void StartRkiCarriesEveryServerStepThroughTheReader()
    {
        // The reader answers in order: the serial number, the version, then one reply for each
        // command the server sends; the last server reply names no command, which ends the run
        // with success.
        Reader.Reply(SerialReply, VersionReply, "52010000", "52020000", "52030000");
        Server.Reply("Error,NO ERROR,Send,0x52010A", "Error,NO ERROR,Step2Command,0x52020B", "Error,NO ERROR,Step3Command,0x52030C", "Error,NO ERROR");

        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_device.device_startRKI(false, ""));
        // Step 1 carries the version reply, step 2 carries only the reader's answer with no
        // serial, and steps 3 and 4 carry the serial plus the reader's answer to the previous
        // server command.
        Assert.Equal(new[] { "/rki?step=1&serial=" + SerialReply + "&data=" + VersionReply, "/rki?step=2&data=52010000",
            "/rki?step=3&serial=" + SerialReply + "&data=52020000", "/rki?step=4&serial=" + SerialReply + "&data=52030000" },
            Server.Received.Select(r => r.Url));
        // The first two requests read the serial and version; the rest are the server's 0x...
        // commands, passed on as bytes.
        Assert.Equal(new[] { "52010a", "52020b", "52030c" }, Reader.Received.Skip(2).Select(Hex));
    }

    [Fact]
    public void StartRkiStopsAtTheServerErrorOrAReaderInSecureMode()
    {
        // The second server reply's ResponseCode 3005 is read as hex and returned as 0x3005, and
        // no further step is requested.
        Reader.Reply(SerialReply, VersionReply, "52010000");
        Server.Reply("Error,NO ERROR,Send,0x52010A", "Error,KEY REJECTED,ResponseCode,3005");
        Assert.Equal((RETURN_CODE)0x3005, IDTech_device.device_startRKI(false, ""));
        Assert.Equal(2, Server.Received.Count);

        // The recorded requests accumulate, so the count rises from 2 to 3: an E0 answer to the
        // forwarded command stops the run after step 1.
        Reader.Reply(SerialReply, VersionReply, "E00000");
        Server.Reply("Error,NO ERROR,Send,0x52010A");
        Assert.Equal(RETURN_CODE.RKI_VIVO_IN_SRED_MODE, IDTech_device.device_startRKI(false, ""));
        Assert.Equal(3, Server.Received.Count);
    }

    [Fact]
    public void PkiTaskReportsProgressAndOutcomeFromTheBackground()
    {
        // The protocol's enum name is what the JSON request later carries as "protocol".
        Use(IDT_DEVICE_Types.IDT_DEVICE_NEO2, DEVICE_PROTOCOL_Types.DUKPT_2009);
        // Serial number, TDES session cancel, certificates (CSK after its length at 2, CEK after its length), end of the secure task.
        Reader.Reply(SerialReply, "008b", "0027" + "0000" + "2000" + Csk + "0004" + "c0c1c2c3", "00");
        Server.Reply("{\"transactionID\":\"T-1\",\"output\":\"KEYS LOADED\"}");

        IDTech_device.device_startRKI_PKI_Task(false);
        Assert.DoesNotContain(callbacks, c => c.Item1 == RETURN_CODE.RKI_CAPK_DEVICE_OPERATION_UPDATE);
        // The call returns before its work is done; success with empty data is reported first,
        // then the server's output text as an update.
        Assert.Equal((RETURN_CODE.RETURN_CODE_DO_SUCCESS, ""), NextCallback());
        Assert.Equal((RETURN_CODE.RKI_CAPK_DEVICE_OPERATION_UPDATE, "KEYS LOADED"), NextCallback());

        // The serial travels as its ASCII text, and both certificates travel as uppercase hex.
        Assert.Equal("POST /pki", Server.Received[0].Method + " " + Server.Received[0].Url);
        JsonElement request = JsonDocument.Parse(Server.Received[0].Body).RootElement;
        Assert.Equal(new[] { "DUKPT_2009", "SN0001", Csk.ToUpper(), "C0C1C2C3" },
            new[] { "protocol", "serialNumber", "rootCert", "intermediateCert" }.Select(n => request.GetProperty(n).GetString()));
        // Bytes 10 and 11 of the first three frames are the commands: serial read, session cancel
        // and certificate read.
        Assert.Equal(new[] { "1201", "8b02", "2742" }, Reader.Received.Take(3).Select(c => Hex(c.Skip(10).Take(2).ToArray())));
        // Same secure-task command that StartSecureTask sends, except for the last byte.
        Assert.Equal("5a0e301230080f105f3c020001", Hex(Command(3)));
    }

    [Fact]
    public void PkiTaskWithoutSerialNumberReportsIt()
    {
        // Both replies end after the status and command bytes with no serial text, so the task
        // reports the missing serial with null data and never calls the server.
        Reader.Reply("0012", "0012");
        IDTech_device.device_startRKI_PKI_Task(false);
        Assert.Equal((RETURN_CODE.RETURN_CODE_DO_SUCCESS, ""), NextCallback());
        Assert.Equal((RETURN_CODE.RKI_CAPK_ERR_DEVICE_SERIALNO_NOT_FOUND, null), NextCallback());
        Assert.Empty(Server.Received);
    }

    [Fact]
    public void PkiServerRefusalIsReported()
    {
        Use(IDT_DEVICE_Types.IDT_DEVICE_UDYNAMO, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDTECH);
        // Seven bytes, then length 0x0004 low byte first, then four certificate bytes.
        Reader.Reply(SerialReply, "00000000000000" + "0400" + "cafebabe");
        // transactionID RKI_Fail gives RKI_CAPK_ERR_PROCESS_PKI, and the empty output is passed on
        // as "".
        Server.Reply("{\"transactionID\":\"RKI_Fail\",\"output\":\"\"}");
        IDTech_device.device_startRKI_PKI_Task(false);
        Assert.Equal((RETURN_CODE.RETURN_CODE_DO_SUCCESS, ""), NextCallback());
        Assert.Equal((RETURN_CODE.RKI_CAPK_ERR_PROCESS_PKI, ""), NextCallback());
        Assert.Equal("CAFEBABE", JsonDocument.Parse(Server.Received[0].Body).RootElement.GetProperty("rootCert").GetString());
    }

    [Fact]
    public void SymmetricRkiRunsTheServerStepsInTheBackgroundAndReportsTheirError()
    {
        // The same exchange as the StartRki refusal, but the call returns success at once, and
        // 0x3005 arrives later through the callback with null data.
        Reader.Reply(SerialReply, VersionReply, "52010000");
        Server.Reply("Error,NO ERROR,Send,0x52010A", "Error,KEY REJECTED,ResponseCode,3005");
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_device.device_SymmetricRKI(0, ""));
        Assert.Equal(((RETURN_CODE)0x3005, null), NextCallback());
        Assert.Equal(2, Server.Received.Count);
    }

    [Fact]
    public void SetKeysThenVerifyThem()
    {
        string command = "", log = "", kv = "", ka = "", nonce = "", output = "";
        // Set keys: status 0. Key verification: status 0, six bytes, then KV, reader nonce and KA, each after its length.
        Reader.Reply("00", "00000000000000" + "02001a2b" + "040001020304" + "03004b4130");

        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_device.RKI_SetKeysPKI("01", "02", "A1B2", "C3", "0102030405060708", "FF", ref command, ref log));
        // Each field is written after its two-byte length, low byte first: "A1B2" becomes
        // "0200A1B2", and the eight-byte field becomes "0800" plus its 16 hex digits.
        Assert.Equal("27B2" + "010001" + "010002" + "0200A1B2" + "0100C3" + "08000102030405060708" + "0100FF", command);
        // For this device type, the bytes sent are exactly the built string, with no framing
        // added.
        Assert.Equal(command.ToLower(), Hex(Command(0)));
        Assert.Equal("SetKeys successful\n", log);

        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_device.RKI_KeyVerification("0A0B", ref kv, ref ka, ref nonce, ref log, ref output));
        // Verification is 27 C8, then the data length 0x0002 low byte first, then the data.
        Assert.Equal("27c802000a0b", Hex(Command(1)));
        Assert.Equal(("1a2b", "4b4130", "01020304"), (kv, ka, nonce));
        Assert.Equal("Key verification successful\n", log);
    }

    [Fact]
    public void SetKeysRefusesAFieldThatIsNotHex()
    {
        string command = "", log = "";
        // "ZZ" fails the hex build, so the method returns DEVICE_BUSY_ERR, logs the failure and
        // sends nothing.
        Assert.Equal(RETURN_CODE.DEVICE_BUSY_ERR, IDTech_device.RKI_SetKeysPKI("01", "02", "ZZ", "C3", "0102", "FF", ref command, ref log));
        Assert.Equal("ERROR:Command String Build FAILED\n", log);
        Assert.Empty(Reader.Received);
    }

    [Fact]
    public void KeyVerificationOverIdgReadsEachFieldAfterItsLength()
    {
        Use(IDT_DEVICE_Types.IDT_DEVICE_NEO2, DEVICE_PROTOCOL_Types.IDGPro);
        string kv = "", ka = "", nonce = "", log = "", output = "";
        // Over IDG, the three length-prefixed fields follow "00c8" directly, without the six
        // leading bytes of the plain layout.
        Reader.Reply("00c8" + "02001a2b" + "040001020304" + "03004b4130");
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_device.RKI_KeyVerification("0A0B", ref kv, ref ka, ref nonce, ref log, ref output));
        // Inside the IDG frame, the payload 02 00 0A 0B comes after its own length, written high
        // byte first as 00 04.
        Assert.Equal("27c8000402000a0b", Hex(Command(0).Skip(10).Take(8).ToArray()));
        Assert.Equal(("1a2b", "4b4130", "01020304"), (kv, ka, nonce));
        Assert.Equal("pedkKV:1A2B\npedkKA:4B4130\npedNonce:01020304\n", output);
    }

    [Fact]
    public void DeviceCertificateIsReadAfterItsLengthOrTheRefusalReturned()
    {
        Use(IDT_DEVICE_Types.IDT_DEVICE_UDYNAMO, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDTECH);
        byte[] cert = null;
        // The second reply is a refusal: bytes 1 and 2 (30 05) give the return code 0x3005.
        Reader.Reply("00000000000000" + "0400" + "cafebabe", "0530050000");
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_device.GetDeviceCert(ref cert));
        Assert.Equal("cafebabe", Hex(cert));
        // For this device type the certificate request is the raw 27 42; the IDG case below sends
        // the same two bytes inside a frame.
        Assert.Equal("2742", Hex(Command(0)));
        Assert.Equal((RETURN_CODE)0x3005, IDTech_device.GetDeviceCert(ref cert));
    }

    [Fact]
    public void DeviceCert2ReadsBothCertificatesOfEachLayout()
    {
        byte[] csk = null, cek = null;
        // VP3300 readers: raw 9C 42, CEK after its length at 5, CSK after its length.
        Reader.Reply("9000000000" + "0300aabbcc" + "0200ddee");
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_device.GetDeviceCert2(ref csk, ref cek));
        Assert.Equal(("ddee", "aabbcc"), (Hex(csk), Hex(cek)));
        Assert.Equal("9c42", Hex(Command(0)));
        // a refusal (8 bytes, code 0x3005 at 3..4) is returned, not read as certificates
        Reader.Reply("0500003005000000");
        Assert.Equal((RETURN_CODE)0x3005, IDTech_device.GetDeviceCert2(ref csk, ref cek));
        // A refusal leaves both refs as they were, so csk still holds the earlier value.
        Assert.Equal("ddee", Hex(csk));

        // IDG devices: P2 frame 27 42, CSK after its length at 2, CEK after its (high byte first) length.
        Use(IDT_DEVICE_Types.IDT_Device_IDG, DEVICE_PROTOCOL_Types.IDGPro);
        // Here the CEK length "0003" is read as 3, high byte first, while the CSK length "2000" is
        // read low byte first.
        Reader.Reply("0027" + "0000" + "2000" + Csk + "0003" + "c0c1c2");
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_device.GetDeviceCert2(ref csk, ref cek));
        Assert.Equal((Csk, "c0c1c2"), (Hex(csk), Hex(cek)));
        // Two commands were already sent in this test, so the IDG frame is Command(2).
        Assert.Equal("2742", Hex(Command(2).Skip(10).Take(2).ToArray()));
    }

    [Fact]
    public void SecureTaskReturnsTheReadersReply()
    {
        // The whole reply comes back unchanged, as one lowercase hex string.
        string reply = Hex(Encoding.ASCII.GetBytes("ViVOtech2")) + "00" + "5a00" + "0000" + "1234", response = "";
        Reader.Reply(reply);
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_device.StartSecureTask(ref response));
        Assert.Equal(reply, response);
        Assert.Equal("5a0e301230080f105f3c020000", Hex(Command(0)));
    }
}
