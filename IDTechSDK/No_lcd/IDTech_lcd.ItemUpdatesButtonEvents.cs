/*
 * Provides static LCD calls that each resolve a target IP, get an IDTechComm from Profile, and
 * hand off to the IDTech_lcd instance that classDict returns for that IP. Each instance method
 * sends one ID_AUTOMATION_COMMAND through executeCommand, with the Crypto encryption setting, and
 * reads the reply the same way. An optional 0x9f 0x81 prefix shifts every index by one, and a
 * nonzero status byte is turned into a device error by Common.getIDGError. Removing an item also
 * clears the comm's button and ten-key entries. The button-event call additionally parses screen
 * and object IDs, names and a long-press flag out of the reply.
 */
using System;
using IDTechSDK;

namespace No_lcd
{
    partial class IDTech_lcd
    {
        /// <summary>
        /// Byte widths used only to step through the button-event reply: one for a single byte, two
        /// for a big-endian 16-bit field.
        /// </summary>
        private const int U_INT8_BYTE_LEN = 1, U_INT16_BYTE_LEN = 2;
        public static RETURN_CODE lcd_updateLabel
          (string screenName, string objectName
          , string label
          , string ip = "")
        {

            // An empty IP falls back to the device's current IP, while a null IP is passed on to
            // getComm and classDict as is.
            if (ip != null && ip.Length == 0)
            { ip = IDT_Device._ip; }

            // The connection is looked up by device type, connection type and IP; a null result
            // ends the call with RETURN_CODE_DO_FAIL before any instance is reached.
            IDTechComm comm = Profile.getComm(
              IDT_Device.getDeviceType()
              , IDT_Device.getConnectionType()
              , ip);

            if (comm == null)
            {
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            }
            // classDict maps the IP to its own instance, so the command and its reply are handled
            // per device address.
            return classDict(ip).lcd_updateLabel(screenName, objectName, label, ip, comm);
        }
        private RETURN_CODE lcd_updateLabel(string screenName, string objectName, string label, string ip, IDTechComm comm)
        {
            // An empty or null label is rejected with ERR_LCD_LABEL_LENGTH before anything is sent
            // to the device.
            if (label == null || label.Length == 0)
            {
                return RETURN_CODE.ERR_LCD_LABEL_LENGTH;//LABEL_LENGTH_BAD 
            }
            byte[] inTLVByteArr = new byte[0];
            // The buffer length is LCD_CMD_LEN + TLV_BYTEARR_LEN_LEN + 2 + MAX_SCREEN_NAME_LENGTH
            // + MAX_OBJ_NAME_LENGTH + MAX_BYTE_ARR_LEN + 1, all taken from LCDCommands.
            byte[] cmdBuffer = new byte[LCDCommands.LCD_CMD_LEN
                + LCDCommands.TLV_BYTEARR_LEN_LEN
                + 2
                + LCDCommands.MAX_SCREEN_NAME_LENGTH
                + LCDCommands.MAX_OBJ_NAME_LENGTH
                + LCDCommands.MAX_BYTE_ARR_LEN
                + 1];
            if (cmdBuffer.Length < 7)
            {
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            }
            // executeCommand replaces inTLVByteArr through ref; any non-OK code is returned to the
            // caller unchanged and the reply is not inspected.
            RETURN_CODE retCode = comm.executeCommand(cmdBuffer, ref inTLVByteArr, Crypto.useEncryption()
              , ID_AUTOMATION_COMMAND.LCD_UPDATE_LABEL);
            if (retCode != RETURN_CODE.RETURN_CODE_OK)
                return retCode;

            int offset = 0;
            // A reply whose first two bytes are 0x9f 0x81 carries one extra length byte, so every
            // following index moves up by one.
            if (inTLVByteArr.Length > 2)
            {
                if (inTLVByteArr[0] == 0x9f && inTLVByteArr[1] == 0x81)
                {//TLV_HEADER_1 length is more than 256
                    offset = 1;
                }
            }
            // The status byte sits right after the two-byte field, at index 2 + offset; for a
            // reply {0x00, 0x05, 0x01} the status is 1 and getIDGError(0x00, 0x05) is returned.
            // Replies too short to hold a status byte count as success.
            if (inTLVByteArr != null && inTLVByteArr.Length > 2 + offset
            && inTLVByteArr[2 + offset] != 0)
            {//(Data[0] << 8 | Data[1]) == Length
                return Common.getIDGError(inTLVByteArr[0+ offset], inTLVByteArr[1+ offset]); // Device Errors
            }

            return RETURN_CODE.RETURN_CODE_OK;
        }

        public static RETURN_CODE lcd_updateColor
          (string screenName, string objectName
          , byte[] color
          , string ip = "")
        {

            if (ip != null && ip.Length == 0)
            { ip = IDT_Device._ip; }

            IDTechComm comm = Profile.getComm(
              IDT_Device.getDeviceType()
              , IDT_Device.getConnectionType()
              , ip);

            if (comm == null)
            {
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            }
            return classDict(ip).lcd_updateColor(screenName, objectName, color, ip, comm);
        }
        private RETURN_CODE lcd_updateColor(string screenName, string objectName
          , byte[] color, string ip, IDTechComm comm)
        {
            // Color must be exactly four bytes; any other length, or null, gives
            // ERR_INVALID_ARGUMENT without contacting the device.
            if (color == null || color.Length != 4
            )
            {
                return RETURN_CODE.ERR_INVALID_ARGUMENT;
            }

            byte[] inTLVByteArr = new byte[0];
            // Sized like the label buffer, except that the fixed field is 4 bytes instead of 2.
            byte[] cmdBuffer = new byte[LCDCommands.LCD_CMD_LEN
                + LCDCommands.TLV_BYTEARR_LEN_LEN
                + 4
                + LCDCommands.MAX_SCREEN_NAME_LENGTH
                + LCDCommands.MAX_OBJ_NAME_LENGTH
                + LCDCommands.MAX_BYTE_ARR_LEN
                + 1];
            if (cmdBuffer.Length < 9)
            {
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            }
            RETURN_CODE retCode = comm.executeCommand(cmdBuffer, ref inTLVByteArr, Crypto.useEncryption()
              , ID_AUTOMATION_COMMAND.LCD_UPDATE_COLOR);
            if (retCode != RETURN_CODE.RETURN_CODE_OK)
                return retCode;

            int offset = 0;
            // Same prefix and status handling as lcd_updateLabel.
            if (inTLVByteArr.Length > 2)
            {
                if (inTLVByteArr[0] == 0x9f && inTLVByteArr[1] == 0x81)
                {//TLV_HEADER_1 length is more than 256
                    offset = 1;
                }
            }
            if (inTLVByteArr != null && inTLVByteArr.Length > 2 + offset
            && inTLVByteArr[2 + offset] != 0)
            {//(Data[0] << 8 | Data[1]) == Length
                return Common.getIDGError(inTLVByteArr[0+ offset], inTLVByteArr[1+ offset]); // Device Errors
            }

            return RETURN_CODE.RETURN_CODE_OK;
        }


        public static RETURN_CODE lcd_updatePosition
          (string screenName, string objectName
          , byte alignment
          , ushort new_xCord, ushort new_yCord
          , string ip = "")
        {

            if (ip != null && ip.Length == 0)
            { ip = IDT_Device._ip; }

            IDTechComm comm = Profile.getComm(
              IDT_Device.getDeviceType()
              , IDT_Device.getConnectionType()
              , ip);

            if (comm == null)
            {
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            }
            return classDict(ip).lcd_updatePosition(screenName, objectName, alignment, new_xCord, new_yCord, ip, comm);
        }
        private RETURN_CODE lcd_updatePosition(string screenName, string objectName
          , byte alignment
          , ushort new_xCord, ushort new_yCord
          , string ip, IDTechComm comm)
        {
            // Alignment must be 0 or 1, and the coordinates are checked below as inclusive ranges,
            // x 0..242 and y 0..315; values such as x = 243 are rejected before sending.
            if (alignment < 0 || alignment > 1)
            {
                return RETURN_CODE.ERR_INVALID_ARGUMENT;
            }

            if (new_xCord < 0 || new_xCord > 242)
            {//xCord Cannot be less than 0 or more than 242
                return RETURN_CODE.ERR_INVALID_ARGUMENT;
            }

            if (new_yCord < 0 || new_yCord > 315)
            {//yCord Cannot be less than 0 or more than 315
                return RETURN_CODE.ERR_INVALID_ARGUMENT;
            }
            byte[] inTLVByteArr = new byte[0];
            byte[] cmdBuffer = new byte[LCDCommands.LCD_CMD_LEN
                + LCDCommands.TLV_BYTEARR_LEN_LEN
                + 4
                + LCDCommands.MAX_SCREEN_NAME_LENGTH
                + LCDCommands.MAX_OBJ_NAME_LENGTH
                + LCDCommands.MAX_BYTE_ARR_LEN
                + 1];
            if (cmdBuffer.Length < 7)
            {
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            }
            // Position updates go out as LCD_UPDATE_POSITION and are read with the same prefix and
            // status logic as the other update calls.
            RETURN_CODE retCode = comm.executeCommand(cmdBuffer, ref inTLVByteArr, Crypto.useEncryption()
              , ID_AUTOMATION_COMMAND.LCD_UPDATE_POSITION);
            if (retCode != RETURN_CODE.RETURN_CODE_OK)
                return retCode;

            int offset = 0;
            if (inTLVByteArr.Length > 2)
            {
                if (inTLVByteArr[0] == 0x9f && inTLVByteArr[1] == 0x81)
                {//TLV_HEADER_1 length is more than 256
                    offset = 1;
                }
            }
            if (inTLVByteArr != null && inTLVByteArr.Length > 2 + offset
            && inTLVByteArr[2 + offset] != 0)
            {//(Data[0] << 8 | Data[1]) == Length
                return Common.getIDGError(inTLVByteArr[0 + offset], inTLVByteArr[1 + offset]); // Device Errors
            }

            return RETURN_CODE.RETURN_CODE_OK;
        }

        public static RETURN_CODE lcd_removeItem
          (string screenName, string objectName
          , string ip = "")
        {
            if (ip != null && ip.Length == 0)
            { ip = IDT_Device._ip; }

            IDTechComm comm = Profile.getComm(
              IDT_Device.getDeviceType()
              , IDT_Device.getConnectionType()
              , ip);

            if (comm == null)
            {
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            }
            return classDict(ip).lcd_removeItem(screenName, objectName, ip, comm);
        }
        private RETURN_CODE lcd_removeItem(string screenName, string objectName
          , string ip, IDTechComm comm)
        {
            byte[] inTLVByteArr = new byte[0];
            // This buffer has no fixed-size field, only the command, length and maximum name and
            // data lengths plus one byte.
            byte[] cmdBuffer = new byte[LCDCommands.LCD_CMD_LEN
                + LCDCommands.TLV_BYTEARR_LEN_LEN
                + LCDCommands.MAX_SCREEN_NAME_LENGTH
                + LCDCommands.MAX_OBJ_NAME_LENGTH
                + LCDCommands.MAX_BYTE_ARR_LEN
                + 1];
            if (cmdBuffer.Length < 6)
            {
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            }
            RETURN_CODE retCode = comm.executeCommand(cmdBuffer, ref inTLVByteArr, Crypto.useEncryption()
              , ID_AUTOMATION_COMMAND.LCD_REMOVE);
            if (retCode != RETURN_CODE.RETURN_CODE_OK)
                return retCode;

            int offset = 0;
            if (inTLVByteArr.Length > 2)
            {
                if (inTLVByteArr[0] == 0x9f && inTLVByteArr[1] == 0x81)
                {//TLV_HEADER_1 length is more than 256
                    offset = 1;
                }
            }
            if (inTLVByteArr != null && inTLVByteArr.Length > 2 + offset
            && inTLVByteArr[2 + offset] != 0)
            {//(Data[0] << 8 | Data[1]) == Length
                return Common.getIDGError(inTLVByteArr[0 + offset], inTLVByteArr[1 + offset]); // Device Errors
            }
            // The local dictionaries are cleared only after the device reports success; the button
            // key is the plain concatenation, so "Main" + "OK" removes "MainOK", and the ten-key
            // entry is keyed by screen name alone.
            comm.removeButtonFromDict(screenName + objectName);
            comm.removeTenKeyFromDict(screenName);

            return RETURN_CODE.RETURN_CODE_OK;
        }


        //ONBUTTON COMMANDS

        public static RETURN_CODE lcd_getButtonEvent
          (ref ushort screenID, ref ushort objectID
          , ref string screenName, ref string objectName
          , ref Boolean isLongPress
          , string ip = "")
        {
            if (ip != null && ip.Length == 0)
            { ip = IDT_Device._ip; }

            IDTechComm comm = Profile.getComm(
              IDT_Device.getDeviceType()
              , IDT_Device.getConnectionType()
              , ip);

            if (comm == null)
            {
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            }
            return classDict(ip).lcd_getButtonEvent(ref screenID, ref objectID, ref screenName, ref objectName, ref isLongPress, ip, comm);
        }
        /// <summary>
        /// The reply is read as a two-byte field and a status byte, then screen ID, object ID, a
        /// name-length field, and two zero-terminated names, with a long-press flag in the last
        /// byte.
        /// </summary>
        private RETURN_CODE lcd_getButtonEvent
          (ref ushort screenID, ref ushort objectID
          , ref string screenName, ref string objectName
          , ref Boolean isLongPress
          , string ip, IDTechComm comm)
        {
            Boolean useEnc = Crypto.useEncryption();
            byte[] outBytes = new byte[0];
            byte[] cmdBuffer = new byte[LCDCommands.LCD_CMD_LEN
                + LCDCommands.TLV_BYTEARR_LEN_LEN
                + 1];

            if (cmdBuffer.Length < 4)
            {
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            }
            RETURN_CODE retCode = comm.executeCommand(cmdBuffer, ref outBytes, useEnc, ID_AUTOMATION_COMMAND.LCD_LAST_ID);
            if (retCode != RETURN_CODE.RETURN_CODE_OK)
                return retCode;
            // An exact three-byte reply with a zero status means no button event has been
            // recorded; this is checked before the prefix offset is considered.
            if (outBytes.Length == 3 && outBytes[2] == 0)
            {
                return RETURN_CODE.RETURN_CODE_NO_LAST_ID;
            }

            int offset = 0;
            if (outBytes.Length > 2)
            {
                if (outBytes[0] == 0x9f && outBytes[1] == 0x81)
                {//TLV_HEADER_1 length is more than 256
                    offset = 1;
                }
            }
            if (outBytes.Length > 2 + offset && outBytes[2 + offset] != 0)
            {//(Data[0] << 8 | Data[1]) == Length
                return Common.getIDGError(outBytes[0 + offset], outBytes[1 + offset]); // Device Errors
            }
            // After this step, 2 + offset points at the first data byte; with no 0x9f 0x81 prefix,
            // data starts at index 3.
            offset++; // the event's data follows the status byte

            // The reply must exceed 2 + offset + 5 bytes, for example more than 8 bytes when
            // offset is 1; shorter replies leave every ref output untouched and still return OK.
            if (outBytes.Length > 2 + offset + (2 * U_INT16_BYTE_LEN) + U_INT8_BYTE_LEN)
            {
                // Both IDs are big-endian: bytes 0x00 0x02 give screenID 2, and objectID is read
                // from the next two bytes.
                screenID = (ushort)(outBytes[2 + offset] * 256 + outBytes[2 + offset + U_INT8_BYTE_LEN]);
                objectID = (ushort)(outBytes[2 + offset + U_INT16_BYTE_LEN] * 256 + outBytes[2 + offset + U_INT16_BYTE_LEN + U_INT8_BYTE_LEN]);

                // 0xFF 0xFF in the field after the IDs marks a disconnect event, and both names
                // are returned empty.
                if (outBytes[2 + offset + U_INT16_BYTE_LEN + U_INT16_BYTE_LEN] == 0xff
                && outBytes[2 + offset + U_INT16_BYTE_LEN + U_INT16_BYTE_LEN + 1] == 0xff)// (data[4]==disconnect && data[5]==disconnect)
                {
                    screenName = "";
                    objectName = "";
                }
                else
                {
                    // Otherwise the same two bytes form a big-endian name length, which bounds the
                    // scan of each name.
                    int nameLength = outBytes[2 + offset + (2 * U_INT16_BYTE_LEN)] * 256
                        + outBytes[2 + offset + (2 * U_INT16_BYTE_LEN) + U_INT8_BYTE_LEN];
                    // Names start after the three 16-bit fields; with offset 1, that is index 9.
                    int indexOne = 2 + offset + 3 * U_INT16_BYTE_LEN;
                    if (indexOne >= outBytes.Length)
                    {
                        return RETURN_CODE.RETURN_CODE_DO_FAIL;
                    }
                    // The empty loop advances to the end of the reply, to a zero terminator, or
                    // past nameLength bytes, whichever comes first.
                    for (; indexOne < outBytes.Length
                         && outBytes[indexOne] != 0
                         && indexOne <= 2 + offset + 3 * U_INT16_BYTE_LEN + nameLength;
                         indexOne += U_INT8_BYTE_LEN) ;
                    // The screen name is every byte scanned before the stop point, decoded as
                    // UTF-8.
                    byte[] screenNameBytes = new byte[indexOne - (2 + offset + 3 * U_INT16_BYTE_LEN)];
                    System.Array.Copy(outBytes, 2 + offset + 3 * U_INT16_BYTE_LEN, screenNameBytes, 0, screenNameBytes.Length);
                    screenName = System.Text.Encoding.UTF8.GetString(screenNameBytes);

                    // Both indexes move one byte past the terminator, so the object name scan
                    // starts right after the screen name.
                    int indexTwo = indexOne += U_INT8_BYTE_LEN;
                    if (indexOne > outBytes.Length)
                    {
                        return RETURN_CODE.RETURN_CODE_DO_FAIL;
                    }
                    // The object name is bounded the same way, using the same nameLength counted
                    // from its own start.
                    for (; indexTwo < outBytes.Length
                         && outBytes[indexTwo] != 0
                         && indexTwo <= indexOne + nameLength;
                         indexTwo += U_INT8_BYTE_LEN) ;
                    byte[] objectNameBytes = new byte[indexTwo - indexOne];
                    System.Array.Copy(outBytes, indexOne, objectNameBytes, 0, objectNameBytes.Length);
                    objectName = System.Text.Encoding.UTF8.GetString(objectNameBytes);
                }
                // The last byte of the reply decides the flag: 0x01 means a long press, and any
                // other value means a short one.
                isLongPress = outBytes[outBytes.Length - 1] == 0x01;//Has to be 0x00 or 0x01, so no boundary check.
            }
            // The result is always RETURN_CODE_OK here, since every failure returned earlier.
            return retCode;
        }

        public static RETURN_CODE lcd_storeScreenInfo
          (string ip = "")
        {

            if (ip != null && ip.Length == 0)
            { ip = IDT_Device._ip; }

            IDTechComm comm = Profile.getComm(
              IDT_Device.getDeviceType()
              , IDT_Device.getConnectionType()
              , ip);

            if (comm == null)
            {
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            }
            return classDict(ip).lcd_storeScreenInfo(ip, comm);
        }
        /// <summary>
        /// Sends FORCE_STORE_SCREEN with an empty fixed field and checks the reply like the update
        /// calls.
        /// </summary>
        private RETURN_CODE lcd_storeScreenInfo(string ip, IDTechComm comm)
        {
            byte[] inTLVByteArr = new byte[0];
            byte[] cmdBuffer = new byte[LCDCommands.LCD_CMD_LEN
                + LCDCommands.TLV_BYTEARR_LEN_LEN
                + LCDCommands.MAX_SCREEN_NAME_LENGTH
                + LCDCommands.MAX_OBJ_NAME_LENGTH
                + LCDCommands.MAX_BYTE_ARR_LEN
                + 1];
            if (cmdBuffer.Length < 6)
            {
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            }
            RETURN_CODE retCode = comm.executeCommand(cmdBuffer, ref inTLVByteArr, Crypto.useEncryption()
              , ID_AUTOMATION_COMMAND.FORCE_STORE_SCREEN);
            if (retCode != RETURN_CODE.RETURN_CODE_OK)
                return retCode;

            int offset = 0;
            if (inTLVByteArr.Length > 2)
            {
                if (inTLVByteArr[0] == 0x9f && inTLVByteArr[1] == 0x81)
                {//TLV_HEADER_1 length is more than 256
                    offset = 1;
                }
            }
            if (inTLVByteArr != null && inTLVByteArr.Length > 2 + offset
            && inTLVByteArr[2 + offset] != 0)
            {//(Data[0] << 8 | Data[1]) == Length
                return Common.getIDGError(inTLVByteArr[0 + offset], inTLVByteArr[1 + offset]); // Device Errors
            }

            return RETURN_CODE.RETURN_CODE_OK;
        }

        public static RETURN_CODE lcd_loadScreenInfo
          (string ip = "")
        {
            // Resolves the IP and connection the same way as the other entry points, then
            // delegates the load to the per-IP instance.
            if (ip != null && ip.Length == 0)
            { ip = IDT_Device._ip; }

            IDTechComm comm = Profile.getComm(
              IDT_Device.getDeviceType()
              , IDT_Device.getConnectionType()
              , ip);

            if (comm == null)
            {
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            }
            return classDict(ip).lcd_loadScreenInfo(ip, comm);
        }
    }
}
