/*
 * Sends single commands to the card reader and turns the reply into an IDTechSDK.RETURN_CODE. The
 * LED and buzzer methods send through the default connection. The standby, light sensor and
 * self-check methods are static wrappers: each resolves an ip, gets a comm for it from
 * IDTechSDK.Profile.getComm, and hands both to the instance that classDict(ip) returns. Every
 * method checks a status byte in the reply; if it is non-zero, the error from getIDGError replaces
 * the transport result. Setting the self-check time on a networked reader also closes and reopens
 * its socket.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;

namespace Sollavio {
    partial class IDTech_device {

        /// <summary>
        /// Sends through the static IDTechComm.sendCommand, so it targets whichever reader is
        /// currently connected, not one chosen by ip.
        /// </summary>
        public static IDTechSDK.RETURN_CODE device_onYellowLED() {
			byte[] device_req = new byte[128];
			byte[] device_rsp = new byte[256];
			IDTechSDK.RETURN_CODE device_return;
			if (device_req.Length < 10) {
				return IDTechSDK.RETURN_CODE.SC_TECH_ERROR;
			}
			
			device_return = IDTechSDK.IDTechComm.sendCommand(device_req, ref device_rsp, IDTechSDK.IDT_Device.useEvents);
			// Some replies carry 0xF0 or 0xF1 at byte 9, which shifts the status byte nine places.
			// For example, the status is read from byte 31 normally and from byte 40 in that case.
			int parseOffset = 0;
			if (device_rsp.Length > 9) {
				if ((device_rsp[9] == 0xF0) || (device_rsp[9] == 0xF1)) {
					parseOffset = 9;
				}
			}
			// If the reply is too short to hold the status byte, no status check is made and the
			// transport code is returned unchanged.
			if (device_rsp.Length > (31 + parseOffset)) {
				if (device_rsp[31 + parseOffset] != 0x00) {
					return IDTechSDK.Common.getIDGError(device_rsp[3], device_rsp[31 + parseOffset]);
				}
			}
			return (device_return);
		}
		
		/// <summary>
		/// Follows the same send-and-check steps as device_onYellowLED; only the method name
		/// differs.
		/// </summary>
		public static IDTechSDK.RETURN_CODE device_offYellowLED() {
			byte[] device_req = new byte[128];
			byte[] device_rsp = new byte[256];
			IDTechSDK.RETURN_CODE device_return;
			if (device_req.Length < 10) {
				return IDTechSDK.RETURN_CODE.SC_TECH_ERROR;
			}
			
			device_return = IDTechSDK.IDTechComm.sendCommand(device_req, ref device_rsp, IDTechSDK.IDT_Device.useEvents);
			int parseOffset = 0;
			if (device_rsp.Length > 9) {
				if ((device_rsp[9] == 0xF0) || (device_rsp[9] == 0xF1)) {
					parseOffset = 9;
				}
			}
			if (device_rsp.Length > (31 + parseOffset)) {
				if (device_rsp[31 + parseOffset] != 0x00) {
					return IDTechSDK.Common.getIDGError(device_rsp[3], device_rsp[31 + parseOffset]);
				}
			}
			return (device_return);
		}
		
		/// <summary>
		/// Follows the same send-and-check steps as the LED methods, with the same status byte at
		/// 31 or 40.
		/// </summary>
		public static IDTechSDK.RETURN_CODE device_buzzerOnOff() {
			byte[] device_req = new byte[128];
			byte[] device_rsp = new byte[256];
			IDTechSDK.RETURN_CODE device_return;
			if (device_req.Length < 10) {
				return IDTechSDK.RETURN_CODE.SC_TECH_ERROR;
			}
			
			device_return = IDTechSDK.IDTechComm.sendCommand(device_req, ref device_rsp, IDTechSDK.IDT_Device.useEvents);
			int parseOffset = 0;
			if (device_rsp.Length > 9) {
				if ((device_rsp[9] == 0xF0) || (device_rsp[9] == 0xF1)) {
					parseOffset = 9;
				}
			}
			if (device_rsp.Length > (31 + parseOffset)) {
				if (device_rsp[31 + parseOffset] != 0x00) {
					return IDTechSDK.Common.getIDGError(device_rsp[3], device_rsp[31 + parseOffset]);
				}
			}
			return (device_return);
		}
			
		/// <summary>
		/// An empty ip means the current device ip (IDT_Device._ip). A null ip is passed to getComm
		/// as null. If no comm exists, SC_TECH_ERROR is returned before anything is sent.
		/// </summary>
		public static IDTechSDK.RETURN_CODE device_enterStandbyMode(string ip) {
			if (ip != null) {
				if (ip.Length == 0) {
					ip = IDTechSDK.IDT_Device._ip;
				}
			}
			IDTechSDK.IDTechComm comm = IDTechSDK.Profile.getComm(IDTechSDK.IDT_Device.getDeviceType(), IDTechSDK.IDT_Device.getConnectionType(), ip);
			if (comm == null) { return IDTechSDK.RETURN_CODE.SC_TECH_ERROR; }
			return classDict(ip).device_enterStandbyMode(ip, comm);
		}
		
		/// <summary>
		/// Uses the comm given by the wrapper instead of the static sendCommand, so the command
		/// reaches the reader chosen by ip.
		/// </summary>
		IDTechSDK.RETURN_CODE device_enterStandbyMode(string ip, IDTechSDK.IDTechComm comm) {
			byte[] device_req = new byte[128];
			byte[] device_rsp = new byte[128];
			device_rsp[0] = 0x01;
			IDTechSDK.RETURN_CODE device_return;
			if (device_req.Length < 11) {
				return IDTechSDK.RETURN_CODE.SC_TECH_ERROR;
			}
			
			device_return = comm.executeCommand(device_req, ref device_rsp, IDTechSDK.IDT_Device.useEvents);
			int parseOffset = 0;
			if (device_rsp.Length > 9) {
				if ((device_rsp[9] == 0xF0) || (device_rsp[9] == 0xF1)) {
					parseOffset = 9;
				}
			}
			if (device_rsp.Length > (31 + parseOffset)) {
				if (device_rsp[31 + parseOffset] != 0x00) {
					return IDTechSDK.Common.getIDGError(device_rsp[3], device_rsp[31 + parseOffset]);
				}
			}
			// Records standby only after SC_OK and a zero status byte, and only for a non-null ip.
			if ((ip != null) && (device_return == IDTechSDK.RETURN_CODE.SC_OK)) {
				if (ip.Length == 0) {
					ip = "20";
				}
				// Removing the key before adding it means Add never fails on a duplicate. The ip
				// ends up mapped to true whether or not it was already present.
				IDictionary<String, Boolean> ipStandbyDict = IDTechSDK.IDT_Device.StandbyDictionary;
				lock (ipStandbyDict) {
					if (IDTechSDK.IDT_Device.StandbyDictionary == null) {
						IDTechSDK.IDT_Device.StandbyDictionary = new Dictionary<String, Boolean>();
					}
					if (IDTechSDK.IDT_Device.StandbyDictionary.ContainsKey(ip)) {
						IDTechSDK.IDT_Device.StandbyDictionary.Remove(ip);
					}
					IDTechSDK.IDT_Device.StandbyDictionary.Add(ip, true);
				}
			}
			return (device_return);
		}

		
		/// <summary>
		/// Resolves the ip and comm the same way as device_enterStandbyMode. On any failure,
		/// lightVal is left as the caller passed it.
		/// </summary>
		public static IDTechSDK.RETURN_CODE device_getLightSensorVal(ref UInt16 lightVal, string ip) {
			if (ip != null) {
				if (ip.Length == 0) {
					ip = IDTechSDK.IDT_Device._ip;
				}
			}
			IDTechSDK.IDTechComm comm = IDTechSDK.Profile.getComm(IDTechSDK.IDT_Device.getDeviceType(), IDTechSDK.IDT_Device.getConnectionType(), ip);
			if (comm == null) { return IDTechSDK.RETURN_CODE.SC_TECH_ERROR; }
			return classDict(ip).device_getLightSensorVal(ref lightVal, ip, comm);
		}
		
		IDTechSDK.RETURN_CODE device_getLightSensorVal(ref UInt16 lightVal, string ip, IDTechSDK.IDTechComm comm) {
			byte[] device_req = new byte[128];
			byte[] device_rsp = new byte[256];
			IDTechSDK.RETURN_CODE device_return;
			if (device_req.Length < 10) {
				return IDTechSDK.RETURN_CODE.SC_TECH_ERROR;
			}
			
			device_return = comm.executeCommand(device_req, ref device_rsp, IDTechSDK.IDT_Device.useEvents);
			int parseOffset = 0;
			if (device_rsp.Length > 9) {
				if ((device_rsp[9] == 0xF0) || (device_rsp[9] == 0xF1)) {
					parseOffset = 9;
				}
			}
			if (device_rsp.Length > (31 + parseOffset)) {
				if (device_rsp[31 + parseOffset] != 0x00) {
					return IDTechSDK.Common.getIDGError(device_rsp[3], device_rsp[31 + parseOffset]);
				}
			}
			if (device_rsp.Length > (33 + parseOffset)) {
				// Reads a big-endian value from the two bytes after the status byte. For example,
				// 0x01 and 0x2C give 1*256 + 44 = 300.
				lightVal = (UInt16)((device_rsp[32 + parseOffset] * 256) + device_rsp[33 + parseOffset]);
			}
			return (device_return);
		}

		/// <summary>
		/// Resolves the ip and comm like the other wrappers, then defers to the underscored
		/// instance method.
		/// </summary>
		public static IDTechSDK.RETURN_CODE device_setSelfCheckTime(byte hours, byte minutes, string ip) {
			if (ip != null) {
				if (ip.Length == 0) {
					ip = IDTechSDK.IDT_Device._ip;
				}
			}
			IDTechSDK.IDTechComm comm = IDTechSDK.Profile.getComm(IDTechSDK.IDT_Device.getDeviceType(), IDTechSDK.IDT_Device.getConnectionType(), ip);
			if (comm == null) { return IDTechSDK.RETURN_CODE.SC_TECH_ERROR; }
			return classDict(ip)._device_setSelfCheckTime(hours, minutes, ip, comm);
		}
		
		/// <summary>
		/// Out-of-range values are rejected before any request is built: hours above 23 or minutes
		/// above 59 return SC_TECH_ERROR.
		/// </summary>
		IDTechSDK.RETURN_CODE _device_setSelfCheckTime(byte hours, byte minutes, string ip, IDTechSDK.IDTechComm comm) {
			if ((hours < 0) || (hours > 23)) {
				return IDTechSDK.RETURN_CODE.SC_TECH_ERROR;
			}
			if ((minutes < 0) || (minutes > 59)) {
				return IDTechSDK.RETURN_CODE.SC_TECH_ERROR;
			}
			bool isSecure = comm.isSecure;
			byte[] device_req = new byte[128];
			byte[] device_rsp = new byte[128];
			byte[] param = new byte[16];
			// Hours and minutes pass through DecToBcd into the first two of the sixteen param
			// bytes.
			param[0] = IDTechSDK.Common.DecToBcd(hours);
			param[1] = IDTechSDK.Common.DecToBcd(minutes);
			
			// The request array is replaced by the result of grsiP2Command, so the length check
			// below applies to that built command.
			device_req = IDTechSDK.Common.grsiP2Command(0x01, 0x09, param);
			IDTechSDK.RETURN_CODE device_return;
			if (device_req.Length < 11) {
				return IDTechSDK.RETURN_CODE.SC_TECH_ERROR;
			}
			
			device_return = comm.executeCommand(device_req, ref device_rsp, IDTechSDK.IDT_Device.useEvents);
			int parseOffset = 0;
			if (device_rsp.Length > 9) {
				if ((device_rsp[9] == 0xF0) || (device_rsp[9] == 0xF1)) {
					parseOffset = 9;
				}
			}
			// For these commands the status byte is at 11, or at 20 when byte 9 shifts the reply.
			if (device_rsp.Length > (11 + parseOffset)) {
				if (device_rsp[11 + parseOffset] != 0x00) {
					return IDTechSDK.Common.getIDGError(device_rsp[3], device_rsp[11 + parseOffset]);
				}
			}

			// For a networked reader, the socket is closed and reopened as an Augusta SA using
			// TinyTLV. The result then depends only on whether reconnecting succeeds, not on
			// device_return.
			if (ip != null && ip.Length > 0) {
				IDTechSDK.IDT_Device.ip_closeSocket(ip, IDTechSDK.IDT_DEVICE_Types.IDT_DEVICE_AUGUSTA_SA, IDTechSDK.DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_TINYTLV);

                // The two pauses wait three seconds in total between closing the socket and
                // reconnecting.
                IDTechSDK.Common.pause(1000);
                IDTechSDK.Common.pause(2000);
				// A failed reconnect returns SC_DEVICE_ERROR even if the command itself succeeded.
				if (IDTechSDK.IDT_Device.SharedController.ip_connectToSocket(ip, isSecure, (int)IDTechSDK.DEVICE_INTERFACE_Types.INTERFACE_AUTO, IDTechSDK.IDT_DEVICE_Types.IDT_DEVICE_AUGUSTA_SA, IDTechSDK.DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_TINYTLV) == false) {
					return IDTechSDK.RETURN_CODE.SC_DEVICE_ERROR;
				} else {
					// Restores the type, connection and protocol read from comm before the
					// reconnect, keyed to the same ip.
					IDTechSDK.IDT_Device.setDeviceType(comm.getDeviceType(), comm.getDeviceConnection(), comm.getDeviceProtocol(), ip);
					return IDTechSDK.RETURN_CODE.SC_OK;
				}
			} else {
				// Without an ip, the method waits one second and returns the command's own result.
				IDTechSDK.Common.pause(1000);
				return device_return;
			}
		}
		
		/// <summary>
		/// hours and minutes are written only when the status byte is zero.
		/// </summary>
		public static IDTechSDK.RETURN_CODE device_getSelfCheckTime(ref byte hours, ref byte minutes, string ip) {
			if (ip != null) {
				if (ip.Length == 0) {
					ip = IDTechSDK.IDT_Device._ip;
				}
			}
			IDTechSDK.IDTechComm comm = IDTechSDK.Profile.getComm(IDTechSDK.IDT_Device.getDeviceType(), IDTechSDK.IDT_Device.getConnectionType(), ip);
			if (comm == null) { return IDTechSDK.RETURN_CODE.SC_TECH_ERROR; }
			return classDict(ip)._device_getSelfCheckTime(ref hours, ref minutes, ip, comm);
		}
		
		IDTechSDK.RETURN_CODE _device_getSelfCheckTime(ref byte hours, ref byte minutes, string ip, IDTechSDK.IDTechComm comm) {
			byte[] device_req = new byte[128];
			byte[] device_rsp = new byte[128];
			
			// Unlike the set command, grsiP2Command is called here without a parameter block.
			device_req = IDTechSDK.Common.grsiP2Command(0x01, 0x0A);
			IDTechSDK.RETURN_CODE device_return;
			if (device_req.Length < 11) {
				return IDTechSDK.RETURN_CODE.SC_TECH_ERROR;
			}
			
			device_return = comm.executeCommand(device_req, ref device_rsp, IDTechSDK.IDT_Device.useEvents);
			int parseOffset = 0;
			if (device_rsp.Length > 9) {
				if ((device_rsp[9] == 0xF0) || (device_rsp[9] == 0xF1)) {
					parseOffset = 9;
				}
			}
			if (device_rsp.Length > (11 + parseOffset)) {
				if (device_rsp[11 + parseOffset] != 0x00) {
					return IDTechSDK.Common.getIDGError(device_rsp[3], device_rsp[11 + parseOffset]);
				}
			}
			// Hours and minutes are read from bytes 13 and 14 (shifted like the status) through
			// BcdToDec, which undoes the conversion used when setting.
			hours = IDTechSDK.Common.BcdToDec(device_rsp[13 + parseOffset]);
			minutes = IDTechSDK.Common.BcdToDec(device_rsp[14 + parseOffset]);
			return (device_return);
		}
	}
}
