/*
 * Sends contactless EMV commands (0xDF with a second byte of 0x7A, 0x7B or 0x7C) through
 * IDTechComm.sendCommand with a 5000 timeout, then decodes each reply the same way. A transport
 * failure is returned as is, and a two-byte reply starting with zero gives RETURN_CODE_DID.
 * Otherwise the status byte at index 9 decides: it sits four bytes later when index 9 holds 0x69
 * or 0x09, and a nonzero status goes to Common.getIDGError with byte 8. The two retrieve methods
 * then split the reply into groups with Common.processTLVByFFE4 and read each group's "E1" tag
 * dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IDTechSDK;

namespace Renvonix
{
    partial class IDTech_ctls
    {
        /// <summary>
        /// Returns the first "E1" group whose DF01 equals AID as a hex string, ignoring case, with
        /// all of that group's tags re-encoded into tlv. Groups whose FF78 value is 2 are skipped;
        /// groups without FF78 are still compared.
        /// </summary>
        public static RETURN_CODE ctls_retrieveApplicationData(byte[] AID, ref byte[] tlv)
        {
            byte[] result = new byte[259];
            byte[] cmd = Common.grsiP2Command(0xDF, 0x7A);
            if (cmd.Length < 5) return RETURN_CODE.EMV_RF_PARAM;
            RETURN_CODE rt = IDTechComm.sendCommand(cmd, ref result, true, 5000, "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS) return rt;
            // A reply of exactly two bytes whose first byte is zero counts as no answer rather
            // than a status to decode.
            if (result.Length == 2 && result[0] == 0x00) return RETURN_CODE.RETURN_CODE_DID;
            int offset = 0;
            if (result.Length > 10)
            {
                // The length test keeps index 9 + 4 = 13 in range before the shifted status is
                // read.
                if (result[9] == 0x69 || result[9] == 0x09) offset = 4;
            }
            if (result != null && result.Length > 9 && result[9 + offset] != 0) return Common.getIDGError(result[8], result[9 + offset]);
            // Copies result.Length - (10 + offset) bytes starting at the status byte: a 30-byte
            // reply with offset 0 yields 20 bytes taken from indexes 9 to 28.
            byte[] tlvData = new byte[result.Length - (10 + offset)];
            Array.Copy(result, 9 + offset, tlvData, 0, tlvData.Length);

            Dictionary<string, Dictionary<string, string>>[] processedTLVData = Common.processTLVByFFE4(tlvData);

            if (processedTLVData.Count() > 0)
            {
                foreach (Dictionary<string, Dictionary<string, string>> dict in processedTLVData)
                {
                    if (dict.TryGetValue("E1", out Dictionary<string, string> inner_dict1))
                    {
                        string FF78 = null;
                        if (inner_dict1.TryGetValue("FF78", out FF78))
                        {
                            if (FF78 == null) FF78 = "0";
                            // FF78 is parsed as hex, so "02" gives 2 and that group is passed
                            // over.
                            if (Convert.ToInt32(FF78, 16) != 2)
                            {
                                string DF01 = null;
                                if (inner_dict1.TryGetValue("DF01", out DF01))
                                {
                                    if (DF01.ToUpper().Equals(Common.getHexStringFromBytes(AID).ToUpper()))
                                    {
                                        // tlv is assigned only on a match, so every other return
                                        // leaves the caller's array as it was.
                                        tlv = Common.encodeTags(inner_dict1);
                                        return rt;
                                    }
                                }
                            }
                        }
                        else
                        {
                            string DF01 = null;
                            if (inner_dict1.TryGetValue("DF01", out DF01))
                            {
                                if (DF01.ToUpper().Equals(Common.getHexStringFromBytes(AID).ToUpper()))
                                {
                                    tlv = Common.encodeTags(inner_dict1);
                                    return rt;
                                }
                            }

                        }
                    }
                }
            }
            // Also reached when the reply parses into no groups at all.
            return RETURN_CODE.RETURN_CODE_DO_FAIL;
        }




        /// <summary>
        /// Builds one entry for each "E1" group that has DF01 and a nonzero DFEE17, and whose FF78
        /// is either missing or equal to 2.
        /// </summary>
        public static RETURN_CODE ctls_retrieveAIDList(ref byte[][] response)
        {
            byte[] result = new byte[259];
            byte[] cmd = Common.grsiP2Command(0xDF, 0x7B);
            if (cmd.Length < 5) return RETURN_CODE.EMV_RF_PARAM;
            RETURN_CODE rt = IDTechComm.sendCommand(cmd, ref result, true, 5000, "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS) return rt;
            if (result.Length == 2 && result[0] == 0x00) return RETURN_CODE.RETURN_CODE_DID;
            int offset = 0;
            if (result.Length > 10)
            {
                if (result[9] == 0x69 || result[9] == 0x09) offset = 4;
            }
            if (result != null && result.Length > 9 && result[9 + offset] != 0) return Common.getIDGError(result[8], result[9 + offset]);
            byte[] tlvData = new byte[result.Length - (10 + offset)];
            Array.Copy(result, 9 + offset, tlvData, 0, tlvData.Length);
            Dictionary<string, Dictionary<string, string>>[] processedTLVData = Common.processTLVByFFE4(tlvData);
            if (processedTLVData.Count() > 0)
            {
                // Sized for every group at first and cut down to the filled entries further on.
                response = new byte[processedTLVData.Count()][];
                int count = 0;
                foreach (Dictionary<string, Dictionary<string, string>> dict in processedTLVData)
                {

                    if (dict.TryGetValue("E1", out Dictionary<string, string> inner_dict1))
                    {

                        string tagValue = null;
                        string DFEE17 = ("0");
                        // TryGetValue sets DFEE17 to null when the tag is missing, replacing the
                        // "0" above, so the later null checks put the default back.
                        inner_dict1.TryGetValue("DFEE17", out DFEE17);
                        if (inner_dict1.TryGetValue("FF78", out tagValue))
                        {
                            if (tagValue == null) tagValue = "0";

                            int FF78val = Convert.ToInt32(tagValue, 16);

                            if (DFEE17 == null) DFEE17 = ("0");
                            int DFEE17val = Convert.ToInt32(DFEE17, 16);

                            if (FF78val == 2 && DFEE17val != 0)
                            {
                                string DF01 = null;
                                if (inner_dict1.TryGetValue("DF01", out DF01))
                                {
                                    // When 9F06 is missing, tagValue becomes null and adds nothing
                                    // to the concatenation.
                                    inner_dict1.TryGetValue("9F06", out tagValue);
                                    // Six fixed bytes, then the 9F06 bytes, 0x80, then DF01. With
                                    // a five-byte 9F06 and a seven-byte DF01 this gives 6 + 5 + 1
                                    // + 7 = 19 bytes, and index 11 is the 0x80 byte.
                                    byte[] entry = Common.getByteArray("320000000000" + tagValue + "80" + DF01);
                                    // Byte 11 is overwritten with DF01's byte length: 14 hex
                                    // characters give 7.
                                    entry[11] = (byte)(DF01.Length / 2);
                                    response[count++] = entry;
                                }

                            }

                        }
                        else
                        {
                            string DF01 = null;
                            if (DFEE17 == null) DFEE17 = ("0");
                            int DFEE17val = Convert.ToInt32(DFEE17, 16);

                            if (inner_dict1.TryGetValue("DF01", out DF01) && DFEE17val != 0)
                            {
                                inner_dict1.TryGetValue("9F06", out tagValue);
                                byte[] entry = Common.getByteArray("320000000000" + tagValue + "80" + DF01);
                                entry[11] = (byte)(DF01.Length / 2);
                                response[count++] = entry;

                            }
                        }
                    }
                }
                // The copy through temparray leaves response holding exactly count entries, with
                // no null slots for skipped groups.
                byte[][] temparray = new byte[count][];
                for (int i = 0; i < count; i += 1)
                {
                    temparray[i] = response[i];
                }
                response = new byte[count][];
                for (int i = 0; i < count; i += 1)
                {
                    response[i] = temparray[i];
                }

            }
            // If the reply parses into no groups, response is left untouched and success is still
            // returned.
            return rt;
        }


        public static RETURN_CODE ctls_setApplicationData(byte[] tlv)
        {
            // A null or empty tlv is rejected before anything is sent.
            if (tlv == null) return RETURN_CODE.RETURN_CODE_INPUT_PARAMS_ERR;
            if (tlv.Length == 0) return RETURN_CODE.RETURN_CODE_INPUT_PARAMS_ERR;

            byte[] result = new byte[259];

            // The bytes pass through a hex string and back before becoming the command data.
            byte[] cmd = Common.grsiP2Command(0xDF, 0x7B, Common.getByteArray(Common.getHexStringFromBytes(tlv)));

            if (cmd.Length < 5) return RETURN_CODE.EMV_RF_PARAM;
            RETURN_CODE rt = IDTechComm.sendCommand(cmd, ref result, true, 5000, "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS) return rt;

            if (result.Length == 2 && result[0] == 0x00) return RETURN_CODE.RETURN_CODE_DID;
            int offset = 0;
            if (result.Length > 10)
            {
                if (result[9] == 0x69 || result[9] == 0x09) offset = 4;
            }
            if (result != null && result.Length > 9 && result[9 + offset] != 0) return Common.getIDGError(result[8], result[9 + offset]);
            return rt;

        }



        /// <summary>
        /// Sends and decodes exactly like ctls_setApplicationData, with the same command bytes and
        /// the same status rules.
        /// </summary>
        public static RETURN_CODE ctls_setConfigurationGroup(byte[] tlv)
        {
            if (tlv == null) return RETURN_CODE.RETURN_CODE_INPUT_PARAMS_ERR;
            if (tlv.Length == 0) return RETURN_CODE.RETURN_CODE_INPUT_PARAMS_ERR;

            byte[] result = new byte[259];

            byte[] cmd = Common.grsiP2Command(0xDF, 0x7B, Common.getByteArray(Common.getHexStringFromBytes(tlv)));

            if (cmd.Length < 5) return RETURN_CODE.EMV_RF_PARAM;
            RETURN_CODE rt = IDTechComm.sendCommand(cmd, ref result, true, 5000, "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS) return rt;

            if (result.Length == 2 && result[0] == 0x00) return RETURN_CODE.RETURN_CODE_DID;
            int offset = 0;
            if (result.Length > 10)
            {
                if (result[9] == 0x69 || result[9] == 0x09) offset = 4;
            }
            if (result != null && result.Length > 9 && result[9 + offset] != 0) return Common.getIDGError(result[8], result[9 + offset]);
            return rt;

        }

        /// <summary>
        /// Sends 0xDF/0x7C with no data and returns only the decoded status.
        /// </summary>
        public static RETURN_CODE ctls_setDefaultConfiguration()
        {
            byte[] result = new byte[259];
            byte[] cmd = Common.grsiP2Command(0xDF, 0x7C);
            if (cmd.Length < 5) return RETURN_CODE.EMV_RF_PARAM;
            RETURN_CODE rt = IDTechComm.sendCommand(cmd, ref result, true, 5000, "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS) return rt;
            if (result.Length == 2 && result[0] == 0x00) return RETURN_CODE.RETURN_CODE_DID;
            int offset = 0;
            if (result.Length > 10)
            {
                if (result[9] == 0x69 || result[9] == 0x09) offset = 4;
            }
            if (result != null && result.Length > 9 && result[9 + offset] != 0) return Common.getIDGError(result[8], result[9 + offset]);
            return rt;
        }
    }
}
