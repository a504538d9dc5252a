using System;
using System.Linq;
/**
 * Functions related to lcd screens.  This corresponds to the LCD screen tab.  Please see
 * programming guide.and look at the LCD Screen tab in the test utility.
 * @version	2.12
 * @since   1.0
 */
namespace No_lcd {
    internal partial class IDTech_lcd {
        #region internal methods
        /**
         * Display a screen.  Use normally when dealing with push buttons.  Initial screen uses this to load data
         * into the unit.
         * @version	2.12
         * @since   1.0
         */
        private IDTechSDK.RETURN_CODE lcd_showScreen(string screenName, string ip, IDTechSDK.IDTechComm comm) {
            byte[] outResp = new byte[256];
            byte[] sendBuf = new byte[256];

            if (screenName == null || screenName.Length == 0) {
                return IDTechSDK.RETURN_CODE.NO_LCD_SCREEN_SPECIFIED;
            }

            if (sendBuf.Length < 20) {
                return IDTechSDK.RETURN_CODE.DEV_COMM_CREATE_COMM_ERROR;
            }
            IDTechSDK.RETURN_CODE retVal = comm.executeCommand(sendBuf, ref outResp, false, 5);

            if (retVal != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                return retVal;
            }

            int sbOffset = 0;
            if (outResp.Length > 10) {
                if (outResp[IDTechSDK.Profile.currentConfigurationProfile.addressByte] == IDTechSDK.Common.CMD_PROTOCOL_ENCRYPT || outResp[IDTechSDK.Profile.currentConfigurationProfile.addressByte] == IDTechSDK.Common.CMD_PROTOCOL_ENCRYPT_DUKPT) {
                    sbOffset = 80;
                }
            }
            if (outResp != null && (outResp.Length > IDTechSDK.Common.DEVICE_RESP_COMMAND_STATUS) && outResp[IDTechSDK.Common.DEVICE_RESP_COMMAND_STATUS + sbOffset] != 0) {
                return IDTechSDK.Common.getIDGError(outResp[IDTechSDK.Common.DEVICE_RESP_ERROR_CODE], outResp[IDTechSDK.Common.DEVICE_RESP_ERROR_CODE_EXT + sbOffset]);
            }

            return IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS;
        }
        #endregion
        #region public methods

        /**
         * Add a LED to a particular screen.
         * <PRE>
         * Possible Return Value:
         *  RETURN_CODE_DO_SUCCESS     		- Successful execution of command.
         *  NO_LCD_SCREEN_SPECIFIED         - The screenname sent is null.
         * </PRE>
         * @param screenName - Name of the screen that the button is associated with.  This should match what was used in the load screen
         * @param objectName - Name of the object that the button will be.
         * @param alignment - Alignment of the button.  Can be either 0 for left, 1 for center, or 2 for right
         * @param xCord - X coordinate of where to place the LED.
         * @param yCord - Y coordinate of where to place the LED.
         * @param LED - 3 bytes.  First 2 bytes are the int of the LED ID
         * @param returnItem - item that contains the data that was sent plus the id from the device
         * @param ip - ip that the device is associated with.  Can be null if connection type is USB or Bluetooth.  If specifying ip, it will override the ip in Device setup from within current dll.
         * @return RETURN_CODE - See above.
         * @version	2.12
         * @since   1.3
         */
        public static IDTechSDK.RETURN_CODE lcd_addLED(string screenName, string objectName, byte alignment, ushort xCord, ushort yCord, ref IDTechSDK.lcdItem returnItem, byte[] LED, string ip) {
            if (ip != null) {
                if (ip.Length == 0) {
                    ip = IDTechSDK.IDT_Device._ip;
                }
            }
            IDTechSDK.IDTechComm comm = IDTechSDK.Profile.getComm(IDTechSDK.IDT_Device.getDeviceType(), IDTechSDK.IDT_Device.getConnectionType(), ip);

            if (comm == null) {
                return IDTechSDK.RETURN_CODE.DEV_COMM_TYPE_NULL;
            }

            return classDict(ip).lcd_addLED(screenName, objectName, alignment, xCord, yCord, ref returnItem, LED, ip, comm);
        }

        private IDTechSDK.RETURN_CODE lcd_addLED(string screenName, string objectName, byte alignment, ushort xCord, ushort yCord, ref IDTechSDK.lcdItem returnItem, byte[] LED, string ip, IDTechSDK.IDTechComm comm) {
            if (alignment < (int)IDTechSDK.LCD_ALIGNMENT.LEFT || alignment > (int)IDTechSDK.LCD_ALIGNMENT.RIGHT) {
                return IDTechSDK.RETURN_CODE.INVALID_LCD_ALIGNMENT;
            }

            if (xCord < (int)IDTechSDK.LCD_CONSTRAINTS.X_MIN || xCord > (int)IDTechSDK.LCD_CONSTRAINTS.X_MAX) {
                return IDTechSDK.RETURN_CODE.INVALID_LCD_X_COORDINATE;
            }

            if (yCord < (int)IDTechSDK.LCD_CONSTRAINTS.Y_MIN || yCord > (int)IDTechSDK.LCD_CONSTRAINTS.Y_MAX) {
                return IDTechSDK.RETURN_CODE.INVALID_LCD_Y_COORDINATE;
            }

            if (LED == null || LED.Length != (int)IDTechSDK.LCD_ITEM.LED_BYTE_COUNT) {
                return IDTechSDK.RETURN_CODE.INVALID_LCD_LED_LEGTH;
            }

            return classDict(ip).lcd_addItem(screenName, objectName, (byte)IDTechSDK.IDG_CONSTANTS.DEVICE_LCD_TYPE_LED, alignment, xCord, yCord, (ushort)IDTechSDK.LCD_CONSTRAINTS.DEFAULT_LCD_ITEM_WIDTH, (ushort)IDTechSDK.LCD_CONSTRAINTS.DEFAULT_LCD_ITEM_HEIGHT, (byte)IDTechSDK.LCD_CONSTRAINTS.DEFAULT_FONT_ID, null, null, ref returnItem, null, ip, null, LED, comm);
        }

        /**
         * Add an Ethernet to a particular screen.  The ethernet indicator will show the current ip address of the device.
         * <PRE>
         * Possible Return Value:
         *  RETURN_CODE_DO_SUCCESS     		- Successful execution of command.
         *  NO_LCD_SCREEN_SPECIFIED         - The screenname sent is null.
         * </PRE>
         * @param screenName - Name of the screen that the button is associated with.  This should match what was used in the load screen
         * @param objectName - Name of the object that the button will be.
         * @param alignment - Alignment of the button.  Can be either 0 for left, 1 for center, or 2 for right
         * @param xCord - X coordinate of where to place the LED.
         * @param yCord - Y coordinate of where to place the LED.
         * @param returnItem - item that contains the data that was sent plus the id from the device
         * @param ip - ip that the device is associated with.  Can be null if connection type is USB or Bluetooth.  If specifying ip, it will override the ip in Device setup from within current dll.
         * @return RETURN_CODE - See above.
         * @version	2.12
         * @since   1.3
         */
        public static IDTechSDK.RETURN_CODE lcd_addEthernet(string screenName, string objectName, byte alignment, ushort xCord, ushort yCord, ref IDTechSDK.lcdItem returnItem, string ip) {
            if (ip != null) {
                if (ip.Length == 0) {
                    ip = IDTechSDK.IDT_Device._ip;
                }
            }
            IDTechSDK.IDTechComm comm = IDTechSDK.Profile.getComm(IDTechSDK.IDT_Device.getDeviceType(), IDTechSDK.IDT_Device.getConnectionType(), ip);

            if (comm == null) {
                return IDTechSDK.RETURN_CODE.DEV_COMM_TYPE_NULL;
            }

            return classDict(ip).lcd_addEthernet(screenName, objectName, alignment, xCord, yCord, ref returnItem, ip, comm);
        }

        private IDTechSDK.RETURN_CODE lcd_addEthernet(string screenName, string objectName, byte alignment, ushort xCord, ushort yCord, ref IDTechSDK.lcdItem returnItem, string ip, IDTechSDK.IDTechComm comm) {
            if (alignment < (int)IDTechSDK.LCD_ALIGNMENT.LEFT || alignment > (int)IDTechSDK.LCD_ALIGNMENT.RIGHT) {
                return IDTechSDK.RETURN_CODE.INVALID_LCD_ALIGNMENT;
            }

            if (xCord < (int)IDTechSDK.LCD_CONSTRAINTS.X_MIN || xCord > (int)IDTechSDK.LCD_CONSTRAINTS.X_MAX) {
                return IDTechSDK.RETURN_CODE.INVALID_LCD_X_COORDINATE;
            }

            if (yCord < (int)IDTechSDK.LCD_CONSTRAINTS.Y_MIN || yCord > (int)IDTechSDK.LCD_CONSTRAINTS.Y_MAX) {
                return IDTechSDK.RETURN_CODE.INVALID_LCD_Y_COORDINATE;
            }

            return classDict(ip).lcd_addItem(screenName, objectName, (byte)IDTechSDK.IDG_CONSTANTS.DEVICE_LCD_TYPE_ETHERNET, alignment, xCord, yCord, (ushort)IDTechSDK.LCD_CONSTRAINTS.DEFAULT_LCD_ITEM_WIDTH, (ushort)IDTechSDK.LCD_CONSTRAINTS.DEFAULT_LCD_ITEM_HEIGHT, (byte)IDTechSDK.LCD_CONSTRAINTS.DEFAULT_FONT_ID, null, null, ref returnItem, null, ip, null, null, comm);
        }

        /**
         * Add a button to a particular screen.
         * <PRE>
         * Possible Return Value:
         *  RETURN_CODE_DO_SUCCESS     		- Successful execution of command.
         *  NO_LCD_SCREEN_SPECIFIED         - The screenname sent is null.
         * </PRE>
         * @param screenName - Name of the screen that the button is associated with.  This should match what was used in the load screen
         * @param buttonName - Name of the button that will be placed onscreen.
         * @param type - Type of button.  Can be either 1 for a push button or 2 for a picture push button.
         * @param alignment - Alignment of the button.  Can be either 0 for left, 1 for center, or 2 for right
         * @param xCord - X coordinate of where to place the LED.
         * @param yCord - Y coordinate of where to place the LED.
         * @param label - Label that will be placed on the button.
         * @param returnItem - item that contains the data that was sent plus the id from the device
         * @param callback - code that will get called for the button push
         * @param ip - ip that the device is associated with.  Can be null if connection type is USB or Bluetooth.  If specifying ip, it will override the ip in Device setup from within current dll.
         * @return RETURN_CODE - See above.
         * @version	2.12
         * @since   1.3
         */
        public static IDTechSDK.RETURN_CODE lcd_addButton(string screenName, string buttonName, byte type, byte alignment, ushort xCord, ushort yCord,
            string label, ref IDTechSDK.lcdItem returnItem, IDTechSDK.buttonCallback callback, string ip) {
            if (ip != null && ip.Length == 0) {
                ip = IDTechSDK.IDT_Device._ip;
            }
            IDTechSDK.IDTechComm comm = IDTechSDK.Profile.getComm(IDTechSDK.IDT_Device.getDeviceType(), IDTechSDK.IDT_Device.getConnectionType(), ip);

            if (comm == null) {
                return IDTechSDK.RETURN_CODE.DEV_COMM_TYPE_NULL;
            }

            return classDict(ip).lcd_addButton(screenName, buttonName, type, alignment, xCord, yCord, label, ref returnItem, callback, ip, comm);
        }

        private IDTechSDK.RETURN_CODE lcd_addButton(string screenName, string buttonName, byte type, byte alignment, ushort xCord, ushort yCord,
            string label, ref IDTechSDK.lcdItem returnItem, IDTechSDK.buttonCallback callback, string ip, IDTechSDK.IDTechComm comm) {
            if (type < (int)IDTechSDK.LCD_ITEM_TYPE.TEXT || type > (int)IDTechSDK.LCD_ITEM_TYPE.PICTURE) {
                return IDTechSDK.RETURN_CODE.INVALID_LCD_TYPE;
            }

            if (alignment < (int)IDTechSDK.LCD_ALIGNMENT.LEFT || alignment > (int)IDTechSDK.LCD_ALIGNMENT.RIGHT) {
                return IDTechSDK.RETURN_CODE.INVALID_LCD_ALIGNMENT;
            }

            if (xCord < (int)IDTechSDK.LCD_CONSTRAINTS.X_MIN || xCord > (int)IDTechSDK.LCD_CONSTRAINTS.X_MAX) {
                return IDTechSDK.RETURN_CODE.INVALID_LCD_X_COORDINATE;
            }

            if (yCord < (int)IDTechSDK.LCD_CONSTRAINTS.Y_MIN || yCord > (int)IDTechSDK.LCD_CONSTRAINTS.Y_MAX) {
                return IDTechSDK.RETURN_CODE.INVALID_LCD_Y_COORDINATE;
            }


            if (label == null || label.Length == 0) {
                if (type != (int)IDTechSDK.LCD_ITEM_TYPE.TEXT) {
                    return IDTechSDK.RETURN_CODE.INVALID_LCD_BUTTON_LABEL;
                }
            }

            return classDict(ip).lcd_addItem(screenName, buttonName, type, alignment, xCord, yCord, (ushort)IDTechSDK.LCD_CONSTRAINTS.DEFAULT_LCD_ITEM_WIDTH, (ushort)IDTechSDK.LCD_CONSTRAINTS.DEFAULT_LCD_ITEM_HEIGHT, (byte)IDTechSDK.LCD_CONSTRAINTS.DEFAULT_FONT_ID, null, label, ref returnItem, callback, ip, null, null, comm);
        }

        /**
         * Add a text item to a particular screen.
         * <PRE>
         * Possible Return Value:
         *  RETURN_CODE_DO_SUCCESS     		- Successful execution of command.
         *  NO_LCD_SCREEN_SPECIFIED         - The screenname sent is null.
         * </PRE>
         * @param screenName - Name of the screen that the button is associated with.  This should match what was used in the load screen
         * @param objectName - Name of the object that the text will be.
         * @param alignment - Alignment of the button.  Can be either 0 for left, 1 for center, or 2 for right
         * @param xCord - X coordinate of where to place the LED.
         * @param yCord - Y coordinate of where to place the LED.
         * @param width - Width of area where text can be.
         * @param height - Height of area where text can be.
         * @param fontID - ID of font to be used.
         * @param color - Text Color Top 8 bits of Red, Middle 8 bits of Green, Lower 8 bits of Blue
         * @param label - Label that will be placed on the button.
         * @param returnItem - item that contains the data that was sent plus the id from the device
         * @param ip - ip that the device is associated with.  Can be null if connection type is USB or Bluetooth.  If specifying ip, it will override the ip in Device setup from within current dll.
         * @return RETURN_CODE - See above.
         * @version	2.12
         * @since   1.3
         */
        public static IDTechSDK.RETURN_CODE lcd_addText(string screenName, string objectName, byte alignment, ushort xCord, ushort yCord, ushort width, ushort height, byte fontID, byte[] color, string label,
            ref IDTechSDK.lcdItem returnItem, string ip) {
            if (ip != null) {
                if (ip.Length == 0) {
                    ip = IDTechSDK.IDT_Device._ip;
                }
            }
            IDTechSDK.IDTechComm comm = IDTechSDK.Profile.getComm(IDTechSDK.IDT_Device.getDeviceType(), IDTechSDK.IDT_Device.getConnectionType(), ip);

            if (comm == null) {
                return IDTechSDK.RETURN_CODE.DEV_COMM_TYPE_NULL;
            }

            return classDict(ip).lcd_addText(screenName, objectName, alignment, xCord, yCord, width, height, fontID, color, label, ref returnItem, ip, comm);
        }

        private IDTechSDK.RETURN_CODE lcd_addText(string screenName, string objectName, byte alignment, ushort xCord, ushort yCord, ushort width, ushort height, byte fontID, byte[] color, string label,
            ref IDTechSDK.lcdItem returnItem, string ip, IDTechSDK.IDTechComm comm) {
            if (alignment < (int)IDTechSDK.LCD_ALIGNMENT.LEFT || alignment > (int)IDTechSDK.LCD_ALIGNMENT.RIGHT) {
                return IDTechSDK.RETURN_CODE.INVALID_LCD_ALIGNMENT;
            }

            if (xCord < (int)IDTechSDK.LCD_CONSTRAINTS.X_MIN || xCord > (int)IDTechSDK.LCD_CONSTRAINTS.X_MAX) {
                return IDTechSDK.RETURN_CODE.INVALID_LCD_X_COORDINATE;
            }

            if (yCord < (int)IDTechSDK.LCD_CONSTRAINTS.Y_MIN || yCord > (int)IDTechSDK.LCD_CONSTRAINTS.Y_MAX) {
                return IDTechSDK.RETURN_CODE.INVALID_LCD_Y_COORDINATE;
            }

            if (width < (int)IDTechSDK.LCD_CONSTRAINTS.X_MIN || width > (int)IDTechSDK.LCD_CONSTRAINTS.X_MAX) {
                return IDTechSDK.RETURN_CODE.INVALID_LCD_X_COORDINATE;
            }

            if (height < (int)IDTechSDK.LCD_CONSTRAINTS.Y_MIN || height > (int)IDTechSDK.LCD_CONSTRAINTS.Y_MAX) {
                return IDTechSDK.RETURN_CODE.INVALID_LCD_Y_COORDINATE;
            }

            if (fontID < (int)IDTechSDK.LCD_CONSTRAINTS.FONT_MIN || fontID > (int)IDTechSDK.LCD_CONSTRAINTS.FONT_MAX) {
                return IDTechSDK.RETURN_CODE.INVALID_LCD_FONT_ID;
            }

            if (color == null || color.Length != (int)IDTechSDK.LCD_ITEM.COLOR_BYTE_COUNT) {
                return IDTechSDK.RETURN_CODE.INVALID_LCD_TEXT_COLOR_LENGTH;
            }

            if (label == null) {
                return IDTechSDK.RETURN_CODE.INVALID_LCD_LABEL_LENGTH;
            }

            return classDict(ip).lcd_addItem(screenName, objectName, (byte)IDTechSDK.IDG_CONSTANTS.DEVICE_LCD_TYPE_TEXT, alignment, xCord, yCord, width, height, fontID, color, label, ref returnItem, null, ip, null, null, comm);
        }

        /**
         * Add an image item to a particular screen.  The image needs to be preloaded into the device.  This allows you to change the image
         * on the fly and not need to refresh the screen.
         * <PRE>
         * Possible Return Value:
         *  RETURN_CODE_DO_SUCCESS     		- Successful execution of command.
         *  NO_LCD_SCREEN_SPECIFIED         - The screenname sent is null.
         * </PRE>
         * @param screenName - Name of the screen that the button is associated with.  This should match what was used in the load screen
         * @param objectName - Name of the object that the image will be.
         * @param alignment - Alignment of the button.  Can be either 0 for left, 1 for center, or 2 for right
         * @param xCord - X coordinate of where to place the LED.
         * @param yCord - Y coordinate of where to place the LED.
         * @param filename - file name of image file that will be loaded.  Make sure it is jpg or png and has been name using 8.3 format
         * @param returnItem - item that contains the data that was sent plus the id from the device
         * @param ip - ip that the device is associated with.  Can be null if connection type is USB or Bluetooth.  If specifying ip, it will override the ip in Device setup from within current dll.
         * @return RETURN_CODE - See above.
         * @version	2.12
         * @since   1.3
         */
        public static IDTechSDK.RETURN_CODE lcd_addImage(string screenName, string objectName, byte alignment, ushort xCord, ushort yCord,
            string filename, ref IDTechSDK.lcdItem returnItem, string ip) {
            if (ip != null) {
                if (ip.Length == 0) {
                    ip = IDTechSDK.IDT_Device._ip;
                }
            }
            IDTechSDK.IDTechComm comm = IDTechSDK.Profile.getComm(IDTechSDK.IDT_Device.getDeviceType(), IDTechSDK.IDT_Device.getConnectionType(), ip);

            if (comm == null) {
                return IDTechSDK.RETURN_CODE.DEV_COMM_TYPE_NULL;
            }

            return classDict(ip).lcd_addImage(screenName, objectName, alignment, xCord, yCord, filename, ref returnItem, ip, comm);
        }

        private IDTechSDK.RETURN_CODE lcd_addImage(string screenName, string objectName, byte alignment, ushort xCord, ushort yCord,
            string filename, ref IDTechSDK.lcdItem returnItem, string ip, IDTechSDK.IDTechComm comm) {
            if (alignment < (int)IDTechSDK.LCD_ALIGNMENT.LEFT || alignment > (int)IDTechSDK.LCD_ALIGNMENT.RIGHT) {
                return IDTechSDK.RETURN_CODE.INVALID_LCD_ALIGNMENT;
            }

            if (xCord < (int)IDTechSDK.LCD_CONSTRAINTS.X_MIN || xCord > (int)IDTechSDK.LCD_CONSTRAINTS.X_MAX) {
                return IDTechSDK.RETURN_CODE.INVALID_LCD_X_COORDINATE;
            }

            if (yCord < (int)IDTechSDK.LCD_CONSTRAINTS.Y_MIN || yCord > (int)IDTechSDK.LCD_CONSTRAINTS.Y_MAX) {
                return IDTechSDK.RETURN_CODE.INVALID_LCD_Y_COORDINATE;
            }

            if (filename == null || filename.Length == 0 || filename.Length > (int)IDTechSDK.LCD_ITEM.FILE_NAME_MAX) {
                return IDTechSDK.RETURN_CODE.INVALID_LCD_FILE_NAME;
            }

            return classDict(ip).lcd_addItem(screenName, objectName, (byte)IDTechSDK.IDG_CONSTANTS.DEVICE_LCD_TYPE_PICTURE, alignment, xCord, yCord, (ushort)IDTechSDK.LCD_CONSTRAINTS.DEFAULT_LCD_ITEM_WIDTH, (ushort)IDTechSDK.LCD_CONSTRAINTS.DEFAULT_LCD_ITEM_HEIGHT, (byte)IDTechSDK.LCD_CONSTRAINTS.DEFAULT_FONT_ID, null, filename, ref returnItem, null, ip, null, null, comm);
        }


        /**
         * Add a item to a particular screen.  This is a consolidation of all of the underlying functions.
         * <PRE>
         * Possible Return Value:
         *  RETURN_CODE_DO_SUCCESS     		- Successful execution of command.
         *  NO_LCD_SCREEN_SPECIFIED         - The screenname sent is null.
         * </PRE>
         * @param screenName - Name of the screen that the button is associated with.  This should match what was used in the load screen
         * @param objectName - Name of the object that the text will be.
         * @param type - Item type such as text, led, or button
         * @param alignment - Alignment of the button.  Can be either 0 for left, 1 for center, or 2 for right
         * @param xCord - X coordinate of where to place the LED.
         * @param yCord - Y coordinate of where to place the LED.
         * @param width - Width of area where text can be.
         * @param height - Height of area where text can be.
         * @param fontID - ID of font to be used.
         * @param color - Text Color Top 8 bits of Red, Middle 8 bits of Green, Lower 8 bits of Blue
         * @param label - Label that will be placed on the button.
         * @param returnItem - item that contains the data that was sent plus the id from the device
         * @param ip - ip that the device is associated with.  Can be null if connection type is USB or Bluetooth.  If specifying ip, it will override the ip in Device setup from within current dll.
         * @return RETURN_CODE - See above.
         * @version	2.12
         * @since   1.3
         */
        public static IDTechSDK.RETURN_CODE lcd_addItem(string screenName, string objectName, byte type, byte alignment, ushort xCord, ushort yCord, ushort width, ushort height, byte fontID, byte[] color, string label, ref IDTechSDK.lcdItem returnItem,
            IDTechSDK.buttonCallback callback = null, string ip = "", IDTechSDK.tenKeyCallback callback2 = null, byte[] LED = null) {
            if (ip != null) {
                if (ip.Length == 0) {
                    ip = IDTechSDK.IDT_Device._ip;
                }
            }
            IDTechSDK.IDTechComm comm = IDTechSDK.Profile.getComm(IDTechSDK.IDT_Device.getDeviceType(), IDTechSDK.IDT_Device.getConnectionType(), ip);

            if (comm == null) {
                return IDTechSDK.RETURN_CODE.DEV_COMM_TYPE_NULL;
            }

            return classDict(ip).lcd_addItem(screenName, objectName, type, alignment, xCord, yCord, width, height, fontID, color, label, ref returnItem, callback, ip, callback2, LED, comm);
        }

        /**
         * Add a item to a particular screen.  This is a consolidation of all of the underlying functions.
         * @version	2.12
         * @since   1.3
         */
        private IDTechSDK.RETURN_CODE lcd_addItem(string screenName, string objectName, byte type, byte alignment, ushort xCord, ushort yCord, ushort width, ushort height, byte fontID, byte[] color, string label, ref IDTechSDK.lcdItem returnItem,
            IDTechSDK.buttonCallback callback = null, string ip = "", IDTechSDK.tenKeyCallback callback2 = null, byte[] LED = null, IDTechSDK.IDTechComm comm = null) {
            if (comm == null) {
                return IDTechSDK.RETURN_CODE.DEV_COMM_TYPE_NULL;
            }

            byte[] outResp = new byte[256];
            byte[] sendBuf = new byte[256];
            if (sendBuf.Length < 20) {
                return IDTechSDK.RETURN_CODE.DEV_COMM_CREATE_COMM_ERROR;
            }
            IDTechSDK.RETURN_CODE retVal = comm.executeCommand(sendBuf, ref outResp, false, 5);

            if (retVal != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                return retVal;
            }

            int sbOffset = 0;
            if (outResp.Length > 10) {
                if (outResp[IDTechSDK.Profile.currentConfigurationProfile.addressByte] == IDTechSDK.Common.CMD_PROTOCOL_ENCRYPT || outResp[IDTechSDK.Profile.currentConfigurationProfile.addressByte] == IDTechSDK.Common.CMD_PROTOCOL_ENCRYPT_DUKPT) {
                    sbOffset = 80;
                }
            }
            if (outResp != null && (outResp.Length > IDTechSDK.Common.DEVICE_RESP_COMMAND_STATUS) && outResp[IDTechSDK.Common.DEVICE_RESP_COMMAND_STATUS + sbOffset] != 0) {
                return IDTechSDK.Common.getIDGError(outResp[IDTechSDK.Common.DEVICE_RESP_ERROR_CODE], outResp[IDTechSDK.Common.DEVICE_RESP_ERROR_CODE_EXT + sbOffset]);
            }

            returnItem = new IDTechSDK.lcdItem();
            returnItem.screenName = screenName;
            returnItem.objectName = objectName;

            if (outResp.Length > 12) {
                returnItem.screenID = (ushort)(outResp[IDTechSDK.Common.DEVICE_RESP_PACKET_DATA_START_BYTE + 9] * 256 + outResp[IDTechSDK.Common.DEVICE_RESP_PACKET_DATA_START_BYTE + 8]);
            }

            if (outResp.Length > 14) {
                returnItem.objectID = (ushort)(outResp[IDTechSDK.Common.DEVICE_RESP_PACKET_DATA_START_BYTE + 11] * 256 + outResp[IDTechSDK.Common.DEVICE_RESP_PACKET_DATA_START_BYTE + 10]);
            }

            if (outResp.Length > 16) {
                returnItem.topLeftX = (ushort)(outResp[IDTechSDK.Common.DEVICE_RESP_PACKET_DATA_START_BYTE + 13] * 256 + outResp[IDTechSDK.Common.DEVICE_RESP_PACKET_DATA_START_BYTE + 12]);
            }

            if (outResp.Length > 18) {
                returnItem.topLeftY = (ushort)(outResp[IDTechSDK.Common.DEVICE_RESP_PACKET_DATA_START_BYTE + 15] * 256 + outResp[IDTechSDK.Common.DEVICE_RESP_PACKET_DATA_START_BYTE + 14]);
            }

            if (outResp.Length > 20) {
                returnItem.bottomRightX = (ushort)(outResp[IDTechSDK.Common.DEVICE_RESP_PACKET_DATA_START_BYTE + 17] * 256 + outResp[IDTechSDK.Common.DEVICE_RESP_PACKET_DATA_START_BYTE + 16]);
            }

            if (outResp.Length > 22) {
                returnItem.bottomRightY = (ushort)(outResp[IDTechSDK.Common.DEVICE_RESP_PACKET_DATA_START_BYTE + 19] * 256 + outResp[IDTechSDK.Common.DEVICE_RESP_PACKET_DATA_START_BYTE + 18]);
            }

            if (type == (int)IDTechSDK.LCD_ITEM_TYPE.TEXT || type == (int)IDTechSDK.LCD_ITEM_TYPE.BUTTON || type == (int)IDTechSDK.LCD_ITEM_TYPE.PICTURE) {
                IDTechSDK.IDTechComm.currentComm(ip).addButtonToDict(screenName + objectName, callback);
            }
            if (callback2 != null) {
                comm.addTenKeyToDict(screenName, callback2);
            }
            return IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS;
        }
        #endregion
    }
}
