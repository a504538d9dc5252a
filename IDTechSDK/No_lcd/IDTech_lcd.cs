/*
 * Provides LCD screen, audio, signature and input-event commands, with one IDTech_lcd instance
 * kept per device ip. Most public static methods share one path: an empty ip is replaced by
 * IDT_Device._ip, a comm object is fetched from Profile.getComm, a null comm ends the call with
 * SV_INVALID_PARAMETERS, and the work is passed to the instance returned by classDict(ip). The
 * instance methods check their arguments, send through comm.executeCommand and then read the
 * reply's status byte, turning a non-zero status into a code from Common.getIDGError.
 * lcd_customDisplayMode, lcd_clearInputEvents, lcd_getInputEvent and lcd_captureSignature skip the
 * per-ip instance and send through the static IDTechComm.sendCommand.
 */
using System;
using System.Collections.Generic;
using IDTechSDK;
using System.Reflection;
using System.Diagnostics;
namespace No_lcd
{
    partial class IDTech_lcd
    {
        /// <summary>
        /// Created lazily inside classDict. Its keys are ip strings or the fixed keys
        /// "singleInstance" and "NULL", and it is read and written only while dictLock is held.
        /// </summary>
        private static Dictionary<string, IDTech_lcd> _classDict;
        private static object dictLock = new object();

        public IDTech_lcd()
        {
        }

        /// <summary>
        /// Passed unchanged as the third argument to every send in this file, and nothing in this
        /// file assigns it.
        /// </summary>
        private static bool clearFlag = false;

        public static IDTech_lcd classDict(string ip)
        {
            lock (dictLock)
            {
                if (IDT_Device.singleClassInstance)
                {
                    ip = "singleInstance";
                }

                if (ip == null || ip.Length == 0)
                {
                    ip = "NULL";
                }

                if (_classDict == null)
                {
                    _classDict = new Dictionary<string, IDTech_lcd>();
                }

                if (!_classDict.ContainsKey(ip))
                {
                    IDTech_lcd devClass = new IDTech_lcd();
                    _classDict.Add(ip, devClass);
                    return devClass;
                }
                else
                {
                    return _classDict[ip];
                }
            }
        }

        /// <summary>
        /// Builds the text as the assembly's ProductName, then " .NET v", then its FileVersion,
        /// both read from the file of the executing assembly.
        /// </summary>
        public static string DLL_Version()
        {
            string productName = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductName;
            string fileVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            return string.Format("{0} .NET v{1}{2}", productName, fileVersion, "");
        }


        public static RETURN_CODE lcd_customDisplayMode(bool enable)
        {
            byte[] response = new byte[] { };
            byte[] cmd = new byte[8];
            if (cmd.Length < 8) { return RETURN_CODE.SV_OUT_OF_MEMORY; }
            RETURN_CODE rt = IDTechSDK.IDTechComm.sendCommand(cmd, ref response, clearFlag, 1000, "");
            if ((rt != RETURN_CODE.SV_OK)) { return rt; }

            // The status fields move four bytes later when byte 2 is 0x00, or when byte 2 is 0x01
            // and bytes 5 and 6 are 0x6F and 0x6B. In that second case offset is 4, so the status
            // is read at index 11 and the extended error at index 12.
            int offset = 0;
            if (response.Length > 2 && (response[2] == 0x00 || (response[2] == 0x01 && (response[5] == 0x6F && response[6] == 0x6B))))
            {
                offset = 4;
            }
            // Only a reply long enough to hold the status byte is checked. The main error byte is
            // always read from index 5, while the extended byte follows the offset.
            if (response != null && response.Length > (7 + offset) && response[7 +offset] != 0x00) { return Common.getIDGError(response[5], response[8+ offset]); }

            return RETURN_CODE.SV_OK;
        }


        /// <summary>
        /// Uses fixed positions with no offset shift: status at index 7, extended error at index 8.
        /// When the status is zero it returns rt, which is SV_OK at that point.
        /// </summary>
        public static RETURN_CODE lcd_clearInputEvents()
        {
            byte[] response = new byte[] { };
            byte[] cmd = new byte[6];
            if (cmd.Length < 6) { return RETURN_CODE.SV_OUT_OF_MEMORY; }

            RETURN_CODE rt = IDTechSDK.IDTechComm.sendCommand(cmd, ref response, clearFlag, 1000, "");
            if ((rt != RETURN_CODE.SV_OK)) { return rt; }

            if (response.Length > 7 && response[7] != 0x00)
            {
                return Common.getIDGError(response[5], response[8]);
            }
            return rt;
        }


        public static RETURN_CODE lcd_getInputEvent(byte timeout)
        {
            byte[] response = new byte[] { };
            byte[] cmd = new byte[] { 0x00, 0x00, 0x00, 0x00, timeout, 0x00 };
            byte[] pkt = new byte[6];

            if (timeout < 0x03) { timeout = 0x03; }

            IDTechComm.possibleResponse("");
            IDTechComm.waitForAdditionalData((timeout == 0x00), "");
            if (pkt.Length < 6) { return RETURN_CODE.SV_OUT_OF_MEMORY; }

            RETURN_CODE rt = IDTechSDK.IDTechComm.sendCommand(cmd, ref response, clearFlag, 1000, "");
            // A transport timeout is turned into SV_TIMEOUT so callers get the SV family code.
            // Other failures are returned as they are.
            if (rt == RETURN_CODE.RETURN_CODE_DO_TIMEOUT)
            {
                rt = RETURN_CODE.SV_TIMEOUT;
            }

            if ((rt != RETURN_CODE.SV_OK)) { return rt; }

            int offset = 0;
            if (response.Length > 2 && (response[2] == 0x00 || (response[2] == 0x01 && (response[5] == 0x6F && response[6] == 0x6B))))
            {
                offset = 4;
            }
            if (response != null && response.Length > (7 + offset) && response[7 + offset] != 0x00)
            {
                // The wait for more data armed before the send is cancelled here so that it is not
                // left pending after an error reply.
                IDTechComm.cancelWaitForAdditionalData("");
                return Common.getIDGError(response[5], response[8 + offset]);
            }


            // The comm is looked up with the default IDT_Device._ip rather than a caller ip, and
            // its getEvent flag is set whenever the command succeeds.
            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), IDT_Device._ip);
            if (comm != null)
                comm.getEvent = true;

            // A reply longer than 8 bytes already carries event data. The wait is cancelled and
            // the reply goes straight to the parser instead of waiting for a later packet.
            if (response.Length > 8)
            {
                IDTechComm.cancelWaitForAdditionalData("");
                if (comm != null)
                    comm.parse.processReceivedData(IDT_Device.getDeviceType(), response, comm);
            }

            return rt;
        }


        public static RETURN_CODE lcd_captureSignature(int timeout, int format)
        {
            byte[] response = new byte[] { };
            byte[] cmd = new byte[6];

            // The listen window is one second longer than the requested timeout. For example,
            // timeout 10 gives (10 + 1) * 1000 = 11000. A timeout of 0 makes the call below pass
            // true to waitForAdditionalData.
            IDTechComm.setListenTimeout((timeout+1) * 1000, "");
            IDT_Device._timeout = timeout;

            if (cmd.Length < 6) { return RETURN_CODE.SV_OUT_OF_MEMORY; }

            IDTechComm.waitForAdditionalData((timeout == 0x00), "");
            // Set before the send, so the signature flag is already raised when data comes back.
            IDT_Device.sigEvent = true;

            RETURN_CODE rt = IDTechSDK.IDTechComm.sendCommand(cmd, ref response, clearFlag, 500, "");
            
            if (rt != RETURN_CODE.SV_OK) { return rt; }

            // A successful send returns SV_PENDING instead of SV_OK, because the signature itself
            // is not in this reply.
            return RETURN_CODE.SV_PENDING;
        }

        public static RETURN_CODE lcd_cloneScreen(string screenName, string cloneName, ref UInt16 cloneID, string ip)
        {
            // Only an empty ip is replaced. A null ip stays null, reaches classDict and is stored
            // under the "NULL" key.
            if (null != ip && 0 == ip.Length)
            {
                ip = IDT_Device._ip;
            }

            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (null == comm) { return RETURN_CODE.SV_INVALID_PARAMETERS; }

            return classDict(ip).lcd_cloneScreen(screenName, cloneName, ref cloneID, ip, comm);
        }

        private RETURN_CODE lcd_cloneScreen(string screenName, string cloneName, ref UInt16 cloneID, string ip, IDTechComm comm)
        {
            byte[] response = new byte[] { };
            byte[] cmd = new byte[14];
            // screenName must be non-empty. cloneName is not checked here.
            if (null == screenName || 0 == screenName.Length) { return RETURN_CODE.SV_INVALID_PARAMETERS; }
            if (cmd.Length < 12) { return RETURN_CODE.SV_OUT_OF_MEMORY; }

            RETURN_CODE rt = comm.executeCommand(cmd, ref response, clearFlag, 5000);
            if (rt != RETURN_CODE.SV_OK) { return rt; }

            int offset = 0;
            if (response.Length > 2 && (response[2] == 0x00 || (response[2] == 0x01 && (response[5] == 0x6F && response[6] == 0x6B))))
            {
                offset = 4;
            }
            if (response != null && response.Length > (7 + offset) && response[7 + offset] != 0x00) { return Common.getIDGError(response[5], response[8 + offset]); }

            // The ID is big-endian: byte 9+offset is the high byte and byte 10+offset the low
            // byte. For example, with offset 0 and bytes 0x01 and 0x2C, the ID is 1*256 + 44 =
            // 300. A reply too short for these bytes leaves cloneID at the caller's value while
            // still returning SV_OK.
            if (response.Length > 10 + offset) { cloneID = (UInt16)(response[9 + offset]*256 + response[10 + offset]); }

            return RETURN_CODE.SV_OK;
        }

        public static RETURN_CODE lcd_startScreenSaver(string name, string ip)
        {
            if (null != ip && 0 == ip.Length)
            {
                ip = IDT_Device._ip;
            }

            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (null == comm) { return RETURN_CODE.SV_INVALID_PARAMETERS; }

            return classDict(ip).lcd_startScreenSaver(name, ip, comm);
        }

        private RETURN_CODE lcd_startScreenSaver(string name, string ip, IDTechComm comm)
        {
            byte[] response = new byte[] { };
            byte[] cmd = new byte[24];
            // The name must be 1 to 14 characters. A null, empty or longer name is rejected before
            // anything is sent.
            if (null == name || 0 == name.Length || name.Length > 14) { return RETURN_CODE.SV_INVALID_PARAMETERS; }
            if (cmd.Length < 16) { return RETURN_CODE.SV_OUT_OF_MEMORY; }

            RETURN_CODE rt = comm.executeCommand(cmd, ref response, clearFlag, 5000);
            if (rt != RETURN_CODE.SV_OK) { return rt; }

            int offset = 0;
            if (response.Length > 2 && (response[2] == 0x00 || (response[2] == 0x01 && (response[5] == 0x6F && response[6] == 0x6B))))
            {
                offset = 4;
            }
            if (response != null && response.Length > (7 + offset) && response[7 + offset] != 0x00) { return Common.getIDGError(response[5], response[8 + offset]); }

            return rt;
        }

        public static RETURN_CODE lcd_playAudio(string name, int type, string ip)
        {
            if (null != ip && 0 == ip.Length) { ip = IDT_Device._ip; }

            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (null == comm) { return RETURN_CODE.SV_INVALID_PARAMETERS; }

            return classDict(ip).lcd_playAudio(name, type, ip, comm);
        }

        private RETURN_CODE lcd_playAudio(string name, int type, string ip, IDTechComm comm)
        {
            byte[] response = new byte[] { };
            byte[] cmd = new byte[23];
            if (null == name || 0 == name.Length || name.Length > 14) { return RETURN_CODE.SV_INVALID_PARAMETERS; }
            // Only types 1 through 4 inclusive are accepted, and the name follows the same 1 to 14
            // character rule as the screen saver.
            if (type < 1 || type > 4) { return RETURN_CODE.SV_INVALID_PARAMETERS; }
            if (cmd.Length < 16) { return RETURN_CODE.SV_OUT_OF_MEMORY; }

            RETURN_CODE rt = comm.executeCommand(cmd, ref response, clearFlag, 5000);
            if (rt != RETURN_CODE.SV_OK) { return rt; }

            int offset = 0;
            if (response.Length > 2 && (response[2] == 0x00 || (response[2] == 0x01 && (response[5] == 0x6F && response[6] == 0x6B))))
            {
                offset = 4;
            }
            if (response != null && response.Length > (7 + offset) && response[7 + offset] != 0x00) { return Common.getIDGError(response[5], response[8 + offset]); }

            return rt;
        }

        public static RETURN_CODE lcd_stopAudio(string ip)
        {
            if (null != ip && 0 == ip.Length)
            {
                ip = IDT_Device._ip;
            }

            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (null == comm) { return RETURN_CODE.SV_INVALID_PARAMETERS; }

            return classDict(ip).lcd_stopAudio(ip, comm);
        }

        /// <summary>
        /// Takes no arguments to check, so it goes straight to sending and reading the status.
        /// </summary>
        private RETURN_CODE lcd_stopAudio(string ip, IDTechComm comm)
        {
            byte[] response = new byte[] { };
            byte[] cmd = new byte[16];
            if (cmd.Length < 16) { return RETURN_CODE.SV_OUT_OF_MEMORY; }


            RETURN_CODE rt = comm.executeCommand(cmd, ref response, clearFlag, 5000);
            if (rt != RETURN_CODE.SV_OK) { return rt; }

            int offset = 0;
            if (response.Length > 2 && (response[2] == 0x00 || (response[2] == 0x01 && (response[5] == 0x6F && response[6] == 0x6B))))
            {
                offset = 4;
            }
            if (response != null && response.Length > (7 + offset) && response[7 + offset] != 0x00) { return Common.getIDGError(response[5], response[8 + offset]); }

            return rt;
        }

        /// <summary>
        /// Uses the same ip resolution and null-comm check as the other public entry points, then
        /// dispatches to the instance for that ip.
        /// </summary>
        public static RETURN_CODE lcd_startScanQR(UInt16 timeout, string ip)
        {
            if (null != ip && 0 == ip.Length)
            {
                ip = IDT_Device._ip;
            }

            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (null == comm) { return RETURN_CODE.SV_INVALID_PARAMETERS; }

            return classDict(ip).lcd_startScanQR(timeout, ip, comm);
        }
    }
}
