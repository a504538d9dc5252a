/*
 * Sends a file to the reader in chunks on a background task, and reads drive space and sets the
 * buzzer and LED. device_transferFile checks the name and data, stores them in _fileName and _file
 * and starts transferFile, which reports each step and the outcome only through
 * IDT_Device.sendFileTransferCallback. transferFile keeps the comm's infirmwareUpdate flag set
 * while it runs and clears it on every exit, and sets fileTransfer to false only after the last
 * chunk succeeds. The other methods each send one command and read its status at reply byte 8, or
 * at byte 105 when the reply's first byte is 0x22 or its second is 0x21.
 */
using System;

namespace Sollavio
{
	partial class IDTech_device
	{
		static void transferFile(IDTechSDK.IDTechComm currentComm)
		{
			// At most 9737 bytes of file data go into each chunk, after a text header.
			int maxPacketSize = 9737;
			currentComm.infirmwareUpdate = true;
			byte[] buffer = new byte[9745];
			byte[] command = new byte[9749];
			int fileOffset = 0;
			int position = 8;
			byte[] pData = null, pFinal = null;
			String fileNameOffsetFilesize = null;

			// Integer division, so 20000 bytes gives 2, although that file is sent as 3 chunks.
			// The count goes into eventArgs as three big-endian bytes, for example 0x00,0x00,0x02.
			int packets = _file.Length / maxPacketSize;
			byte[] eventArgs = { (byte)(packets >> 16 & 0x00FF), (byte)(packets >> 8 & 0x00FF), (byte)(packets & 0x00FF) };

			int packetsSent = 0;
			if (null != currentComm)
			{
				// Changing the boolean to true for next update. So that next file transfer is not affected
				currentComm.fileTransfer = true;
			}

			if (command.Length < 9749)
			{
				if (null != currentComm)
				{
					// Changing the boolean to true for next update. So that next file transfer is not affected
					currentComm.fileTransfer = true;
				}
				IDTechSDK.IDT_Device.sendFileTransferCallback(currentComm.getDeviceType(), eventArgs, IDTechSDK.RETURN_CODE.PARAMETER_ERROR, currentComm.getIP());
				currentComm.infirmwareUpdate = false;
				return;
			}
			// The first exchange must return OK before any chunk is sent; any other result goes to
			// the callback and ends the transfer.
			IDTechSDK.RETURN_CODE rc = currentComm.executeCommand(command, ref buffer, false, 1);
			if (rc != IDTechSDK.RETURN_CODE.OK)
			{
				if (null != currentComm)
				{
					// Changing the boolean to true for next update. So that next file transfer is not affected
					currentComm.fileTransfer = true;
				}
				IDTechSDK.IDT_Device.sendFileTransferCallback(currentComm.getDeviceType(), eventArgs, rc, currentComm.getIP());
				currentComm.infirmwareUpdate = false;
				return;
			}

			//-- wait for 300 ms in USB_HID connection...
			if (currentComm.getDeviceConnection() == IDTechSDK.CONNECTION_MODE.USB_HID)
			{
				IDTechSDK.Common.pause(300);
			}

			int responsePositionOffset = 0;
			if (buffer.Length > 2)
			{
				// An offset of 97 moves the status byte from index 8 to index 105.
				if (buffer[0] == 0x22 || buffer[1] == 0x21)
				{
					responsePositionOffset = 97;
				}
			}

			if (buffer[position + responsePositionOffset] != 0)
			{
				if (null != currentComm)
				{
					// Changing the boolean to true for next update. So that next file transfer is not affected
					currentComm.fileTransfer = true;
				}
				IDTechSDK.IDT_Device.sendFileTransferCallback(currentComm.getDeviceType(), eventArgs, IDTechSDK.Common.getIDGError(buffer[IDTechSDK.IDTechComm.RESPONSE_STATUS], buffer[position + responsePositionOffset]), currentComm.getIP());
				currentComm.infirmwareUpdate = false;
				return;
			}
			else
			{
				packetsSent += 1;
				// After the first exchange succeeds, eventArgs[0] becomes 0x02 while bytes 1 and 2
				// still hold the low bytes of the packet count, and packetsSent is 1.
				eventArgs[0] = (byte)0x02;
				IDTechSDK.IDT_Device.sendFileTransferCallback(
				currentComm.getDeviceType(),
				eventArgs,
				IDTechSDK.RETURN_CODE.OK,
				currentComm.getIP()
				);
			}

			Boolean last = false;
			if (fileOffset >= 0)
			{
				do
				{
					// The flag is 0000 while more than 9737 bytes remain and 0001 for the final
					// chunk, so a file of exactly 9737 bytes goes as one chunk marked 0001.
					String lastPacketFlag = "0001";
					if (_file.Length - fileOffset > maxPacketSize)
					{
						lastPacketFlag = "0000";
						last = false;
					}
					else
					{
						lastPacketFlag = "0001";
						last = true;
					}
					// Each chunk starts with name, total file length and flag, separated by commas
					// with a trailing comma, for example "fw.bin,20000,0000,".
					fileNameOffsetFilesize =
						_fileName +
						"," +
						System.Convert.ToString(_file.Length) +
						"," +
						lastPacketFlag +
						",";

					pData = IDTechSDK.Common.EncodeStringToBytes(fileNameOffsetFilesize);
					pFinal = null;
					// For 20000 bytes, the first two chunks take 9737 bytes each (fileOffset 9737,
					// then 19474) and the last takes the remaining 526; fileOffset is then reset
					// to 0.
					if (_file.Length - fileOffset > maxPacketSize)
					{
						pFinal = new byte[pData.Length + maxPacketSize];
						System.Array.Copy(pData, pFinal, pData.Length);
						System.Array.Copy(_file, fileOffset, pFinal, pData.Length, maxPacketSize);
						fileOffset += maxPacketSize;
					}
					else
					{
						pFinal = new byte[pData.Length + _file.Length - fileOffset];
						System.Array.Copy(pData, pFinal, pData.Length);
						System.Array.Copy(_file, fileOffset, pFinal, pData.Length, _file.Length - fileOffset);
						fileOffset = 0;
					}

					// Every chunk goes out as command 0x41, sub-command 0x02, and its reply status
					// is checked at the same position as the first exchange.
					command = IDTechSDK.Common.grsiP2Command(0x41, 0x02, pFinal);
					rc = currentComm.executeCommand(command, ref buffer, false, 1);
					if (rc != IDTechSDK.RETURN_CODE.OK)
					{
						if (null != currentComm)
						{
							// Changing the boolean to true for next update. So that next file transfer is not affected
							currentComm.fileTransfer = true;
						}
						IDTechSDK.IDT_Device.sendFileTransferCallback(currentComm.getDeviceType(), eventArgs, rc, currentComm.getIP());
						currentComm.infirmwareUpdate = false;
						return;
					}
					else
					{
						if (buffer[position + responsePositionOffset] != 0)
						{
							if (null != currentComm)
							{
								// Changing the boolean to true for next update. So that next file transfer is not affected
								currentComm.fileTransfer = true;
							}
							IDTechSDK.IDT_Device.sendFileTransferCallback(currentComm.getDeviceType(), eventArgs, IDTechSDK.Common.getIDGError(buffer[IDTechSDK.IDTechComm.RESPONSE_STATUS], buffer[position + responsePositionOffset]), currentComm.getIP());
							currentComm.infirmwareUpdate = false;
							return;
						}
						// The progress report carries packetsSent before it is incremented, as
						// three big-endian bytes, so the first chunk reports 1.
						eventArgs[0] = (byte)(packetsSent >> 16 & 0x00FF);
						eventArgs[1] = (byte)(packetsSent >> 8 & 0x00FF);
						eventArgs[2] = (byte)(packetsSent & 0x00FF);
						packetsSent += 1;
						IDTechSDK.IDT_Device.sendFileTransferCallback(currentComm.getDeviceType(), eventArgs, IDTechSDK.RETURN_CODE.OK, currentComm.getIP());

						//-- wait for 300 ms in USB_HID connection...
						if (currentComm.getDeviceConnection() == IDTechSDK.CONNECTION_MODE.USB_HID)
						{
							IDTechSDK.Common.pause(300);
						}
					}

				} while (!last);
			}
			// One more is added for the final report, so a 3-chunk file reports 4 here.
			packetsSent += 1;
			eventArgs[0] = (byte)(packetsSent >> 16 & 0x00FF);
			eventArgs[1] = (byte)(packetsSent >> 8 & 0x00FF);
			eventArgs[2] = (byte)(packetsSent & 0x00FF);
			IDTechSDK.IDT_Device.sendFileTransferCallback(currentComm.getDeviceType(), eventArgs, IDTechSDK.RETURN_CODE.OK, currentComm.getIP());

			if (null != currentComm)
			{
				currentComm.fileTransfer = false;
			}
			currentComm.infirmwareUpdate = false;
			return;
		}

		public static IDTechSDK.RETURN_CODE device_transferFile(string fileName, byte[] file, string ip)
		{
			if (null != ip)
			{
				if (ip.Length == 0)
				{
					ip = IDTechSDK.IDT_Device._ip;
				}
			}
			IDTechSDK.IDTechComm comm = IDTechSDK.Profile.getComm(IDTechSDK.IDT_Device.getDeviceType(), IDTechSDK.IDT_Device.getConnectionType(), ip);
			if (null == comm)
			{
				// A missing comm is reported as MSG_AS_NULL, and no transfer starts.
				return IDTechSDK.RETURN_CODE.MSG_AS_NULL;
			}
			return classDict(ip).device_transferFile(fileName, file, ip, comm);
		}
		IDTechSDK.RETURN_CODE device_transferFile(string fileName, byte[] file, string ip, IDTechSDK.IDTechComm comm)
		{
			// A null or empty name or file returns SDK_PRAM_ERR before anything is stored or
			// started.
			if (null == fileName)
			{
				return IDTechSDK.RETURN_CODE.SDK_PRAM_ERR;
			}
			else if (fileName.Length == 0)
			{
				return IDTechSDK.RETURN_CODE.SDK_PRAM_ERR;
			}
			if (null == file)
			{
				return IDTechSDK.RETURN_CODE.SDK_PRAM_ERR;
			}
			else if (file.Length == 0)
			{
				return IDTechSDK.RETURN_CODE.SDK_PRAM_ERR;
			}
			_fileName = fileName; _file = file;
			// The transfer runs on a separate task, so OK here means only that it started; its
			// outcome arrives through the file-transfer callback.
			System.Threading.Tasks.Task.Factory.StartNew(() => transferFile(comm));
			return IDTechSDK.RETURN_CODE.OK;
		}

		public static IDTechSDK.RETURN_CODE device_getDriveFreeSpace(ref int free, ref int used)
		{
			byte[] responseData = new byte[512];
			byte[] command = new byte[512];
			if (command.Length < 5)
			{
				return IDTechSDK.RETURN_CODE.PARAMETER_ERROR;
			}

			IDTechSDK.RETURN_CODE status = IDTechSDK.IDTechComm.sendCommand(command, ref responseData, true, 0, "");
			if (status != IDTechSDK.RETURN_CODE.OK)
			{
				return status;
			}

			int responsePositionOffset = 0;
			if (responseData.Length > 2)
			{
				if (responseData[0] == 0x22 || responseData[1] == 0x21)
				{
					responsePositionOffset = 97;
				}
			}

			// A nonzero status byte returns the IDG error built from the RESPONSE_STATUS byte and
			// byte 10 past the offset.
			if (responseData != null && responseData.Length > 5 && responseData[8 + responsePositionOffset] != 0)
			{
				return IDTechSDK.Common.getIDGError(responseData[IDTechSDK.IDTechComm.RESPONSE_STATUS], responseData[10 + responsePositionOffset]);
			}
			status = IDTechSDK.RETURN_CODE.OK;

			// The payload length is big-endian in bytes 9 and 10 past the offset, for example
			// 0x00,0x0C gives 12, and the payload starts at byte 11.
			byte[] payload = new byte[responseData[9 + responsePositionOffset] * 256 + responseData[10 + responsePositionOffset]];
			Array.Copy(responseData, 11 + responsePositionOffset, payload, 0, payload.Length);
			String charValue = "";
			int found = 0;
			// The payload holds two zero-terminated decimal ASCII numbers. For "1024\0512\0", this
			// loop reads "1024" and leaves found at 3.
			for (int i = 0; i < payload.Length && payload[i] != 0x00; i += 1)
			{
				charValue += ((char)payload[i]).ToString();
				found = i;
			}
			// An empty or non-numeric string makes Convert.ToInt32 throw a FormatException.
			free = Convert.ToInt32(charValue);
			// Adding 2 steps past the last digit and the zero terminator to the start of the
			// second number: index 5 in the example, which gives used = 512.
			found += 2;
			charValue = "";
			for (int i = found; i < payload.Length && payload[i] != 0x00; i += 1)
			{
				charValue += ((char)payload[i]).ToString();
			}
			used = Convert.ToInt32(charValue);
			return status;
		}

		public static IDTechSDK.RETURN_CODE device_setBuzzerLED(byte buzzer, byte led, bool ledON)
		{
			byte[] responseData = new byte[512];
			byte[] command = new byte[512];
			if (command.Length < 5)
			{
				return IDTechSDK.RETURN_CODE.PARAMETER_ERROR;
			}

			IDTechSDK.RETURN_CODE status = IDTechSDK.IDTechComm.sendCommand(command, ref responseData, true, 0, "");
			if (status != IDTechSDK.RETURN_CODE.OK)
			{
				return status;
			}

			int responsePositionOffset = 0;
			if (responseData.Length > 2)
			{
				if (responseData[0] == 0x22 || responseData[1] == 0x21)
				{
					responsePositionOffset = 97;
				}
			}

			if (responseData != null && responseData.Length > 5 && responseData[8 + responsePositionOffset] != 0)
			{
				return IDTechSDK.Common.getIDGError(responseData[IDTechSDK.IDTechComm.RESPONSE_STATUS], responseData[10 + responsePositionOffset]);
			}
			status = IDTechSDK.RETURN_CODE.OK;
			return status;
		}

		public static IDTechSDK.RETURN_CODE device_buzzer()
		{
			byte[] responseData = new byte[512];
			byte[] command = new byte[512];
			// The buzzer command is 0x03, sub-command 0x0C, with no payload.
			command = IDTechSDK.Common.grsiP2Command(0x03, 0x0C);
			if (command.Length < 5)
			{
				return IDTechSDK.RETURN_CODE.PARAMETER_ERROR;
			}

			IDTechSDK.RETURN_CODE status = IDTechSDK.IDTechComm.sendCommand(command, ref responseData, true, "");
			if (status != IDTechSDK.RETURN_CODE.OK)
			{
				return status;
			}

			// A reply of one zero byte counts as success before the offset and status checks.
			if (responseData.Length == 1 && responseData[0] == 0x00)
			{
				return IDTechSDK.RETURN_CODE.OK;
			}

			int responsePositionOffset = 0;
			if (responseData.Length > 2)
			{
				if (responseData[0] == 0x22 || responseData[1] == 0x21)
				{
					responsePositionOffset = 97;
				}
			}

			if (responseData != null && responseData.Length > 5 && responseData[8 + responsePositionOffset] != 0)
			{
				return IDTechSDK.Common.getIDGError(responseData[IDTechSDK.IDTechComm.RESPONSE_STATUS], responseData[10 + responsePositionOffset]);
			}
			return status;
		}
	}
}
