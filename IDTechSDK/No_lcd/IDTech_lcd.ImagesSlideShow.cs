/*
 * Sends two LCD commands to the reader: one shows a single image and the other starts a slide
 * show. Each method rejects a null or empty file argument, sums its option flags into a mode
 * value, and writes position, mode and names as comma-separated text. The text goes as a special
 * command through IDTechComm.sendCommand on the current link with the display-image timeout, and
 * the status byte of the reply decides the result.
 */
namespace No_lcd{
	using IDTechSDK;
     using System;

    internal partial class IDTech_lcd
    {
        public static RETURN_CODE lcd_setDisplayImage(string file, int posX, int posY, int posMode, bool touchEnable, bool clearScreen)
        {
            byte[] sendBuffer = new byte[668];
            byte[] receiveBuffer = new byte[512];
            // Nothing is sent when the file name is null or empty.
            if (file == null)
            {
                return RETURN_CODE.RETURN_CODE_BAD_INPUT_PARAMETER;
            }
            else if (file.Length == 0)
            {
                return RETURN_CODE.RETURN_CODE_BAD_INPUT_PARAMETER;
            }
            // posMode is multiplied by 4 and each enabled flag adds its value; unlike in the slide
            // show, posMode is not range-checked here.
            int modeFile = 4 * posMode;
            if (clearScreen == true)
            {
                modeFile = modeFile + (int)modeFlagClearScreen.Clear;
            }
            if (touchEnable == true)
            {
                modeFile = modeFile + (int)modeFlag.EnableTouchVersion;
            }
            string hexModeFile = "";
            // The mode goes out as one hex digit: 0 to 9 as themselves, and 10 to 15 as A to F.
            if (modeFile < 10)
            {
                hexModeFile = Convert.ToString(modeFile);
            }
            else
            {
                switch (modeFile)
                {
                    case 10:
                        hexModeFile = "A";
                        break;
                    case 11:
                        hexModeFile = "B";
                        break;
                    case 12:
                        hexModeFile = "C";
                        break;
                    case 13:
                        hexModeFile = "D";
                        break;
                    case 14:
                        hexModeFile = "E";
                        break;
                    case 15:
                        hexModeFile = "F";
                        break;
                }
            }
            // Build the send buffer
            sendBuffer = Common.EncodeStringToBytes(Convert.ToString(posX) + "," + Convert.ToString(posY) + "," + hexModeFile + "," + file + ",");

            // The test is made on the 512-byte buffer allocated above, before sending; the reply
            // later replaces that buffer.
            if (receiveBuffer.Length < DEVICE_RESPONSE_LEN.RETURN_DATA_NO_OUTPUT)
            {
                //error receive Buffer too small
                return RETURN_CODE.RETURN_CODE_COMM_BUFFER_OVERFLOW;
            }
            RETURN_CODE retCode;
            DEVICE_RESPONSE commRetVal;


            // An empty address sends on the current link; the reply replaces receiveBuffer, and
            // commRetVal is not read.
            retCode = IDTechComm.sendCommand((int)DEVICE_COMMAND_BYTE.SPECIAL_COMMAND_BYTE, (int)IDT_SPECIAL_COMMAND.LCD_DISPLAY_IMAGE, sendBuffer, out commRetVal, out receiveBuffer, (int)LCDTIMEOUT.DisplayImageMS/*ms*/, COMMTYPE.TYPE_AUTO, "");

            // Transport results such as not connected or timeout return as they are, before the
            // reply is looked at.
            if (retCode != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return retCode;
            }

            // When byte 1 or byte 2 equals the DATA send type, the status is read 4 bytes further
            // on, at index 5 instead of 1.
            int respCodesOffset = 0;
            if (receiveBuffer.Length > 2)
            {
                if (receiveBuffer[1] == (byte)(IDG_SEND_TYPE.DATA) || receiveBuffer[2] == (byte)(IDG_SEND_TYPE.DATA))
                {
                    respCodesOffset = 4;
                }
            }
            if (receiveBuffer != null)
            {
                // A status other than success becomes a code from Common.getIDGError, given byte 0
                // and the status; a reply of one byte or none counts as success.
                if ((receiveBuffer.Length > 1) && (receiveBuffer[1 + respCodesOffset] != (int)IDG_EXT_STATUS.SUCCESS))
                {
                    return Common.getIDGError(receiveBuffer[0], receiveBuffer[1 + respCodesOffset]);
                }
            }
            return RETURN_CODE.RETURN_CODE_DO_SUCCESS;

        }

        public static RETURN_CODE lcd_startSlideShow(string files, int posX, int posY, int posMode, bool touchEnable, bool recursion, bool touchTerminate, int delay, int loops, bool clearScreen)
        {
            byte[] sendBuffer = new byte[1024];
            byte[] receiveBuffer = new byte[512];
            if (files == null)
            {
                return RETURN_CODE.RETURN_CODE_BAD_INPUT_PARAMETER;
            }
            else if (files.Length == 0)
            {
                return RETURN_CODE.RETURN_CODE_BAD_INPUT_PARAMETER;
            }
            // posMode is limited to 0 to 3 because it multiplies the SpecificPosition flag.
            if (posMode < 0 || posMode > 3)
            {
                return RETURN_CODE.RETURN_CODE_BAD_INPUT_PARAMETER;
            }
            // Starts from the Singlepass value, and each enabled option adds its own flag.
            int modeFile = (int)modeFlagsSlideShow.Singlepass;
            if (clearScreen == true)
            {
                modeFile = modeFile + (int)modeFlagsSlideShow.ClearScreen;
            }
            if (touchEnable == true)
            {
                modeFile = modeFile + (int)modeFlagsSlideShow.EnableTouchVersion;
            }
            if (recursion == true)
            {
                modeFile = modeFile + (int)modeFlagsSlideShow.Repeat;
            }
            if (touchTerminate == true)
            {
                modeFile = modeFile + (int)modeFlagsSlideShow.TerminateWithTouch;
            }
            modeFile = modeFile + ((int)modeFlagsSlideShow.SpecificPosition * posMode);
            byte[] byteModeFile = new byte[1];
            byteModeFile[0] = (byte)modeFile;
            // The mode is sent as the hex text of one byte, not as the single digit that
            // lcd_setDisplayImage writes.
            string hexModeFile = Common.getHexStringFromBytes(byteModeFile);

            // Build the send buffer
            sendBuffer = Common.EncodeStringToBytes(Convert.ToString(posX) + "," + Convert.ToString(posY) + "," + hexModeFile + "," + Convert.ToString(delay) + "," + Convert.ToString(loops) + "," + files + ",");

            if (receiveBuffer.Length < DEVICE_RESPONSE_LEN.RETURN_DATA_NO_OUTPUT)
            {
                //error receive Buffer too small
                return RETURN_CODE.RETURN_CODE_COMM_BUFFER_OVERFLOW;
            }
            RETURN_CODE retCode;
            DEVICE_RESPONSE commRetVal;


            // The slide show uses the same timeout as a single image.
            retCode = IDTechComm.sendCommand((int)DEVICE_COMMAND_BYTE.SPECIAL_COMMAND_BYTE, (int)IDT_SPECIAL_COMMAND.LCD_START_SLIDESHOW, sendBuffer, out commRetVal, out receiveBuffer, (int)LCDTIMEOUT.DisplayImageMS/*ms*/, COMMTYPE.TYPE_AUTO, "");

            if (retCode != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return retCode;
            }

            // The reply is checked the same way as in lcd_setDisplayImage.
            int respCodesOffset = 0;
            if (receiveBuffer.Length > 2)
            {
                if (receiveBuffer[1] == (byte)(IDG_SEND_TYPE.DATA) || receiveBuffer[2] == (byte)(IDG_SEND_TYPE.DATA))
                {
                    respCodesOffset = 4;
                }
            }
            if (receiveBuffer != null)
            {
                if ((receiveBuffer.Length > 1) && (receiveBuffer[1 + respCodesOffset] != (int)IDG_EXT_STATUS.SUCCESS))
                {
                    return Common.getIDGError(receiveBuffer[0], receiveBuffer[1 + respCodesOffset]);
                }
            }
            return RETURN_CODE.RETURN_CODE_DO_SUCCESS;

        }
    }

}
