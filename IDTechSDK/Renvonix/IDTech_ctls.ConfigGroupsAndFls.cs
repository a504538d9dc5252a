/*
 * Each method sends a command to the contactless reader through IDTechComm.sendCommand and turns
 * the reply in recData into a RETURN_CODE. A transport failure is returned as is, and a two-byte
 * reply that starts with zero means the device did not answer. Otherwise a nonzero status byte at
 * index 14, or 16 when the reply carries the shifted layout, is mapped by Common.getIDGError. Only
 * ctls_getConfigurationGroup goes on to copy a length-prefixed payload out to its caller. The
 * methods share no state of their own; DEVICE_LINK_TYPE only chooses the flag passed to
 * sendCommand.
 */
using System;
using IDTechSDK;

namespace Renvonix
{
	partial class IDTech_ctls
	{
		// The link to the current reader, as a COM_CHANNEL number (HID is the USB link).
		private static int DEVICE_LINK_TYPE { get { return (int)IDT_Device.getConnectionType(); } }

		#region ctls

		/// <summary>
		/// Sends command 0x97/0x93 with data built from "34" followed by the group number as one
		/// hex byte, so group 5 gives the string "3405" and group 12 "340C" for Common.getByteArray.
		/// </summary>
		public static RETURN_CODE ctls_removeConfigurationGroup(int group)
		{
			byte[] recData = new byte[2404];
			byte[] ba = Common.grsiP2Command(0x97, 0x93, Common.getByteArray("34" + group.ToString("X2")));

			if (ba.Length > 2420)
			{
				return RETURN_CODE.RETURN_CODE_BUFFER_OVERFLOW;
			}

			// The flag passed to sendCommand is true only when DEVICE_LINK_TYPE equals the HID
			// channel value.
			RETURN_CODE ret = IDTechComm.sendCommand(ba, ref recData, DEVICE_LINK_TYPE == (int)IDTechSDK.COM_CHANNEL.HID, "");
			if (ret != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
			{
				return ret;
			}

			// A reply of exactly two bytes whose first byte is zero counts as no answer, not as a
			// status to decode.
			if (recData.Length == 2 && recData[0] == 0x00)
			{
				return RETURN_CODE.RETURN_CODE_NO_RESP_FROM_DEV;
			}
			int offset = 0;

			if (recData.Length > 4)
			{
				// Either marker, 0x6d at index 2 or 0x6e at index 4, shifts the status and error
				// bytes two places later; the length test above keeps both indexes in range.
				if (recData[2] == 0x6d || recData[4] == 0x6e)
				{
					offset = 2;
				}
			}

			// The length test guards the read at 16 + offset: with offset 2 the reply needs at
			// least 19 bytes before its status is decoded.
			if (recData != null && recData.Length > 16 + offset && recData[14 + offset] != 0x00)
			{
				return Common.getIDGError(recData[12], recData[16 + offset]);
			}

			// Reaching here means the transport succeeded and the status byte was zero, so the
			// success code passes through.
			return ret;
		}

		/// <summary>
		/// Decodes the reply with the same rules as ctls_removeConfigurationGroup.
		/// </summary>
		public static RETURN_CODE ctls_resetConfigurationGroup(int group)
		{
			byte[] recData = new byte[2404];
			byte[] ba = new byte[2408];
			if (ba.Length > 2420)
			{
				return RETURN_CODE.RETURN_CODE_BUFFER_OVERFLOW;
			}
			RETURN_CODE ret = IDTechComm.sendCommand(ba, ref recData, DEVICE_LINK_TYPE == (int)IDTechSDK.COM_CHANNEL.HID, "");
			if (ret != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
			{
				return ret;
			}

			if (recData.Length == 2 && recData[0] == 0x00)
			{
				return RETURN_CODE.RETURN_CODE_NO_RESP_FROM_DEV;
			}
			int offset = 0;

			if (recData.Length > 4)
			{
				if (recData[2] == 0x6d || recData[4] == 0x6e)
				{
					offset = 2;
				}
			}

			if (recData != null && recData.Length > 16 + offset && recData[14 + offset] != 0x00)
			{
				return Common.getIDGError(recData[12], recData[16 + offset]);
			}

			return ret;
		}

		public static RETURN_CODE fls_authentication(byte[] key)
		{
			byte[] recData = new byte[2404];
			byte[] ba = new byte[2408];
			// A null key or any length other than 24 bytes is rejected before anything is sent.
			if (key == null || key.Length != 24)
			{
				return RETURN_CODE.RETURN_CODE_INVALID_PARA;
			}

			if (ba.Length > 2420)
			{
				return RETURN_CODE.RETURN_CODE_BUFFER_OVERFLOW;
			}

			RETURN_CODE ret = IDTechComm.sendCommand(ba, ref recData, DEVICE_LINK_TYPE == (int)IDTechSDK.COM_CHANNEL.HID, "");
			if (ret != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
			{
				return ret;
			}

			if (recData.Length == 2 && recData[0] == 0x00)
			{
				return RETURN_CODE.RETURN_CODE_NO_RESP_FROM_DEV;
			}
			int offset = 0;

			if (recData.Length > 4)
			{
				if (recData[2] == 0x6d || recData[4] == 0x6e)
				{
					offset = 2;
				}
			}

			if (recData != null && recData.Length > 16 + offset && recData[14 + offset] != 0x00)
			{
				return Common.getIDGError(recData[12], recData[16 + offset]);
			}

			return ret;
		}

		/// <summary>
		/// Decodes the reply with the same status rules as the other commands.
		/// </summary>
		public static RETURN_CODE fls_readWithMac(byte[] blockList, ref byte[] blocks)
		{
			// The receive buffer grows by one byte per entry in blockList, so blockList must not
			// be null.
			byte[] recData = new byte[2404 + blockList.Length];
			byte[] ba = new byte[2408];
			if (ba.Length > 2420)
			{
				return RETURN_CODE.RETURN_CODE_BUFFER_OVERFLOW;
			}

			RETURN_CODE ret = IDTechComm.sendCommand(ba, ref recData, DEVICE_LINK_TYPE == (int)IDTechSDK.COM_CHANNEL.HID, "");
			if (ret != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
			{
				return ret;
			}

			if (recData.Length == 2 && recData[0] == 0x00)
			{
				return RETURN_CODE.RETURN_CODE_NO_RESP_FROM_DEV;
			}
			int offset = 0;

			if (recData.Length > 4)
			{
				if (recData[2] == 0x6d || recData[4] == 0x6e)
				{
					offset = 2;
				}
			}

			if (recData != null && recData.Length > 16 + offset && recData[14 + offset] != 0x00)
			{
				return Common.getIDGError(recData[12], recData[16 + offset]);
			}

			return ret;
		}
		/// <summary>
		/// Decodes the reply with the same status rules as the other commands.
		/// </summary>
		public static RETURN_CODE fls_writeWithMac(byte blockNum, byte[] blockData, byte[] response)
		{
			byte[] recData = new byte[2404];
			byte[] ba = new byte[2408];
			if (ba.Length > 2420)
			{
				return RETURN_CODE.RETURN_CODE_BUFFER_OVERFLOW;
			}

			RETURN_CODE ret = IDTechComm.sendCommand(ba, ref recData, DEVICE_LINK_TYPE == (int)IDTechSDK.COM_CHANNEL.HID, "");
			if (ret != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
			{
				return ret;
			}

			if (recData.Length == 2 && recData[0] == 0x00)
			{
				return RETURN_CODE.RETURN_CODE_NO_RESP_FROM_DEV;
			}
			int offset = 0;

			if (recData.Length > 4)
			{
				if (recData[2] == 0x6d || recData[4] == 0x6e)
				{
					offset = 2;
				}
			}

			if (recData != null && recData.Length > 16 + offset && recData[14 + offset] != 0x00)
			{
				return Common.getIDGError(recData[12], recData[16 + offset]);
			}

			return ret;
		}


		/// <summary>
		/// Decodes the reply with the same status rules as the other commands.
		/// </summary>
		public static RETURN_CODE fls_read(byte[] blockList)
		{
			byte[] recData = new byte[2404];
			byte[] ba = new byte[2408];
			if (ba.Length > 2420)
			{
				return RETURN_CODE.RETURN_CODE_BUFFER_OVERFLOW;
			}

			RETURN_CODE ret = IDTechComm.sendCommand(ba, ref recData, DEVICE_LINK_TYPE == (int)IDTechSDK.COM_CHANNEL.HID, "");
			if (ret != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
			{
				return ret;
			}

			if (recData.Length == 2 && recData[0] == 0x00)
			{
				return RETURN_CODE.RETURN_CODE_NO_RESP_FROM_DEV;
			}
			int offset = 0;

			if (recData.Length > 4)
			{
				if (recData[2] == 0x6d || recData[4] == 0x6e)
				{
					offset = 2;
				}
			}

			if (recData != null && recData.Length > 16 + offset && recData[14 + offset] != 0x00)
			{
				return Common.getIDGError(recData[12], recData[16 + offset]);
			}
			return ret;
		}

		/// <summary>
		/// Decodes the reply with the same status rules as the other commands.
		/// </summary>
		public static RETURN_CODE fls_write(byte[] blockList, byte[] blockData)
		{
			byte[] recData = new byte[2404];
			byte[] ba = new byte[2408];
			if (ba.Length > 2420)
			{
				return RETURN_CODE.RETURN_CODE_BUFFER_OVERFLOW;
			}

			RETURN_CODE ret = IDTechComm.sendCommand(ba, ref recData, DEVICE_LINK_TYPE == (int)IDTechSDK.COM_CHANNEL.HID, "");
			if (ret != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
			{
				return ret;
			}

			if (recData.Length == 2 && recData[0] == 0x00)
			{
				return RETURN_CODE.RETURN_CODE_NO_RESP_FROM_DEV;
			}
			int offset = 0;

			if (recData.Length > 4)
			{
				if (recData[2] == 0x6d || recData[4] == 0x6e)
				{
					offset = 2;
				}
			}

			if (recData != null && recData.Length > 16 + offset && recData[14 + offset] != 0x00)
			{
				return Common.getIDGError(recData[12], recData[16 + offset]);
			}

			return ret;
		}

		/// <summary>
		/// Sends command 0x97/0x95 with the same group data as ctls_removeConfigurationGroup, then
		/// copies the payload from the reply into tlv.
		/// </summary>
		public static RETURN_CODE ctls_getConfigurationGroup(int group, ref byte[] tlv)
		{
			byte[] recData = new byte[2404];
			byte[] ba = Common.grsiP2Command(0x97, 0x95, Common.getByteArray("34" + group.ToString("X2")));

			if (ba.Length > 2420)
			{
				return RETURN_CODE.RETURN_CODE_BUFFER_OVERFLOW;
			}

			RETURN_CODE ret = IDTechComm.sendCommand(ba, ref recData, DEVICE_LINK_TYPE == (int)IDTechSDK.COM_CHANNEL.HID, "");
			if (ret != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
			{
				return ret;
			}

			if (recData.Length == 2 && recData[0] == 0x00)
			{
				return RETURN_CODE.RETURN_CODE_NO_RESP_FROM_DEV;
			}
			int offset = 0;

			if (recData.Length > 4)
			{
				if (recData[2] == 0x6d || recData[4] == 0x6e)
				{
					offset = 2;
				}
			}

			if (recData != null && recData.Length > 16 + offset && recData[14 + offset] != 0x00)
			{
				return Common.getIDGError(recData[12], recData[16 + offset]);
			}

			// The header up to the two length bytes must be present before the length is read.
			if (recData.Length < 12 + offset)
			{
				return RETURN_CODE.RETURN_CODE_BUFFER_OVERFLOW;
			}

			// The length is little-endian, low byte first: bytes 0x34 and 0x01 give 0x0134, which
			// is 308.
			int tlvLength = recData[10 + offset] + (recData[11 + offset] << 8);
			// The payload follows the status bytes (16 + offset), so the stated length must fit in
			// the bytes after the 17 + offset header; a short reply returns an error code.
			if (tlvLength > recData.Length - 17 - offset)
			{
				return RETURN_CODE.RETURN_CODE_BUFFER_OVERFLOW;
			}

			// tlv is replaced only on this path; every earlier return leaves the caller's array as
			// it was.
			tlv = new byte[tlvLength];
			Array.Copy(recData, 17 + offset, tlv, 0, tlv.Length);

			return ret;
		}
		#endregion
	}
}
