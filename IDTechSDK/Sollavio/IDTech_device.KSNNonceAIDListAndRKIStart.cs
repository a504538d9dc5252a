/*
 * Wraps reader commands in static helpers that send a fixed-size buffer through
 * IDTechComm.sendCommand into a 255-byte reply buffer and turn the reply into a RETURN_CODE plus
 * any out data. KSN and nonce replies share one validation pattern: a 0xFF lead byte marks
 * success, and short error frames carry a big-endian code. The AID list reply is parsed as TLV
 * data into per-AID byte arrays. Remote key injection resolves an IDTechComm from the device type,
 * connection type and IP, then hands off to the per-IP instance from classDict, which works in a
 * background task and reports failures through IDT_Device.sendRKICallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using IDTechSDK;

namespace Sollavio
{
	internal partial class IDTech_device
	{
		public static RETURN_CODE device_getSpectrumProKSN(int type, ref byte[] KSN)
		{
			byte[] reply = new byte[255];
			byte[] command = new byte[4];
			if (command.Length < 4)
			{
				return (RETURN_CODE)2;
			}
			RETURN_CODE returnCode = IDTechSDK.IDTechComm.sendCommand(command, ref reply, BitConverter.IsLittleEndian, "");
			if (returnCode != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
			{
				return returnCode;
			}
			// A success reply must start with 0xFF and hold at least three bytes. Otherwise a 9-
			// or 11-byte frame whose byte 2 is zero yields its code from bytes 4 and 5, high byte
			// first (0x01, 0x02 gives 258), and anything else gives code 5.
			if (reply[0] != byte.MaxValue || reply.Length < 3)
			{
				if (reply.Length == 9 || reply.Length == 11)
				{
					if (reply[2] == 0)
					{
						return (RETURN_CODE)((reply[4] << 8) + reply[5]);
					}
				}
				return (RETURN_CODE)5;
			}
			// Byte 1 holds the KSN length and the KSN starts at byte 2; a zero length leaves an
			// empty array.
			KSN = new byte[reply[1]];
			if (KSN.Length != 0)
			{
				Array.Copy(reply, 2, KSN, 0, KSN.Length);
				if (type == 1)
				{
					// The low 5 bits of byte 0 and all of bytes 1 and 2 form a 21-bit value that
					// is written back while the top 3 bits of byte 0 stay as they were. For 0xE5
					// 0x12 0x34, counter is 0x051234 and byte 0 becomes 0xE0 | 0x05 = 0xE5.
					int counter = KSN[2] | KSN[1] << 8 | (KSN[0] & 31) << 16;
					KSN[0] = (byte)(224 & KSN[0]);
					KSN[0] = (byte)(KSN[0] | (byte)(counter >> 16 & 31));
					KSN[1] = (byte)(counter >> 8 & 255);
					KSN[2] = (byte)(counter & 255);
				}
			}
			return returnCode;
		}

		public static RETURN_CODE device_getMAC_KSN(int type, int slot, ref byte[] KSN)
		{
			bool flag = BitConverter.IsLittleEndian;
			byte[] reply = new byte[255];
			byte[] command = new byte[7];
			if (command.Length < 7)
			{
				return (RETURN_CODE)2;
			}
			RETURN_CODE returnCode = IDTechSDK.IDTechComm.sendCommand(command, ref reply, flag, "");
			return returnCode != RETURN_CODE.RETURN_CODE_DO_SUCCESS ? returnCode : readKeyReply(reply, ref KSN);
		}

		public static RETURN_CODE device_getDRS(ref byte[] codeDRS)
		{
			bool flag = BitConverter.IsLittleEndian;
			byte[] reply = new byte[255];
			byte[] command = new byte[3];
			if (command.Length < 3)
			{
				return (RETURN_CODE)2;
			}
			RETURN_CODE returnCode = IDTechSDK.IDTechComm.sendCommand(command, ref reply, flag, "");
			return returnCode != RETURN_CODE.RETURN_CODE_DO_SUCCESS ? returnCode : readKeyReply(reply, ref codeDRS);
		}

		// The reply rule of device_getSpectrumProKSN: 0xFF, a length byte and the data from byte 2; a
		// 9- or 11-byte frame whose byte 2 is zero carries its code in bytes 4 and 5; anything else is 5.
		private static RETURN_CODE readKeyReply(byte[] reply, ref byte[] data)
		{
			if (reply[0] != byte.MaxValue || reply.Length < 3)
				return (reply.Length == 9 || reply.Length == 11) && reply[2] == 0 ? (RETURN_CODE)((reply[4] << 8) + reply[5]) : (RETURN_CODE)5;
			data = Common.subBytes(reply, 2, reply[1]);
			return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
		}

		public static RETURN_CODE device_retrieveAIDList(ref byte[][] response)
		{
			byte[] reply = new byte[255];
			byte[] command = new byte[]
			{
				0
			};
			command = IDTechSDK.Common.grsiP2Command(239, 250);
			if (command.Length < 2)
			{
				return (RETURN_CODE)2;
			}
			RETURN_CODE returnCode = IDTechSDK.IDTechComm.sendCommand(command, ref reply, BitConverter.IsLittleEndian, 0, "");
			if (returnCode != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
			{
				return returnCode;
			}
			// A two-byte reply with a zero second byte means the reader holds no AIDs.
			if (reply.Length == 2 && reply[1] == 0)
			{
				return RETURN_CODE.AID_EMPTY;
			}
			// The header grows by one byte when byte 6 is 1 or 2, so every later position depends on
			// offset.
			int offset = 5;
			if (reply.Length > 6 && (reply[6] == 1 || reply[6] == 2))
			{
				offset = 6;
			}
			if (reply != null && reply.Length > 5 && reply[1 + offset] != 0)
			{
				return IDTechSDK.Common.getIDGError(reply[5], reply[5 + offset]);
			}
			// The TLV payload starts at 8 + offset and leaves out one trailing byte; with offset 5 and a
			// 30-byte reply it is bytes 13 to 28.
			byte[] tlvData = new byte[reply.Length - (9 + offset)];
			Array.Copy(reply, 8 + offset, tlvData, 0, tlvData.Length);
			Dictionary<string, Dictionary<string, string>>[] processedTLVData = IDTechSDK.Common.processTLVByFFE4(tlvData);
			if (processedTLVData.Count<Dictionary<string, Dictionary<string, string>>>() > 0)
			{
				response = new byte[processedTLVData.Count<Dictionary<string, Dictionary<string, string>>>()][];
				int count = 0;
				foreach (Dictionary<string, Dictionary<string, string>> group in processedTLVData)
				{
					Dictionary<string, string> fields = null;
					if (group.TryGetValue("E1", out fields))
					{
						string aidLength = null;
						string aid = null;
						if (fields.TryGetValue("9F06", out aid))
						{
							fields.TryGetValue("AIDLength", out aidLength);
							// Builds a length byte, the AIDLength text, two zero bytes and the
							// AID, then overwrites byte 0 with the AID byte count
							// ("A0000000031010" has 14 hex digits, giving 7).
							byte[] byteArray = IDTechSDK.Common.getByteArray(string.Concat(new string[]
							{
								"0 ",
								aidLength,
								" 00 00 ",
								aid
							}));
							byteArray[0] = (byte)(aid.Length / 2);
							response[count++] = byteArray;
						}
					}
				}
				// Entries without E1 or 9F06 leave trailing null slots, so the array is
				// rebuilt to hold exactly count entries. If the TLV parse finds nothing, response
				// is left as the caller passed it.
				byte[][] found = new byte[count][];
				for (int j = 0; j < count; j++)
				{
					found[j] = response[j];
				}
				response = new byte[count][];
				for (int k = 0; k < count; k++)
				{
					response[k] = found[k];
				}
			}
			return returnCode;
		}

		public static RETURN_CODE device_selfCheck()
		{
			byte[] reply = new byte[255];
			byte[] command = new byte[3];
			if (command.Length < 3)
			{
				return (RETURN_CODE)2;
			}
			return IDTechSDK.IDTechComm.sendCommand(command, ref reply, BitConverter.IsLittleEndian, 0, "");
		}

		public static RETURN_CODE device_verifyBackdoorKey()
		{
			byte[] reply = new byte[255];
			byte[] command = new byte[9];
			if (command.Length < 9)
			{
				return (RETURN_CODE)2;
			}
			return IDTechSDK.IDTechComm.sendCommand(command, ref reply, BitConverter.IsLittleEndian, "");
		}

		public static RETURN_CODE device_getNonce(byte[] hostnonce, ref byte[] devicenonce)
		{
			byte[] reply = new byte[255];
			byte[] command = new byte[21];
			if (command.Length < 21)
			{
				return (RETURN_CODE)2;
			}
			RETURN_CODE returnCode = IDTechSDK.IDTechComm.sendCommand(command, ref reply, BitConverter.IsLittleEndian, "");
			if (returnCode != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
			{
				return returnCode;
			}
			if (reply[0] != byte.MaxValue || reply.Length < 3)
			{
				if (reply.Length == 9 || reply.Length == 11)
				{
					if (reply[2] == 0)
					{
						return (RETURN_CODE)((reply[4] << 8) + reply[5]);
					}
				}
				return (RETURN_CODE)5;
			}
			devicenonce = new byte[16];
			// The 16-byte device nonce begins at byte 4 of the reply.
			Array.Copy(reply, 4, devicenonce, 0, 16);
			return returnCode;
		}

		private static string postURL(string url)
		{
			// Sends an HTTP GET and returns the response body as a string; network errors
			// propagate as exceptions.
			WebClient webClient = new WebClient();
			return webClient.DownloadString(url);
		}

		public static RETURN_CODE device_SymmetricRKI(int type, string ip)
		{
			try
			{
				// Any of the four assemblies failing to load ends the call with code 3 before any
				// device work.
				IDTech_device.aRKIUtility = Assembly.Load("RKIUtility");
				IDTech_device.aRKIWeb = Assembly.Load("RKIWeb");
				IDTech_device.aIDTechPKI2 = Assembly.Load("IDTechPKI");
				IDTech_device.aPKIWeb = Assembly.Load("PKIWeb");
			}
			catch (Exception)
			{
				return (RETURN_CODE)3;
			}
			// An empty IP falls back to IDT_Device._ip, while a null IP is passed on unchanged.
			if (ip != null && ip.Length == 0)
			{
				ip = IDT_Device._ip;
			}
			IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
			if (comm == null)
			{
				return (RETURN_CODE)5;
			}
			return IDTech_device.classDict(ip).device_SymmetricRKI(type, ip, comm);
		}

		private RETURN_CODE device_SymmetricRKI(int type, string ip, IDTechComm comm)
		{
			// Returns 0 as soon as the task is queued, so success here only means the work
			// started; nonzero results reach the caller through sendRKICallback with null data.
			Task.Factory.StartNew(delegate()
			{
				RETURN_CODE result = IDTech_device.device_startRKI(false, ip);
				if (result != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
				{
					IDT_Device.sendRKICallback(IDT_Device.getDeviceType(), null, result, ip);
				}
			}, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
			return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
		}

		public static void device_startRKI_PKI_Task(bool isTest, string ip = "")
		{
			if (ip != null && ip.Length == 0)
			{
				ip = IDT_Device._ip;
			}
			IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
			// The method returns nothing, so a missing connection is reported as code 5 through
			// the callback instead.
			if (comm == null)
			{
				IDT_Device.sendRKICallback(IDT_Device._deviceType, null, (RETURN_CODE)5, ip);
				return;
			}
			Task.Factory.StartNew(delegate() { IDTech_device.classDict(ip).device_startRKI_PKI_Task(isTest, ip, comm); }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
		}
	}
}
