/*
 * Sends commands to the card reader through IDTechComm.sendCommand and hands back its result code,
 * either directly or after decoding the reply. Every method allocates its own request and reply
 * buffers and keeps no fields, so each call stands alone. The decoding methods share one pattern.
 * A two-byte reply led by zero means success with no data. A TAG_E0 or TAG_E1 byte at index 2
 * shifts every later index by two. A non-OK status byte becomes an error through getIDGError.
 * Otherwise the remaining payload is copied into the caller's ref array.
 */
using System;
using System.Collections.Generic;
using IDTechSDK;

namespace Torrirel
{
    partial class IDTech_emv
    {
        /// <summary>
        /// On success the reply payload is copied into status. Status keeps the value it was passed
        /// with whenever any error code is returned or the reply is the two-byte zero-led form.
        /// </summary>
        public static RETURN_CODE emv_getTransactionLogStatus(ref byte[] status)
        {
            byte[] buffer_out = new byte[IDTechSDK.Common.MAX_ENCRYPTED_OUT_BUFFER_SIZE];
            byte[] buffer_in = new byte[IDTechSDK.Common.MAX_IN_BUFFER_SIZE];
            // Returns INPUT_PARAMETER_ERR whenever MAX_IN_BUFFER_SIZE is smaller than
            // MAX_OUT_BUFFER_SIZE, so the outcome rests only on those two SDK constants and not on
            // anything the caller passes.
            if (buffer_in.Length < Common.MAX_OUT_BUFFER_SIZE)
            {
                return RETURN_CODE.RETURN_CODE_INPUT_PARAMETER_ERR;
            }
            RETURN_CODE rt = IDTechSDK.IDTechComm.sendCommand(buffer_in, ref buffer_out, false, "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }
            // A two-byte reply led by zero counts as success with nothing to copy, so status is
            // never assigned on this path.
            if (buffer_out.Length == 2 && buffer_out[0] == 0)
            {
                return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            }
            int offset = 0;
            if (buffer_out.Length > 2)
            {
                // A TAG_E0 or TAG_E1 at index 2 means two extra leading bytes. Example: with
                // TAG_E0 there, offset is 2, the status byte is read at index 4 instead of 2, and
                // the payload starts at index 5 instead of 3.
                if (buffer_out[2] == Enums.TAG.TAG_E0 || buffer_out[2] == Enums.TAG.TAG_E1)
                {
                    offset = 2;
                }
            }
            // Only replies longer than MIN_RSPONSE_PACKAGE_SIZE are checked for a non-OK status.
            // getIDGError combines byte 0 with the byte right after the status.
            if (buffer_out != null && buffer_out.Length > Common.MIN_RSPONSE_PACKAGE_SIZE && buffer_out[2 + offset] != (byte)Enums.SDKERROR.SDKERROR_OK)
            {
                return IDTechSDK.Common.getIDGError(buffer_out[0], buffer_out[3 + offset]);
            }
            // The payload starts at index 3 + offset and leaves out the last
            // MIN_RSPONSE_PACKAGE_SIZE - 3 bytes of the reply. A reply of exactly
            // MIN_RSPONSE_PACKAGE_SIZE bytes with no offset yields an empty array.
            status = new byte[buffer_out.Length - (IDTechSDK.Common.MIN_RSPONSE_PACKAGE_SIZE + offset)];
            Array.Copy(buffer_out, 3 + offset, status, 0, status.Length);
            return rt;
        }
        /// <summary>
        /// Uses the same send, zero-led, tag-offset, status-check and payload-copy steps as
        /// emv_getTransactionLogStatus, returning its bytes through status under the same rules.
        /// </summary>
        public static RETURN_CODE emv_getExemptionLogStatus(ref byte[] status)
        {
            byte[] buffer_out = new byte[IDTechSDK.Common.MAX_ENCRYPTED_OUT_BUFFER_SIZE];
            byte[] buffer_in = new byte[IDTechSDK.Common.MAX_IN_BUFFER_SIZE];
            if (buffer_in.Length < Common.MAX_OUT_BUFFER_SIZE)
            {
                return RETURN_CODE.RETURN_CODE_INPUT_PARAMETER_ERR;
            }
            RETURN_CODE rt = IDTechSDK.IDTechComm.sendCommand(buffer_in, ref buffer_out, false, "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }
            if (buffer_out.Length == 2 && buffer_out[0] == 0)
            {
                return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            }
            int offset = 0;
            if (buffer_out.Length > 2)
            {
                if (buffer_out[2] == Enums.TAG.TAG_E0 || buffer_out[2] == Enums.TAG.TAG_E1)
                {
                    offset = 2;
                }
            }
            if (buffer_out != null && buffer_out.Length > Common.MIN_RSPONSE_PACKAGE_SIZE && buffer_out[2 + offset] != (byte)Enums.SDKERROR.SDKERROR_OK)
            {
                return IDTechSDK.Common.getIDGError(buffer_out[0], buffer_out[3 + offset]);
            }
            status = new byte[buffer_out.Length - (IDTechSDK.Common.MIN_RSPONSE_PACKAGE_SIZE + offset)];
            Array.Copy(buffer_out, 3 + offset, status, 0, status.Length);
            return rt;
        }

        /// <summary>
        /// Takes the two-byte zero-led reply as success like the status readers, but checks any
        /// other reply differently. The status is read at a fixed index 2 with no TAG_E0/TAG_E1
        /// shift, and the error code is built here rather than by getIDGError.
        /// </summary>
        public static RETURN_CODE emv_clearTransactionLog()
        {
            byte[] buffer_out = new byte[IDTechSDK.Common.MAX_ENCRYPTED_OUT_BUFFER_SIZE];
            byte[] buffer_in = new byte[IDTechSDK.Common.MAX_IN_BUFFER_SIZE];
            if (buffer_in.Length < Common.MAX_OUT_BUFFER_SIZE)
            {
                return RETURN_CODE.RETURN_CODE_INPUT_PARAMETER_ERR;
            }
            RETURN_CODE rt = IDTechSDK.IDTechComm.sendCommand(buffer_in, ref buffer_out, false, "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }
            if (buffer_out.Length == 2 && buffer_out[0] == 0)
            {
                return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            }

            if (buffer_out[2] != (byte)Enums.SDKERROR.SDKERROR_OK)
            {
                // An error code is extracted only from replies of MIN_RSPONSE_PACKAGE_SIZE, 8 or 9
                // bytes whose byte 0 equals SDKERROR_IDG. Every other non-OK reply becomes
                // DEVICE_RESPONSE_INCORRECT.
                if (buffer_out.Length == IDTechSDK.Common.MIN_RSPONSE_PACKAGE_SIZE || buffer_out.Length == 8 || buffer_out.Length == 9)
                {
                    if (buffer_out[0] == (byte)Enums.SDKERROR.SDKERROR_IDG)
                    {
                        // Bytes 3 and 4 form a big-endian value cast to RETURN_CODE. For example,
                        // 0x12 and 0x34 give 0x1234.
                        return (RETURN_CODE)((buffer_out[3] << 8) + buffer_out[4]);
                    }
                }
                return RETURN_CODE.RETURN_CODE_DEVICE_RESPONSE_INCORRECT;
            }

            return rt;
        }
        /// <summary>
        /// A null array gives INPUT_PARAMETER_ERR while an empty one gives
        /// INVALID_INPUT_PARAMETER_DATA, so callers can tell the two cases apart.
        /// </summary>
        public static RETURN_CODE emv_setTerminalData(byte[] tlv)
        {
            if (tlv == null)
            {
                return RETURN_CODE.RETURN_CODE_INPUT_PARAMETER_ERR;
            }
            if (tlv.Length == 0)
            {
                return RETURN_CODE.RETURN_CODE_INVALID_INPUT_PARAMETER_DATA;
            }
            byte[] buffer_out = new byte[IDTechSDK.Common.MAX_ENCRYPTED_OUT_BUFFER_SIZE];
            byte[] buffer_in = new byte[IDTechSDK.Common.MAX_IN_BUFFER_SIZE];
            // Parsing the TLV unencrypted acts as a format check. A null or empty result rejects
            // the input with INCORRECT_TLV_FORMAT before anything is sent.
            Dictionary<string, string> dict = IDTechSDK.Common.processTLVUnencrypted(tlv, false);
            if (dict == null)
            {
                return RETURN_CODE.RETURN_CODE_INCORRECT_TLV_FORMAT;
            }
            if (dict.Count == 0)
            {
                return RETURN_CODE.RETURN_CODE_INCORRECT_TLV_FORMAT;
            }
            if (buffer_in.Length < Common.MAX_OUT_BUFFER_SIZE)
            {
                return RETURN_CODE.RETURN_CODE_INPUT_PARAMETER_ERR;
            }
            // The code from sendCommand is returned as is, and the reply bytes are not inspected.
            return IDTechSDK.IDTechComm.sendCommand(buffer_in, ref buffer_out, false, "");
        }


        /// <summary>
        /// Rejects a null key or one shorter than MIN_KEY_SIZE. It then checks the reply with the
        /// same zero-led, tag-offset and status rules as the status readers, but returns no
        /// payload.
        /// </summary>
        private static RETURN_CODE emv_setCAPKIDG(byte[] key)
        {
            if (key == null)
            {
                return RETURN_CODE.RETURN_CODE_INPUT_PARAMETER_ERR;
            }
            if (key.Length < Common.MIN_KEY_SIZE)
            {
                return RETURN_CODE.RETURN_CODE_INPUT_PARAMETER_ERR;
            }
            byte[] buffer_out = new byte[IDTechSDK.Common.MAX_ENCRYPTED_OUT_BUFFER_SIZE];
            byte[] buffer_in = new byte[IDTechSDK.Common.MAX_IN_BUFFER_SIZE];
            if (buffer_in.Length < Common.MAX_OUT_BUFFER_SIZE)
            {
                return RETURN_CODE.RETURN_CODE_INPUT_PARAMETER_ERR;
            }
            RETURN_CODE rt = IDTechSDK.IDTechComm.sendCommand(buffer_in, ref buffer_out, false, "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }
            if (buffer_out.Length == 2 && buffer_out[0] == 0)
            {
                return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            }
            int offset = 0;
            if (buffer_out.Length > 2)
            {
                if (buffer_out[2] == Enums.TAG.TAG_E0 || buffer_out[2] == Enums.TAG.TAG_E1)
                {
                    offset = 2;
                }
            }
            if (buffer_out != null && buffer_out.Length > Common.MIN_RSPONSE_PACKAGE_SIZE && buffer_out[2 + offset] != (byte)Enums.SDKERROR.SDKERROR_OK)
            {
                return IDTechSDK.Common.getIDGError(buffer_out[0], buffer_out[3 + offset]);
            }
            return rt;
        }

        /// <summary>
        /// Only null and empty keys are rejected here, with no MIN_KEY_SIZE test. The return code
        /// comes straight from sendCommand without reading the reply.
        /// </summary>
        public static RETURN_CODE emv_setCAPK(byte[] key)
        {
            if (key == null)
            {
                return RETURN_CODE.RETURN_CODE_INPUT_PARAMETER_ERR;
            }
            if (key.Length == 0)
            {
                return RETURN_CODE.RETURN_CODE_INVALID_INPUT_PARAMETER_DATA;
            }
            byte[] buffer_out = new byte[IDTechSDK.Common.MAX_ENCRYPTED_OUT_BUFFER_SIZE];
            byte[] buffer_in = new byte[IDTechSDK.Common.MAX_IN_BUFFER_SIZE];
            if (buffer_in.Length < Common.MAX_OUT_BUFFER_SIZE)
            {
                return RETURN_CODE.RETURN_CODE_INPUT_PARAMETER_ERR;
            }
            return IDTechSDK.IDTechComm.sendCommand(buffer_in, ref buffer_out, false, "");
        }

        /// <summary>
        /// Requires list to be non-null and non-empty, then returns sendCommand's code without
        /// reading the reply.
        /// </summary>
        public static RETURN_CODE emv_setCRL(byte[] list)
        {
            if (list == null)
            {
                return RETURN_CODE.RETURN_CODE_INPUT_PARAMETER_ERR;
            }
            if (list.Length == 0)
            {
                return RETURN_CODE.RETURN_CODE_INVALID_INPUT_PARAMETER_DATA;
            }
            byte[] buffer_out = new byte[IDTechSDK.Common.MAX_ENCRYPTED_OUT_BUFFER_SIZE];
            byte[] buffer_in = new byte[IDTechSDK.Common.MAX_IN_BUFFER_SIZE];
            if (buffer_in.Length < Common.MAX_OUT_BUFFER_SIZE)
            {
                return RETURN_CODE.RETURN_CODE_INPUT_PARAMETER_ERR;
            }
            return IDTechSDK.IDTechComm.sendCommand(buffer_in, ref buffer_out, false, "");
        }

        /// <summary>
        /// Unlike emv_retrieveApplicationData, this method returns INPUT_PARAMETER_ERR for both a
        /// null and an empty AID.
        /// </summary>
        private static RETURN_CODE emv_retrieveApplicationDataVP8800(byte[] AID, ref byte[] tlv)
        {
            if (AID == null || AID.Length == 0)
            {
                return RETURN_CODE.RETURN_CODE_INPUT_PARAMETER_ERR;
            }
            // The request is assembled as hex text with the AID between fixed leading and trailing
            // bytes. Byte 2 is then overwritten with the AID length, so a 7-byte AID puts 0x07
            // there.
            byte[] buffer_out = Common.getByteArray("01020000E0" + Common.getHexStringFromBytes(AID) + "DF3901");
            buffer_out[2] = (byte)AID.Length;
            // Here buffer_in is sized by MAX_ENCRYPTED_OUT_BUFFER_SIZE, and that size is what the
            // check below compares against MAX_OUT_BUFFER_SIZE.
            byte[] buffer_in = new byte[IDTechSDK.Common.MAX_ENCRYPTED_OUT_BUFFER_SIZE];
            if (buffer_in.Length < Common.MAX_OUT_BUFFER_SIZE)
            {
                return RETURN_CODE.RETURN_CODE_INPUT_PARAMETER_ERR;
            }
            // This sendCommand overload takes an extra integer from Embedded.ConstantTable before
            // the final string, and buffer_out carries the built request into the call.
            RETURN_CODE rt = IDTechSDK.IDTechComm.sendCommand(buffer_in, ref buffer_out, false, Embedded.ConstantTable.GetInt32(2520), "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            if (buffer_out.Length == 2 && buffer_out[0] == 0)
            {
                return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            }
            int offset = 0;
            if (buffer_out.Length > 2)
            {
                if (buffer_out[2] == Enums.TAG.TAG_E0 || buffer_out[2] == Enums.TAG.TAG_E1)
                {
                    offset = 2;
                }
            }
            if (buffer_out != null && buffer_out.Length > Common.MIN_RSPONSE_PACKAGE_SIZE && buffer_out[2 + offset] != (byte)Enums.SDKERROR.SDKERROR_OK)
            {
                return IDTechSDK.Common.getIDGError(buffer_out[0], buffer_out[3 + offset]);
            }
            // Copies the payload into tlv the same way the status readers do. DO_SUCCESS is
            // returned explicitly because rt is known to equal it at this point.
            tlv = new byte[buffer_out.Length - (Common.MIN_RSPONSE_PACKAGE_SIZE + offset)];
            Array.Copy(buffer_out, 3 + offset, tlv, 0, tlv.Length);
            return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
        }

        /// <summary>
        /// Tells a null AID apart from an empty one, then reads the reply by the status readers'
        /// rules and hands its payload back through tlv. (emv_retrieveApplicationDataVP8800 reads
        /// a hidden constant, so it is not called.)
        /// </summary>
        public static RETURN_CODE emv_retrieveApplicationData(byte[] AID, ref byte[] tlv)
        {
            if (AID == null)
            {
                return RETURN_CODE.RETURN_CODE_INPUT_PARAMETER_ERR;
            }
            if (AID.Length == 0)
            {
                return RETURN_CODE.RETURN_CODE_INVALID_INPUT_PARAMETER_DATA;
            }
            byte[] buffer_out = new byte[IDTechSDK.Common.MAX_ENCRYPTED_OUT_BUFFER_SIZE];
            byte[] buffer_in = new byte[IDTechSDK.Common.MAX_IN_BUFFER_SIZE];
            if (buffer_in.Length < Common.MAX_OUT_BUFFER_SIZE)
            {
                return RETURN_CODE.RETURN_CODE_INPUT_PARAMETER_ERR;
            }
            RETURN_CODE rt = IDTechSDK.IDTechComm.sendCommand(buffer_in, ref buffer_out, false, "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS || (buffer_out.Length == 2 && buffer_out[0] == 0)) return rt;
            int offset = buffer_out.Length > 2 && (buffer_out[2] == Enums.TAG.TAG_E0 || buffer_out[2] == Enums.TAG.TAG_E1) ? 2 : 0;
            if (buffer_out.Length > Common.MIN_RSPONSE_PACKAGE_SIZE && buffer_out[2 + offset] != (byte)Enums.SDKERROR.SDKERROR_OK) return IDTechSDK.Common.getIDGError(buffer_out[0], buffer_out[3 + offset]);
            tlv = Common.subBytes(buffer_out, 3 + offset, buffer_out.Length - (Common.MIN_RSPONSE_PACKAGE_SIZE + offset));
            return rt;
        }


        /// <summary>
        /// Requires capk to be exactly MIN_CAPK_INDEX_RETRIEVAL_SIZE bytes long. The reply is then
        /// checked and copied into key as in the status readers.
        /// </summary>
        private static RETURN_CODE emv_retrieveCAPKIDG(byte[] capk, ref byte[] key)
        {
            if (capk == null)
            {
                return RETURN_CODE.RETURN_CODE_INPUT_PARAMETER_ERR;
            }
            if (capk.Length != IDTechSDK.Common.MIN_CAPK_INDEX_RETRIEVAL_SIZE)
            {
                return RETURN_CODE.RETURN_CODE_INPUT_PARAMETER_ERR;
            }
            byte[] buffer_out = new byte[IDTechSDK.Common.MAX_ENCRYPTED_OUT_BUFFER_SIZE];
            byte[] buffer_in = new byte[IDTechSDK.Common.MAX_IN_BUFFER_SIZE];
            if (buffer_in.Length < Common.MAX_OUT_BUFFER_SIZE)
            {
                return RETURN_CODE.RETURN_CODE_INPUT_PARAMETER_ERR;
            }
            RETURN_CODE rt = IDTechSDK.IDTechComm.sendCommand(buffer_in, ref buffer_out, false, "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }
            if (buffer_out.Length == 2 && buffer_out[0] == 0)
            {
                return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            }
            int offset = 0;
            if (buffer_out.Length > 2)
            {
                if (buffer_out[2] == Enums.TAG.TAG_E0 || buffer_out[2] == Enums.TAG.TAG_E1)
                {
                    offset = 2;
                }
            }
            if (buffer_out != null && buffer_out.Length > Common.MIN_RSPONSE_PACKAGE_SIZE && buffer_out[2 + offset] != (byte)Enums.SDKERROR.SDKERROR_OK)
            {
                return IDTechSDK.Common.getIDGError(buffer_out[0], buffer_out[3 + offset]);
            }
            key = new byte[buffer_out.Length - (Common.MIN_RSPONSE_PACKAGE_SIZE + offset)];
            Array.Copy(buffer_out, 3 + offset, key, 0, key.Length);
            // Bytes 2 and 3 of the returned key trade places, so a payload holding 0x01 0x80 at
            // those positions comes back as 0x80 0x01. The payload must hold at least four bytes,
            // or the indexing throws IndexOutOfRangeException.
            byte b = key[2];
            key[2] = key[3];
            key[3] = b;
            return rt;
        }

        /// <summary>
        /// Validates capk exactly as emv_retrieveCAPKIDG does, then has that helper send the
        /// request and hand the key back through key, with its byte swap.
        /// </summary>
        public static RETURN_CODE emv_retrieveCAPK(byte[] capk, ref byte[] key)
        {
            if (capk == null)
            {
                return RETURN_CODE.RETURN_CODE_INPUT_PARAMETER_ERR;
            }
            if (capk.Length != IDTechSDK.Common.MIN_CAPK_INDEX_RETRIEVAL_SIZE)
            {
                return RETURN_CODE.RETURN_CODE_INPUT_PARAMETER_ERR;
            }
            byte[] buffer_out = new byte[IDTechSDK.Common.MAX_ENCRYPTED_OUT_BUFFER_SIZE];
            byte[] buffer_in = new byte[IDTechSDK.Common.MAX_IN_BUFFER_SIZE];
            if (buffer_in.Length < Common.MAX_OUT_BUFFER_SIZE)
            {
                return RETURN_CODE.RETURN_CODE_INPUT_PARAMETER_ERR;
            }
            return emv_retrieveCAPKIDG(capk, ref key);
        }
    }
}
