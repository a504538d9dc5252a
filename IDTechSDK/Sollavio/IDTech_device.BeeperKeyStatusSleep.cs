/*
 * Sends control, information and key-status commands to the card reader and turns each reply into
 * a RETURN_CODE. Every command method builds a buffer sized by
 * IDTech_comm.DEVICE_COMMAND_MAXLENGTH, sends it through IDTechComm.sendCommand or, while an EMV
 * exchange is listening, through the comm's insertCommand, and then reads the reply bytes. The two
 * key-status methods also set the shared static IDT_Device.isCheckDataKeyExist, which other code
 * can read after the call. Rebooting is handed to the comm object for the device's type,
 * connection and IP.
 */
using System;
using System.IO.Ports;
using IDTechSDK;
using IDTechPKI;

namespace Sollavio
{
    partial class IDTech_device
    {

        public static RETURN_CODE device_controlBeeperEnable(bool turnOn)
        {
            // The 1024-byte buffer is passed by ref, so sendCommand may replace it, and the length
            // checks below apply to whatever array it leaves here.
            byte[] response = new byte[1024];

            byte[] cmd = new byte[IDTech_comm.DEVICE_COMMAND_MAXLENGTH];
            // Any buffer shorter than 12 bytes is refused before anything is sent.
            if (cmd.Length < 12)
            {
                return RETURN_CODE.RETURN_CODE__ERROR_INVALID_PARAMETER;
            }

            RETURN_CODE rt;
            rt = IDTechComm.sendCommand(cmd, ref response, false, "");

            if (RETURN_CODE.RETURN_CODE_OK == rt)
            {
                // An OK result with a nonzero first byte counts as an error reply. For a reply of
                // length 2 or 4 whose second byte is zero, its last two bytes form a big-endian
                // device code. For example, {0x01,0x00,0x12,0x34} gives (0x12<<8)+0x34 = 0x1234 and
                // {0x05,0x00} gives 0x0500. Any other nonzero-first-byte reply becomes
                // RETURN_CODE__ERROR_RESPONSE_FORMAT.
                if (response[0] != (byte)0x00)
                {
                    if (response.Length == 2 || response.Length == 4)
                    {
                        if (response[1] == (byte)0x00)
                        {
                            return (RETURN_CODE)((response[response.Length - 2] << 8) + response[response.Length - 1]);
                        }
                    }
                    return RETURN_CODE.RETURN_CODE__ERROR_RESPONSE_FORMAT;
                }
            }

            return rt;
        }

        public static RETURN_CODE device_controlBeep(int index, int frequency, int duration)
        {
            // Both ranges are inclusive and are checked before any buffer is built, so for example
            // frequency 199 or duration 2501 returns invalid parameter without reaching the
            // reader.
            if (frequency < 200 || frequency > 4000)
                return RETURN_CODE.RETURN_CODE__ERROR_INVALID_PARAMETER;
            if (duration < 5 || duration > 2500)
                return RETURN_CODE.RETURN_CODE__ERROR_INVALID_PARAMETER;

            byte[] response = new byte[1024];

            byte[] cmd = new byte[IDTech_comm.DEVICE_COMMAND_MAXLENGTH];
            if (cmd.Length < 12)
            {
                return RETURN_CODE.RETURN_CODE__ERROR_INVALID_PARAMETER;
            }


            RETURN_CODE rt = RETURN_CODE.RETURN_CODE_OK;
            // While the comm is listening for EMV, the command is inserted into that ongoing
            // exchange. Otherwise it is sent as a standalone command. Both calls to
            // Profile.getComm use the same device type, connection type and empty IP.
            if (Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType, "").isListeningForEMV())
            {
                rt = Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType, "").insertCommand(cmd, ref response, false);
            }
            else
            {
                rt = IDTechComm.sendCommand(cmd, ref response, false, "");
            }
            if (RETURN_CODE.RETURN_CODE_OK == rt)
            {
                if (response[0] != (byte)0x00)
                {
                    if (response.Length == 2 || response.Length == 4)
                    {
                        if (response[1] == (byte)0x00)
                        {
                            return (RETURN_CODE)((response[response.Length - 2] << 8) + response[response.Length - 1]);
                        }
                    }
                    return RETURN_CODE.RETURN_CODE__ERROR_RESPONSE_FORMAT;
                }
            }

            return rt;
        }

        public static RETURN_CODE device_controlLED_ICC(int controlMode, int interval)
        {
            byte[] response = new byte[1024];

            byte[] cmd = new byte[IDTech_comm.DEVICE_COMMAND_MAXLENGTH];
            if (cmd.Length < 12)
            {
                return RETURN_CODE.RETURN_CODE__ERROR_INVALID_PARAMETER;
            }


            RETURN_CODE rt=RETURN_CODE.RETURN_CODE_OK;
            // Same routing as device_controlBeep: insertCommand during an EMV listen, sendCommand
            // otherwise.
            if (Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType, "").isListeningForEMV())
            {
                rt = Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType, "").insertCommand(cmd, ref response, false);
            }
            else
            {
                rt = IDTechComm.sendCommand(cmd, ref response, false, "");
            }
            if (RETURN_CODE.RETURN_CODE_OK == rt)
            {
                if (response[0] != (byte)0x00)
                {
                    if (response.Length == 2 || response.Length == 4)
                    {
                        if (response[1] == (byte)0x00)
                        {
                            return (RETURN_CODE)((response[response.Length - 2] << 8) + response[response.Length - 1]);
                        }
                    }
                    return RETURN_CODE.RETURN_CODE__ERROR_RESPONSE_FORMAT;
                }
            }

            return rt;
        }


        public static RETURN_CODE device_terminalInfo(ref byte[] tlv)
        {
            byte[] response = new byte[1024];

            byte[] cmd = new byte[IDTech_comm.DEVICE_COMMAND_MAXLENGTH];
            if (cmd.Length < 12)
            {
                return RETURN_CODE.RETURN_CODE__ERROR_INVALID_PARAMETER;
            }

            RETURN_CODE rt;
            // The result from sendCommand is returned unchanged; a reply whose first byte is zero
            // gives tlv every byte after its 4-byte header, as device_getKeyStatus_new reads it.
            rt = IDTechComm.sendCommand(cmd, ref response, false, "");
            if (RETURN_CODE.RETURN_CODE_OK == rt && response[0] == 0x00)
                tlv = Common.subBytes(response, 4, response.Length - 4);

            return rt;
        }

        public static RETURN_CODE device_getKeyStatus(ref byte[] status)
        {
            byte[] response = new byte[1024];

            byte[] cmd = new byte[IDTech_comm.DEVICE_COMMAND_MAXLENGTH];
            if (cmd.Length < 12)
            {
                return RETURN_CODE.RETURN_CODE__ERROR_INVALID_PARAMETER;
            }

            RETURN_CODE rt;

            rt = IDTechComm.sendCommand(cmd, ref response, false, "");
            // The status array and the data-key flag change only on an OK result with a zero first
            // byte. Every other path leaves both as they were.
            if (RETURN_CODE.RETURN_CODE_OK == rt)
            {
                if (response[0] != (byte)0x00)
                {
                    if (response.Length == 2 || response.Length == 4)
                    {
                        if (response[1] == (byte)0x00)
                        {
                            return (RETURN_CODE)((response[response.Length - 2] << 8) + response[response.Length - 1]);
                        }
                    }
                    return RETURN_CODE.RETURN_CODE__ERROR_RESPONSE_FORMAT;
                }

                status = new byte[4];
                // Reply bytes 4 to 7 become status[0..3], so the flag below is decided by reply
                // byte 7.
                Array.Copy(response, 4, status, 0, 4);

                // check if both signing+ data key exists
                if (status[3] == (byte)0xFF)
                {
                    // IDT_Device.isCheckDataKeyExist is shared static state. The latest call to
                    // either key-status method overwrites it.
                    IDT_Device.isCheckDataKeyExist = true;
                }
                else
                {
                    IDT_Device.isCheckDataKeyExist = false;
                }
            }

            return rt;
        }

        #region device_getKeyStatus_new
        public static RETURN_CODE device_getKeyStatus_new(ref byte[] status)
        {
            byte[] response = new byte[1024];

            byte[] cmd = new byte[IDTech_comm.DEVICE_COMMAND_MAXLENGTH];
            if (cmd.Length < 12)
            {
                return RETURN_CODE.RETURN_CODE__ERROR_INVALID_PARAMETER;
            }

            RETURN_CODE rt;

            rt = IDTechComm.sendCommand(cmd, ref response, false, "");
            if (RETURN_CODE.RETURN_CODE_OK == rt)
            {
                if (response[0] != (byte)0x00)
                {
                    if (response.Length == 2 || response.Length == 4)
                    {
                        if (response[1] == 0x00)
                        {
                            return (RETURN_CODE)((response[response.Length - 2] << 8) + response[response.Length - 1]);
                        }
                    }
                    return RETURN_CODE.RETURN_CODE__ERROR_RESPONSE_FORMAT;
                }

                // Unlike device_getKeyStatus, status takes every byte after the 4-byte header,
                // response.Length - 4 bytes in all. That is 1020 if the 1024-byte buffer comes
                // back unchanged.
                status = new byte[response.Length - 4];
                Array.Copy(response, 4, status, 0, response.Length - 4);

                // get the data key number
                short count;
                count = status[0];
                count <<= 8;
                // The count is big-endian from status[0] and status[1]; for example 0x00,0x12
                // gives 18. Because count is a short, a high byte of 0x80 or more makes it
                // negative, and the loop then does not run.
                count = (short)(count & 0xFF00 | status[1]);

                // i takes the values 0, 9, 18 and so on while below count, and each pass reads the
                // 9-byte record starting at status[2 + i]. With count 18, the records at offsets 2
                // and 11 are examined.
                for (int i = 0; i < count; i += 0x09)
                {
                    if (status[2 + i] == (byte)0x01)
                    {
                        // A record is used only when its first byte is 0x01 and its bytes 4 and 5
                        // form 0x9000 big-endian.
                        if ((((status[6 + i]) << 8 & 0xFF00) | status[7 + i]) == 0x9000)
                        {
                            if (status[8 + i] == (byte)0xFF)
                            {
                                // Every record that qualifies overwrites the flag, so the last one
                                // decides its value. If no record qualifies, the flag keeps its
                                // earlier value.
                                IDT_Device.isCheckDataKeyExist = true;
                            }
                            else
                            {
                                IDT_Device.isCheckDataKeyExist = false;
                            }
                        }
                    }
                }
            }

            return rt;
        }
        #endregion

        public static RETURN_CODE device_enterStopMode()
        {
            byte[] response = new byte[1024];

            byte[] cmd = new byte[IDTech_comm.DEVICE_COMMAND_MAXLENGTH];
            if (cmd.Length < 12)
            {
                return RETURN_CODE.RETURN_CODE__ERROR_INVALID_PARAMETER;
            }

            RETURN_CODE rt;
            rt = IDTechComm.sendCommand(cmd, ref response, false, "");
            if (RETURN_CODE.RETURN_CODE_OK == rt)
            {
                // The reply is parsed the same way as the other control commands: OK with a zero
                // first byte passes through, and an error reply yields its embedded code or a
                // format error.
                if (response[0] != 0x00)
                {
                    if (response.Length == 2 || response.Length == 4)
                    {
                        if (response[1] == 0x00)
                        {
                            return (RETURN_CODE)((response[response.Length - 2] << 8) + response[response.Length - 1]);
                        }
                    }
                    return RETURN_CODE.RETURN_CODE__ERROR_RESPONSE_FORMAT;
                }
            }

            return rt;
        }

        public static RETURN_CODE device_setSleepModeTime(int time)
        {
            byte[] response = new byte[1024];

            byte[] cmd = new byte[IDTech_comm.DEVICE_COMMAND_MAXLENGTH];
            // This method needs at least 14 bytes, where the other commands need 12.
            if (cmd.Length < 14)
            {
                return RETURN_CODE.RETURN_CODE__ERROR_INVALID_PARAMETER;
            }

            RETURN_CODE rt;
            rt = IDTechComm.sendCommand(cmd, ref response, false, "");

            if (RETURN_CODE.RETURN_CODE_OK == rt)
            {
                if (response[0] != 0x00)
                {
                    if (response.Length == 2 || response.Length == 4)
                    {
                        if (response[1] == 0x00)
                        {
                            return (RETURN_CODE)((response[response.Length - 2] << 8) + response[response.Length - 1]);
                        }
                    }
                    return RETURN_CODE.RETURN_CODE__ERROR_RESPONSE_FORMAT;
                }
            }

            return rt;
        }

        public static RETURN_CODE device_rebootDevice(string ip = "")
        {

            // Only an empty string is swapped for the stored IDT_Device._ip. A null ip is passed
            // on to getComm and classDict as it is.
            if (null != ip && ip.Length == 0)
                ip = IDT_Device._ip;

            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            // A null comm means no connection is set up for this device type and connection, and
            // it is reported as the SDK not being initialized.
            if (null == comm)
                return RETURN_CODE.RETURN_CODE__ERROR_SDK_IS_NOT_INITIALIZED;

            // The reboot is done by the object that classDict returns for ip, which receives both
            // the ip and the comm found above.
            return classDict(ip).device_rebootDevice(ip, comm);

        }
    }
}
