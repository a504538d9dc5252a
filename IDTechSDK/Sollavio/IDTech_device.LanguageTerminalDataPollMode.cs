/*
 * Sends reader commands through IDTechComm.sendCommand and decodes the replies for the language,
 * transaction ArmorID, terminal-data TLV and poll-mode settings. Every method here follows one
 * reply path, except that device_setPollMode skips the first step. A failed transport code is
 * returned, and a six-byte reply with zero at index 5 is a bare success. Later indexes shift by
 * one when a line feed sits in the last two bytes, and a nonzero status is mapped through
 * getIDGError. The get methods then read a two-byte big-endian length and copy that many payload
 * bytes. device_setPollMode calls device_getPollMode first, then may update the comm object's
 * autoPoll flag and wait.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using IDTech;
using IDTechSDK;
using IDTechPKI;
using System.IO.Ports;

namespace Sollavio
{
    partial class IDTech_device
    {
        /// <summary>
        /// Passed to every sendCommand and processTLVUnencrypted call in these methods; being
        /// static, one value is shared by all callers.
        /// </summary>
        private static bool debug = false;

        #region Device Only

        /// <summary>
        /// Sets the device language to English or Spanish
        /// </summary>
        /// <param name="val">0: English, 1: Spanish</param>
        /// <returns>IDTechSDK.RETURN_CODE</returns>
        public static IDTechSDK.RETURN_CODE device_setLanguage(int val)
        {
            // Only 0 through 31 pass; for example 32 or -1 returns COMMAND_ERROR before anything
            // is sent.
            if ((val < 0) || (val > 31))
            {
                return RETURN_CODE.COMMAND_ERROR;
            }

            // Passed by ref to sendCommand, so the length tests below apply to the array left in
            // response after the call, not to this five-byte one.
            var response = new byte[5];
            byte[] command = new byte[256];

            if (command.Length < 5)
            {
                return RETURN_CODE.COMMAND_ERROR;
            }

            // A transport failure is returned as is, with no reply parsing.
            RETURN_CODE errorCode = IDTechComm.sendCommand(command, ref response, IDTech_device.debug, "");
            if (errorCode != RETURN_CODE.OK)
            {
                return errorCode;
            }

            // A six-byte reply with zero at index 5 is a plain acknowledgement carrying no data.
            if (response.Length == 6 && response[5] == 0)
            {
                return RETURN_CODE.OK;
            }

            int responseOffset = 0;
            // check for line feeds and remove them if encountered
            if (response.Length > 6)
            {
                // Nothing is actually stripped; the offset is added to later indexes instead.
                // Example: a nine-byte reply ending in LF gives offset 1, so status is read at
                // index 6 instead of 5.
                if (response[response.Length - 2] == ASCII.LF || response[response.Length - 1] == ASCII.LF)
                {
                    responseOffset = 1;
                }
            }

            // check for device error response
            if (response != null && response.Length > 6 && response[5 + responseOffset] != 0x00)
            {
                // Status is tested at index 5 plus offset, but getIDGError receives the unshifted
                // byte 5 and byte 6 plus offset.
                return IDTechSDK.Common.getIDGError(response[5], response[6 + responseOffset]);
            }

            // Reaching here means the transport succeeded and no device status was set, so this is
            // OK.
            return errorCode;
        }

        /// <summary>
        /// Gets Transaction ArmorID from the device
        /// </summary>
        /// <param name="TID">A reference to a string to hold the 13 or 14-character Armor ID</param>
        /// <returns>IDTechSDK.RETURN_CODE</returns>
        public static IDTechSDK.RETURN_CODE device_getTransArmorID(ref string TID)
        {
            var response = new byte[256];
            byte[] command = new byte[256];

            if (command.Length < 5)
            {
                return RETURN_CODE.COMMAND_ERROR;
            }

            RETURN_CODE errorCode = IDTechComm.sendCommand(command, ref response, IDTech_device.debug, "");
            if (errorCode != RETURN_CODE.OK)
            {
                return errorCode;
            }

            // On a bare acknowledgement TID is left as the caller passed it.
            if (response.Length == 6 && response[5] == 0)
            {
                return RETURN_CODE.OK;
            }

            int responseOffset = 0;
            // check for line feeds and remove them if encountered
            if (response.Length > 6)
            {
                if (response[response.Length - 2] == ASCII.LF || response[response.Length - 1] == ASCII.LF)
                {
                    responseOffset = 1;
                }
            }

            // test for device error
            if (response[6 + responseOffset] != 0x00)
            {
                // Here status is read at index 6 plus offset with no length guard, so a reply
                // shorter than 7 bytes raises IndexOutOfRangeException rather than returning a
                // code.
                return IDTechSDK.Common.getIDGError(response[5], response[6 + responseOffset]);
            }

            // Payload length is big-endian from bytes 8 and 9 plus offset, with data starting at
            // 10 plus offset. Example: 0x00 0x0E gives 14 bytes, a 14-character ID.
            byte[] responseBytes = new byte[response[8 + responseOffset] * 256 + response[9 + responseOffset]];
            Array.Copy(response, 10 + responseOffset, responseBytes, 0, responseBytes.Length);

            // TID is assigned only on this path; every earlier return leaves it unchanged.
            TID = System.Text.Encoding.ASCII.GetString(responseBytes);

            return errorCode;
        }

        /// <summary>
        /// Sends the Terminal Data TLV to the device.  The device does not validate the data and will return an error is the format is incorrect.
        /// </summary>
        /// <param name="tlv">The byte array containing the TLV data</param>
        /// <returns>IDTechSDK.RETURN_CODE</returns>
        public static IDTechSDK.RETURN_CODE device_setTerminalData(byte[] tlv)
        {
            // Null or empty input returns COMMAND_ERROR without touching the device.
            if (tlv == null)
            {
                return RETURN_CODE.COMMAND_ERROR;
            }
            if (tlv.Length == 0)
            {
                return RETURN_CODE.COMMAND_ERROR;
            }
            var response = new byte[5];
            byte[] command = new byte[2048];

            // The TLV is parsed only to confirm it yields at least one tag; the raw tlv bytes, not
            // the parsed dictionary, are what get sent.
            Dictionary<string, string> tagsFound = IDTechSDK.Common.processTLVUnencrypted(tlv, IDTech_device.debug);

            if (tagsFound == null)
            {
                return RETURN_CODE.COMMAND_ERROR;
            }
            if (tagsFound.Count == 0)
            {
                return RETURN_CODE.COMMAND_ERROR;
            }
            // Replaces the 2048-byte array allocated above with the built SET_TERMINAL_DATA
            // command.
            command = IDTechSDK.Common.grsiP2Command(IDG_COMMAND.SET_COMMAND, IDG_P2_COMMAND.SET_TERMINAL_DATA, tlv);

            // A built command shorter than 7 bytes is treated as a failed build and nothing is
            // sent.
            if (command.Length < 7)
            {
                return RETURN_CODE.COMMAND_ERROR;
            }

            RETURN_CODE errorCode = IDTechComm.sendCommand(command, ref response, IDTech_device.debug, "");
            if (errorCode != RETURN_CODE.OK)
            {
                return errorCode;
            }

            if (response.Length == 6 && response[5] == 0)
            {
                return RETURN_CODE.OK;
            }

            int responseOffset = 0;
            // check for line feeds and remove them if encountered
            if (response.Length > 6)
            {
                if (response[response.Length - 2] == ASCII.LF || response[response.Length - 1] == ASCII.LF)
                {
                    responseOffset = 1;
                }
            }

            // check for device error response
            if (response != null && response.Length > 6 && response[5 + responseOffset] != 0x00)
            {
                return IDTechSDK.Common.getIDGError(response[5], response[6 + responseOffset]);
            }

            return errorCode;
        }

        /// <summary>
        /// Retrieves the terminal data from the device TLV containing Terminal Data, such as Encryption, MSR Type, Armor, etc. (See documentation)
        /// </summary>
        /// <param name="tlv">The byte array to return the TLV data</param>
        /// <returns>IDTechSDK.RETURN_CODE</returns>
        public static IDTechSDK.RETURN_CODE device_retrieveTerminalData(ref byte[] tlv)
        {
            var response = new byte[512];
            byte[] command = new byte[512];
            // The GET_TERMINAL_DATA request carries no payload; the built array replaces the
            // 512-byte allocation.
            command = IDTechSDK.Common.grsiP2Command(IDG_COMMAND.GET_COMMAND, IDG_P2_COMMAND.GET_TERMINAL_DATA);

            if (command.Length < 7)
            {
                return RETURN_CODE.COMMAND_ERROR;
            }

            RETURN_CODE errorCode = IDTechComm.sendCommand(command, ref response, IDTech_device.debug, "");
            if (errorCode != RETURN_CODE.OK)
            {
                return errorCode;
            }

            // A bare acknowledgement returns OK with tlv left as the caller passed it.
            if (response.Length == 6 && response[5] == 0)
            {
                return RETURN_CODE.OK;
            }

            int responseOffset = 0;
            // check for line feeds and remove them if encountered
            if (response.Length > 6)
            {
                if (response[response.Length - 2] == ASCII.LF || response[response.Length - 1] == ASCII.LF)
                {
                    responseOffset = 1;
                }
            }

            // test for device error
            if (response[6 + responseOffset] != 0x00)
            {
                return IDTechSDK.Common.getIDGError(response[5], response[6 + responseOffset]);
            }

            // Length here is big-endian from bytes 7 (high) and 8 (low) plus offset, with data
            // from 9 plus offset, one position earlier than in device_getTransArmorID. Example:
            // 0x01 0x20 gives 288 bytes; Array.Copy throws if the reply holds fewer.
            tlv = new byte[response[8 + responseOffset] + response[7 + responseOffset] * 256];
            Array.Copy(response, 9 + responseOffset, tlv, 0, tlv.Length);

            return errorCode;
        }

        /// <summary>
        /// This function sets the state of the reader to allow transactions or force cards to be removed from the device
        /// </summary>
        /// <param name="mode">0x00 = transactions enabled.  0x01 = poll for card enabled</param>
        /// <returns>IDTechSDK.RETURN_CODE</returns>
        public static IDTechSDK.RETURN_CODE device_setPollMode(byte mode)
        {
            var response = new byte[5];
            byte[] command = new byte[256];
            bool pause = false;
            byte oldMode = 0x00;
            // Reads the current mode so the direction of change is known; device_getPollMode
            // assigns mode only on a full reply, so on any failure oldMode stays 0.
            RETURN_CODE rc = device_getPollMode(ref oldMode);

            // pause becomes true only when the mode flips between zero and nonzero. Example: old 1
            // to new 0 pauses, old 0 to new 2 pauses, old 1 to new 3 does not.
            if (mode < 0x01)
            {
                if (oldMode > 0x00)
                {
                    pause = true;
                }
            }

            if (mode > 0x00 && oldMode < 0x01)
            {
                pause = true;
            }

            // The new mode is sent as a one-byte payload.
            byte[] data = { mode };
            command = IDTechSDK.Common.grsiP2Command(IDG_COMMAND.SET_COMMAND, IDG_P2_COMMAND.SET_POLL_MODE, data);

            if (command.Length < 7)
            {
                return RETURN_CODE.COMMAND_ERROR;
            }

            // Parsing below runs on whatever reply is present, whatever sendCommand returned;
            // errorCode is what reaches the end unless a status check returns first.
            RETURN_CODE errorCode = IDTechComm.sendCommand(command, ref response, IDTech_device.debug, "");
            int responseOffset = 0;

            // test for device error
            if (response.Length == 6 && response[5] == 0)
            {
                // This early return also skips the autoPoll update and the delay below.
                return RETURN_CODE.OK;
            }

            if (response.Length > 6)
            {
                if (response[response.Length - 2] == ASCII.LF || response[response.Length - 1] == ASCII.LF)
                {
                    responseOffset = 1;
                }
            }

            if (response != null && response.Length > 6 && response[5 + responseOffset] != 0x00)
            {
                return IDTechSDK.Common.getIDGError(response[5], response[6 + responseOffset]);
            }

            // Looks up the comm object for the current device type and connection with an empty
            // ip; if none is found, only the delay step applies.
            IDTechSDK.IDTechComm commObject = IDTechSDK.Profile.getComm(IDTechSDK.IDT_Device.getDeviceType(), IDTechSDK.IDT_Device.getConnectionType(), "");
            if (commObject != null)
            {
                // In burst mode, when autoPoll already matches the request (true with mode 1,
                // false with mode 0), listening is paused and resumed around rewriting the same
                // value, and the method returns without the delay.
                if (commObject.burstMode)
                {
                    if (commObject.autoPoll && mode == 1)
                    {
                        IDTechSDK.Profile.pauseListen(commObject);
                        commObject.autoPoll = true;
                        IDTechSDK.Profile.resumeListen(commObject);
                        return errorCode;
                    }
                }

                if (commObject.burstMode)
                {
                    if (!commObject.autoPoll && mode == 0)
                    {
                        IDTechSDK.Profile.pauseListen(commObject);
                        commObject.autoPoll = false;
                        IDTechSDK.Profile.resumeListen(commObject);
                        return errorCode;
                    }
                }

                // Outside those cases any nonzero mode sets autoPoll true. Example: mode 2 is not
                // caught by the burst checks above, which test for exactly 1, and lands here.
                if (mode == 0)
                {
                    commObject.autoPoll = false;
                }
                else
                {
                    commObject.autoPoll = true;
                }
            }

            // Two 1000 ms pauses, about two seconds in all, run only when the mode changed
            // relative to oldMode.
            if (pause)
            {
                for (int i = 0; i < 2; i++)
                {
                    IDTechSDK.Common.pause(1000);
                }
            }

            return errorCode;
        }

        /// <summary>
        /// This gets the current polling mode from the device
        /// </summary>
        /// <param name="mode">Reference to a byte to obtain the current status of the device polling mode</param>
        /// <returns> IDTechSDK.RETURN_CODE </returns>
        public static IDTechSDK.RETURN_CODE device_getPollMode(ref byte mode)
        {
            var response = new byte[512];
            byte[] command = new byte[512];
            command = IDTechSDK.Common.grsiP2Command(IDG_COMMAND.GET_COMMAND, IDG_P2_COMMAND.GET_POLL_MODE);

            if (command.Length < 7)
            {
                return RETURN_CODE.COMMAND_ERROR;
            }

            RETURN_CODE errorCode = IDTechComm.sendCommand(command, ref response, IDTech_device.debug, "");
            if (errorCode != RETURN_CODE.OK)
            {
                return errorCode;
            }

            // A bare acknowledgement leaves mode unchanged.
            if (response.Length == 6 && response[5] == 0)
            {
                return RETURN_CODE.OK;
            }

            int responseOffset = 0;
            // check for line feeds and remove them if encountered
            if (response.Length > 6)
            {
                if (response[response.Length - 2] == ASCII.LF || response[response.Length - 1] == ASCII.LF)
                {
                    responseOffset = 1;
                }
            }

            // check for device error response
            if (response[6 + responseOffset] != 0x00)
            {
                return IDTechSDK.Common.getIDGError(response[5], response[6 + responseOffset]);
            }

            // Same big-endian length at bytes 7 and 8 as device_retrieveTerminalData; the copied
            // payload is itself parsed as TLV.
            byte[] responseBytes = new byte[response[8 + responseOffset] + response[7 + responseOffset] * 256];
            Array.Copy(response, 9 + responseOffset, responseBytes, 0, responseBytes.Length);
            Dictionary<string, string> tagsFound = IDTechSDK.Common.processTLVUnencrypted(responseBytes, IDTech_device.debug);
            // A reply without the poll-mode tag returns TLV_PARSE_ERROR and leaves mode unchanged.
            if (!tagsFound.ContainsKey(CommandData.TAG_POLL_MODE))
            {
                return RETURN_CODE.TLV_PARSE_ERROR;
            }
            string modeString = tagsFound[CommandData.TAG_POLL_MODE];
            // The tag value is a string of two characters per byte, so only a two-character value,
            // one byte, is accepted; getByteArray converts it and its first byte becomes mode.
            if (modeString.Length != 1 * 2)
            {
                return RETURN_CODE.TLV_PARSE_ERROR;
            }
            byte[] modeBytes = IDTechSDK.Common.getByteArray(modeString);
            mode = modeBytes[0];

            return errorCode;
        }
        #endregion
    }
}
//namespace Sollavio
