/*
 * Reads CA public key information, the revocation list and terminal settings from the card reader,
 * and resumes a paused chip transaction once cardholder verification is done. Every method builds
 * a command frame, sends it through IDTechComm.sendCommand and reads the status byte from the
 * reply. A reply marked by IDTP_WR at byte 2 and IDTP_COMMAND_TYPE_EMV at byte 0 moves that status
 * byte two places later. emv_retrieveCAPKListIDG chains the two ctls_ helpers, pausing between
 * calls, to build one list of six-byte entries: a five-byte RID followed by one key index.
 */
using System;
using System.Linq;
using IDTechSDK;

namespace Torrirel
{
	partial class IDTech_emv
	{
		static IDTechSDK.RETURN_CODE ctls_retrieveCAPKRIDIndexes(byte[] RID, ref byte[] indexes)
		{
			byte[] inData = new byte[includes.IDTP_BUFLEN];
			byte[] outData = new byte[128];
            byte sendAmbientData = 0;

			if (RID == null) return RETURN_CODE.RETURN_CODE_BAD_PARAM;
			// Only a RID of exactly RIDLENGTH bytes is accepted; null or any other length gives
			// BAD_PARAM before anything is sent.
			if (RID.Length != (int)includes.IDTP_PAYTYPE_EMV.RIDLENGTH) return RETURN_CODE.RETURN_CODE_BAD_PARAM;

			// The RID goes at position 105 of a zeroed 128-byte frame, and the guard keeps that
			// copy inside the frame.
			if (outData.Length < 105 + (int)includes.IDTP_PAYTYPE_EMV.RIDLENGTH) return RETURN_CODE.RETURN_CODE_BAD_PARAM;
			else Array.Copy(RID, 0, outData, 105, (int)includes.IDTP_PAYTYPE_EMV.RIDLENGTH);

			RETURN_CODE returnCode = IDTechComm.sendCommand(outData, ref inData, sendAmbientData > 0);
			if (returnCode != RETURN_CODE.RETURN_CODE_OK) return returnCode;

			// A one-byte success reply returns OK without assigning indexes, so the caller's array
			// keeps whatever value it had.
			if (inData.Length == 1 && inData[0] == includes.IDTP_SUCCESS) return RETURN_CODE.RETURN_CODE_OK;

            int offset = 0;
			if (inData.Length > 4)
			{
				if (inData[2] == (byte)includes.IDTP_WR && inData[0] == (byte)includes.IDTP_COMMAND_TYPE_EMV) offset = 2;
			}
            
			// A nonzero status byte is translated together with byte 3 of the reply into an SDK
			// error code.
			if (inData != null && inData.Length > 5 + offset && inData[5 + offset] != 0) return Common.getIDGError(inData[3], inData[5 + offset]);

			if (inData.Length > 7 + offset)
			{
				// The index count is a big-endian 16-bit value; for example, bytes 0x00 0x03 give
				// 3 indexes, which are read from position 8+offset.
				int indexCount = inData[6 + offset] * 256 + inData[7 + offset];
				// Rejects a count larger than the bytes actually following it, so the copy loop
				// cannot read past the reply.
				if (indexCount > inData.Length - 8 - offset) return RETURN_CODE.RETURN_CODE_BAD_PARAM;
				indexes = new byte[indexCount];
				for (int i = 0; i < indexes.Length; i += 1)
				{
					indexes[i] = inData[i + 8 + offset];
				}
			}
			else indexes = new byte[0];

			return returnCode;
		}

		static IDTechSDK.RETURN_CODE ctls_retrieveCAPKRIDList(ref byte[] keys)
		{
			byte[] inData = new byte[includes.IDTP_BUFLEN];
			// The frame layout is command type, 0x07, admin, command byte, two zero bytes, a
			// length byte and then the payload.
			byte[] outData = new byte[] { (byte)includes.IDTP_COMMAND_TYPE_EMV, 0x07, includes.IDTP_ADMIN, 0x32, 0, 0, (byte)0x12, 0, 0, 0, 0, 0, 0 };
			byte sendAmbientData = 0;

			if (inData.Length < 19) return RETURN_CODE.RETURN_CODE_BAD_PARAM;

			RETURN_CODE returnCode = IDTechSDK.IDTechComm.sendCommand(outData, ref inData, sendAmbientData > 0);
			if (returnCode != RETURN_CODE.RETURN_CODE_OK) return returnCode;

			if (inData.Length == 1 && inData[0] == includes.IDTP_SUCCESS) return RETURN_CODE.RETURN_CODE_OK;

            int offset = 0;
			if (inData.Length > 11)
			{
				if (inData[10] == (byte)includes.IDTP_WR && inData[8] == (byte)includes.IDTP_COMMAND_TYPE_EMV) offset = 2;
			}

			// In this reply the status sits at 11+offset and the byte at 9 is passed along to the
			// error lookup, so the key data starts at 12+offset.
			if (inData != null && inData.Length > 11 + offset && inData[11 + offset] != 0) return IDTechSDK.Common.getIDGError(inData[9], inData[11 + offset]);

			// Everything after the header is returned as the list, and a reply shorter than the
			// header gives BAD_PARAM.
			int keysLength = inData.Length - 12 - offset;
			if (keysLength < 0) return RETURN_CODE.RETURN_CODE_BAD_PARAM;
			keys = new byte[keysLength];
			Array.Copy(inData, 12 + offset, keys, 0, keys.Length);

			return returnCode;
		}

        static IDTechSDK.RETURN_CODE emv_retrieveCAPKListIDG(ref byte[] keys)
        {
            byte[] inData = new byte[includes.IDTP_BUFLEN];
            byte[] outData = new byte[1];
            
            RETURN_CODE returnCode;

            byte[] RIDlist = new byte[0];
            returnCode = ctls_retrieveCAPKRIDList(ref RIDlist);
            if (returnCode != RETURN_CODE.RETURN_CODE_OK) return returnCode;

            int RIDcount = RIDlist.Count() / 6;
            byte[] CAPK = new byte[includes.IDTP_BUFLEN];
            int capkIndex = 0;

            // The RID list is read in six-byte records, and only the first five bytes of each are
            // used as the RID.
            for (int i = 0; i < RIDlist.Length; i += 6)
            {
                byte[] RID = new byte[5];
                RID[0] = RIDlist[i];
                RID[1] = RIDlist[i + 1];
                RID[2] = RIDlist[i + 2];
                RID[3] = RIDlist[i + 3];
                RID[4] = RIDlist[i + 4];

                byte[] capkIndexes = new byte[0];
                IDTechSDK.Common.pause(50); //IDTECH: Prevent the IDGBUSY problem.
                returnCode = ctls_retrieveCAPKRIDIndexes(RID, ref capkIndexes);
                if (returnCode != RETURN_CODE.RETURN_CODE_OK) return returnCode;

                // Each one-byte index becomes a six-byte entry for this RID.
                for (int j = 0; j < capkIndexes.Length; j++)
                {
                    // Stops with BAD_PARAM rather than writing past the fixed IDTP_BUFLEN work
                    // buffer.
                    if (capkIndex + 6 > CAPK.Length) return RETURN_CODE.RETURN_CODE_BAD_PARAM;
                    CAPK[capkIndex++] = RID[0];
                    CAPK[capkIndex++] = RID[1];
                    CAPK[capkIndex++] = RID[2];
                    CAPK[capkIndex++] = RID[3];
                    CAPK[capkIndex++] = RID[4];
                    CAPK[capkIndex++] = capkIndexes[j];
                }
            }

            // Trims the result to the bytes actually filled; with no RIDs or indexes it is an
            // empty array.
            keys = new byte[capkIndex];
            for (int i = 0; i < keys.Length; i += 1)
            {
                keys[i] = CAPK[i];
            }

            return RETURN_CODE.RETURN_CODE_OK;
        }

		public static RETURN_CODE emv_retrieveCAPKList(ref byte[] keys)
		{
			byte[] inData = new byte[includes.IDTP_BUFLEN];
			byte[] outData = new byte[] { (byte)includes.IDTP_COMMAND_TYPE_EMV, 0x07, includes.IDTP_ADMIN, 0x52, 0, 0, 0x11, 0x53, 0x2D, 0x47, 0x45, 0x54, 0x2D, 0x4B, 0x45, 0x59, 0x2D, 0x49, 0x4E, 0x44, 0x45, 0x58, 0x2D, 0x4C, 0x49, 0x53, 0x54 };
			byte sendAmbientData = 0;

			if (inData.Length < 110) return RETURN_CODE.RETURN_CODE_BAD_PARAM;

			// emv_retrieveCAPKListIDG sends the requests and builds keys.
			return emv_retrieveCAPKListIDG(ref keys);
		}

		public static RETURN_CODE emv_retrieveCRLList(ref byte[] list)
		{
			byte[] inData = new byte[includes.IDTP_BUFLEN];
			byte[] outData = new byte[] { (byte)includes.IDTP_COMMAND_TYPE_EMV, 0x07, includes.IDTP_ADMIN, 0x52, 0, 0, 0x11, 0x53, 0x2D, 0x47, 0x45, 0x54, 0x2D, 0x43, 0x52, 0x4C, 0x2D, 0x4C, 0x49, 0x53, 0x54, 0x2D, 0x49, 0x4E, 0x44, 0x45, 0x58 };
			byte sendAmbientData = 0;

			if (inData.Length < 132) return RETURN_CODE.RETURN_CODE_BAD_PARAM;

			return emv_retrieveCRLListIDG(ref list);
		}

		public static RETURN_CODE emv_retrieveTerminalData(ref byte[] tlv)
		{
			byte[] inData = new byte[includes.IDTP_BUFLEN];
			// Length byte 1 is followed by a single payload byte.
			byte[] outData = new byte[] { (byte)includes.IDTP_COMMAND_TYPE_EMV, 0x07, includes.IDTP_ADMIN, 0x3, 0x00, 0x00, 0x1, 0x5d };
			byte sendAmbientData = 0;

			if (inData.Length < 100) return RETURN_CODE.RETURN_CODE_BAD_PARAM;

			RETURN_CODE returnCode = IDTechSDK.IDTechComm.sendCommand(outData, ref inData, sendAmbientData > 0);
			if (returnCode != RETURN_CODE.RETURN_CODE_OK) return returnCode;
			// Status and data as ctls_retrieveCAPKRIDIndexes reads them: the TLV follows the two length bytes.
			int offset = inData.Length > 4 && inData[2] == (byte)includes.IDTP_WR && inData[0] == (byte)includes.IDTP_COMMAND_TYPE_EMV ? 2 : 0;
			if (inData.Length > 5 + offset && inData[5 + offset] != 0) return Common.getIDGError(inData[3], inData[5 + offset]);
			tlv = inData.Skip(8 + offset).ToArray();
			return returnCode;
		}

		public static RETURN_CODE emv_continueTransactionForCV(int result, byte[] pinblock)
		{
			// The result has to fit in the single result byte of the frame.
			if (result < 0 || result > 255)
				return RETURN_CODE.RETURN_CODE_BAD_PARAM;
			// A result of 0 with a PIN block requires exactly eight block bytes.
			if (result == 0 && pinblock != null && pinblock.Length != 8)
				return RETURN_CODE.RETURN_CODE_BAD_PARAM;

			byte[] inData = new byte[includes.IDTP_BUFLEN];
			byte[] outData = new byte[] { (byte)includes.IDTP_COMMAND_TYPE_EMV, 0x7, includes.IDTP_ADMIN, 0x24, 0, 0, 1, (byte)result };
			// With a PIN block the payload grows from 1 to 9 bytes, the result byte followed by
			// the eight block bytes, and the length byte changes from 1 to 0x9 to match.
			if ((pinblock != null) && (pinblock.Length != 0))
			{
				if (pinblock.Length != 8)
					return RETURN_CODE.RETURN_CODE_BAD_PARAM;
				outData = new byte[] { (byte)includes.IDTP_COMMAND_TYPE_EMV, 0x7, includes.IDTP_ADMIN, 0x24, 0, 0, 0x9, (byte)result, pinblock[0], pinblock[1], pinblock[2], pinblock[3], pinblock[4], pinblock[5], pinblock[6], pinblock[7] };
			}
			if (inData.Length < 28400)
				return RETURN_CODE.RETURN_CODE_BAD_PARAM;

			byte sendAmbientData = 0;

			RETURN_CODE returnCode = RETURN_CODE.RETURN_CODE_OK;
			if (inData.Length < 28470)
				return RETURN_CODE.RETURN_CODE_BAD_PARAM;

			returnCode = IDTechSDK.IDTechComm.sendCommand(outData, ref inData, sendAmbientData > 0, "");
            int offset = 0;
			if (inData.Length > 4)
			{
				if (inData[2] == (byte)includes.IDTP_WR && inData[0] == (byte)includes.IDTP_COMMAND_TYPE_EMV) offset = 2;
			}
            // If the reply carries a nonzero status byte, that device error is returned ahead of
            // the communication result.
            if (inData != null && inData.Length > 5 + offset && inData[5 + offset] != 0) return Common.getIDGError(inData[3], inData[5 + offset]);
			if (returnCode == RETURN_CODE.RETURN_CODE_OK)
			{
				if (inData != null)
				{
					// On success the reply is handed to the SDK parser as VP3000 data and the
					// buffer is then wiped, so no PIN-related reply data stays in memory.
					Alribex_parse.IDTech_parse.processReceivedData(IDTechSDK.IDT_DEVICE_Types.IDT_DEVICE_VP3000, inData);

					Array.Clear(inData, 0, inData.Length);
				}

				if (inData != null && IDTechSDK.IDT_Device.clearArrays == true)
				{
					Array.Clear(inData, 0, inData.Length);
				}
			}
			// A retry request is reported to the caller as no response from the device.
			if (returnCode == RETURN_CODE.RETURN_CODE_DO_RETRY)
			{
				returnCode = RETURN_CODE.RETURN_CODE_NO_RESPONSE_FROM_DEVICE;
			}

            if (returnCode != RETURN_CODE.RETURN_CODE_OK) return returnCode;

			//setEMVEvent should be enabled for continueTransaction
			IDTechSDK.IDTechComm comm = IDTechSDK.IDTechComm.currentComm();
			if (comm != null)
			{
				comm.emvEvent = true;
			}

			return returnCode;
		}
	}
}
