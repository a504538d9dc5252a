/*
 * Queries and maintains the screen information held on the device's LCD, using one shared request
 * and reply pattern. Public static wrappers replace an empty ip with IDT_Device._ip, look up a
 * connection through Profile.getComm, return UNSUPPORTED_DEVICE_CONNECTION_ERR when there is none,
 * and forward to the instance from classDict(ip). Each private method sends a 3-byte command
 * through comm.executeCommand with a preset receive buffer, a debug flag taken from
 * IDT_Device.getDebugLevel() and 1000 as the last argument. It then reads the reply from a base
 * index rIndex of 0 or 5. A nonzero byte at 2 + rIndex becomes an IDG error; otherwise the query
 * methods read a count or result byte at 4 + rIndex and, for list queries, a length-prefixed run
 * of NUL-terminated entries that starts at 7 + rIndex.
 */
using System;
using System.Collections.Generic;
using System.Text;
using IDTechSDK;


namespace No_lcd
{
    partial class IDTech_lcd
    {
        // ----------- LCD Related --------------
        private RETURN_CODE lcd_loadScreenInfo(string ip, IDTechComm comm)
        {

            // Reserves 2460 bytes for the reply, though this method only checks the status and
            // reads none of the payload.
            byte[] pReceive = new byte[2460];
            byte[] pSend = new byte[3];
            if (pSend.Length < 3) return RETURN_CODE.EMV_PARAMETER_ERR;



            // Any transport failure from executeCommand is returned before the reply is looked at.
            RETURN_CODE ret = comm.executeCommand(pSend, ref pReceive, (IDT_Device.getDebugLevel() > 0), 1000);
            if (ret != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return ret;
            }


            int rIndex = 0;
            if (pReceive.Length > 1)
            {
                // Replies whose byte 0 is 0x03 or whose byte 1 is 0x04 carry five extra leading
                // bytes, so every later field shifts by 5. The status moves from index 2 to 7, and
                // the error bytes move from 3 and 4 to 8 and 9.
                if (pReceive[0] == 0x03 || pReceive[1] == 0x04)
                {
                    rIndex = 5;
                }
            }

            // A nonzero status is turned into an IDG error from the two bytes that follow it. A
            // zero status means success.
            if (pReceive != null && pReceive.Length > 2 && pReceive[2 + rIndex] != 0)
            {
                return IDTechSDK.Common.getIDGError(pReceive[3 + rIndex], pReceive[4 + rIndex]);
            }


            return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
        }


        public static RETURN_CODE lcd_clearScreenInfo(string ip)
        {
            // Only an empty ip is swapped for IDT_Device._ip. A null ip is passed on to getComm
            // and classDict as it is.
            if (ip != null)
                if (ip.Length == 0)
                    ip = IDT_Device._ip;

            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(),
                ip);

            // A missing connection gives UNSUPPORTED_DEVICE_CONNECTION_ERR here, not the
            // RETURN_CODE_DEV_NOT_FOUND that the camera and screen wrappers return.
            if (comm == null)
                return RETURN_CODE.UNSUPPORTED_DEVICE_CONNECTION_ERR;

            return IDTech_lcd.classDict(ip).lcd_clearScreenInfo(ip, comm);
        }

        /// <summary>
        /// Uses the same exchange and status rule as lcd_loadScreenInfo with a 30-byte reply
        /// buffer, and success carries no data.
        /// </summary>
        private RETURN_CODE lcd_clearScreenInfo(string ip, IDTechComm comm)
        {
            byte[] pReceive = new byte[30];
            byte[] pSend = new byte[3];
            if (pSend.Length < 3) return RETURN_CODE.EMV_PARAMETER_ERR;


            RETURN_CODE ret = comm.executeCommand(pSend, ref pReceive, (IDT_Device.getDebugLevel() > 0), 1000);
            if (ret != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return ret;
            }

            int rIndex = 0;
            if (pReceive.Length > 1)
            {
                if (pReceive[0] == 0x03 || pReceive[1] == 0x04)
                {
                    rIndex = 5;
                }
            }
            if (pReceive != null && pReceive.Length > 2 && pReceive[2 + rIndex] != 0)
            {
                return Common.getIDGError(pReceive[3 + rIndex], pReceive[4 + rIndex]);
            }

            return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
        }


        public static RETURN_CODE lcd_getAllScreens(ref byte screenNumbers, ref Dictionary<ushort, string> returnScreens, string ip)
        {
            if (ip != null)
                if (ip.Length == 0)
                    ip = IDT_Device._ip;

            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(),
                ip);

            if (comm == null)
                return RETURN_CODE.UNSUPPORTED_DEVICE_CONNECTION_ERR;

            // Both ref arguments are handed on, so the caller's variables receive the count and
            // the new dictionary.
            return IDTech_lcd.classDict(ip).lcd_getAllScreens(ref screenNumbers, ref returnScreens, ip, comm);
        }

        private RETURN_CODE lcd_getAllScreens(ref byte screenNumbers, ref Dictionary<ushort, string> returnScreens, string ip, IDTechComm comm)
        {
            byte[] pReceive = new byte[4096];
            byte[] pSend = new byte[3];
            if (pSend.Length < 3) return RETURN_CODE.EMV_PARAMETER_ERR;


            RETURN_CODE ret = comm.executeCommand(pSend, ref pReceive, (IDT_Device.getDebugLevel() > 0), 1000);
            if (ret != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return ret;
            }

            int rIndex = 0;
            if (pReceive.Length > 1)
            {
                if (pReceive[0] == 0x03 || pReceive[1] == 0x04)
                {
                    rIndex = 5;
                }
            }
            if (pReceive != null && pReceive.Length > 2 && pReceive[2 + rIndex] != 0)
            {
                return Common.getIDGError(pReceive[3 + rIndex], pReceive[4 + rIndex]);
            }


            if (pReceive.Length > 4 + rIndex)
            {
                // The screen count is a single byte right after the two error bytes, so it is
                // never larger than 255. It is taken as reported, without being checked against
                // the entries parsed below.
                screenNumbers = pReceive[4 + rIndex];
            }

            // Once the status check passes, returnScreens is replaced by a fresh dictionary. An
            // empty dictionary comes back when the reply holds no list.
            returnScreens = new Dictionary<ushort, string>();
            if (pReceive.Length > 6 + rIndex)
            {
                // The list length is stored big-endian in the two bytes after the count, so 0x00
                // 0x05 gives 5. It is clamped to the bytes that actually follow index 7 + rIndex.
                int length = pReceive[5 + rIndex] * 256 + pReceive[6 + rIndex];
                if (length > pReceive.Length - 7 - rIndex)
                    length = pReceive.Length - 7 - rIndex;
                // Each entry is a 2-byte big-endian screen ID followed by a NUL-terminated UTF-8
                // name, and the loop's own j++ steps over the terminator. For example, with rIndex
                // 0 and length 5, the bytes 00 01 41 42 00 at index 7 give ID 1 and name "AB" and
                // leave j at 12, which ends the loop.
                for (int i = length, j = 7 + rIndex; j < 7 + rIndex + i; j++)
                {

                    ushort screenId = (ushort)(pReceive[j++] * 256 + pReceive[j++]);
                    int start = j;
                    while (j < 7 + rIndex + i && pReceive[j] != 0)
                        j++;

                    byte[] textBytes = new byte[j - start];
                    Array.Copy(pReceive, start, textBytes, 0, textBytes.Length);

                    string screenName = Encoding.UTF8.GetString(textBytes);
                    // When an ID repeats, the name from its last entry is kept.
                    if (returnScreens.ContainsKey(screenId))
                        returnScreens.Remove(screenId);
                    returnScreens.Add(screenId, screenName);
                }
            }
            return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
        }



        public static RETURN_CODE lcd_getAllObjects(string screenName, ref byte objectNumbers, ref Dictionary<ushort, string> returnObjects, string ip)
        {
            if (ip != null)
                if (ip.Length == 0)
                    ip = IDT_Device._ip;

            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(),
                ip);

            if (comm == null)
                return RETURN_CODE.UNSUPPORTED_DEVICE_CONNECTION_ERR;

            return IDTech_lcd.classDict(ip).lcd_getAllObjects(screenName, ref objectNumbers, ref returnObjects, ip, comm);
        }

        private RETURN_CODE lcd_getAllObjects(string screenName, ref byte objectNumbers, ref Dictionary<ushort, string> returnObjects, string ip, IDTechComm comm)
        {
            byte[] pReceive = new byte[8192];
            byte[] pSend = new byte[3];


            // A null or empty screenName is rejected with LCD_SCREEN_NAME_ERROR before anything is
            // sent.
            if (screenName == null || screenName.Length == 0)
            {
                return RETURN_CODE.LCD_SCREEN_NAME_ERROR;
            }


            if (pSend.Length < 3) return RETURN_CODE.EMV_PARAMETER_ERR;



            RETURN_CODE ret = comm.executeCommand(pSend, ref pReceive, (IDT_Device.getDebugLevel() > 0), 1000);
            if (ret != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return ret;
            }

            int rIndex = 0;
            if (pReceive.Length > 1)
            {
                if (pReceive[0] == 0x03 || pReceive[1] == 0x04)
                {
                    rIndex = 5;
                }
            }
            if (pReceive != null && pReceive.Length > 2 && pReceive[2 + rIndex] != 0)
            {
                return Common.getIDGError(pReceive[3 + rIndex], pReceive[4 + rIndex]);
            }


            if (pReceive.Length > 4 + rIndex)
            {
                // The object count is read from 4 + rIndex and left unchanged when the reply is
                // too short to hold it.
                objectNumbers = pReceive[4 + rIndex];
            }



            returnObjects = new Dictionary<ushort, string>();
            int total = 0;
            // Parsing starts only when the reply has more than 7 + rIndex bytes. The length is
            // clamped to the buffer size minus 9 + rIndex, which is two bytes less than the clamp
            // in lcd_getAllScreens.
            if (pReceive.Length > 7 + rIndex)
            {
                total = pReceive[5 + rIndex] * 256 + pReceive[6 + rIndex];
                if (total > pReceive.Length - 9 - rIndex)
                    total = pReceive.Length - 9 - rIndex;
                // Entries use the screen-list layout: a 2-byte ID and a NUL-terminated name, with
                // the for-loop's i++ skipping the terminator. When an ID repeats, the last name is
                // kept.
                for (int i = 7 + rIndex; i < 7 + rIndex + total; i++)
                {
                    ushort objectID = (ushort)(pReceive[i++] * 256 + pReceive[i++]);
                    int start = i;
                    while (i < 7 + rIndex + total && pReceive[i] != 0)
                        i++;
                    byte[] textBytes = new byte[i - start];
                    Array.Copy(pReceive, start, textBytes, 0, textBytes.Length);

                    string objectName = Encoding.UTF8.GetString(textBytes);
                    if (returnObjects.ContainsKey(objectID))
                        returnObjects.Remove(objectID);
                    returnObjects.Add(objectID, objectName);
                }
            }
            return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
        }



        public static RETURN_CODE lcd_queryScreenbyName(string screenName, ref byte result, string ip)
        {
            if (ip != null)
                if (ip.Length == 0)
                    ip = IDT_Device._ip;

            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(),
                ip);

            if (comm == null)
                return RETURN_CODE.UNSUPPORTED_DEVICE_CONNECTION_ERR;

            return IDTech_lcd.classDict(ip).lcd_queryScreenbyName(screenName, ref result, ip, comm);
        }

        private RETURN_CODE lcd_queryScreenbyName(string screenName, ref byte result, string ip, IDTechComm comm)
        {
            byte[] pReceive = new byte[30];
            byte[] pSend = new byte[3];


            // The name check happens before the exchange, so an empty name never reaches the
            // device.
            if (screenName == null || screenName.Length == 0)
            {
                return RETURN_CODE.LCD_SCREEN_NAME_ERROR;
            }


            if (pSend.Length < 3) return RETURN_CODE.EMV_PARAMETER_ERR;


            RETURN_CODE ret = comm.executeCommand(pSend, ref pReceive, (IDT_Device.getDebugLevel() > 0), 1000);
            if (ret != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return ret;
            }

            int rIndex = 0;
            if (pReceive.Length > 1)
            {
                if (pReceive[0] == 0x03 || pReceive[1] == 0x04)
                {
                    rIndex = 5;
                }
            }
            if (pReceive != null && pReceive.Length > 2 && pReceive[2 + rIndex] != 0)
            {
                return Common.getIDGError(pReceive[3 + rIndex], pReceive[4 + rIndex]);
            }


            if (pReceive.Length > 4 + rIndex)
            {
                // The single result byte sits at 4 + rIndex. A reply too short to hold it leaves
                // result as the caller passed it.
                result = pReceive[4 + rIndex];
            }

            return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
        }


        public static RETURN_CODE lcd_queryObjectbyName(string screenName, ref byte objectNumbers, ref List<string> returnItems, string ip)
        {
            if (ip != null)
                if (ip.Length == 0)
                    ip = IDT_Device._ip;

            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(),
                ip);

            if (comm == null)
                return RETURN_CODE.UNSUPPORTED_DEVICE_CONNECTION_ERR;

            return IDTech_lcd.classDict(ip).lcd_queryObjectbyName(screenName, ref objectNumbers, ref returnItems, ip, comm);
        }

        private RETURN_CODE lcd_queryObjectbyName(string screenName, ref byte objectNumbers, ref List<string> returnItems, string ip, IDTechComm comm)
        {
            byte[] pReceive = new byte[500];
            byte[] pSend = new byte[3];


            // As in the other by-name queries, a null or empty screenName is refused with
            // LCD_SCREEN_NAME_ERROR.
            if (screenName == null || screenName.Length == 0)
            {
                return RETURN_CODE.LCD_SCREEN_NAME_ERROR;
            }


            if (pSend.Length < 3) return RETURN_CODE.EMV_PARAMETER_ERR;


            RETURN_CODE ret = comm.executeCommand(pSend, ref pReceive, (IDT_Device.getDebugLevel() > 0), 1000);
            if (ret != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return ret;
            }

            int rIndex = 0;
            if (pReceive.Length > 1)
            {
                if (pReceive[0] == 0x03 || pReceive[1] == 0x04)
                {
                    rIndex = 5;
                }
            }
            if (pReceive != null && pReceive.Length > 2 && pReceive[2 + rIndex] != 0)
            {
                return Common.getIDGError(pReceive[3 + rIndex], pReceive[4 + rIndex]);
            }


            if (pReceive.Length > 4 + rIndex)
            {
                objectNumbers = pReceive[4 + rIndex];
            }



            // The list is rebuilt on each successful call, so returnItems holds only the entries
            // from this reply.
            returnItems = new List<string>();
            int total = 0;
            if (pReceive.Length > 7 + rIndex)
            {
                total = pReceive[5 + rIndex] * 256 + pReceive[6 + rIndex];
                // The clamp keeps the walk inside the buffer, as in lcd_getAllScreens.
                if (total > pReceive.Length - 7 - rIndex)
                    total = pReceive.Length - 7 - rIndex;
                // Entries here are bare NUL-terminated strings with no ID, decoded as UTF-8 and
                // appended in reply order. With total 7 and the bytes O, K, NUL, B, T, N, NUL,
                // returnItems becomes OK and BTN, and two adjacent NULs add an empty string.
                for (int i = 7 + rIndex; i < 7 + rIndex + total; i++)
                {

                    int start = i;
                    while (i < 7 + rIndex + total && pReceive[i] != 0)
                        i++;
                    byte[] textBytes = new byte[i - start];
                    Array.Copy(pReceive, start, textBytes, 0, textBytes.Length);

                    string objectName = Encoding.UTF8.GetString(textBytes);
                    returnItems.Add(objectName);
                }
            }
            return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
        }


        public static RETURN_CODE lcd_queryScreenbyID(ushort screenID, ref byte result, ref string screenName, string ip)
        {
            if (ip != null)
                if (ip.Length == 0)
                    ip = IDT_Device._ip;

            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(),
                ip);

            if (comm == null)
                return RETURN_CODE.UNSUPPORTED_DEVICE_CONNECTION_ERR;

            return IDTech_lcd.classDict(ip).lcd_queryScreenbyID(screenID, ref result, ref screenName, ip, comm);
        }

        private RETURN_CODE lcd_queryScreenbyID(ushort screenID, ref byte result, ref string screenName, string ip, IDTechComm comm)
        {
            byte[] pReceive = new byte[30];
            byte[] pSend = new byte[3];

            // Unlike the by-name queries, no argument check comes before the exchange, and
            // screenID goes into no check.
            RETURN_CODE ret = comm.executeCommand(pSend, ref pReceive, (IDT_Device.getDebugLevel() > 0), 1000);
            if (ret != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return ret;
            }

            int rIndex = 0;
            if (pReceive.Length > 1 && (pReceive[0] == 0x03 || pReceive[1] == 0x04))
            {
                rIndex = 5;
            }
            // The status check runs only when the reply is long enough to hold both error bytes. A
            // shorter reply skips it and continues as success.
            if (pReceive.Length > 4 + rIndex && pReceive[2 + rIndex] != 0)
            {
                return Common.getIDGError(pReceive[3 + rIndex], pReceive[4 + rIndex]);
            }

            if (pReceive.Length > 4 + rIndex)
            {
                result = pReceive[4 + rIndex];
            }
            // The screen's NUL-terminated name follows the result byte.
            int start = 5 + rIndex, end = start;
            // The scan stops at the first NUL or at the end of the buffer, so an unterminated name
            // runs to the last byte.
            while (end < pReceive.Length && pReceive[end] != 0)
                end++;
            // When no bytes come before the NUL, screenName is set to an empty string rather than
            // left unchanged.
            screenName = start < end ? Encoding.UTF8.GetString(pReceive, start, end - start) : "";

            return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
        }
    }//end of class
}//end of namespace
