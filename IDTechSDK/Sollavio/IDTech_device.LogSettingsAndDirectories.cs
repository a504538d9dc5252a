/*
 * Log, error-reporting and file-system commands for a device chosen by ip. Every public static
 * method except device_createDirectory turns an empty ip into IDT_Device._ip and fetches the comm
 * object for the current device type and connection. It returns DEVICE_MUST_BE_CONNECTED_ERR when
 * none exists, otherwise it forwards to an instance overload on the object classDict returns for
 * that ip. Each overload does one comm.executeCommand exchange and applies one status rule. A
 * reply of five or more bytes starting with the echo or device-test marker shifts indexes by one,
 * and a nonzero byte at 3 plus offset becomes a getIDGError result.
 */
using System;
using System.Text;
using IDTechSDK;

namespace Sollavio
{
    partial class IDTech_device
    {
        public static RETURN_CODE device_logClear(string ip)
        {
            // An empty ip means the default device address; a null ip is passed on unchanged to
            // getComm and classDict.
            if (null != ip && 0 == ip.Length)
                ip = IDT_Device._ip;

            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (null == comm)
                return RETURN_CODE.DEVICE_MUST_BE_CONNECTED_ERR;

            // Hands the comm already found to the instance overload so it is not looked up again.
            return classDict(ip).device_logClear(ip, comm);
        }

        RETURN_CODE device_logClear(string ip, IDTechComm comm)
        {
            // The one-byte 't' command array is also the ref reply buffer, so after executeCommand
            // it holds the device reply rather than the command.
            Byte[] command = new Byte[] { (byte)'t' };

            // When MAINBUF_SIZE is below RECEIVE_BUFFER_MIN the method returns
            // RECEIVE_BUFFER_TOO_SMALL before sending anything.
            byte[] recDataBuf = new byte[CONSTANTS.MAINBUF_SIZE];
            if (recDataBuf.Length < CONSTANTS.RECEIVE_BUFFER_MIN)
                return RETURN_CODE.RECEIVE_BUFFER_TOO_SMALL;

            // The timeout argument is 0; a transport result other than NO_ERROR is returned before
            // any parsing.
            RETURN_CODE status = comm.executeCommand(command, ref command, false, (UInt32)0);
            if (RETURN_CODE.NO_ERROR != status)
                return status;

            int status_byte_offset = 0;

            // The marker test runs only on replies of at least five bytes, so shorter replies keep
            // offset 0.
            if (command.Length >= 5)
            {
                if ((Byte)IDT_DEVICE.IDTRKI_CMD_ECHO == command[0 + status_byte_offset] || (Byte)IDT_DEVICE.IDT_DEVICE_CMD_DEVICETEST == command[0 + status_byte_offset])
                    status_byte_offset = 1; //The command was sent to a device running validation.
            }

            // Example: a five-byte reply beginning with the echo marker gets offset 1, so status
            // is read at index 4; zero there falls through to NO_ERROR.
            if (null != command && command.Length > (3 + status_byte_offset) && 0 != command[3 + status_byte_offset])
            {
                // The first getIDGError argument is byte 2 without the offset; only the status
                // byte moves.
                return Common.getIDGError(command[2], command[3 + status_byte_offset]);
            }

            status = RETURN_CODE.NO_ERROR;

            return status;
        }

        public static RETURN_CODE device_extendedErrorCondition(bool enable, String ip)
        {
            if (null != ip && 0 == ip.Length)
                ip = IDT_Device._ip;

            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (null == comm)
                return RETURN_CODE.DEVICE_MUST_BE_CONNECTED_ERR;

            return classDict(ip).device_extendedErrorCondition(enable, ip, comm);
        }

        RETURN_CODE device_extendedErrorCondition(bool enable, String ip, IDTechComm comm)
        {
            // 'X' is sent to disable and 'Y' when enable is true; the reply overwrites command as
            // in device_logClear.
            byte[] command = new Byte[] { (byte)'X' };
            if (enable == true)
            {
                command[0] = (byte)'Y';
            }

            byte[] recDataBuf = new byte[CONSTANTS.MAINBUF_SIZE];
            if (recDataBuf.Length < CONSTANTS.RECEIVE_BUFFER_MIN)
                return RETURN_CODE.RECEIVE_BUFFER_TOO_SMALL;

            RETURN_CODE status = comm.executeCommand(command, ref command, false, (UInt32)0);
            if (RETURN_CODE.NO_ERROR != status)
                return status;

            int status_byte_offset = 0;

            if (command.Length >= 5)
            {
                if ((Byte)IDT_DEVICE.IDTRKI_CMD_ECHO == command[0 + status_byte_offset] || (Byte)IDT_DEVICE.IDT_DEVICE_CMD_DEVICETEST == command[0 + status_byte_offset])
                    status_byte_offset = 1; //The command was sent to a device running validation.
            }

            if (null != command && command.Length > (3 + status_byte_offset) && 0 != command[3 + status_byte_offset])
            {
                return Common.getIDGError(command[2], command[3 + status_byte_offset]);
            }

            status = RETURN_CODE.NO_ERROR;

            return status;
        }

        public static RETURN_CODE device_logEnable(bool enable, String ip)
        {
            if (null != ip && 0 == ip.Length)
                ip = IDT_Device._ip;

            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (null == comm)
                return RETURN_CODE.DEVICE_MUST_BE_CONNECTED_ERR;

            return classDict(ip).device_logEnable(enable, ip, comm);
        }

        RETURN_CODE device_logEnable(bool enable, String ip, IDTechComm comm)
        {
            // '^' disables and '_' enables; the reply comes back in command.
            byte[] command = new Byte[] { (byte)'^' };
            if (enable == true)
            {
                command[0] = (byte)'_';
            }

            byte[] recDataBuf = new byte[CONSTANTS.MAINBUF_SIZE];
            if (recDataBuf.Length < CONSTANTS.RECEIVE_BUFFER_MIN)
                return RETURN_CODE.RECEIVE_BUFFER_TOO_SMALL;

            RETURN_CODE status = comm.executeCommand(command, ref command, false, (UInt32)0);
            if (RETURN_CODE.NO_ERROR != status)
                return status;

            int status_byte_offset = 0;

            if (command.Length >= 5)
            {
                if ((Byte)IDT_DEVICE.IDTRKI_CMD_ECHO == command[0 + status_byte_offset] || (Byte)IDT_DEVICE.IDT_DEVICE_CMD_DEVICETEST == command[0 + status_byte_offset])
                    status_byte_offset = 1; //The command was sent to a device running validation.
            }

            if (null != command && command.Length > (3 + status_byte_offset) && 0 != command[3 + status_byte_offset])
            {
                return Common.getIDGError(command[2], command[3 + status_byte_offset]);
            }

            status = RETURN_CODE.NO_ERROR;

            return status;
        }

        public static RETURN_CODE device_deleteFile(String fileName, String ip)
        {
            if (null != ip && 0 == ip.Length)
                ip = IDT_Device._ip;

            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (null == comm)
                return RETURN_CODE.DEVICE_MUST_BE_CONNECTED_ERR;

            return classDict(ip).device_deleteFile(fileName, ip, comm);
        }

        RETURN_CODE device_deleteFile(String filename, String ip, IDTechComm comm)
        {
            // The reply lands in this COMMAND_BUFFER_SIZE array while recDataBuf is what is passed
            // as the request.
            byte[] response = new Byte[CONSTANTS.COMMAND_BUFFER_SIZE];

            byte[] recDataBuf = new byte[CONSTANTS.MAINBUF_SIZE];
            if (recDataBuf.Length < CONSTANTS.RECEIVE_BUFFER_MIN)
                return RETURN_CODE.RECEIVE_BUFFER_TOO_SMALL;

            RETURN_CODE status = comm.executeCommand(recDataBuf, ref response, false, (UInt32)0);
            if (RETURN_CODE.NO_ERROR != status)
                return status;

            int status_byte_offset = 0;

            // Same marker and status rules as the other overloads, applied to response.
            if (response.Length >= 5)
            {
                if ((Byte)IDT_DEVICE.IDTRKI_CMD_ECHO == response[0 + status_byte_offset] || (Byte)IDT_DEVICE.IDT_DEVICE_CMD_DEVICETEST == response[0 + status_byte_offset])
                    status_byte_offset = 1; //The command was sent to a device running validation.
            }

            if (null != response && response.Length > (3 + status_byte_offset) && 0 != response[3 + status_byte_offset])
            {
                return Common.getIDGError(response[2], response[3 + status_byte_offset]);
            }

            status = RETURN_CODE.NO_ERROR;

            return status;
        }

        public static RETURN_CODE device_deleteDirectory(String filename, String ip)
        {
            if (null != ip && 0 == ip.Length)
                ip = IDT_Device._ip;

            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (null == comm)
                return RETURN_CODE.DEVICE_MUST_BE_CONNECTED_ERR;

            return classDict(ip).device_deleteDirectory(filename, ip, comm);
        }

        RETURN_CODE device_deleteDirectory(String filename, String ip, IDTechComm comm)
        {
            byte[] response = new Byte[CONSTANTS.COMMAND_BUFFER_SIZE];

            // A null filename becomes the empty string.
            if (null == filename)
                filename = "";

            byte[] recDataBuf = new byte[CONSTANTS.MAINBUF_SIZE];
            if (recDataBuf.Length < CONSTANTS.RECEIVE_BUFFER_MIN)
                return RETURN_CODE.RECEIVE_BUFFER_TOO_SMALL;

            RETURN_CODE status = comm.executeCommand(recDataBuf, ref response, false, (UInt32)0);
            if (RETURN_CODE.NO_ERROR != status)
                return status;

            int status_byte_offset = 0;

            if (response.Length >= 5)
            {
                if ((Byte)IDT_DEVICE.IDTRKI_CMD_ECHO == response[0 + status_byte_offset] || (Byte)IDT_DEVICE.IDT_DEVICE_CMD_DEVICETEST == response[0 + status_byte_offset])
                    status_byte_offset = 1; //The command was sent to a device running validation.
            }

            if (null != response && response.Length > (3 + status_byte_offset) && 0 != response[3 + status_byte_offset])
            {
                return Common.getIDGError(response[2], response[3 + status_byte_offset]);
            }

            status = RETURN_CODE.NO_ERROR;

            return status;
        }

        public static RETURN_CODE device_listDirectory(string directoryName, bool recursive, bool onSD, ref String directory, String ip)
        {
            if (null != ip && 0 == ip.Length)
                ip = IDT_Device._ip;

            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (null == comm)
                return RETURN_CODE.DEVICE_MUST_BE_CONNECTED_ERR;

            return classDict(ip).device_listDirectory(directoryName, recursive, onSD, ref directory, ip, comm);
        }

        RETURN_CODE device_listDirectory(string directoryName, bool recursive, bool onSD, ref String directory, String ip, IDTechComm comm)
        {
            // A null directoryName becomes the empty string.
            if (null == directoryName)
                directoryName = "";
            byte[] response = new Byte[CONSTANTS.COMMAND_BUFFER_SIZE];

            byte[] recDataBuf = new byte[CONSTANTS.MAINBUF_SIZE];
            if (recDataBuf.Length < CONSTANTS.RECEIVE_BUFFER_MIN)
                return RETURN_CODE.RECEIVE_BUFFER_TOO_SMALL;

            RETURN_CODE status = comm.executeCommand(recDataBuf, ref response, false, (UInt32)0);
            if (RETURN_CODE.NO_ERROR != status)
                return status;

            int status_byte_offset = 0;

            if (response.Length >= 5)
            {
                if ((Byte)IDT_DEVICE.IDTRKI_CMD_ECHO == response[0 + status_byte_offset] || (Byte)IDT_DEVICE.IDT_DEVICE_CMD_DEVICETEST == response[0 + status_byte_offset])
                    status_byte_offset = 1; //The command was sent to a device running validation.
            }

            if (null != response && response.Length > (3 + status_byte_offset) && 0 != response[3 + status_byte_offset])
            {
                return Common.getIDGError(response[2], response[3 + status_byte_offset]);
            }

            status = RETURN_CODE.NO_ERROR;

            // The listing length is big-endian from bytes 0 and 1 plus offset, and data starts at
            // 4 plus offset. Example: 0x00 0x2A with offset 0 copies 42 bytes from index 4.
            byte[] dirBuf = new byte[(response[0 + status_byte_offset] * 256 + response[1 + status_byte_offset])];
            // A zero length is not an error: directory is set to "No Files" and NO_ERROR is
            // returned.
            if (0 == dirBuf.Length)
            {
                directory = "No Files";
                return status;
            }

            Array.Copy(response, 4 + status_byte_offset, dirBuf, 0, dirBuf.Length);

            // Zero bytes separate entries; each becomes a backslash so the listing reads as one
            // string. For example a.txt, NUL, b.txt becomes a.txt\b.txt.
            for (int i = 0; i < dirBuf.Length; i++)
            {
                if (dirBuf[i] == 0)
                    dirBuf[i] = (byte)'\\';
            }
            // Bytes are decoded as ASCII, so any byte above 127 turns into '?'.
            directory = System.Text.Encoding.ASCII.GetString(dirBuf);

            return status;
        }

        /// <summary>
        /// Works on the current connection through static IDTechComm.sendCommand with an empty ip
        /// and timeout 0, with no connection lookup before sending.
        /// </summary>
        public static RETURN_CODE device_createDirectory(string directoryName)
        {
            byte[] response = new Byte[CONSTANTS.COMMAND_BUFFER_SIZE];

            byte[] recDataBuf = new byte[CONSTANTS.MAINBUF_SIZE];
            if (recDataBuf.Length < CONSTANTS.RECEIVE_BUFFER_MIN)
                return RETURN_CODE.RECEIVE_BUFFER_TOO_SMALL;

            RETURN_CODE status = IDTechComm.sendCommand(recDataBuf, ref response, false, (UInt32)0, "");
            if (RETURN_CODE.NO_ERROR != status)
                return status;

            int status_byte_offset = 0;

            if (response.Length >= 5)
            {
                if ((Byte)IDT_DEVICE.IDTRKI_CMD_ECHO == response[0 + status_byte_offset] || (Byte)IDT_DEVICE.IDT_DEVICE_CMD_DEVICETEST == response[0 + status_byte_offset])
                    status_byte_offset = 1; //The command was sent to a device running validation.
            }

            // Same status rule as the instance overloads; success returns NO_ERROR.
            if (null != response && response.Length > (3 + status_byte_offset) && 0 != response[3 + status_byte_offset])
            {
                return Common.getIDGError(response[2], response[3 + status_byte_offset]);
            }

            status = RETURN_CODE.NO_ERROR;

            return status;
        }

    }
}
