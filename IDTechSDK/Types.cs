// The enums, constant classes and small data classes that the library's parts share.
namespace IDTechSDK
{
    // Reader models; the numbered ones are the values IDTech_parse.cs casts.
    internal enum IDT_DEVICE_Types
    {
        IDT_DEVICE_UNKNOWN = 0, idtech_none = 0, IDT_DEVICE_AUTO = 1, idtech_auto = 1, UNIPAY = 2, IDT_DEVICE_AUGUSTA = 3, AUGUSTA_KB = 4,
        IDT_DEVICE_KIOSK_III = 6, MINISMART_II = 7, IDT_DEVICE_UNIPAY_III = 8, IDT_Device_UniPayIII = 8, SPECTRUM_PRO = 10, ALRIBEX = 11,
        IDT_DEVICE_NEO2 = 12, VP3300 = 14, IDT_DEVICE_AUGUSTA_SA = 15, IDT_DEVICE_VP8800 = 16, NGA = 17,
        IDT_DEVICE_EDYNAMO = 20, IDT_DEVICE_KB, IDT_DEVICE_MSR, IDT_DEVICE_NEO2_PRO, IDT_DEVICE_SANTAINTERFACE, IDT_DEVICE_TDYNAMO,
        IDT_DEVICE_UDYNAMO, IDT_DEVICE_UNIMAG_ANDROID, IDT_DEVICE_VP3000, IDT_Device_IDG, IDT_Device_UniPayII, idtUniPayII1050
    }

    // USB is 2 (IDTech_parse.cs); Ethernet 3 and WiFi 4.
    internal enum DEVICE_INTERFACE_Types
    {
        DEVICE_INTERFACE_UNKNOWN = 0, INTERFACE_AUTO = 0, DEVICE_INTERFACE_SERIAL_PORT = 1, ditCOM = 1, DEVICE_INTERFACE_USB = 2, ditUSB = 2,
        INTERFACE_ETHERNET = 3, DEVICE_INTERFACE_LAN = 3, ditIP = 3, INTERFACE_WIFI = 4, INTERFACE_USB_KB = 5, INTERFACE_AUDIO_JACK = 6, ALRIBEX_IN = 7
    }

    internal static class CONNECTION_MODE
    {
        public const DEVICE_INTERFACE_Types UART = DEVICE_INTERFACE_Types.DEVICE_INTERFACE_SERIAL_PORT, USB_HID = DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB;
    }

    internal static class IDT_DEVICE_connectionTypes
    {
        public const DEVICE_INTERFACE_Types idtech_usb = DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB;
    }

    internal static class DeviceConnectionType
    {
        public const DEVICE_INTERFACE_Types DEVICE_COMM_SCRA = (DEVICE_INTERFACE_Types)8;
    }

    // IDG (P2, ViVOpay frames) is 2 and NGA 3 (IDTech_parse.cs); IDTech_device.RkiCertificatesAndKeys.cs keeps VP3300 and IDGPro apart.
    internal enum DEVICE_PROTOCOL_Types
    {
        DEVICE_PROTOCOL_UNKNOWN = 0, DEVICE_PROTOCOL_IDTECH = 1, PROTOCOL_P2 = 2, VIVOPAY = 2, VP3300 = 2, dsptGRSICustom = 2,
        DEVICE_PROTOCOL_ENHANCED = 3, DEVICE_PROTOCOL_TINYTLV = 4, DEVICE_PROTOCOL_FSV2, DUKPT_2009, IDGPro, Both
    }

    internal enum COM_CHANNEL { HID = 2 }

    internal enum FIRMWARE_TYPE
    {
        NONE = 0, FIRMWARE_TYPE_BOOT = 1, BOOT_FW = 1, FIRMWARE_TYPE_BOOT_BOOTLOADER = 2, FIRMWARE_TYPE_MAIN_FIRMWARE = 3, DEVICE_FW = 3
    }

    internal enum DeviceState
    {
        TRANSACTION_DATA = 0, MSR_TIMEOUT = 9, EMV_TIMEOUT = 10, TRANSACTION_FAILED = 13, MSR_CANCELLED = 14, NOTIFICATION = 16,
        PIN_CANCELLED = 18, PIN_TIMEOUT = 19, TAG_DATA = 21, CREDIT_DEBIT = 25, ICC = 26, ERROR = 27,
        SIGNATURE = 28, CAMERA = 29, // LCD: a captured signature, a camera image
        EMV_CALLBACK = 30 // an EMV kernel callback frame, handed on whole (the values are this library's)
    }

    internal enum EVENT_TRANSACTION_DATA_Types { DATA = 1, EMV_DATA = 2, NOT_ELIGIBLE = 6, PIN_DATA = 7 }

    internal enum EVENT_NOTIFICATION_Types { NONE = 0, TIMEOUT = 1, CANCELLED = 2, FAILURE = 3, ICC_CARD_REMOVED = 4 }

    internal enum CAPTURE_CARD_TYPE { MSR = 4 }

    internal enum CAPTURE_ENCODE_TYPE { ISO = 1, AAMVA = 2 }

    internal enum CAPTURE_ENCRYPT_TYPE { TDES = 1, AES = 2, NONE = 3 }

    // 1-11 name a contactless kernel.
    internal enum CTLS_APPLICATION { NOT_CONTACTLESS = 12 }

    internal enum EMV_RESULT_CODE
    {
        APPROVED = 2, DECLINED = 3, GO_ONLINE = 4, NOT_ACCEPTED = 6, USE_MAGSTRIPE = 7, CTLS_ONLINE = 9, START_SUCCESS = 0x10, MSR_SUCCESS = 0x11,
        ONLINE_APPROVED = 0x81, ONLINE_DECLINED = 0x82, REVERSAL = 0x85, ADVISE_REVERSAL = 0x87, NO_RESPONSE = 0x88, NO_STATUS = 0xFF
    }

    internal enum TRANS_ERROR_CODE { EXTENDED_STATUS = 0x70 }

    // Raw reader bytes kept as they arrive.
    internal enum EXTENDED_STATUS_CODES { }

    internal enum CEMV_APP_ERROR_FN { }

    internal enum CEMV_APP_ERROR_STATE { }

    internal enum RF_STATE { }

    internal enum EMV_LCD_DISPLAY_MODE { EMV_LCD_NONE = 0, EMV_LCD_RETURN = 1 }

    internal enum EMV_PIN_MODE { EMV_PIN_NONE = 0, EMV_PIN_STATUS = 1, EMV_PIN_BYPASS = 2, EMV_PIN_BAD_PARAM = 3 }

    internal class SpectrumInfo { }

    // The versions the reader reports in one reply (device_getVersions), one text each.
    internal class SpectrumInfoExt { internal string[] versions = new string[0]; }

    // LCD items: button types are 1 (text push button) and 2 (picture push button), alignment 0 left .. 2 right.
    internal enum LCD_ITEM_TYPE { TEXT = 1, PICTURE = 2, BUTTON = 3 }

    internal enum LCD_ALIGNMENT { LEFT = 0, RIGHT = 2 }

    internal static class IDG_CONSTANTS
    {
        public const byte DEVICE_LCD_TYPE_TEXT = (byte)LCD_ITEM_TYPE.TEXT, DEVICE_LCD_TYPE_PICTURE = (byte)LCD_ITEM_TYPE.PICTURE, DEVICE_LCD_TYPE_LED = 4, DEVICE_LCD_TYPE_ETHERNET = 5;
    }

    internal static class LCD_CONSTRAINTS
    {
        public const int X_MIN = 0, X_MAX = 800, Y_MIN = 0, Y_MAX = 800, FONT_MIN = 0, FONT_MAX = 31;
        public const int DEFAULT_LCD_ITEM_WIDTH = 100, DEFAULT_LCD_ITEM_HEIGHT = 40, DEFAULT_FONT_ID = 0;
    }

    // LED: 2-byte id + state; color: 8 bits each of red, green, blue; file names are 8.3.
    internal static class LCD_ITEM
    {
        public const int LED_BYTE_COUNT = 3, COLOR_BYTE_COUNT = 3, FILE_NAME_MAX = 12;
    }

    internal class lcdItem
    {
        public string screenName, objectName;
        public ushort screenID, objectID, topLeftX, topLeftY, bottomRightX, bottomRightY;
    }

    internal static class LCDCommands
    {
        public const int LCD_CMD_LEN = 2, TLV_BYTEARR_LEN_LEN = 2, MAX_SCREEN_NAME_LENGTH = 32, MAX_OBJ_NAME_LENGTH = 32, MAX_BYTE_ARR_LEN = 256;
    }

    internal enum ID_AUTOMATION_COMMAND { LCD_UPDATE_LABEL = 1, LCD_UPDATE_COLOR, LCD_UPDATE_POSITION, LCD_REMOVE, LCD_LAST_ID, FORCE_STORE_SCREEN }

    internal static class Crypto
    {
        public static bool encryption;
        public static bool useEncryption() { return encryption; }
    }

    internal enum COMMTYPE { TYPE_AUTO = 0 }

    internal enum DEVICE_COMMAND_BYTE { SPECIAL_COMMAND_BYTE = 0x10 }

    internal enum IDT_SPECIAL_COMMAND { LCD_DISPLAY_IMAGE = 0x01, LCD_START_SLIDESHOW = 0x02 }

    internal enum LCDTIMEOUT { DisplayImageMS = 5000 }

    internal class DEVICE_RESPONSE { }

    internal static class DEVICE_RESPONSE_LEN
    {
        public const int RETURN_DATA_NO_OUTPUT = 64;
    }

    internal enum IDG_SEND_TYPE { DATA = 0x44 }

    internal enum IDG_EXT_STATUS { SUCCESS = 0 }

    // Image mode digit: 4 * position mode + these flags.
    internal enum modeFlagClearScreen { Clear = 1 }

    internal enum modeFlag { EnableTouchVersion = 2 }

    // Slideshow mode byte: the low nibble as for one image, repeat and stop-on-touch above it.
    internal enum modeFlagsSlideShow { Singlepass = 0, ClearScreen = 1, EnableTouchVersion = 2, SpecificPosition = 4, Repeat = 0x10, TerminateWithTouch = 0x20 }

    // Reply markers of the EMV commands in IDTech_emv.LogStatusCAPKAndApplicationData.cs.
    internal static class Enums
    {
        internal enum SDKERROR { SDKERROR_OK = 0, SDKERROR_IDG = 1 }

        internal static class TAG
        {
            public const byte TAG_E0 = 0xE0, TAG_E1 = 0xE1;
        }
    }

    // Frame bytes of the EMV commands in IDTech_emv.CAPKListTerminalDataAndCV.cs.
    internal static class includes
    {
        public const byte IDTP_COMMAND_TYPE_EMV = 0x45, IDTP_ADMIN = 0x41, IDTP_WR = 0x57, IDTP_SUCCESS = 0;
        public const int IDTP_BUFLEN = 32768;

        internal enum IDTP_PAYTYPE_EMV { RIDLENGTH = 5 }
    }
}
