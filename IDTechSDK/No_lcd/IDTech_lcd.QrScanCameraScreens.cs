/*
 * Drives the device's QR scanner, camera capture and custom screens through request and reply
 * commands. Each public static method normalizes the ip argument, asks Profile.getComm for a
 * connection that matches the current device and connection type, and forwards the call to a
 * same-named private method on the instance that classDict(ip) returns. The private methods send a
 * command buffer with comm.executeCommand and then inspect the reply left in resp. A framing check
 * picks a 4-byte offset, a status byte chooses between an IDG error and success, and some methods
 * read a screen ID or name from the payload. Start and stop calls also change the shared comm
 * object: cameraEvent is cleared after a QR scan start and set after a camera capture start, and
 * each stop calls comm.resetStatus().
 */
using System;
using System.Text;
using System.Threading;
using IDTechSDK;

namespace No_lcd
{
    partial class IDTech_lcd
    {
        /// <summary>
        /// Returns the transport code from executeCommand as it is when that code is not success,
        /// an IDG error when the reply reports one, and otherwise success after clearing
        /// comm.cameraEvent.
        /// </summary>
        private IDTechSDK.RETURN_CODE lcd_startScanQR(ushort timeout, string ip, IDTechSDK.IDTechComm comm)
        {
            // Packs the timeout high byte first, so 300 becomes { 0x01, 0x2C }. The array is
            // passed by ref to executeCommand and is read afterwards as the device reply.
            byte[] resp = new byte[] { (Byte)(timeout >> 8), (Byte)(timeout & 0xff) };

            byte[] command = new byte[260];
            if (command.Length < 6)
                return (IDTechSDK.RETURN_CODE.RETURN_CODE_DO_FAIL);

            IDTechSDK.RETURN_CODE returnCode = comm.executeCommand(command, ref resp, (command.Length > 1), (command.Length));

            // Any code other than RETURN_CODE_DO_SUCCESS, such as a response or socket timeout, is
            // returned before the reply is examined.
            if (returnCode != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return returnCode;

            int offset = 0;
            // A reply longer than 7 bytes counts as carrying four extra leading bytes when byte 0
            // is 0x6F or byte 4 is 0xEF. The status byte then moves from index 5 to index 9.
            if (resp.Length > 7)
            {
                if (resp[0] == 0x6F || resp[4] == 0xEF)
                    offset = 4;
            }

            // Replies of 6 bytes or fewer skip the status check and count as success.
            if (resp != null && resp.Length > 6)
            {
                // A nonzero status is an error only when the byte after it is not 0xF0, so status
                // 0x08 followed by 0xF0 falls through to success. The error is built from resp[4],
                // which is read without the offset, and the status byte.
                if (resp[5 + offset] != 0x00 && resp[6 + offset] != 0xF0)
                    return IDTechSDK.Common.getIDGError(resp[4], resp[5 + offset]);
            }


            // Cleared only after the reply passes the status check. lcd_startCameraCapture sets
            // the same flag to true, so the last successful start decides its value.
            comm.cameraEvent = false;

            return returnCode;
        }

        /// <summary>
        /// Stop device from scanning QR if qrscan device type is 1 (IDG only)
        /// </summary>
        /// <returns>
        /// <para> 0  success  </para>
        /// <para> 1 invalid response </para>
        /// <para> 2 command not execute </para>
        /// <para> 3 device not connected </para>
        /// <para> IDG error code </para> </returns>
        public static IDTechSDK.RETURN_CODE lcd_stopScanQR(string ip)
        {
            // A null ip stays null and is passed on. Only an empty string is replaced by the
            // IDT_Device._ip default.
            if (ip != null)
            {
                if (ip.Length == 0)
                    ip = IDT_Device._ip;
            }


            IDTechSDK.IDTechComm comm = IDTechSDK.Profile.getComm(IDTechSDK.IDT_Device.getDeviceType(), IDTechSDK.IDT_Device.getConnectionType(), ip);
            // With no connection for the current device and connection type, the call ends with
            // RETURN_CODE_DEV_NOT_FOUND before any command is sent.
            if (comm == null)
                return IDTechSDK.RETURN_CODE.RETURN_CODE_DEV_NOT_FOUND;

            // The exchange is delegated to the instance that classDict returns for the normalized
            // ip.
            return classDict(ip).lcd_stopScanQR(ip, comm);
        }

        private IDTechSDK.RETURN_CODE lcd_stopScanQR(string ip, IDTechSDK.IDTechComm comm)
        {
            byte[] command = new byte[10];

            // Starts empty. After executeCommand, every check below reads the reply from this
            // reference.
            byte[] resp = new byte[0];
            if (command.Length < 6)
                return (IDTechSDK.RETURN_CODE.RETURN_CODE_DO_FAIL);

            IDTechSDK.RETURN_CODE returnCode = comm.executeCommand(command, ref resp, (command.Length > 1), (command.Length));

            if (returnCode != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return returnCode;

            int offset = 0;
            if (resp.Length > 7)
            {
                // This is the same framing test as in lcd_startScanQR: the offset is 4 when the
                // reply exceeds 7 bytes and either starts with 0x6F or has 0xEF at index 4.
                if (resp[0] == 0x6F || resp[4] == 0xEF)
                    offset = 4;
            }

            if (resp != null && resp.Length > 6)
            {
                // Unlike the start methods, any nonzero status byte is reported as an IDG error,
                // with no exception for a following 0xF0.
                if (resp[5 + offset] != 0x00)
                    return IDTechSDK.Common.getIDGError(resp[4], resp[5 + offset]);
            }
            // Runs only after a successful exchange whose status byte is zero or absent. Every
            // error return leaves the comm state as it was.
            comm.resetStatus();

            return returnCode;
        }

        /// <summary>
        /// Call this method to enable camera capture. (rev:2.00.00 )
        /// 
        /// </summary>
        /// <param name="timeout">
        /// Timeout value for the device to operation in seconds. Timeout(2B)
        /// (0 - no timeout)
        /// </param>
        /// 
        /// <returns>
        /// 0 = RETURN_CODE_DO_SUCCESS
        /// 1 = RETURN_CODE_DO_FAIL
        /// 2 = RETURN_CODE_DEV_NOT_FOUND
        /// 3 = RETURN_CODE_DEV_RESPONSE_TIMEOUT
        /// 4 = RETURN_CODE_DEV_SOCKET_TIMEOUT 
        /// or IDG error as defined in RETURN_CODE enum.
        /// </returns>
        public static IDTechSDK.RETURN_CODE lcd_startCameraCapture(ushort timeout, string ip)
        {
            if (ip != null)
            {
                // As in the other wrappers, only an empty ip falls back to IDT_Device._ip.
                if (ip.Length == 0)
                    ip = IDT_Device._ip;
            }


            IDTechSDK.IDTechComm comm = IDTechSDK.Profile.getComm(IDTechSDK.IDT_Device.getDeviceType(), IDTechSDK.IDT_Device.getConnectionType(), ip);
            if (comm == null)
                return IDTechSDK.RETURN_CODE.RETURN_CODE_DEV_NOT_FOUND;

            // The timeout goes through unchanged. The instance method turns it into two big-endian
            // bytes.
            return classDict(ip).lcd_startCameraCapture(timeout, ip, comm);
        }

        private IDTechSDK.RETURN_CODE lcd_startCameraCapture(ushort timeout, string ip, IDTechSDK.IDTechComm comm)
        {
            // The timeout is split high byte first, so 0 gives { 0x00, 0x00 } and 65535 gives {
            // 0xFF, 0xFF }.
            byte[] resp = new byte[] { (Byte)(timeout >> 8), (Byte)(timeout & 0xff) };

            byte[] command = new byte[260];
            if (command.Length < 6)
                return (IDTechSDK.RETURN_CODE.RETURN_CODE_DO_FAIL);

            IDTechSDK.RETURN_CODE returnCode = comm.executeCommand(command, ref resp, (command.Length > 1), (command.Length));

            if (returnCode != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return returnCode;

            int offset = 0;
            if (resp.Length > 7)
            {
                if (resp[0] == 0x6F || resp[4] == 0xEF)
                    offset = 4;
            }

            if (resp != null && resp.Length > 6)
            {
                // This uses the same lenient rule as the QR start: a nonzero status followed by
                // 0xF0 is not treated as an error.
                if (resp[5 + offset] != 0x00 && resp[6 + offset] != 0xF0)
                    return IDTechSDK.Common.getIDGError(resp[4], resp[5 + offset]);
            }

            // Set only on success. This is the flag that lcd_startScanQR clears.
            comm.cameraEvent = true;

            return returnCode;
        }



        /// <summary>
        /// Call this method to disable camera capture. (rev:2.00.00 )
        /// </summary>
        /// 
        /// <returns> 
        /// 0 = RETURN_CODE_DO_SUCCESS
        /// 1 = RETURN_CODE_DO_FAIL
        /// 2 = RETURN_CODE_DEV_NOT_FOUND
        /// 3 = RETURN_CODE_DEV_RESPONSE_TIMEOUT
        /// 4 = RETURN_CODE_DEV_SOCKET_TIMEOUT 
        /// or IDG error as defined in RETURN_CODE enum.
        /// </returns>
        public static IDTechSDK.RETURN_CODE lcd_stopCameraCapture(string ip)
        {
            if (ip != null)
            {
                if (ip.Length == 0)
                    ip = IDT_Device._ip;
            }


            IDTechSDK.IDTechComm comm = IDTechSDK.Profile.getComm(IDTechSDK.IDT_Device.getDeviceType(), IDTechSDK.IDT_Device.getConnectionType(), ip);
            if (comm == null)
                return IDTechSDK.RETURN_CODE.RETURN_CODE_DEV_NOT_FOUND;

            return classDict(ip).lcd_stopCameraCapture(ip, comm);
        }

        private IDTechSDK.RETURN_CODE lcd_stopCameraCapture(string ip, IDTechSDK.IDTechComm comm)
        {
            byte[] command = new byte[10];

            byte[] resp = new byte[0];
            if (command.Length < 6)
                return (IDTechSDK.RETURN_CODE.RETURN_CODE_DO_FAIL);

            IDTechSDK.RETURN_CODE returnCode = comm.executeCommand(command, ref resp, (command.Length > 1), (command.Length));

            if (returnCode != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return returnCode;

            int offset = 0;
            if (resp.Length > 7)
            {
                if (resp[0] == 0x6F || resp[4] == 0xEF)
                    offset = 4;
            }

            if (resp != null && resp.Length > 6)
            {
                // Any nonzero status byte is an error here. The reset below is skipped on that
                // path.
                if (resp[5 + offset] != 0x00)
                    return IDTechSDK.Common.getIDGError(resp[4], resp[5 + offset]);
            }
            // This matches lcd_stopScanQR: the status on comm is reset only after an error-free
            // reply.
            comm.resetStatus();

            return returnCode;
        }



        /// <summary>
        /// Encodes str as ASCII and appends one 0x00 byte, so "AB" becomes { 0x41, 0x42, 0x00 }.
        /// Encoding.ASCII replaces characters outside ASCII with '?', and a null str makes GetBytes
        /// throw ArgumentNullException.
        /// </summary>
        private static byte[] convertCString(string str)
        {
            byte[] c_string_data = System.Text.Encoding.ASCII.GetBytes(str);
            // Convert c# string to null terminated c string
            byte[] data = new byte[c_string_data.Length + 1];
            System.Array.Copy(c_string_data, data, c_string_data.Length);
            data[data.Length - 1] = 0x00; // Null terminator ('\0') in hex format

            return data;
        }

        /// <summary>
        /// Create a custom Screen.  (rev:2.95.00 )
        /// </summary>
        /// <param name="screenName">
        /// Name of ASCII file containing the description of the screen.
        /// </param>
        /// <param name="screenID">
        /// out ID assigned to the created screen.
        /// </param>
        /// 
        /// <returns> 
        /// 0 = RETURN_CODE_DO_SUCCESS
        /// 1 = RETURN_CODE_DO_FAIL
        /// 2 = RETURN_CODE_DEV_NOT_FOUND
        /// 3 = RETURN_CODE_DEV_RESPONSE_TIMEOUT
        /// 4 = RETURN_CODE_DEV_SOCKET_TIMEOUT 
        /// or IDG error as defined in RETURN_CODE enum.
        /// </returns>
        public static IDTechSDK.RETURN_CODE lcd_createScreen(string screenName, ref ushort screenID, string ip)
        {
            if (ip != null)
            {
                if (ip.Length == 0)
                    ip = IDT_Device._ip;
            }


            IDTechSDK.IDTechComm comm = IDTechSDK.Profile.getComm(IDTechSDK.IDT_Device.getDeviceType(), IDTechSDK.IDT_Device.getConnectionType(), ip);
            if (comm == null)
                return IDTechSDK.RETURN_CODE.RETURN_CODE_DEV_NOT_FOUND;

            // screenID is passed by ref and keeps the caller's value whenever the instance method
            // returns before it parses an ID.
            return classDict(ip).lcd_createScreen(screenName, ref screenID, ip, comm);
        }
        private IDTechSDK.RETURN_CODE lcd_createScreen(string screenName, ref ushort screenID, string ip, IDTechSDK.IDTechComm comm)
        {
            byte[] command = new byte[260];

            byte[] resp = new byte[0];
            if (command.Length < 6)
                return (IDTechSDK.RETURN_CODE.RETURN_CODE_DO_FAIL);

            IDTechSDK.RETURN_CODE returnCode = comm.executeCommand(command, ref resp, (command.Length > 1), (command.Length));

            if (returnCode != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return returnCode;

            int offset = 0;
            if (resp.Length > 7)
            {
                if (resp[0] == 0x6F || resp[4] == 0xEF)
                    offset = 4;
            }

            if (resp != null && resp.Length > 6)
            {
                // Any nonzero status after the optional 4-byte offset is returned as an IDG error
                // before the ID is read.
                if (resp[5 + offset] != 0x00)
                    return IDTechSDK.Common.getIDGError(resp[4], resp[5 + offset]);
            }

            // The ID is two bytes, high byte first, right after the status byte, so 0x01 0x02
            // gives 258. A reply too short to hold both bytes leaves screenID unchanged but still
            // returns success.
            if (resp.Length > 7 + offset)
                screenID = (ushort)((resp[6 + offset] << 8) + resp[7 + offset]);

            return IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS;
        }

        /// <summary>
        /// Destroy custom Screen by Name. (rev:2.95.00 )
        /// </summary>
        /// <param name="screenName">
        /// The Name of the Screen.
        /// </param>
        /// 
        /// <returns> 
        /// 0 = RETURN_CODE_DO_SUCCESS
        /// 1 = RETURN_CODE_DO_FAIL
        /// 2 = RETURN_CODE_DEV_NOT_FOUND
        /// 3 = RETURN_CODE_DEV_RESPONSE_TIMEOUT
        /// 4 = RETURN_CODE_DEV_SOCKET_TIMEOUT 
        /// or IDG error as defined in RETURN_CODE enum.
        /// </returns>
        public static IDTechSDK.RETURN_CODE lcd_destroyScreen(string screenName, string ip)
        {
            if (ip != null)
            {
                if (ip.Length == 0)
                    ip = IDT_Device._ip;
            }


            IDTechSDK.IDTechComm comm = IDTechSDK.Profile.getComm(IDTechSDK.IDT_Device.getDeviceType(), IDTechSDK.IDT_Device.getConnectionType(), ip);
            if (comm == null)
                return IDTechSDK.RETURN_CODE.RETURN_CODE_DEV_NOT_FOUND;

            return classDict(ip).lcd_destroyScreen(screenName, ip, comm);
        }

        private IDTechSDK.RETURN_CODE lcd_destroyScreen(string screenName, string ip, IDTechSDK.IDTechComm comm)
        {
            byte[] command = new byte[260];

            byte[] resp = new byte[0];
            if (command.Length < 6)
                return (IDTechSDK.RETURN_CODE.RETURN_CODE_DO_FAIL);

            IDTechSDK.RETURN_CODE returnCode = comm.executeCommand(command, ref resp, (command.Length > 1), (command.Length));

            if (returnCode != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return returnCode;

            int offset = 0;
            if (resp.Length > 7)
            {
                if (resp[0] == 0x6F || resp[4] == 0xEF)
                    offset = 4;
            }

            if (resp != null && resp.Length > 6)
            {
                // A nonzero status byte becomes an IDG error built from resp[4] and that status.
                if (resp[5 + offset] != 0x00)
                    return IDTechSDK.Common.getIDGError(resp[4], resp[5 + offset]);
            }
            // Success needs only a zero or absent status byte. No payload is read.
            return IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS;
        }

        /// <summary>
        /// Get the currently displayed screen name. (rev:2.95.00 )
        /// </summary>
        /// <param name="screenName">
        /// out the name of the Screen.
        /// </param>
        /// 
        /// <returns> 
        /// 0 = RETURN_CODE_DO_SUCCESS
        /// 1 = RETURN_CODE_DO_FAIL
        /// 2 = RETURN_CODE_DEV_NOT_FOUND
        /// 3 = RETURN_CODE_DEV_RESPONSE_TIMEOUT
        /// 4 = RETURN_CODE_DEV_SOCKET_TIMEOUT 
        /// or IDG error as defined in RETURN_CODE enum.
        /// </returns>
        public static IDTechSDK.RETURN_CODE lcd_getActiveScreen(ref string screenName, string ip)
        {
            if (ip != null)
            {
                if (ip.Length == 0)
                    ip = IDT_Device._ip;
            }


            IDTechSDK.IDTechComm comm = IDTechSDK.Profile.getComm(IDTechSDK.IDT_Device.getDeviceType(), IDTechSDK.IDT_Device.getConnectionType(), ip);
            if (comm == null)
                return IDTechSDK.RETURN_CODE.RETURN_CODE_DEV_NOT_FOUND;

            // screenName is passed by ref and keeps its incoming value on every path that returns
            // before the name is parsed.
            return classDict(ip).lcd_getActiveScreen(ref screenName, ip, comm);
        }

        private IDTechSDK.RETURN_CODE lcd_getActiveScreen(ref string screenName, string ip, IDTechSDK.IDTechComm comm)
        {
            byte[] command = new byte[260];

            byte[] resp = new byte[0];
            if (command.Length < 6)
                return (IDTechSDK.RETURN_CODE.RETURN_CODE_DO_FAIL);

            IDTechSDK.RETURN_CODE returnCode = comm.executeCommand(command, ref resp, (command.Length > 1), (command.Length));

            if (returnCode != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return returnCode;

            int offset = 0;
            if (resp.Length > 7)
            {
                if (resp[0] == 0x6F || resp[4] == 0xEF)
                    offset = 4;
            }

            if (resp != null && resp.Length > 6)
            {
                if (resp[5 + offset] != 0x00)
                    return IDTechSDK.Common.getIDGError(resp[4], resp[5 + offset]);
            }

            // The name runs from the byte after the status to two bytes before the end of the
            // reply, so a 12-byte reply with offset 0 yields bytes 6 through 9. The name is
            // decoded as UTF-8 with no NUL stripping. A reply of 7 bytes or fewer (11 with the
            // offset) leaves screenName unchanged, and an 8-byte reply sets it to an empty string.
            if (resp.Length > 7 + offset)
            {
                byte[] nameByte = new byte[resp.Length - 8 - offset];
                Array.Copy(resp, 6 + offset, nameByte, 0, nameByte.Length);
                screenName = Encoding.UTF8.GetString(nameByte);
            }
            return IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS;
        }

        public static IDTechSDK.RETURN_CODE lcd_showScreen(string screenName, string ip)
        {
            if (ip != null)
            {
                if (ip.Length == 0)
                    ip = IDT_Device._ip;
            }


            IDTechSDK.IDTechComm comm = IDTechSDK.Profile.getComm(IDTechSDK.IDT_Device.getDeviceType(), IDTechSDK.IDT_Device.getConnectionType(), ip);
            if (comm == null)
                return IDTechSDK.RETURN_CODE.RETURN_CODE_DEV_NOT_FOUND;

            // Resolves the ip and connection like the other wrappers and returns
            // RETURN_CODE_DEV_NOT_FOUND when there is no connection. The exchange itself is left
            // to the instance overload.
            return classDict(ip).lcd_showScreen(screenName, ip, comm);
        }
    }
}
