/*
 * Sends commands to the reader through IDTechComm.sendCommand and turns each raw reply into a
 * RETURN_CODE. Every method allocates fresh command and reply buffers, sends, then reads status
 * bytes at an offset chosen from the reply's leading bytes. device_getTransactionResults also
 * unpacks track 1, track 2 and a TLV stream into the caller's IDTTransactionData, and may send a
 * second command whose reply replaces the first. device_setBurstMode also sets or clears the
 * burstMode flag on the connection object returned by Profile.getComm.
 */
using System;
using System.Collections.Generic; //removeFrom/AddToEventHandlers
using System.Runtime.InteropServices; //Marshal
using System.Net.NetworkInformation; //mac ads
using System.Diagnostics; // stopwatch
using System.Xml.Serialization;
	using IDTechSDK; //RETURN_CODE, CONNECTION_TYPE, EVENT_TYPE

namespace Sollavio
{
	partial class IDTech_device
	{
		public static RETURN_CODE device_getTransactionResults(ref IDTTransactionData results)
		{
			byte[] data = new byte[Common.MAX_BUFFER_SIZE_CMD_DATA];
			byte[] cmd = new byte[Common.MAX_BUFFER_SIZE_CMD];

			// grsiP2Command builds the frame; a result shorter than MIN_BUFFER_SIZE_CMD counts as
			// a build failure, and nothing is sent.
			cmd = IDTechSDK.Common.grsiP2Command(0x01, 0x02);
			if (cmd.Length < Common.MIN_BUFFER_SIZE_CMD)
				return RETURN_CODE.RETURN_CODE_DO_FAIL;
			RETURN_CODE retCode = IDTechSDK.IDTechComm.sendCommand(cmd, ref data, false, "");

			int offset = 0;
			// A reply like the one shown (FF 01 ...) sets offset to 5, so every later index shifts
			// by 5; the byte normally read at data[3] is then read at data[8].
			if (data.Length > 4)
			{
				//FF 01 00 00 48 30 30 30 30 30 30 30 31 33 30 30 D3
				if (data[0] == 0xFF && data[1] == 0x01)//BMM+ - Archer
				{
					offset = 5;
				}
			}
			// When the first send succeeded and the byte at 3+offset is 0x01, a second command is
			// sent and its reply overwrites data, so all checks below read that second reply with
			// the offset taken from the first.
			if (retCode == RETURN_CODE.RETURN_CODE_DO_SUCCESS && data.Length > 3 + offset && data[3 + offset] == 0x01)
			{
				cmd = Common.grsiP2Command(0x3D, 0x01); //security key
				IDTechComm.sendCommand(cmd, ref data, false, "");
			}
			// A reply of one zero byte is treated as no answer.
			if (data.Length == 1 && data[0] == 0)
				return RETURN_CODE.RETURN_CODE_DO_FAIL;
			else if (data.Length < 4 + offset)
				return RETURN_CODE.RETURN_CODE_DO_FAIL;
			else if (data[2 + offset] != 0 &&
			 data[3 + offset] != 0)
			{
				// Reached when both the byte at 2+offset and the byte at 3+offset are non-zero;
				// the pair is mapped to an IDG error code.
				return IDTechSDK.Common.getIDGError(data[2 + offset], data[3 + offset]);
			}
			else if (data[1 + offset] == 0 && data[2 + offset] == 0)//00 00
			{
				return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
			}
			else if (data[2 + offset] == 0 || data[1 + offset] > 5 && data[3 + offset] == 0x00)
			{
				// This branch runs when the byte at 2+offset is zero, or when the byte at 1+offset
				// exceeds 5 and the byte at 3+offset is zero (&& binds before ||). The length is
				// low byte first: 0x10 at 1+offset and 0x00 at 2+offset give 16.
				int tlvLength = data[2 + offset] * 256 + data[1 + offset];
				// A length claiming more bytes than arrived fails here instead of throwing in
				// Array.Copy.
				if (tlvLength > data.Length - (4 + offset))
					return RETURN_CODE.RETURN_CODE_DO_FAIL;
				byte[] tlvBuffer = new byte[tlvLength];
				Array.Copy(data, 4 + offset, tlvBuffer, 0, tlvBuffer.Length);

				//-------------------------------------------
				//Encyrpted track data not available
				//read track1 ASCII format
				int index = 0;
				int length;

				if (index >= tlvBuffer.Length)
					return RETURN_CODE.RETURN_CODE_DO_FAIL;
				// Each track is a one-byte length followed by that many bytes, each widened to one
				// char. A zero length records 0 and leaves the track string as it was.
				length = tlvBuffer[index++];
				results.msr_track1Length = length;
				if (length > 0)
				{
					if (length > tlvBuffer.Length - index)
						return RETURN_CODE.RETURN_CODE_DO_FAIL;
					char[] track1 = new char[length];
					Array.Copy(tlvBuffer, index, track1, 0, track1.Length);
					index += length;
					results.msr_track1 = new String(track1);
				}
				//------------------------------------------
				//read track2 ASCII format
				if (index >= tlvBuffer.Length)
					return RETURN_CODE.RETURN_CODE_DO_FAIL;
				length = tlvBuffer[index++];
				results.msr_track2Length = length;
				if (length > 0)
				{
					if (length > tlvBuffer.Length - index)
						return RETURN_CODE.RETURN_CODE_DO_FAIL;
					char[] track2 = new char[length];
					Array.Copy(tlvBuffer, index, track2, 0, track2.Length);
					index += length;
					results.msr_track2 = new String(track2);
				}
				//---------------------------------------
				//continue TLV buffer unencrypted
				if (index < tlvBuffer.Length && tlvBuffer[index++] > 0 && tlvBuffer.Length - index - 1 >= 0)
				{
					// The byte after track 2 acts as a flag: the TLV stream is copied only when it
					// is non-zero.
					byte[] TLVs = new byte[tlvBuffer.Length - index - 1];
					Array.Copy(tlvBuffer, index, TLVs, 0, TLVs.Length);
					if (IDT_Device.allowEncrypt)
					{
						// With allowEncrypt set, each even-indexed byte (0, 2, 4, ...) is XORed
						// with 0xFF and odd bytes stay as received; 0x5A at index 0 becomes 0xA5.
						for (int i = 0; i < TLVs.Length; i += 2)
						{
							TLVs[i] = ((byte)((TLVs[i] ^ 0xFF)));
						}
					}
					// Fills results from the tags in the stream.
					Common.processTLVStream(TLVs, ref results, false);
					//reads tags 5F34,57,5A,5F20,9F6B, E0, DF2D
				}
			}
			else
			{
				// Here 2 is subtracted from the low byte: 0x20 at 1+offset and 0x01 at 2+offset
				// give 256 + 32 - 2 = 286. A low byte below 2 with a zero high byte gives a
				// negative length, which fails.
				int transactLength = data[2 + offset] * 256 + (data[1 + offset] - 2);
				if (transactLength < 0 || transactLength > data.Length - (4 + offset))
					return RETURN_CODE.RETURN_CODE_DO_FAIL;
				byte[] transactBuffer = new byte[transactLength];
				Array.Copy(data, 4 + offset, transactBuffer, 0, transactBuffer.Length);
				//Reading prior unmodified transactBuffer[] starting with data[0]

				IDTechSDK.IDTTransactionData.setTransactionAttributes(data[3 + offset], ref results, 0x00);
				// setTransactionAttributes reads data[3 + offset] from the reply, not from transactBuffer.
				// The same even-byte inversion then runs before parsing.
				if (IDT_Device.allowEncrypt)
				{
					for (int i = 0; i < transactBuffer.Length; i += 2)
					{
						transactBuffer[i] = ((byte)((transactBuffer[i] ^ 0xFF)));
					}
				}
				//reads tags 5F34,57,5A,5F20,9F6B, E0, DF2D
				Common.processTLVStream(transactBuffer, ref results, false);
			}

			// Both parsing branches reach this line, including the one where the TLV flag byte is
			// zero and only the tracks were read.
			results.Event = EVENT_TRANSACTION_DATA_Types.DATA;
			return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
		}


		//Burst Mode Transactions
		// Control the burst mode during a transaction (mode = enter(0)/advance(1))
		public static RETURN_CODE device_setBurstMode(byte mode)
		{
			byte[] data = new byte[Common.MAX_BUFFER_SIZE_CMD_DATA];
			byte[] cmd = new byte[Common.MAX_BUFFER_SIZE_CMD];
			// The mode byte is the only payload of the command.
			byte[] cmdData = new byte[] { mode };
			cmd = IDTechSDK.Common.grsiP2Command(0xF8, 0x0C, cmdData);
			if (cmd.Length < Common.MIN_BUFFER_SIZE_CMD)
				return RETURN_CODE.RETURN_CODE_DO_FAIL;
			RETURN_CODE retCode = IDTechSDK.IDTechComm.sendCommand(cmd, ref data, false, "");
			if (data.Length == 1 && data[0] == 0)
				return RETURN_CODE.RETURN_CODE_DO_FAIL;

			//The reader only implements Burst Mode on BLE interface
			//Application needs to set internal burstmode flag and stop autopoll when the complete set of transaction polls will be sent
			int offset = 0;
			// A reply longer than 5 bytes whose second byte is 0x80 or 0x81 shifts the status by
			// 2. The error pair is then read from data[3] and data[4] instead of data[1] and
			// data[2].
			if (data.Length > 5)
			{
				if (data[1] == 0x80 || data[1] == 0x81)
				{
					offset = 2;
				}
			}
			// A non-zero status byte is returned as an IDG error built from the two status bytes.
			if (data != null && data.Length > 2 + offset && data[2 + offset] != 0x00)
			{
				return (IDTechSDK.Common.getIDGError(data[1 + offset], data[2 + offset]));
			}
			// Looks up the connection object for the current device and connection type. When it
			// is null, the flag is left alone and the reader's code is returned.
			IDTechSDK.IDTechComm comm = IDTechSDK.Profile.getComm(IDTechSDK.IDT_Device.getDeviceType(),
				IDTechSDK.IDT_Device.getConnectionType(), "");
			if (comm != null)
			{
				// With autoPoll on, the flag moves against the plain rule below: mode 0 with
				// burstMode set clears it, and mode 1 with burstMode clear sets it. Each write
				// happens between pauseListen and resumeListen.
				if (comm.burstMode == true && comm.autoPoll == true && mode == 0)//Enter Burst Mode
				{
					IDTechSDK.Profile.pauseListen(comm);
					comm.burstMode = false;
					IDTechSDK.Profile.resumeListen(comm);
					return retCode;
				}
				else if (comm.burstMode == false && comm.autoPoll == true && mode == 0x01) //Advance from First for Page 2
				{
					IDTechSDK.Profile.pauseListen(comm);
					comm.burstMode = true;
					IDTechSDK.Profile.resumeListen(comm);
					return retCode;
				}
				// In all other cases mode 0 sets burstMode, and any other mode, not only 1, clears
				// it.
				if (mode == 0) //Enter Burst Mode
				{
					comm.burstMode = true;
				}
				else //Advance from First for Page 2
				{
					comm.burstMode = false;
				}
			}
			return retCode;
		}


		//TransArmor Encryption Support - Archer Only
		public static RETURN_CODE device_setTransArmorEncryption(byte[] cert)
		{
			// A null or empty cert returns BAD_PARAMETER before anything is sent.
			if (cert == null)
				return RETURN_CODE.RETURN_CODE_BAD_PARAMETER;
			if (cert.Length == 0)
				return RETURN_CODE.RETURN_CODE_BAD_PARAMETER;

			byte[] data = new byte[Common.MAX_BUFFER_SIZE_CMD_DATA];
			byte[] cmd = new byte[Common.MAX_BUFFER_SIZE_CMD];

			if (cmd.Length < Common.MIN_BUFFER_SIZE_CMD)
				return RETURN_CODE.RETURN_CODE_DO_FAIL;
			// A failed send is returned as-is before the reply is examined. The reply is parsed
			// the same way as in device_setBurstMode.
			RETURN_CODE retCode = IDTechSDK.IDTechComm.sendCommand(cmd, ref data, false, "");
			if (retCode != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
				return retCode;
			if (data.Length == 1 && data[0] == 0)
				return RETURN_CODE.RETURN_CODE_DO_FAIL;

			int offset = 0;
			if (data.Length > 5)
			{
				if (data[1] == 0x80 || data[1] == 0x81)
				{
					offset = 2;
				}
			}
			if (data != null && data.Length > 2 + offset && data[2 + offset] != 0x00)
			{
				return (IDTechSDK.Common.getIDGError(data[1 + offset], data[2 + offset]));
			}
			return retCode;
		}


		public static RETURN_CODE device_setQuickChipMode(bool turnON)
		{
			byte[] data = new byte[Common.MAX_BUFFER_SIZE_CMD_DATA];
			byte[] cmd = new byte[Common.MAX_BUFFER_SIZE_CMD];

			// Sets the shared static IDTechComm.calcNextNGA flag before the send.
			IDTechSDK.IDTechComm.calcNextNGA = true;
			if (cmd.Length < Common.MIN_BUFFER_SIZE_CMD)
				return RETURN_CODE.RETURN_CODE_DO_FAIL;
			RETURN_CODE retCode = IDTechSDK.IDTechComm.sendCommand(cmd, ref data, false, "");
			// A non-zero first byte means failure. A 2- or 4-byte reply with a zero second byte
			// becomes the code (data[0] << 8) + data[1], so 07 00 yields 0x0700. Any other shape
			// gives DO_FAIL.
			if (data[0] != 0)
			{
				if (data.Length == 2 || data.Length == 4)
				{
					if (data[1] == 0x00)
						return (RETURN_CODE)((data[0] << 8) + data[1]);
				}
				return RETURN_CODE.RETURN_CODE_DO_FAIL;
			}
			return retCode;
		}

		public static RETURN_CODE device_getQuickChipMode(ref bool isOn)
		{
			byte[] data = new byte[Common.MAX_BUFFER_SIZE_CMD_DATA];
			byte[] cmd = new byte[Common.MAX_BUFFER_SIZE_CMD];

			IDTechSDK.IDTechComm.calcNextNGA = true;
			if (cmd.Length < Common.MIN_BUFFER_SIZE_CMD)
				return RETURN_CODE.RETURN_CODE_DO_FAIL;
			RETURN_CODE retCode = IDTechSDK.IDTechComm.sendCommand(cmd, ref data, false, "");
			// Uses the same error mapping as device_setQuickChipMode. A reply shorter than 2 bytes
			// also takes this path.
			if (data[0] != 0 || data.Length < 2)
			{
				if (data.Length == 2 || data.Length == 4)
				{
					if (data[1] == 0x00)
						return (RETURN_CODE)((data[0] << 8) + data[1]);
				}
				return RETURN_CODE.RETURN_CODE_DO_FAIL;
			}
			else
			{   //response is normally 0
				if (data.Length > 1)
				{
					// isOn stays unchanged unless the reply has a second byte, and only 0x01 there
					// means on.
					isOn = (data[1] == 0x01) ? true : false;
				}
			}
			return retCode;
		}

		//TransArmor terminal ID
		public static RETURN_CODE device_setTransArmorID(string TID)
		{
			if (TID == null)
				return RETURN_CODE.RETURN_CODE_BAD_PARAMETER;
			// TID must be exactly 32 characters. Any other length returns BAD_PARAMETER without
			// sending.
			if (TID.Length != 32)
				return RETURN_CODE.RETURN_CODE_BAD_PARAMETER;

			byte[] data = new byte[Common.MAX_BUFFER_SIZE_CMD_DATA];
			byte[] cmd = new byte[Common.MAX_BUFFER_SIZE_CMD];

			if (cmd.Length < Common.MIN_BUFFER_SIZE_CMD)
				return RETURN_CODE.RETURN_CODE_DO_FAIL;
			// The reply is handled exactly as in device_setTransArmorEncryption.
			RETURN_CODE retCode = IDTechSDK.IDTechComm.sendCommand(cmd, ref data, false, "");
			if (retCode != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
				return retCode;
			if (data.Length == 1 && data[0] == 0)
				return RETURN_CODE.RETURN_CODE_DO_FAIL;

			int offset = 0;
			if (data.Length > 5)
			{
				if (data[1] == 0x80 || data[1] == 0x81)
				{
					offset = 2;
				}
			}
			if (data != null && data.Length > 2 + offset && data[2 + offset] != 0x00)
			{
				return (IDTechSDK.Common.getIDGError(data[1 + offset], data[2 + offset]));
			}
			return retCode;
		}
	}
}
