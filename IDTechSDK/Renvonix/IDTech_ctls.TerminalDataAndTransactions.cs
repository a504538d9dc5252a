/*
 * Sends contactless reader commands through IDTechComm and turns the raw response frames into
 * RETURN_CODE values or TLV bytes. Each method builds a query, sends it with a fresh receive
 * buffer, then reads status bytes at fixed offsets, passing a nonzero status to Common.getIDGError
 * or mapping it to a numeric code. ctls_activateTransaction also sets shared device state (fast
 * EMV, listen timeout, IDT_Device._forceOnline and _timeout, burst and poll mode) before sending,
 * and sets the current comm's emvEvent only when the send succeeds.
 */
using IDTechSDK;
using System;
using System.Collections.Generic;

namespace Renvonix
{
	partial class IDTech_ctls
	{
		public static IDTechSDK.RETURN_CODE ctls_retrieveTerminalData(ref byte[] tlv)
		{
			byte[] recBuf = new byte[1024];

			byte[] query = Common.grsiP2Command(0x2B, 0x14);

			if (query.Length < Common.MIN_BUFFER_SIZE_CMD)
			{
				return RETURN_CODE.RETURN_CODE_DO_FAIL;
			}

			RETURN_CODE ret = IDTechComm.sendCommand(query, ref recBuf, false, "");

			if (ret != IDTechSDK.RETURN_CODE.RETURN_CODE_OK)
				return ret;

			// A frame of exactly 24 bytes with a zero at index 20 carries no tag data.
			if (recBuf.Length == 24 && recBuf[20] == 0)  //EMPTY TAGS;
				return RETURN_CODE.RETURN_NO_TAGS;

			int offset = 0;
			// When byte 20 is 0x00 or 0x0B, every later field sits two bytes further on, so the
			// status byte moves from index 20 to 22.
			if (recBuf.Length > 23) {
				if (recBuf[20] == 0x00 || recBuf[20] == 0x0B)
					offset = 2;
			}

			if (recBuf.Length < 25 + offset)
				return RETURN_CODE.RETURN_CODE_DO_FAIL;

			if (recBuf[20 + offset] != 0)
				return Common.getIDGError(recBuf[24], recBuf[24 + offset]);

			if (recBuf.Length < 27 + offset)
				return RETURN_CODE.RETURN_CODE_DO_FAIL;

			// The TLV length is little-endian: bytes 0x10, 0x01 give 16 + 256 = 272.
			int tlvLen = recBuf[25 + offset] + (recBuf[26 + offset] * 256);
			// Rejects a declared length that runs past the end of the frame, so the copy below
			// stays in bounds.
			if (tlvLen > recBuf.Length - (27 + offset))
				return RETURN_CODE.RETURN_CODE_DO_FAIL;

			tlv = new byte[tlvLen];
			Array.Copy(recBuf, 27 + offset, tlv, 0, tlv.Length);

			return ret;
		}


        public static RETURN_CODE ctls_enableL2Application(bool enable)
        {
            byte[] recBuf = new byte[128];
            byte[] query = new byte[8];

            if (query.Length < 8)
            {
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            }

            RETURN_CODE ret = IDTechComm.sendCommand(query, ref recBuf, false, "");

            if (ret != IDTechSDK.RETURN_CODE.RETURN_CODE_OK)
                return ret;

            // A zero at index 5 means success; the other branches only read bytes 6 and 7 when the
            // frame is 8 or 9 bytes long.
            if (recBuf.Length > 5 && recBuf[5] == 0x00)
                return ret;

            if (recBuf.Length == 8 || recBuf.Length == 9)
            {
                if (recBuf[5] == 0x27)
                {
                    // Builds the code big-endian from bytes 6 and 7: 0x01, 0x02 gives 0x0102.
                    return (RETURN_CODE)(recBuf[6] << 8) + recBuf[7];
                }
            }
            if (recBuf.Length == 9 && recBuf[5] == 0x04)
            {
                // Status 0x04 maps into the 0x9000 range: byte 6 of 0x05 gives 0x9005.
                return (RETURN_CODE)(0x9000 + recBuf[6]);
            }

            return RETURN_CODE.RETURN_CODE_DO_FAIL;
        }

		public static IDTechSDK.RETURN_CODE ctls_activateTransaction(int timeout, byte[] tags, bool forceOnline, bool isFastEMV = false)
		{
			// Only timeouts from 30 to 120 seconds inclusive are accepted.
			if (timeout < 30 || timeout > 120)
			{
				return RETURN_CODE.RETURN_CODE_DO_FAIL;
			}

            IDTechComm.setFastEMV(isFastEMV, "");
            IDTechComm comm = IDTechComm.currentComm("");

			byte[] recBuf = new byte[2048];
			byte[] query = new byte[1024];

			bool waitForAdditionalData = true;

			// Listens five seconds less than the transaction timeout, in milliseconds: 60 gives
			// 55000.
			IDTechComm.setListenTimeout((timeout - 5) * 1000, "");
			IDT_Device._forceOnline = forceOnline;
			IDT_Device._timeout = timeout;
            var allowFallBack = IDT_Device._allowFallback;

			Common.getDataLength(timeout + 5);
			if(tags == null){
				tags = new byte[6];
			}

			Dictionary<string,string> dict = Common.processTLVUnencrypted(tags, allowFallBack);

			IDTechComm profileComm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), "");
			if (profileComm != null)
			{
				if (profileComm.burstMode)
				{
					IDT_Device.setbypassCheck(true, "");
					IDT_Device.SharedController.device_setBurstMode(0x31);
				}

				if (profileComm.autoPoll)
				{
					IDT_Device.setbypassCheck(true, "");
					IDT_Device.SharedController.device_setPollMode(0x31);
				}
			}

			IDTechComm.possibleResponse("");
			// The timeout goes first as two hex digits (60 gives "3C"), followed by the re-encoded
			// tags; 120 is at most "78", so it always fits one byte.
			query = Common.grsiP2Command(0xB2, 0x47, Common.getByteArray(timeout.ToString("X2") + Common.getHexStringFromBytes(Common.encodeTags(dict))));

			RETURN_CODE ret = RETURN_CODE.RETURN_CODE_DO_FAIL;

			if (query.Length < Common.MIN_BUFFER_SIZE_CMD)
			{
				return RETURN_CODE.RETURN_CODE_DO_FAIL;
			}

			ret = IDTechComm.sendCommand(query, ref recBuf, waitForAdditionalData, timeout, "");

			if (ret == RETURN_CODE.RETURN_CODE_RESPONSEPARSEFAIL)
				ret = RETURN_CODE.RETURN_CODE_DO_FAIL;
			else
			{
				// A nonzero byte 20 with a zero byte 21, or with 0x27 at byte 22 or 0x04 at byte
				// 23, is an error; the pending wait for more data is cancelled before returning.
				if (recBuf.Length > 24 && recBuf[20] != 0 && recBuf[21] == 0x00)
				{
					IDTechComm.cancelWaitForAdditionalData("");
					return recBuf.Length > 25 ? Common.getIDGError(recBuf[24], recBuf[25]) : RETURN_CODE.RETURN_CODE_DO_FAIL;
				}
				else if (recBuf.Length > 24 && recBuf[20] != 0)
				{
					if (recBuf[22] == 0x27 || recBuf[23] == 0x04)
					{
						IDTechComm.cancelWaitForAdditionalData("");
						return recBuf.Length > 25 ? Common.getIDGError(recBuf[24], recBuf[25]) : RETURN_CODE.RETURN_CODE_DO_FAIL;
					}
				}
			}

			if (ret != IDTechSDK.RETURN_CODE.RETURN_CODE_OK)
				return ret;

			// emvEvent is set only after a successful send.
			if (comm != null)
				comm.emvEvent = true;

			return ret;
		}

		public static IDTechSDK.RETURN_CODE ctls_activateTransactionKIII(int timeout, byte[] tags, bool forceOnline)
		{
			byte[] recBuf = new byte[2048];
			// The query encodes the caller's timeout; the assignment to 5 below changes only the
			// wait passed to sendCommandKIII.
			byte[] query = Common.grsiP2Command(0xB2, 0x47, Common.getByteArray(timeout.ToString("X2") + Common.getHexStringFromBytes(tags ?? new byte[0])));

			bool waitForAdditionalData = true;
			timeout = 5;
			RETURN_CODE ret = RETURN_CODE.RETURN_CODE_OK;

			if (query.Length < 3)
			{
				return RETURN_CODE.RETURN_CODE_DO_FAIL;
			}

			IDTechComm.forceResetUSBBusKIII();

			ret = IDTechComm.sendCommandKIII(query, ref recBuf, waitForAdditionalData, timeout);

			if (ret == RETURN_CODE.RETURN_CODE_RESPONSEPARSEFAIL)
				ret = RETURN_CODE.RETURN_CODE_DO_FAIL;
			else
			{
				if (recBuf.Length > 24 && recBuf[20] != 0 && recBuf[21] == 0x00)
				{
					IDTechComm.cancelWaitForAdditionalDataKIII();
					return recBuf.Length > 25 ? Common.getIDGError(recBuf[24], recBuf[25]) : RETURN_CODE.RETURN_CODE_DO_FAIL;
				}
				else if (recBuf.Length > 24 && recBuf[20] != 0)
				{
					if (recBuf[22] == 0x27 || recBuf[23] == 0x04)
					{
						IDTechComm.cancelWaitForAdditionalDataKIII();
						return recBuf.Length > 25 ? Common.getIDGError(recBuf[24], recBuf[25]) : RETURN_CODE.RETURN_CODE_DO_FAIL;
					}
				}
			}

			return ret;
		}
    }
}
