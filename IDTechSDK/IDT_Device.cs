// The current reader's state (type, interface, protocol, address, flags) and the callbacks to the
// application: each sender invokes the delegate the application registered, if any.
using System;
using System.Collections.Generic;

namespace IDTechSDK
{
    internal delegate void DeviceCallback(DeviceState state, byte[] data, IDTTransactionData cardData, object emvData, RETURN_CODE code, string ip);
    internal delegate void FirmwareUpdateCallback(IDT_DEVICE_Types type, byte[] data, RETURN_CODE code, string ip);
    internal delegate void RKICallback(IDT_DEVICE_Types type, byte[] data, RETURN_CODE code, string serialOrIp);
    internal delegate void DataSentCallback(IDT_DEVICE_Types type, byte[] data, string ip);
    internal delegate void FileTransferCallback(IDT_DEVICE_Types type, byte[] data, RETURN_CODE code, string ip);
    internal delegate void DeviceLogCallback(string line);
    internal delegate void buttonCallback(string screenName, string objectName, bool isLongPress);
    internal delegate void tenKeyCallback(string screenName, string keys);

    internal static class IDT_Device
    {
        internal static class connectionType_t { internal const DEVICE_INTERFACE_Types CONNECTION_USB_HID = DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB; }

        internal static readonly IDT_DeviceController SharedController = new IDT_DeviceController();

        internal static IDT_DEVICE_Types _deviceType;
        internal static DEVICE_INTERFACE_Types _connectionType;
        internal static DEVICE_PROTOCOL_Types _protocolType;
        internal static string _ip = "";
        internal static bool singleClassInstance, useEvents, allowEncrypt;
        internal static bool _allowFallback, _autoAuthenticate, _bypassCompletion, _cancelEMV, _forceOnline, bypassCheck, cardSwiped,
            clearArrays = true, creditdebitEvent, disableCallbackMonitoring, emvEvent, isCheckDataKeyExist, pinpadEvent, sigEvent;
        internal static byte[] _autoAuthenticateTags, _tagQueue;
        internal static int _timeout, _ledStatus, _debugMessageStatus, _guiSleep = 100;
        internal static DateTime lastCancel = DateTime.MinValue;
        internal static IDictionary<string, bool> StandbyDictionary = new Dictionary<string, bool>();

        static DeviceCallback callback;
        static FirmwareUpdateCallback fwCallback;
        static RKICallback rkiCallback;
        static DataSentCallback dataSentCallback;
        static FileTransferCallback fileTransferCallback;
        internal static DeviceLogCallback deviceLogCallback;

        internal static void setDeviceType(IDT_DEVICE_Types type, DEVICE_INTERFACE_Types connection, DEVICE_PROTOCOL_Types protocol, string ip = null)
        {
            _deviceType = type; _connectionType = connection; _protocolType = protocol;
            if (ip != null) _ip = ip;
            IDTechComm comm = IDTechComm.find(_ip);
            if (comm != null) { comm.deviceType = type; comm.connection = connection; comm.protocol = protocol; }
        }
        internal static IDT_DEVICE_Types getDeviceType() { return _deviceType; }
        internal static DEVICE_INTERFACE_Types getConnectionType() { return _connectionType; }
        internal static DEVICE_PROTOCOL_Types getProtocolType() { return _protocolType; }
        internal static int getDebugLevel() { return _debugMessageStatus; }

        internal static void setCallback(DeviceCallback cb) { callback = cb; }
        internal static void setFWUpdateCallback(FirmwareUpdateCallback cb, string ip) { fwCallback = cb; }
        internal static void setRKICallback(RKICallback cb) { rkiCallback = cb; }
        internal static void setDataSentCallback(DataSentCallback cb) { dataSentCallback = cb; }
        internal static void setFileTransferCallback(FileTransferCallback cb) { fileTransferCallback = cb; }

        internal static void sendCallback(DeviceState state, byte[] data, IDTTransactionData cardData, object emvData, RETURN_CODE code, string ip = "")
        {
            DeviceCallback cb = callback;
            if (cb != null) cb(state, data, cardData, emvData, code, string.IsNullOrEmpty(ip) ? _ip : ip);
        }
        internal static void sendFirmwareUpdateCallback(IDT_DEVICE_Types type, byte[] data, RETURN_CODE code, string ip) { FirmwareUpdateCallback cb = fwCallback; if (cb != null) cb(type, data, code, ip); }
        internal static void sendRKICallback(IDT_DEVICE_Types type, byte[] data, RETURN_CODE code, string serialOrIp) { RKICallback cb = rkiCallback; if (cb != null) cb(type, data, code, serialOrIp); }
        internal static void sendDataSentCallback(IDT_DEVICE_Types type, byte[] data, string ip) { DataSentCallback cb = dataSentCallback; if (cb != null) cb(type, data, ip); }
        internal static void sendFileTransferCallback(IDT_DEVICE_Types type, byte[] data, RETURN_CODE code, string ip) { FileTransferCallback cb = fileTransferCallback; if (cb != null) cb(type, data, code, ip); }

        // The log the reader sends after a log read (device_logRead sets the callback): its text lines go to
        // that callback, once; false when no log read waits.
        internal static bool sendDeviceLog(byte[] data)
        {
            DeviceLogCallback cb = System.Threading.Interlocked.Exchange(ref deviceLogCallback, null);
            if (cb == null) return false;
            foreach (string line in System.Text.Encoding.ASCII.GetString(data).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)) cb(line);
            return true;
        }

        internal static bool ip_closeSocket(string ip, IDT_DEVICE_Types type, DEVICE_PROTOCOL_Types protocol)
        {
            IDTechComm comm = IDTechComm.find(ip);
            if (comm == null) return false;
            comm.Close();
            return true;
        }

        internal static bool simplePing(string ip) { return IDTechComm.ping(ip, true, 2000); }

        internal static void setbypassCheck(bool bypass, string ip) { bypassCheck = bypass; }

        // Back to idle after a transaction: no event pending, the listener free for new data.
        internal static void resetSDKStatus(string ip = "")
        {
            emvEvent = pinpadEvent = sigEvent = creditdebitEvent = cardSwiped = false;
            IDTechComm comm = IDTechComm.currentComm(ip);
            if (comm != null) { comm.processingEMV = false; comm.waitingForData = false; comm.resumeListen(); }
        }

        // Data that a cancel asked to drop stops being delivered until this time.
        internal static void cancelSP() { lastCancel = DateTime.Now.AddMilliseconds(500); }
        internal static void cancelKIII() { IDTechComm.transactionCancel(); lastCancel = DateTime.Now.AddMilliseconds(500); }

        // Card data is eligible when it carries something other than fill bytes.
        internal static bool IsEligible(byte[] data) { return data != null && Array.Exists(data, b => b != 0 && b != 0xFF); }

        // A versions reply: the lead byte (0xB0), then the version texts, each ended by a NUL byte.
        internal static void processSpectrum(byte[] data, ref SpectrumInfoExt info)
        {
            if (info == null) info = new SpectrumInfoExt();
            info.versions = System.Text.Encoding.ASCII.GetString(data, 1, data.Length - 1).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
