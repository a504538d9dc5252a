// Constants, settings and helpers that the device class (Sollavio.IDTech_device) uses unqualified.
using System;
using System.ComponentModel;
using System.Reflection;

namespace IDTechSDK
{
    // GRSI requests and the reply positions the device class reads. A reply is the P2 frame
    // "ViVOtech2\0" (10 bytes), command, status, length (2 bytes, high first), data, check value;
    // the NUL at [MOD] marks it, shifting status, length and data one past the positions below.
    internal static class GRSI
    {
        internal static class Command { internal const int FWREV = 0x11, MERCHANT_ID = 0x15, PASSTHRU_ENABLE_9A = 0x9A; }
        internal static class Parameter { internal const int MERCHANT_RECORD_0 = 0, MERCHANT_RECORD_1 = 1, MERCHANT_RECORD_2 = 2, MERCHANT_RECORD_7 = 7; }
        internal static class Reply { internal const int MOD = 9, IGNORE = 9, SW1 = 10, SW2 = 10, CMDLEN = 11, OFFSET_LEN2 = 12; }
    }

    internal static class Constants
    {
        internal const int G90_RET_STATUS1 = 10, G90_RET_CMDDATA_P2 = 13, G90_RET_CMDDATA_P1 = 14;
        internal const int SIZEOF_GRSI_COMMAND_DATA_P2 = 16, SIZEOF_IDG_COMMAND_ARGS = 1024, SIZEOF_RT_P2 = 1;
        // Merchant record: index, enabled flag, 2 reserved bytes, URL length and URL, SHA-256 of the merchant ID.
        internal const int MERCHANT_RECORD_SIZE = 128, MERCHRC_INDEX = 0, MERCHRC_ENABLED = 1, MERCHRC_RESERVED = 2,
            MERCHRC_URL_LEN = 4, MERCHRC_URL = 5, MERCHRC_HASH = 96;
        // Reply position of the record length byte (the low length byte of an unmarked GRSI reply).
        internal const int MERCHRC_SIZE = 12;
    }

    internal enum GRSI_P1 : byte { OTHER = 0x09 }
    internal enum GRSI_P2 : byte { CURRENT_VERSION = 0x20, TIME = 0x21 }

    internal enum RESPONSE_TIMEOUTS { MSR = 3000, GENERAL = 5000, BOOTLOADER_P3 = 10000 }

    internal static class CONSTANTS { internal const int COMMAND_BUFFER_SIZE = 1024, MAINBUF_SIZE = 4096, RECEIVE_BUFFER_MIN = 1024; }

    // Device-data replies: [0] frame type (a DEVICE_DATA_IDs value), [1] length, [2] task, [3] command, [4] status,
    // data from [5]; short replies carry their data from [0]. Frames of type DATA_CMDREQ (a P2 frame, "ViVO...")
    // or DATA_IDGREQ have their status IDG_STATUS_INDEXES.ERR_INDEX further on (byte 11 of a P2 frame).
    internal enum RESPONSE_INDEXES { STX_INDEX = 0, DATA_INDEX = 0, TASK_INDEX = 2, CMD_INDEX = 3, ERR_INDEX = 4, FUNC_INDEX = 5, IDG_INDEX = 11 }
    internal enum IDG_STATUS_INDEXES { ERR_INDEX = 7 }
    internal enum COMMAND_INDEXES { TASK_INDEX = 0, CMD_INDEX = 1, FUNC_INDEX = 2 }
    internal enum DEVICE_DATA_IDs { DATA_IDGREQ = 0x02, DATA_RETURNCODE = 0x05, DATA_CMDRSP = 0x06, DATA_SENDMACDATA = 0x4D, DATA_RKI = 0x52, DATA_CMDREQ = 0x56 }
    internal enum DEVICE_TASK_IDs { DTID_COMMON = 0x01 }
    internal enum DEVICE_CMD_IDs { DCID_APPLICATIONRESET = 0x0F }
    internal enum CONNECTION_Types { CONN_USB_HID = (int)DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB }
    internal enum ProtocolConstants { PROTOCOL_GENERIC_HID = 0, PROTOCOL_ITP = 1 }
    internal enum T_ACTIVATE_TIME { ACTIVATE_DATA_TIMEOUT_MIN = 30, ACTIVATE_DATA_TIMEOUT_MAX = 120 }

    // Lead bytes of a reply from a reader running validation (the status then sits one byte further on).
    internal enum IDT_DEVICE : byte { IDTRKI_CMD_ECHO = 0xE5, IDT_DEVICE_CMD_DEVICETEST = 0xD5 }
    internal enum VivoMiniPciRegEnum : byte { EVENT_CONFIG_8B = 0x8B, EVENT_STATUS_E0 = 0xE0, EVENT_BATTERY_VOLTAGE_E4 = 0xE4 }
    internal static class TransactionDefinitions { internal const byte DI_ACTION_DEVICE_CONTINUE = 0x0A, DI_ACTION_DEVICE_RESET_DEVICE = 0x0B; }
    internal static class Globals { internal const int STR_COMMAND = 5000; }
    internal static class IDTech_comm { internal const int DEVICE_COMMAND_MAXLENGTH = 256; }

    // Key-injection commands as hex text (read with EnumHelper.GetDescription): class 0x27, revision 'B' = 0x42.
    internal enum DEVICE_KEY_OPERATIONS { [Description("27")] RKI_BRIDGE = 3 }
    internal enum IDT_RKI_COMMAND_OPERATION { [Description("B")] REVISION_B = 3 }
    internal enum IDT_VP3300_DEVICE_SECURE_COMMANDS { [Description("2742")] GET_DEVICE_CERTIFICATE = 0 }

    internal static class EnumHelper
    {
        internal static string GetDescription(Enum value)
        {
            DescriptionAttribute d = value.GetType().GetField(value.ToString())?.GetCustomAttribute<DescriptionAttribute>();
            return d != null ? d.Description : value.ToString();
        }
    }

    // Settings.
    internal static class AppConfigSettings { internal static int ctlsRules = 0; }
    internal static class Utility
    {
        internal static class AppConfigSettings { internal static int ctlsRules { get { return IDTechSDK.AppConfigSettings.ctlsRules; } set { IDTechSDK.AppConfigSettings.ctlsRules = value; } } }
    }
    internal static class Devices_List { internal static string deviceIP = ""; }

    // The secure task that IDTech_device.StartSecureTask opens, closed for the PKI key injection.
    internal static class UMFG
    {
        // Closes the task IDTech_device.StartSecureTask opens (same data command, last byte 01).
        internal static RETURN_CODE EndSecureTask(ref string response)
        {
            byte[] reply = null;
            RETURN_CODE rt = Sollavio.IDTech_device.device_sendDataCommand_ext("5A0E301230080F10" + "5F3C020001", true, ref reply, 0, false, "");
            response = reply == null ? "" : Common.getHexStringFromBytes(reply);
            return rt;
        }
    }
}

namespace IDTech
{
    internal static class ASCII { internal const byte LF = 0x0A; }
    internal static class CommandData { internal const string TAG_POLL_MODE = "DFEE7E"; }
    // IDG get/set commands; ctls_retrieveTerminalData sends the same pair as GET_COMMAND, GET_TERMINAL_DATA (0x2B, 0x14).
    internal static class IDG_COMMAND { internal const byte SET_COMMAND = 0x2A, GET_COMMAND = 0x2B; }
    internal static class IDG_P2_COMMAND { internal const byte SET_POLL_MODE = 0x01, GET_POLL_MODE = 0x02, GET_TERMINAL_DATA = 0x14, SET_TERMINAL_DATA = 0x15; }
}
