/*
 * Reads contactless configuration from the reader and turns it into results or error codes, all
 * through IDTechComm.sendCommand. Each method checks the first response frame the same way: a
 * 3-byte frame with a zero at index 2 means no kernel application. A byte of 0xE3 or 0xE7 at index
 * 6 shifts later fields by two bytes. A nonzero status byte is passed to Common.getIDGError.
 * ctls_getAllConfigurationGroups then reads up to eleven more frames with
 * IDTechComm.readAdditionalData, joins their payloads, and splits the result into groups with
 * Common.processTLVByFFE4. ctls_updateBalance and ctls_retrieveApplicationDataVP8800 reuse the
 * command array as the receive buffer.
 */
using IDTechSDK;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renvonix
{
    partial class IDTech_ctls
    {
        /// <summary>
        /// Returns one encoded unencrypted TLV block per configuration group in response; response
        /// is left as passed in when no groups are parsed.
        /// </summary>
        public static RETURN_CODE ctls_getAllConfigurationGroups(ref byte[][] response)
        {
            byte[] responseData = new byte[1024];
            byte[] cmdBuffer = Common.grsiP2Command(0x90, 0x23);
            RETURN_CODE rt;
            if (cmdBuffer.Length < 0x08) return RETURN_CODE.IPC_UNKNOWN_ERROR; //must contain at least 8 bytes

            // Asks the transport to keep listening for follow-up frames for up to 60, which the
            // readAdditionalData calls below consume.
            rt = IDTechComm.sendCommand(cmdBuffer, ref responseData, true, 60, "");
            if (rt != RETURN_CODE.SUCCESS)
            {
                return rt;
            }
            if (responseData.Length == 3 && responseData[2] == 0x00)
                { return RETURN_CODE.IPC_KERNEL_APPLICATION_NOT_FOUND; }
            int kernelOffset = 0;
            // kernelOffset is 2 only when byte 6 is 0xE3 or 0xE7; with 0x90 or any other value the
            // fields stay where they are.
            if (responseData.Length > 7 && responseData[6] != 0x90)
            {
                if (responseData[6] == 0xE3 || responseData[6] == 0xE7)
                {
                    //COULD have a kernel loaded
                    kernelOffset = 2;
                }
            }
            // The status byte is at index 2 plus kernelOffset; any nonzero value ends the call
            // with the mapped error.
            if (responseData != null && responseData.Length > 3 && responseData[2 + kernelOffset] != 0x00)
            {
                return Common.getIDGError(responseData[2], responseData[3 + kernelOffset]);
            }

            // Drops a 12-byte header and 2 trailing bytes, plus kernelOffset: a 100-byte frame
            // with offset 0 yields the 86 bytes from index 12 to 97.
            byte[] buf1 = new byte[responseData.Length - (14 + kernelOffset)];
            Array.Copy(responseData, 12 + kernelOffset, buf1, 0, buf1.Length);

            //get additional data
            responseData = new byte[1024];
            // Each follow-up read waits up to 5000 ms, and an empty result stops the chain, so
            // later buffers stay empty.
            IDTechComm.readAdditionalData(ref responseData, 5000);
            byte[] buf2 = new byte[0];
            byte[] buf3 = new byte[0];
            byte[] buf4 = new byte[0];
            byte[] buf5 = new byte[0];
            byte[] buf6 = new byte[0];
            byte[] buf7 = new byte[0];
            byte[] buf8 = new byte[0];
            byte[] buf9 = new byte[0];
            byte[] buf10 = new byte[0];
            byte[] buf11 = new byte[0];
            byte[] buf12 = new byte[0];

            if (responseData.Length != 0)
            {
                // Follow-up frames have a 3-byte header (plus kernelOffset) and 2 trailing bytes:
                // a 50-byte frame with offset 0 gives 45 bytes from index 3.
                buf2 = new byte[responseData.Length - (5 + kernelOffset)];
                Array.Copy(responseData, 3 + kernelOffset, buf2, 0, buf2.Length);

                responseData = new byte[1024];
                IDTechComm.readAdditionalData(ref responseData, 5000);

                if (responseData.Length != 0)
                {
                    buf3 = new byte[responseData.Length - (5 + kernelOffset)];
                    Array.Copy(responseData, 3 + kernelOffset, buf3, 0, buf3.Length);

                    responseData = new byte[1024];
                    IDTechComm.readAdditionalData(ref responseData, 5000);

                    if (responseData.Length != 0)
                    {
                        buf4 = new byte[responseData.Length - (5 + kernelOffset)];
                        Array.Copy(responseData, 3 + kernelOffset, buf4, 0, buf4.Length);

                        responseData = new byte[1024];
                        IDTechComm.readAdditionalData(ref responseData, 5000);

                        if (responseData.Length != 0)
                        {
                            buf5 = new byte[responseData.Length - (5 + kernelOffset)];
                            Array.Copy(responseData, 3 + kernelOffset, buf5, 0, buf5.Length);

                            responseData = new byte[1024];
                            IDTechComm.readAdditionalData(ref responseData, 5000);

                            if (responseData.Length != 0)
                            {
                                buf6 = new byte[responseData.Length - (5 + kernelOffset)];
                                Array.Copy(responseData, 3 + kernelOffset, buf6, 0, buf6.Length);

                                responseData = new byte[1024];
                                IDTechComm.readAdditionalData(ref responseData, 5000);

                                if (responseData.Length != 0)
                                {
                                    buf7 = new byte[responseData.Length - (5 + kernelOffset)];
                                    Array.Copy(responseData, 3 + kernelOffset, buf7, 0, buf7.Length);

                                    responseData = new byte[1024];
                                    IDTechComm.readAdditionalData(ref responseData, 5000);

                                    if (responseData.Length != 0)
                                    {
                                        buf8 = new byte[responseData.Length - (5 + kernelOffset)];
                                        Array.Copy(responseData, 3 + kernelOffset, buf8, 0, buf8.Length);

                                        responseData = new byte[1024];
                                        IDTechComm.readAdditionalData(ref responseData, 5000);

                                        if (responseData.Length != 0)
                                        {
                                            buf9 = new byte[responseData.Length - (5 + kernelOffset)];
                                            Array.Copy(responseData, 3 + kernelOffset, buf9, 0, buf9.Length);

                                            responseData = new byte[1024];
                                            IDTechComm.readAdditionalData(ref responseData, 5000);

                                            if (responseData.Length != 0)
                                            {
                                                buf10 = new byte[responseData.Length - (5 + kernelOffset)];
                                                Array.Copy(responseData, 3 + kernelOffset, buf10, 0, buf10.Length);

                                                responseData = new byte[1024];
                                                IDTechComm.readAdditionalData(ref responseData, 5000);

                                                if (responseData.Length != 0)
                                                {
                                                    buf11 = new byte[responseData.Length - (5 + kernelOffset)];
                                                    Array.Copy(responseData, 3 + kernelOffset, buf11, 0, buf11.Length);

                                                    responseData = new byte[1024];
                                                    IDTechComm.readAdditionalData(ref responseData, 5000);

                                                    // The twelfth frame is the last one read; any data
                                                    // beyond it is not collected.
                                                    if (responseData.Length != 0)
                                                    {
                                                        buf12 = new byte[responseData.Length - (5 + kernelOffset)];
                                                        Array.Copy(responseData, 3 + kernelOffset, buf12, 0, buf12.Length);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Joins the twelve payloads in arrival order, so a group split across frames is
            // rebuilt before parsing; empty buffers add nothing.
            byte[] responseDataTotal = new byte[buf1.Length + buf2.Length + buf3.Length + buf4.Length + buf5.Length + buf6.Length + buf7.Length + buf8.Length + buf9.Length + buf10.Length + buf11.Length + buf12.Length];
            int offset = 0;
            System.Array.Copy(buf1, 0, responseDataTotal, offset, buf1.Length);
            offset += buf1.Length;
            System.Array.Copy(buf2, 0, responseDataTotal, offset, buf2.Length);
            offset += buf2.Length;
            System.Array.Copy(buf3, 0, responseDataTotal, offset, buf3.Length);
            offset += buf3.Length;
            System.Array.Copy(buf4, 0, responseDataTotal, offset, buf4.Length);
            offset += buf4.Length;
            System.Array.Copy(buf5, 0, responseDataTotal, offset, buf5.Length);
            offset += buf5.Length;
            System.Array.Copy(buf6, 0, responseDataTotal, offset, buf6.Length);
            offset += buf6.Length;
            System.Array.Copy(buf7, 0, responseDataTotal, offset, buf7.Length);
            offset += buf7.Length;
            System.Array.Copy(buf8, 0, responseDataTotal, offset, buf8.Length);
            offset += buf8.Length;
            System.Array.Copy(buf9, 0, responseDataTotal, offset, buf9.Length);
            offset += buf9.Length;
            System.Array.Copy(buf10, 0, responseDataTotal, offset, buf10.Length);
            offset += buf10.Length;
            System.Array.Copy(buf11, 0, responseDataTotal, offset, buf11.Length);
            offset += buf11.Length;
            System.Array.Copy(buf12, 0, responseDataTotal, offset, buf12.Length);

            Dictionary<string, Dictionary<string, string>>[] processedTLVData = Common.processTLVByFFE4(responseDataTotal);
            if (processedTLVData.Count() > 0)
            {
                // The array is sized to all parsed groups, but count only advances for groups that
                // have an "unencrypted" entry, so slots for the others stay null at the end.
                response = new byte[processedTLVData.Count()][];
                int count = 0;
                foreach (Dictionary<string, Dictionary<string, string>> d in processedTLVData)
                {
                    Dictionary<string, string> unencrypted = null;
                    if (d.TryGetValue("unencrypted", out unencrypted))
                    {
                        response[count++] = Common.encodeTags(unencrypted);
                    }
                }
            }

            // rt still holds the successful send result here.
            return rt;
        }

        /// <summary>
        /// Sends a balance-update status with an optional 6-byte auth code, 3-byte date and 3-byte
        /// time; a null field is left out of the command.
        /// </summary>
        public static RETURN_CODE ctls_updateBalance(byte statusCode, byte[] authCode, byte[] date, byte[] time)
        {
            // A field that is present but the wrong length is rejected before anything is sent.
            if(authCode != null)
                if(authCode.Length != 6)
                    return RETURN_CODE.IPC_PARAMETER_DATA_ERROR;
            if(date != null)
                if(date.Length != 3)
                    return RETURN_CODE.IPC_PARAMETER_DATA_ERROR;
            if(time != null)
                if(time.Length != 3)
                    return RETURN_CODE.IPC_PARAMETER_DATA_ERROR;

            byte[] sc = new byte[1];
            sc[0] = statusCode;

            // Builds space-separated hex before converting: status 0x01 plus a 6-byte auth code
            // gives "01" and 12 hex digits, a 7-byte command.
            string cmd = Common.getHexStringFromBytes(sc);
            if(authCode != null)
                cmd += " " + Common.getHexStringFromBytes(authCode);
            if(date != null)
                cmd += " " + Common.getHexStringFromBytes(date);
            if(time != null)
                cmd += " " + Common.getHexStringFromBytes(time);

            byte[] cmdBuffer = Common.getByteArray(cmd);
            byte[] retBuffer = new byte[64];
            if(retBuffer.Length < 4)
                return RETURN_CODE.IPC_UNKNOWN_ERROR; //must contain at least 4 bytes

            // cmdBuffer is passed as the receive buffer, so after this call it holds the reader's
            // response, and the checks below read that response.
            RETURN_CODE rt = IDTechComm.sendCommand(cmdBuffer, ref cmdBuffer, true, 60, "");
                if(rt != RETURN_CODE.SUCCESS)
                {
                    return rt;
                }
            if (cmdBuffer.Length == 3 && cmdBuffer[2] == 0x00)
            { return RETURN_CODE.IPC_KERNEL_APPLICATION_NOT_FOUND; }
            int kernelOffset = 0;
            // Same kernel-offset rule as ctls_getAllConfigurationGroups: 0xE3 or 0xE7 at index 6
            // shifts the status and error bytes by two.
            if (cmdBuffer.Length > 7 && cmdBuffer[6] != 0x90)
            {
                if (cmdBuffer[6] == 0xE3 || cmdBuffer[6] == 0xE7)
                {
                    //COULD have a kernel loaded
                    kernelOffset = 2;
                }
            }
            if (cmdBuffer != null && cmdBuffer.Length > 3 && cmdBuffer[2 + kernelOffset] != 0x00)
            {
                return Common.getIDGError(cmdBuffer[2], cmdBuffer[3 + kernelOffset]);
            }

            return RETURN_CODE.SUCCESS;
        }

       /// <summary>
       /// Fetches the TLV data for one AID and returns it in tlv; a null or empty AID is rejected
       /// before sending.
       /// </summary>
       private static RETURN_CODE ctls_retrieveApplicationDataVP8800(byte[] AID, ref byte[] tlv)
        {
            if (AID == null || AID.Length == 0)
            {
                return RETURN_CODE.IPC_PARAMETER_DATA_ERROR;
            }

            // The zero placeholder at index 2 is then overwritten with the AID length: a 7-byte
            // AID gives 90 21 07, then the AID, then 00, 11 bytes in all. The byte cast keeps only
            // the low 8 bits of the length.
            byte[] cmdBuffer = Common.getByteArray("90 21 00 " + Common.getHexStringFromBytes(AID) + " 00");
            cmdBuffer[2] = (byte)AID.Length;
            byte[] responseData = new byte[32];
            if (responseData.Length < 4)
                return RETURN_CODE.IPC_UNKNOWN_ERROR; //must contain at least 4 bytes

            // The response is written back into cmdBuffer, which replaces the command bytes.
            RETURN_CODE rt = IDTechComm.sendCommand(cmdBuffer, ref cmdBuffer, true, 60, "");
            if (rt != RETURN_CODE.SUCCESS)
            {
                return rt;
            }
            if (cmdBuffer.Length == 3 && cmdBuffer[2] == 0x00)
            { return RETURN_CODE.IPC_KERNEL_APPLICATION_NOT_FOUND; }
            int kernelOffset = 0;
            if (cmdBuffer.Length > 7 && cmdBuffer[6] != 0x90)
            {
                if (cmdBuffer[6] == 0xE3 || cmdBuffer[6] == 0xE7)
                {
                    //COULD have a kernel loaded
                    kernelOffset = 2;
                }
            }
            if (cmdBuffer != null && cmdBuffer.Length > 3 && cmdBuffer[2 + kernelOffset] != 0x00)
            {
                return Common.getIDGError(cmdBuffer[2], cmdBuffer[3 + kernelOffset]);
            }

            // Drops a 4-byte header and 2 trailing bytes, plus kernelOffset: a 30-byte response
            // with offset 0 yields 24 bytes from index 4.
            tlv = new byte[cmdBuffer.Length - (6 + kernelOffset)];
            Array.Copy(cmdBuffer, 4 + kernelOffset, tlv, 0, tlv.Length);
            return RETURN_CODE.SUCCESS;
        }

    }
}
