/*
 * Runs the key-loading exchanges with the connected reader. Each method asks the SDK for the
 * current protocol, and sometimes the device type, on every call, then picks between two paths.
 * The IDGPro path sends a byte payload through device_sendVivoCommandP2_ext. The other path hands
 * a hex command string from RKI to RunCommand or the SDK, then cuts the reply into fields using
 * two-byte length prefixes. Results come back through ref parameters, and operator text goes into
 * responselog and outputlog.
 */
using System;
using System.Linq;
using System.Text;
using IDTechSDK;
using System.Timers;
using RKIUtility;

namespace Sollavio
{
    partial class IDTech_device
    {
        // Sends a key-injection command given as hex text, waits timeout (ms, as text) for the reply and logs the exchange.
        private static bool RunCommand(string command, ref byte[] response, string timeout, ref string log)
        {
            RETURN_CODE rt = IDTechComm.sendCommand(Common.getByteArray(command), ref response, false, int.Parse(timeout), "");
            log += "{" + command + "} " + (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS ? Common.getHexStringFromBytes(response)
                : "Command FAILED. Return Code =" + (ushort)rt + ":" + IDTechSDK.errorCode.getErrorString(rt)) + "\n";
            return rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS;
        }

        /// <summary>
        /// certCSK and certCEK are only replaced on the paths that reach them; command 2 (IDG devices)
        /// asks the way command 0 does.
        /// </summary>
        public static IDTechSDK.RETURN_CODE GetDeviceCert2(ref byte[] certCSK, ref byte[] certCEK)
        {
            byte[] payload = null;

            // 20 seconds by default; the UniPayII branch of case 1 lowers this to 2000 ms.
            int timeoutInMilliseconds = 20000;
            // Preset to busy; every case replaces it with the status of its send.
            IDTechSDK.RETURN_CODE status = RETURN_CODE.DEVICE_BUSY_ERR;
            // Lengths below are taken from szResponse after the send call, so they depend on what
            // that call leaves in the buffer passed by ref.
            Byte[] szResponse = new Byte[0x1000];

            IDTechSDK.DEVICE_PROTOCOL_Types eProtocol = IDTechSDK.IDT_Device.getProtocolType();
            IDTechSDK.IDT_DEVICE_Types eDeviceType = IDTechSDK.IDT_Device.getDeviceType();
            // Only VP3300 selects 1, and only IDGPro together with an IDG device selects 2; IDGPro
            // with any other device type stays at 0.
            int command = 0;

            if (eProtocol == IDTechSDK.DEVICE_PROTOCOL_Types.VP3300) //P2 Protocol
            {
                command = 1;
            }
            else if ((eProtocol == IDTechSDK.DEVICE_PROTOCOL_Types.IDGPro) & (eDeviceType == IDTechSDK.IDT_DEVICE_Types.IDT_Device_IDG))
            {
                command = 2;
            }

            switch (command)
            {
                case 0:
                    // A null payload is sent, so only the two header bytes identify the request.
                    status = IDTechSDK.IDT_Device.SharedController.device_sendVivoCommandP2_ext(IDTechSDK.Common.getByteArray("27")[0],  //02 Byte Sub Class
                    IDTechSDK.Common.getByteArray("42")[0], //Revision of RKI Bridge 42 =B
                    payload, ref szResponse, timeoutInMilliseconds, false, "");


                    string szResponseAscii = IDTechSDK.Common.getHexStringFromBytes(szResponse).ToUpper();

                    int szResponseLen = szResponse.Length;
                    // certCSK starts as a full copy of the response, so when neither branch below
                    // matches the caller receives the raw reply.
                    certCSK = new byte[szResponseLen];
                    System.Array.Copy(szResponse, 0, certCSK, 0, szResponse.Length);

                    //Tsys Cert, in Ascii, need to convert to hex and remove the first 4 bytes
                    if (szResponseAscii.Contains("14200020"))
                    {
                        // The length is little-endian at bytes 4–5 and the certificate follows it
                        // at byte 6; bytes 0x10,0x01 give 16 + 256 = 272 bytes.
                        certCSK = new byte[szResponse[4] + szResponse[5] * 256];
                        System.Array.Copy(szResponse, 6, certCSK, 0, certCSK.Length);
                    }
                    else if (szResponseLen > 34)
                    {
                        int len = szResponse.Length;
                        // The length is little-endian at bytes 2–3 and the certificate follows it
                        // at byte 4; bytes 0x20,0x00 give a 32-byte certCSK spanning bytes 4–35.
                        certCSK = new byte[szResponse[2] + szResponse[3] * 256];

                        int certCSKlen = certCSK.Length;
                        System.Array.Copy(szResponse, 4, certCSK, 0, certCSK.Length);

                        // There Could be a second cert CEK:
                        int iCSKend = certCSKlen + 4;

                        if (len > iCSKend)
                        {

                            // This length is read high byte first, unlike the CSK length; bytes
                            // 0x01,0x08 give 256 + 8 = 264, copied from iCSKend + 2.
                            certCEK = new byte[szResponse[iCSKend + 1] + szResponse[iCSKend] * 256];

                            System.Array.Copy(szResponse, iCSKend + 2, certCEK, 0, certCEK.Length);

                        }

                    }
                    break;

                case 1:  //X-Pad sends IDTech VP3300 or VP6300 devices
                    status = RETURN_CODE.DEVICE_BUSY_ERR;

                    RKI rki = new RKI();
                    string sCommand = "";

                    string[] scommand = new string[2];
                    if (eDeviceType == IDT_DEVICE_Types.IDT_Device_UniPayII)
                    {
                        // UniPayII uses the "02" command with a 2-second timeout; every other
                        // device in this case uses "9C" with the 20-second default.
                        rki.createCommandString(scommand, "02", "B", ref sCommand);
                        timeoutInMilliseconds = 2000;
                    }
                    else
                    {
                        rki.createCommandString(scommand, "9C", "B", ref sCommand);
                    }
                    // The RKI-built hex string is converted to bytes and sent as a raw command.
                    status = IDTechSDK.IDTechComm.sendCommand(IDTechSDK.Common.getByteArray(sCommand), ref szResponse, false, timeoutInMilliseconds, "");
                    // A reply that does not start with 0x90 holds no certificates and its status is
                    // returned: a code when it is 8, 19 or 23 bytes long and byte 2 is zero (bytes
                    // 3–4 read big-endian, so 0x01,0x02 gives 258), else the status of the send.
                    if (szResponse.Length < 0x4 || szResponse[0] != 0x90)
                    {
                        if (szResponse.Length == 8 || szResponse.Length == 19 || szResponse.Length == 23)
                        {
                            if (szResponse[2] == 0x00)
                            {
                                status = (RETURN_CODE)((szResponse[3] << 8) + (szResponse[4]));
                            }
                        }
                        return status;
                    }
                    // Both branches read the certificate lengths from the same positions; each
                    // certificate follows its length.
                    if (eDeviceType == IDT_DEVICE_Types.IDT_Device_UniPayIII)
                    {
                        // The CEK length is little-endian at bytes 5–6, and the CSK length follows
                        // the CEK; a 300-byte CEK puts the CSK length at bytes 307–308.
                        certCEK = new byte[(szResponse[5] + (szResponse[6] * 256))];
                        certCSK = new byte[(szResponse[7 + certCEK.Length] + (szResponse[8 + certCEK.Length] * 256))];
                        System.Array.Copy(szResponse, 7, certCEK, 0, certCEK.Length);
                        System.Array.Copy(szResponse, 9 + certCEK.Length, certCSK, 0, certCSK.Length);
                    }
                    else
                    {
                        certCEK = new byte[(szResponse[5] + (szResponse[6] * 256))];
                        certCSK = new byte[(szResponse[7 + certCEK.Length] + (szResponse[8 + certCEK.Length] * 256))];
                        System.Array.Copy(szResponse, 7, certCEK, 0, certCEK.Length);
                        System.Array.Copy(szResponse, 9 + certCEK.Length, certCSK, 0, certCSK.Length);
                    }
                    break;

                // IDG devices ask for their certificates the way the other IDGPro readers do.
                case 2:  //X-IDG Devices
                    goto case 0;


            }

            return status;

        }

        //RKI
        public static IDTechSDK.RETURN_CODE RKI_SetKeysPKI(string rkmsKN, string rkmsAP, string rkmsKB, string rkmsKA, string rmksNonce, string rkmsSC,
                                                    ref string commandstring, ref string responselog)
        {

            // 0x1024 is 4132 bytes, not 4 KB.
            Byte[] szResponse = new Byte[0x1024];
            byte[] payload = new byte[0x1024];

            // Used only on the IDGPro path; the P2 path passes its own timeout as the text
            // "25000".
            int timeoutInMilliseconds = 40000;
            RKI rki = new RKI();
            // Returned unchanged when the P2 command string is empty, when RunCommand fails, or
            // when parseSetKeys rejects the reply.
            IDTechSDK.RETURN_CODE status = IDTechSDK.RETURN_CODE.DEVICE_BUSY_ERR;

            IDTechSDK.DEVICE_PROTOCOL_Types protocolType = IDTechSDK.IDT_Device.getProtocolType();

            responselog = "";
            // iDG
            if (protocolType == DEVICE_PROTOCOL_Types.IDGPro)
            {
                // When the builder returns false, nothing is sent and responselog holds only what
                // the builder wrote.
                if (rki.cmdStringSetKeyIDG(rkmsKN, rkmsAP, rkmsKB, rkmsKA, rmksNonce, rkmsSC, ref commandstring, ref responselog))
                {
                    payload = IDTechSDK.Common.getByteArray(commandstring);
                    // On this path the SDK status is returned exactly as received.
                    status = device_sendVivoCommandP2_ext(IDTechSDK.Common.getByteArray("27")[0],    //02 Byte Sub Class
                        Common.getByteArray("B2")[0],   //Revision of RKI Bridge
                        payload, ref szResponse,                                        //User Input and Device Ouput 
                        timeoutInMilliseconds, false, "");

                    if (status == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                    {
                        responselog = "SetKeys successful\n";
                    }
                    else
                    {
                        responselog = "ERROR: SetKeys failure\n";
                        // The numeric code and the SDK's text for it are both logged, so the
                        // operator can match the code to its meaning.
                        responselog = responselog + "     Command FAILED. Return Code =" + (ushort)status + ":" + IDTechSDK.errorCode.getErrorString(status) + "\n";
                    }
                }
            }
            //P2
            else
            {
                // The P2 builder writes no log, so this method supplies the error text.
                if (!rki.cmdStringSetKey(rkmsKN, rkmsAP, rkmsKB, rkmsKA, rmksNonce, rkmsSC, ref commandstring))
                {
                    responselog = "ERROR:Command String Build FAILED\n";
                    return IDTechSDK.RETURN_CODE.DEVICE_BUSY_ERR;
                }
                else
                {
                    // An empty command skips sending and returns busy with responselog still
                    // empty.
                    if (!string.IsNullOrEmpty(commandstring))
                    {

                        // When RunCommand fails, responselog holds whatever RunCommand wrote, and
                        // busy is returned.
                        if (RunCommand(commandstring, ref szResponse, "25000", ref responselog))
                        {
                            if (rki.parseSetKeys(szResponse))
                            {
                                responselog = "SetKeys successful\n";
                                // Success is returned here explicitly because status is never
                                // updated on the P2 path.
                                return IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS;
                            }
                            else
                            {
                                responselog = "ERROR: Failed to parse SetKeys\n";
                            }

                        }

                    }
                }
            }

            return status;
        }

        //RKI
        public static IDTechSDK.RETURN_CODE RKI_KeyVerification(string rmksNonce, ref string pedkKV, ref string pedkKA, ref string pedknonce,
                                                            ref string responselog, ref string outputlog)
        {
            Byte[] szResponse = new Byte[0x1024];
            // On the P2 path InputString receives the KA field from parseKeyVerification, while
            // nonce1 receives KV and nonce2 receives the device nonce.
            byte[] InputString = null;
            byte[] nonce1 = null;
            byte[] nonce2 = null;

            // 40 seconds on the IDGPro path; the P2 path passes "10000" to RunCommand.
            int timeoutInMilliseconds = 40000;

            string sCommand = "";
            RKI rki = new RKI();
            IDTechSDK.RETURN_CODE status = IDTechSDK.RETURN_CODE.DEVICE_BUSY_ERR;
            IDTechSDK.DEVICE_PROTOCOL_Types protocolType = IDTechSDK.IDT_Device.getProtocolType();

            responselog = "";
            // iDG
            if (protocolType == DEVICE_PROTOCOL_Types.IDGPro)
            {
                
                // When the builder fails, responselog keeps only what the builder wrote.
                if (!rki.cmdStringKeyVerificationIDG(rmksNonce, ref sCommand, ref responselog))
                {
                    return IDTechSDK.RETURN_CODE.DEVICE_BUSY_ERR;
                }
                else
                {
                    InputString = IDTechSDK.Common.getByteArray(sCommand);

                    status = device_sendVivoCommandP2_ext(IDTechSDK.Common.getByteArray("27")[0],   //02 Byte Sub Class
                    Common.getByteArray("C8")[0],   //Revision of RKI Bridge
                    InputString, ref szResponse,                                        //User Input and Device Ouput
                    timeoutInMilliseconds, false, "");


                    string testhex = Common.getHexStringFromBytes(szResponse).ToUpper();
                    // The raw reply is logged first; most later outcomes overwrite this line, and
                    // only the empty-KV case appends to it.
                    responselog = "{c8}" + testhex + "\n";
                    //Response Back from Device
                    if (status == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                    {
                        if (szResponse.Length == 0)
                        {
                            // A zero-length reply is treated as busy even though the device
                            // reported success.
                            responselog = "{Key Verification response length is zero}" + "\n";
                            status = IDTechSDK.RETURN_CODE.DEVICE_BUSY_ERR;
                        }
                        else
                        {
                            try
                            {
                                int Ndx;
                                int numBytes;

                                Ndx = 0;

                                // Three little-endian lengths are read, each located after the
                                // field before it; a 16-byte KV puts the nonce length at bytes
                                // 18–19, and an 8-byte nonce then puts the KA length at bytes
                                // 28–29.
                                numBytes = szResponse[Ndx + 0x0] + szResponse[Ndx + 0x1] * 256;
                                byte[] bkpedKV = new byte[numBytes];

                                Ndx = Ndx + 2;
                                numBytes = szResponse[Ndx + numBytes] + szResponse[Ndx + numBytes + 1] * 256;
                                byte[] bnonce = new byte[numBytes];

                                Ndx = Ndx + 2 + bkpedKV.Length;
                                numBytes = szResponse[Ndx + bnonce.Length] + szResponse[Ndx + 1 + bnonce.Length] * 256;
                                byte[] bkpedKA = new byte[numBytes];

                                // An empty KV field is rejected before any copy, and busy is
                                // returned.
                                if (bkpedKV.Count() == 0)
                                {
                                    responselog = responselog + "{Invalid Device Response}";

                                    status = IDTechSDK.RETURN_CODE.DEVICE_BUSY_ERR;

                                    return status;
                                }

                                // Each field is then copied from just after its length: with the
                                // sizes above, KV is bytes 2–17, the nonce 20–27 and KA 30 onward.
                                Ndx = 0x2;
                                Array.Copy(szResponse, Ndx + 0x0, bkpedKV, 0, bkpedKV.Length);
                                Array.Copy(szResponse, Ndx + 2 + bkpedKV.Length, bnonce, 0, bnonce.Length);
                                Array.Copy(szResponse, Ndx + 4 + bkpedKV.Length + bnonce.Length, bkpedKA, 0, bkpedKA.Length);

                                // outputlog is written only on this success path, so on failures
                                // it keeps the caller's value.
                                pedkKV = Common.getHexStringFromBytes(bkpedKV);
                                outputlog = "pedkKV:" + pedkKV.ToUpper() + "\n";

                                pedkKA = Common.getHexStringFromBytes(bkpedKA);
                                outputlog = outputlog + "pedkKA:" + pedkKA.ToUpper() + "\n";

                                pedknonce = Common.getHexStringFromBytes(bnonce);
                                outputlog = outputlog + "pedNonce:" + pedknonce.ToUpper() + "\n";

                                responselog = "Key verification successful";
                            }
                            catch (Exception)
                            {
                                // Lengths that point past the end of the reply make the indexing
                                // or Array.Copy throw, which lands here and returns busy.
                                responselog = "Invalid Device Response\n";
                                responselog = responselog + "Ensure test device is connected and try again";
                                return IDTechSDK.RETURN_CODE.DEVICE_BUSY_ERR;
                            }

                        }
                    }
                    else
                    {
                        // The failing SDK status is returned as is.
                        responselog = "Invalid Device Response\n";
                    }
                }
            }
            //P2
            else
            {
                
                if (!rki.cmdStringKeyVerification(rmksNonce, ref sCommand))
                {
                    responselog = "RKI Failure during KeyVerification\n";
                    return IDTechSDK.RETURN_CODE.DEVICE_BUSY_ERR;
                }
                else
                {
                    if (!string.IsNullOrEmpty(sCommand))
                    {
                        // On the P2 path outputlog is reset before sending, so it shows the
                        // command even when the exchange fails.
                        outputlog = "commStringKeyVerification:" + sCommand.ToUpper() + "\n";
                        outputlog = outputlog + "Key Verification:\n";
                        
                        if (RunCommand(sCommand, ref szResponse, "10000", ref responselog))
                        {
                            // Once RunCommand succeeds, this is the status returned unless the
                            // reply parses.
                            status = IDTechSDK.RETURN_CODE.DEVICE_RESPONSE_ERR;

                            string testhex = Common.getHexStringFromBytes(szResponse);
                            outputlog = outputlog + testhex + "\n";

                            //Response Back from Device
                            if (rki.parseKeyVerification(szResponse, ref nonce1, ref nonce2, ref InputString))
                            {

                                pedkKV = Common.getHexStringFromBytes(nonce1);
                                outputlog = outputlog + "pedkKV:" + pedkKV.ToUpper() + "\n";

                                pedkKA = Common.getHexStringFromBytes(InputString);
                                outputlog = outputlog + "pedkKA:" + pedkKA.ToUpper() + "\n";

                                pedknonce = Common.getHexStringFromBytes(nonce2);
                                outputlog = outputlog + "pedNonce:" + pedknonce.ToUpper() + "\n";

                                responselog = "Key verification successful\n";
                                status = IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS;
                            }
                            else
                            {
                                testhex = Common.getHexStringFromBytes(szResponse);
                                responselog = "Key verification failed\n";
                                // The raw reply is appended so the operator can inspect what
                                // failed to parse.
                                responselog = responselog + testhex + "\n";
                            }
                        }
                    }
                }
            }

            return status;
        }



        /// <summary>
        /// strResponse receives the reader's reply to the fixed data command, as hex.
        /// </summary>
        public static IDTechSDK.RETURN_CODE StartSecureTask(ref string strResponse)
        {
            Byte[] szResponse = null;

            IDTechSDK.RETURN_CODE rt = device_sendDataCommand_ext("5A0E301230080F10" + "5F3C020000", true, ref szResponse, 0, false, "");
            strResponse = szResponse == null ? "" : Common.getHexStringFromBytes(szResponse);
            return rt;
        }
    }
}
