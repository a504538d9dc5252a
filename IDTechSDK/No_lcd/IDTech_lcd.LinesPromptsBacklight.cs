using System;

namespace No_lcd
{

    partial class IDTech_lcd
    {
        /// <summary>
        /// Method for setting the foreground and background colors for the LCD message.
        /// </summary>   
        /// <returns> IDTECH_RETURN_SUCCESS - success; else failure.</returns>
        public static IDTechSDK.RETURN_CODE lcd_setForeBackColor(Byte[] foreRGB, Byte[] backRGB)
        {
            Byte[] responseCmd = new byte[255];
            Byte[] commandCmd = new byte[4];

            if (commandCmd.Length < 4)
            {
                return IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SIZE_ERR;
            }

            // Send Command
            IDTechSDK.RETURN_CODE retValue = IDTechSDK.IDTechComm.sendCommand(commandCmd, ref responseCmd, (true), 0, "");
            if (retValue != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return retValue;
            }
            int dataIndexStart = 3;
            if (responseCmd.Length > 8)
            {
                if (responseCmd[8] == 0x57 || responseCmd[8] == 0x53)
                {
                    dataIndexStart = 6;
                }
            }
            if (responseCmd != null && responseCmd.Length > dataIndexStart)
            {
                if (responseCmd[dataIndexStart] != 0)
                {
                    return IDTechSDK.Common.getIDGError(responseCmd[dataIndexStart + 1], responseCmd[dataIndexStart + 2]);
                }
            }
            
            // Clear line 1 of the LCD
            retValue = IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            lcd_clearDisplay(1);
            return retValue;
        }
        

        /// <summary>
        /// Method for resetting the LCD screen to its initial state.
        /// </summary>   
        /// <returns> IDTECH_RETURN_SUCCESS - success; else failure.</returns>
        public static IDTechSDK.RETURN_CODE lcd_resetInitialState()
        {
            Byte[] responseCmd = new byte[255];
            Byte[] commandCmd = new byte[7];

            if (commandCmd.Length < 7)
            {
                return IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SIZE_ERR;
            }

            // Send Command
            IDTechSDK.RETURN_CODE retValue = IDTechSDK.IDTechComm.sendCommand(commandCmd, ref responseCmd, (true), 0, "");
            if (retValue != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return retValue;
            }

            int dataIndexStart = 3;
            if (responseCmd.Length > 8)
            {
                if (responseCmd[8] == 0x57 || responseCmd[8] == 0x53)
                {
                    dataIndexStart = 6;
                }
            }

            if (responseCmd != null && responseCmd.Length > dataIndexStart)
            {
                if (responseCmd[dataIndexStart] != 0)
                {
                    return IDTechSDK.Common.getIDGError(responseCmd[dataIndexStart + 1],
                                                  responseCmd[dataIndexStart + 2]);
                }
            }

            return IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS;
        }

        /// <summary>
        /// Method for clearing the text on the lcd screen.
        /// </summary>   
        /// <param name="lineNumber"> Line number that the message will print on. </param>
        /// <returns> IDTECH_RETURN_SUCCESS - success; else failure </returns>
        public static IDTechSDK.RETURN_CODE lcd_clearDisplay(int lineNumber)
        {
            Byte[] responseData = new byte[255];
            Byte[] commandData = new byte[7];

            clearFlag = true;

            if (commandData.Length < 7)
            {
                return IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SIZE_ERR;
            }

            IDTechSDK.RETURN_CODE retValue = IDTechSDK.IDTechComm.sendCommand(commandData, ref responseData, (true), "");

            if (retValue != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS && clearFlag)
                retValue = IDTechSDK.IDTechComm.sendCommand(commandData, ref responseData, (true), "");

            if (retValue != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS && clearFlag)
                retValue = IDTechSDK.IDTechComm.sendCommand(commandData, ref responseData, (true), "");

            if (retValue != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS && clearFlag)
                retValue = IDTechSDK.IDTechComm.sendCommand(commandData, ref responseData, (true), "");

            if (retValue == IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS && responseData[4] != 0x00 && clearFlag)
                retValue = IDTechSDK.IDTechComm.sendCommand(commandData, ref responseData, (true), "");
            clearFlag = false;

            return retValue;
        }

        /// <summary>
        /// Method for clear all lines of the lcd.
        /// </summary>   
        /// <returns> IDTECH_RETURN_SUCCESS - success; else failure. </returns>
        public static IDTechSDK.RETURN_CODE lcd_clearAllLines()
        {
            Byte[] responseData = new byte[255];
            Byte[] commandData = new byte[7];


            if (commandData.Length < 7)
            {
                return IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SIZE_ERR;
            }

            IDTechSDK.RETURN_CODE retValue = IDTechSDK.IDTechComm.sendCommand(commandData, ref responseData, (true), "");
            if (retValue != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return retValue;
            }

            if (responseData[3] != 0x00)
            {
                if (responseData.Length == 7)
                {
                    if (responseData[4] == 0x57)
                    {
                        return (IDTechSDK.RETURN_CODE)((responseData[5] << 8) + responseData[6]);
                    }
                }
                return (IDTechSDK.RETURN_CODE)0xFFFF;
            }

            return retValue;
        }

        /// <summary>
        /// Method that stores a prompt in the device. 
        /// 
        ///                   Step 1:  Have a method in the app where the usr enters prompt.Ex lcd_savePrompt(int prmtNum,String prmt) 
        ///                   Step 2:  In the method call lcd_savePrompt(int prmt_number, String prmt).
        /// </summary>   
        /// <param name="promptNumber"> Specifies which position to store the prompt. 0 - 9. </param>
        /// <param name="prompt">       Max 128 character prompt to store in the pinpad. </param>
        /// <returns> IDTECH_RETURN_SUCCESS - success; else failure. </returns>
        public static IDTechSDK.RETURN_CODE lcd_savePrompt(int promptNumber, string prompt)
        {
            Byte[] responseData = new byte[1024];
            Byte[] commandData = new byte[256];

            if (commandData.Length < 256)
            {
                return IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SIZE_ERR;
            }

            IDTechSDK.RETURN_CODE retValue = IDTechSDK.IDTechComm.sendCommand(commandData, ref responseData, (true), "");

            if (retValue != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return retValue;
            }

            if (responseData[3] != 0x00)
            {
                if (responseData.Length == 7)
                {
                    if (responseData[4] == 0x57)
                    {
                        return (IDTechSDK.RETURN_CODE)((responseData[5] << 8) + responseData[6]);
                    }
                }

                return (IDTechSDK.RETURN_CODE)(0xFFFF);
            }

            return retValue;
        }

        /// <summary>
        /// Method that displays a stored prompt on the lcd screen.
        /// 
        ///                       Step 1:  Have a method called lcd_display_prompt(int prmt_num, int lineNum) and call this method. 
        /// </summary>   
        /// <param name="promptNumber"> The stored prompt to be displayed. </param>
        /// <param name="lineNumber">  The line that the prompt will display on. 0 or 1. </param>
        /// <returns> IDTECH_RETURN_SUCCESS - success; else failure. </returns>
        public static IDTechSDK.RETURN_CODE lcd_displayPrompt(int promptNumber, int lineNumber)
        {
            Byte[] responseData = new byte[1024];
            Byte[] commandData = new byte[7];

            if (commandData.Length < 7)
            {
                return IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SIZE_ERR;
            }
            IDTechSDK.RETURN_CODE retValue = IDTechSDK.IDTechComm.sendCommand(commandData, ref responseData, (true), "");
            if (retValue != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return retValue;
            }
            if (responseData[4] != 0x00)
            {
                if (responseData.Length == 8)
                {
                    if (responseData[5] == 0x57)
                    {
                        return (IDTechSDK.RETURN_CODE)((responseData[6] << 8) + responseData[7]);
                    }
                }
                return (IDTechSDK.RETURN_CODE)(0xFFFF);
            }
            return retValue;
        }

        /// <summary>
        /// Method that displays a message on the lcd screen.
        ///
        ///                      Step 1:  Have a method called lcd_display_prompt(int lineNum, string message) and call this method. 
        /// </summary>   
        /// <param name="lineNumber">  The line that the prompt will display on. 0 or 1. </param>
        /// <param name="message">     The prompt to be displayed. </param>       
        /// <returns> IDTECH_RETURN_SUCCESS - success; else failure. </returns>
        public static IDTechSDK.RETURN_CODE lcd_displayMessage(int lineNumber, string message)
        {
            Byte[] responseData = new byte[1024];
            Byte[] commandData = new byte[7];

            if (commandData.Length < 7)
            {
                return IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SIZE_ERR;
            }
            IDTechSDK.RETURN_CODE retValue = IDTechSDK.IDTechComm.sendCommand(commandData, ref responseData, (true), "");
            if (retValue != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return retValue;
            }
            if (responseData[3] != 0x00)
            {
                if (responseData.Length == 7)
                {
                    if (responseData[4] == 0x57)
                    {
                        return (IDTechSDK.RETURN_CODE)((responseData[5] << 8) + responseData[6]);
                    }
                }

                return (IDTechSDK.RETURN_CODE)(0xFFFF);
            }
            return retValue;
        }

        /// <summary>
        /// Method that turns the backlight on or off.
        ///                     Step 1:  Have a method called lcd_enableBacklight(boolean enable) and call this method.    
        /// </summary>   
        /// <param name="enable"> Enable or disable the backlight -  
        ///                      - true:  Enable.   
        ///                      - false: Disable. </param>  
        /// <returns> IDTECH_RETURN_SUCCESS - success; else failure. </returns>
        public static IDTechSDK.RETURN_CODE lcd_enableBacklight(Boolean enable)
        {
            Byte[] responseData = new byte[255];
            Byte[] commandData = new byte[7];

            if (commandData.Length < 7)
            {
                return IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SIZE_ERR;
            }

            IDTechSDK.RETURN_CODE retValue = IDTechSDK.IDTechComm.sendCommand(commandData, ref responseData, (true), "");
            if (retValue != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return retValue;
            }
            // Good response only contains status and response code
            if (responseData[3] != 0x00)
            {
                if (responseData.Length == 7)
                {
                    if (responseData[4] == 0x57)
                    {
                        return (IDTechSDK.RETURN_CODE)((responseData[5] << 8) + responseData[6]);
                    }
                }
                return (IDTechSDK.RETURN_CODE)0xFFFF;
            }

            return retValue;
        }

        /// <summary>
        /// Method that gets the backlight status.
        /// </summary>       
        /// <param name="enabled"> Status value "true" for ON and "false" for OFF. </param>
        /// <returns> IDTECH_RETURN_SUCCESS - success; else failure. </returns>
        public static IDTechSDK.RETURN_CODE lcd_getBacklightStatus(ref Boolean enabled)
        {
            Byte[] responseData = new byte[255];
            Byte[] commandData = new byte[7];

            if (commandData.Length < 7)
            {
                return IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SIZE_ERR;
            }
            // Send Get Backlight Status Command
            IDTechSDK.RETURN_CODE retValue = IDTechSDK.IDTechComm.sendCommand(commandData, ref responseData, (true), "");
            if (retValue != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return retValue;
            }

            // Good response contains status, data and response code
            if (responseData[3] != 0x00)
            {
                if (responseData.Length == 7)
                {
                    if (responseData[4] == 0x57)
                    {
                        return (IDTechSDK.RETURN_CODE)((responseData[5] << 8) + responseData[6]);
                    }
                }
                return (IDTechSDK.RETURN_CODE)0xFFFF;
            }

            // Get the enabled value
            enabled = (responseData[5] != 0x00);

            return retValue;
        }

        /// <summary>
        /// Method that sets the background image.
        /// 
        ///                      Step 1:  Implement a method lcd_setBackgroundImage(string file, boolean enable)
        ///                      Step 2:  Call the following method in the method lcd_setBackgroundImage(string file, boolean enable)
        ///                               lcd_setBackgroundImage(string file, boolean enable).
        ///                      Step 3:  The image has to be 320x150 pixels in size. 
        ///                               Convert the binary data from the image with FFFFFF, 00FF00 as background color and 000000 as foreground color. 
        ///                               Save the data in a text file and create a file name e.g background.txt 
        ///                               Each bit of the 320 x 150 bits represents a pixel of the image.  '0' represents the background color rgb(00FF00) 
        ///                               and '1' represents the foreground color rgb(000000). 
        /// </summary> 
        /// <param name="file">    Full path  to the file name for the background image.  
        ///                        The image has to be 320x150 pixels in size. 
        ///                        Convert the binary data from the image with FFFFFF, 00FF00 as background color and 000000 as foreground color. 
        ///                        Save the data in a text file and create a file name e.g background.txt 
        ///                   
        ///                        Each bit of the 320 x 150 bits represents a pixel of the image.  '0' represents the background color rgb(00FF00) 
        ///                        and '1' represents the foreground color rgb(000000). 
        /// </param>                          
        /// <param name="enable">  Enable or disable the background image  - 
        ///                       - true:  Enable.  
        ///                       - false: Disable. </param>
        /// <returns> IDTECH_RETURN_SUCCESS - success; else failure. </returns>
        public static IDTechSDK.RETURN_CODE lcd_setBackgroundImage(string file, Boolean enable)
        {
            Byte[] responseCmd = new byte[255];
            Byte[] commandCmd = new byte[7];

            if (enable)
            {
                if (file == null)
                {
                    return IDTechSDK.RETURN_CODE.RETURN_CODE_DO_PARAM_ERR;
                }
                if ((file.Length == 0) || (file.Length > 16))
                { 
                    return IDTechSDK.RETURN_CODE.RETURN_CODE_DO_PARAM_ERR;
                }

                commandCmd = IDTechSDK.Common.EncodeStringToBytes("lcd_setBackgroundImage(" + file + ",1)");
            }
            else
            {
                commandCmd = IDTechSDK.Common.EncodeStringToBytes("lcd_setBackgroundImage(\"\",0)");
            }

            if (commandCmd.Length < 7)
            {
                return IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SIZE_ERR;
            }

            IDTechSDK.RETURN_CODE retValue = IDTechSDK.IDTechComm.sendCommand(commandCmd, ref responseCmd, (true), 0, "");

            if (retValue != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return retValue;
            }

            int dataIndexStart = 3;
            if (responseCmd.Length > 8)
            {
                if (responseCmd[8] == 0x57 || responseCmd[8] == 0x53)
                {
                    dataIndexStart = 6;
                }
            }

            if (responseCmd != null && responseCmd.Length > dataIndexStart)
            { 
                if (responseCmd[dataIndexStart] != 0)
                {
                    return IDTechSDK.Common.getIDGError(responseCmd[dataIndexStart + 1],
                                                  responseCmd[dataIndexStart + 2]);
                }
            }
            return IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS;
        }
    }
}
