/*
 * Device queries for card notification, version strings, device time, PIN capture and pass-through
 * PAE text commands. Most public static methods fill an empty ip with IDT_Device._ip, look up a
 * connection through Profile.getComm, return RETURN_CODE_UNABLE_TO_OPEN_HID_DEVICE when none is
 * found, and otherwise pass the connection to the matching instance method on classDict(ip). Those
 * instance methods send a frame through comm.executeCommand and read a reply laid out as an
 * optional two-byte prefix, a status byte, a two-byte big-endian length and the payload.
 * device_cardNotification, device_getVersions and device_capturePINFromLast12 skip that lookup and
 * call the static IDTechComm.sendCommand directly.
 */
using System;
using System.Globalization;
using System.Text;
using IDTechSDK;

namespace Sollavio
{

    partial class IDTech_device
    {
        /// <summary>
        /// Turns unsolicited card notifications on or off over UART and updates the KIOSK_III
        /// connection's listening state to match what was asked for.
        /// </summary>
        public static RETURN_CODE device_cardNotification(bool enable, byte option, bool captureMSR)
        {
            bool isCheckCommandResponseStatus = true; // Check command status
            byte[] outData1 = new byte[5];
            byte[] pData = new byte[4];

            // Any connection mode other than UART is rejected before anything is sent.
            if (IDT_Device.getConnectionType() != CONNECTION_MODE.UART)
            {
                return RETURN_CODE.ERROR_INVALID_CONNECTION_OPTION;
            }

            RETURN_CODE return_code = RETURN_CODE.FAIL;

            if (pData.Length < 1)
            {
                return RETURN_CODE.FAIL;
            }

            if (captureMSR)
            {
                // This send happens only when MSR capture is requested, and its result is
                // overwritten by the send below.
                return_code = IDTechSDK.IDTechComm.sendCommand(pData, ref outData1, isCheckCommandResponseStatus, 6, "");
            }
            pData = Common.getByteArray("BC1C01");
            // Disabling always sends option 0x07, whatever option the caller passed.
            if (!enable)
            {
                option = 0x07;
            }
            // The third byte of the frame built from "BC1C01" carries the option value.
            pData[2] = option;

            // Status checking is off, so the raw reply is judged by the byte checks below instead.
            isCheckCommandResponseStatus = false; // Don't Check command status
            return_code = IDTechSDK.IDTechComm.sendCommand(pData, ref outData1, isCheckCommandResponseStatus, 3, "");

            if (return_code != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return return_code;
            }

            // A good reply starts with 0xBD. Otherwise a 13- or 19-byte reply with 0x79 at index 3
            // carries a code in bytes 11 and 12; for example, 0x01 and 0x23 give 0x0123, which is
            // 291.
            if (outData1[0] != 0xBD || outData1.Length < 6)
            {
                if (outData1.Length == 13 || outData1.Length == 19)
                {
                    if (outData1[3] == 0x79)
                    {
                        return (RETURN_CODE)((outData1[11] << 8) + outData1[12]);
                    }
                }

                return RETURN_CODE.FAIL;
            }

            // The connection's flags are updated only after the device has accepted the command.
            IDTechComm comm = Profile.getComm(IDT_DEVICE_Types.IDT_DEVICE_KIOSK_III, IDT_Device.getConnectionType(), "");
            if (comm != null)
            {
                comm.hasNotifications = enable;
                comm.captureMSR = captureMSR;

                // Enabling resumes the listener; disabling pauses it and passes true to
                // pauseListen.
                if (enable)
                {
                    comm.resumeListen();
                }
                else
                {
                    comm.pauseListen(true);
                }
            }

            return return_code;
        }

        /// <summary>
        /// Reads version data with the MSR timeout and, on a reply starting with 0xB0, hands it to
        /// IDT_Device.processSpectrum.
        /// </summary>
        public static RETURN_CODE device_getVersions(ref SpectrumInfoExt info)
        {
            bool isCheckCommandResponseStatus = true; // Check command status
            byte[] outData1 = new byte[5];
            byte[] pData = new byte[4];

            if (pData.Length < 1)
            {
                return RETURN_CODE.FAIL;
            }

            RETURN_CODE return_code = IDTechSDK.IDTechComm.sendCommand(pData, ref outData1, isCheckCommandResponseStatus, (int)RESPONSE_TIMEOUTS.MSR, "");

            if (return_code != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return return_code;
            }

            // Rejected replies are decoded the same way as in device_cardNotification.
            if (outData1[0] != 0xB0 || outData1.Length < 6)
            {
                if (outData1.Length == 13 || outData1.Length == 19)
                {
                    if (outData1[3] == 0x79)
                    {
                        return (RETURN_CODE)((outData1[11] << 8) + outData1[12]);
                    }
                }

                return RETURN_CODE.FAIL;
            }

            // info is replaced by a new object only after a valid reply, so on any failure the
            // caller's object is left as it was.
            info = new SpectrumInfoExt();
            IDT_Device.processSpectrum(outData1, ref info);

            return return_code;
        }

        /// <summary>
        /// Like the other static wrappers here, this returns early when no connection can be
        /// resolved.
        /// </summary>
        public static RETURN_CODE device_getFirmwareVersion(ref string version, string ip = "")
        {
            // A null ip is not replaced and is passed on to getComm and classDict as null.
            if (ip != null && ip.Length == 0)
            {
                ip = IDT_Device._ip;
            }

            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);

            if (comm == null)
            {
                return RETURN_CODE.RETURN_CODE_UNABLE_TO_OPEN_HID_DEVICE;
            }

            // The instance reached through classDict(ip) does the sending and the parsing.
            return classDict(ip).device_getFirmwareVersion(ref version, ip, comm);
        }

        public static RETURN_CODE device_getBootloaderVersion(ref string version, string ip = "")
        {
            if (ip != null && ip.Length == 0)
            {
                ip = IDT_Device._ip;
            }

            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);

            if (comm == null)
            {
                return RETURN_CODE.RETURN_CODE_UNABLE_TO_OPEN_HID_DEVICE;
            }

            return classDict(ip).device_getBootloaderVersion(ref version, ip, comm);
        }

        /// <summary>
        /// Checks the PIN-length, timeout and last-12 arguments, sends the PIN-capture request, and
        /// on a reply starting with 0xB0 sets IDT_Device.pinpadEvent.
        /// </summary>
        public static RETURN_CODE device_capturePINFromLast12(int min, int max, int timeout, string last12)
        {
            byte[] outData = new byte[256];
            byte[] inData = new byte[128];
            bool isCheckCommandResponseStatus = true;
            // min and max must each lie between 4 and 12 inclusive, and timeout between 0 and 45
            // inclusive.
            if (min < 4 || min > 12)
            {
                return RETURN_CODE.ERROR_OUT_OF_RANGE; // ERR_BAD_PARAM
            }
            if (max < 4 || max > 12)
            {
                return RETURN_CODE.ERROR_OUT_OF_RANGE; // ERR_BAD_PARAM
            }
            if (timeout < 0 || timeout > 45)
            {
                return RETURN_CODE.ERROR_OUT_OF_RANGE; // ERR_BAD_PARAM
            }
            if (last12 == null)
            {
                return RETURN_CODE.FAIL; // ERR_BAD_PARAM
            }
            // last12 must be exactly 12 characters long; otherwise FAIL is returned.
            if (last12.Length != 12)
            {
                return RETURN_CODE.FAIL; // ERR_BAD_PARAM
            }
            if (inData.Length < 128)
            {
                return RETURN_CODE.ERROR_WRONG_LENGTH; // ERR_BAD_PARAM
            }
            RETURN_CODE ret = IDTechSDK.IDTechComm.sendCommand(inData, ref outData, isCheckCommandResponseStatus, "");
            if (ret != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return ret;
            }

            // A reply not starting with 0xB0 may still carry an error code in bytes 11 and 12 when
            // it is 13 or 19 bytes long and has 0x79 at index 3.
            if (outData[0] != 0xB0)
            {
                if (outData.Length == 13 || outData.Length == 19)
                {
                    if (outData[3] == 0x79)
                    {
                        return (RETURN_CODE)((outData[11] << 8) + outData[12]);
                    }
                }

                return RETURN_CODE.FAIL;
            }

            // The flag is set only on success, so failed requests leave it unchanged.
            IDT_Device.pinpadEvent = true;
            return ret;
        }

        /// <summary>
        /// Sends the request with the BOOTLOADER_P3 timeout and reads the version string from the
        /// reply payload.
        /// </summary>
        RETURN_CODE device_getBootloaderVersion(ref string version, string ip, IDTechComm comm)
        {
            bool isCheckCommandResponseStatus = true;
            byte[] outData1 = new byte[128];
            byte[] sendP1 = new byte[8];

            RETURN_CODE return_code = comm.executeCommand(sendP1, ref outData1, isCheckCommandResponseStatus, (int)RESPONSE_TIMEOUTS.BOOTLOADER_P3);
            if (return_code != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return return_code;
            }

            // A reply made of the single byte 0x00 means the device does not support this request.
            if (outData1.Length == 1 && outData1[0] == 0x00)
            {
                return RETURN_CODE.RETURN_CODE_ERROR_UNSUPPORTED;
            }

            int offset = 0;
            if (outData1.Length > 2)
            {
                // skip "len len"
                if (outData1[0] == 0x00 || outData1[0] == 0x99)
                {
                    // A leading 0x00 or 0x99 on a reply longer than two bytes moves every later
                    // index forward by two.
                    offset = 2;
                }
            }

            // Any nonzero status byte is turned into an error code from byte 1 and the byte at
            // 2+offset.
            if (outData1[0 + offset] != 0)
            {
                return Common.getIDGError(outData1[1], outData1[2 + offset]);
            }
            // else valid result
            byte[] versionBytes = new byte[outData1[2 + offset] * 256 + outData1[3 + offset]];
            // The length comes from the big-endian pair at 2+offset; for example, 0x00 0x0A copies
            // ten bytes starting at 4+offset, which is byte 6 when offset is 2.
            Array.Copy(outData1, 4 + offset, versionBytes, 0, versionBytes.Length);
            version = System.Text.Encoding.ASCII.GetString(versionBytes);
            return return_code;
        }

        /// <summary>
        /// Builds the current-version request, or a fixed frame in passthrough mode, and decodes
        /// the ASCII version from the reply.
        /// </summary>
        RETURN_CODE device_getFirmwareVersion(ref string version, string ip, IDTechComm comm)
        {
            bool isCheckCommandResponseStatus = true;
            byte[] outData1 = new byte[128];
            byte[] sendP1 = new byte[8];

            sendP1 = Common.grsiP2Command((byte)GRSI_P1.OTHER, (byte)GRSI_P2.CURRENT_VERSION);

            // In passthrough mode the fixed frame replaces the built one, and status checking is
            // turned off.
            if (comm.enablePassthrough == true)
            {
                sendP1 = Common.getByteArray("02010009000001A805");
                isCheckCommandResponseStatus = false;
            }

            // Outside passthrough mode, a built request shorter than 16 bytes is refused before
            // sending.
            if (!comm.enablePassthrough && sendP1.Length < 16)
            {
                return RETURN_CODE.FAIL;
            }

            RETURN_CODE return_code = comm.executeCommand(sendP1, ref outData1, isCheckCommandResponseStatus, (int)RESPONSE_TIMEOUTS.GENERAL);
            if (return_code != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return return_code;
            }
            if (outData1 == null)
            {
                return RETURN_CODE.FAIL;
            }

            // Replies shorter than 16 bytes are treated as invalid data.
            if (outData1.Length < 16)
            {
                return RETURN_CODE.ERROR_PROTOCOL_INVALID_DATA;
            }

            if (outData1.Length == 1 && outData1[0] == 0x00)
            {
                return RETURN_CODE.RETURN_CODE_ERROR_UNSUPPORTED;
            }

            int offset = 0;
            if (outData1.Length > 2)
            {
                // skip "len len"
                if (outData1[0] == 0x00 || outData1[0] == 0x99)
                {
                    offset = 2;
                }
            }

            if (outData1[0 + offset] != 0)
            {
                return Common.getIDGError(outData1[1], outData1[2 + offset]);
            }
            // else valid result
            byte[] versionBytes = new byte[outData1[2 + offset] * 256 + outData1[3 + offset]];
            // If the declared payload length runs past the end of the reply, Array.Copy throws and
            // the catch returns ERROR_PROTOCOL_INVALID_DATA.
            try
            {
                Array.Copy(outData1, 4 + offset, versionBytes, 0, versionBytes.Length);

                version = Encoding.ASCII.GetString(versionBytes);
            }
            catch
            {
                return RETURN_CODE.ERROR_PROTOCOL_INVALID_DATA;
            }
            return return_code;
        }

        public static RETURN_CODE device_getDeviceTime(ref DateTime time, string ip)
        {
            if (ip != null && ip.Length == 0)
            {
                ip = IDT_Device._ip;
            }

            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);

            if (comm == null)
            {
                return RETURN_CODE.RETURN_CODE_UNABLE_TO_OPEN_HID_DEVICE;
            }

            return classDict(ip).device_getDeviceTime(ref time, ip, comm);
        }

        /// <summary>
        /// Requests the device time and parses the payload, read as hex digits, as a UTC timestamp.
        /// </summary>
        RETURN_CODE device_getDeviceTime(ref DateTime time, string ip, IDTechComm comm)
        {
            bool isCheckCommandResponseStatus = true;
            byte[] outData1 = new byte[128];
            byte[] sendP1 = new byte[8];

            sendP1 = Common.grsiP2Command((byte)GRSI_P1.OTHER, (byte)GRSI_P2.TIME);

            // As with the version request, a built frame shorter than 16 bytes is refused.
            if (sendP1.Length < 16)
            {
                return RETURN_CODE.FAIL;
            }

            RETURN_CODE return_code = comm.executeCommand(sendP1, ref outData1, isCheckCommandResponseStatus, (int)RESPONSE_TIMEOUTS.GENERAL);
            if (return_code != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return return_code;
            }

            if (outData1.Length == 1 && outData1[0] == 0x00)
            {
                return RETURN_CODE.RETURN_CODE_ERROR_UNSUPPORTED;
            }

            int offset = 0;
            if (outData1.Length > 2)
            {
                // skip "len len"
                if (outData1[0] == 0x00 || outData1[0] == 0x99)
                {
                    offset = 2;
                }
            }

            if (outData1[0 + offset] != 0)
            {
                return Common.getIDGError(outData1[1], outData1[2 + offset]);
            }
            // else valid result
            byte[] timeBytes = new byte[outData1[2 + offset] * 256 + outData1[3 + offset]];
            // The time payload uses the same status, length and offset layout as the version
            // replies.
            Array.Copy(outData1, 4 + offset, timeBytes, 0, timeBytes.Length);

            // Each byte becomes two hex digits, so seven bytes give the 14 characters that
            // "yyyyMMddHHmmss" expects.
            string dateTest = Common.getHexStringFromBytes(timeBytes);
            if (string.IsNullOrEmpty(dateTest))
            {
                // An empty payload gives DateTime.MinValue but still returns the success code.
                time = DateTime.MinValue;
                return return_code;
            }

            try
            {
                // The result is marked as UTC, and a FormatException also yields DateTime.MinValue
                // while the command's own success code is still returned.
                time = DateTime.SpecifyKind(DateTime.ParseExact(dateTest, "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture), DateTimeKind.Utc);
            }
            catch (FormatException)
            {
                time = DateTime.MinValue;
            }

            return return_code;
        }

        /// <summary>
        /// Sends a text command to the device and returns its text reply, using the same connection
        /// lookup as the other wrappers.
        /// </summary>
        public static RETURN_CODE device_sendPAE(string command, ref string response, int timeout, string ip)
        {
            if (ip != null && ip.Length == 0)
            {
                ip = IDT_Device._ip;
            }

            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);

            if (comm == null)
            {
                return RETURN_CODE.RETURN_CODE_UNABLE_TO_OPEN_HID_DEVICE;
            }
            
            return classDict(ip).device_sendPAE(command, ref response, timeout, ip, comm);

        }

        /// <summary>
        /// A null command returns ERROR_NULL_PARAMETERS before any state on comm is changed.
        /// </summary>
        RETURN_CODE device_sendPAE(string command, ref string response, int timeout, string ip, IDTechComm comm)
        {
            if (command == null)
            {
                return RETURN_CODE.ERROR_NULL_PARAMETERS;
            }
            bool isCheckCommandResponseStatus = true;
            byte[] outData1 = new byte[128];

            // The buffer holds one byte per character plus one, and that last byte is set to a
            // carriage return that ends the command.
            byte[] commandBuffer = new byte[command.Length + 1];
            byte[] tempCommand = System.Text.Encoding.ASCII.GetBytes(command);
            Array.Copy(tempCommand, commandBuffer, tempCommand.Length);
            commandBuffer[commandBuffer.Length - 1] = (byte)'\r';

            // isPAE is true only while executeCommand runs and is cleared before the result is
            // checked.
            comm.isPAE = true;

            RETURN_CODE return_code = comm.executeCommand(commandBuffer, ref outData1, isCheckCommandResponseStatus, timeout);

            comm.isPAE = false;

            if (return_code != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return return_code;
            }

            // The whole output buffer is decoded as ASCII to form the response string.
            response = System.Text.Encoding.ASCII.GetString(outData1);
            return return_code;
        }

        /// <summary>
        /// Reads the RT1050 firmware version through the same ip-defaulting and connection lookup,
        /// then hands off to the classDict(ip) instance.
        /// </summary>
        public static RETURN_CODE device_getRT1050FirmwareVersion(ref string version, string ip)
        {
            if (ip != null && ip.Length == 0)
            {
                ip = IDT_Device._ip;
            }

            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);

            if (comm == null)
            {
                return RETURN_CODE.RETURN_CODE_UNABLE_TO_OPEN_HID_DEVICE;
            }

            return classDict(ip).device_getRT1050FirmwareVersion(ref version, ip, comm);
        }
    }
}
