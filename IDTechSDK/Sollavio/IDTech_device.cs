/*
 * Keeps one IDTech_device instance per key and runs firmware updates on that instance. The static
 * device_updateFirmwareType picks a comm and an instance. The instance checks the path and
 * callback, and for BOOT_FW checks the RT1050 version. It then either starts a background TFTP
 * upload or reads the file and hands it to a device or typed update routine. The transfer fields
 * set before startTFTP are read later by OnProgress and HandleException, which report progress and
 * outcome through sendFirmwareUpdateCallback. A few standalone helpers resolve endpoints, scan
 * JSON text, hash strings and report the assembly version.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Reflection;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Sollavio
{
    partial class IDTech_device
    {
        /// <summary>
        /// Created lazily inside classDict and only touched while dictLock is held.
        /// </summary>
        private static Dictionary<string, IDTech_device> _classDict;

        /// <summary>
        /// Returns the instance for a key, creating and storing it on first use. Because the lookup
        /// and insert happen under one lock, two threads asking for the same key get the same
        /// instance.
        /// </summary>
        public static IDTech_device classDict(string ip)
        {
            lock (dictLock)
            {
                // In single-instance mode every ip collapses to one fixed key, so all readers
                // share one instance and its transfer fields.
                if (IDTechSDK.IDT_Device.singleClassInstance) ip = "Alribex";
                // Null and empty ip share the key "all", so classDict("") and classDict(null)
                // return the same instance unless single-instance mode applies.
                if (ip == null || ip.Length == 0) ip = "all";
                if (_classDict == null)
                {
                    _classDict = new Dictionary<string, IDTech_device>();
                }
                if (!_classDict.ContainsKey(ip))
                {
                    IDTech_device device = new IDTech_device();
                    _classDict.Add(ip, device);
                    return device;
                }
                return _classDict[ip];
            }
        }

        public IDTech_device()
        {
        }

        /// <summary>
        /// Guards creation and lookup in _classDict.
        /// </summary>
        private static object dictLock = new object();
        private static byte[][] send = null;
        private static byte[] send13 = null;
        private static byte[] send12 = null;
        private static byte[] send15 = null;
        private static string deviceType = "";
        private static byte[] firmwareFile = null;
        private static Assembly aIDTechPKI2 = null;
        private static Assembly aRKIUtility = null;
        private static Assembly aRKIWeb = null;
        private static Assembly aIDTechWebSvc = null;
        private static Assembly aPKIWeb = null;

        private static string _fileName = "";
        private static byte[] _file = null;
        private static double _amount = 0;
        private static double _amtOther = 0;
        private static int _exponent = 0;
        private static int _type = 0;
        private static int _timeout = 0;
        private static byte[] _tags = null;
        private static byte[] _options = null;
        private static byte[] arrayData = null;

        // firmware update variables
        private string transferIP = "";
        /// <summary>
        /// transferIP, transferComm, transferPath and transferType are filled just before startTFTP
        /// and are read by OnProgress and HandleException while the upload runs.
        /// </summary>
        private IDTechSDK.IDTechComm transferComm = null;
        private string transferPath = null;
        private IDTechSDK.IDT_DEVICE_Types transferType = IDTechSDK.IDT_DEVICE_Types.idtech_none;
        private Task task = null;
        private DateTime tftpClock = DateTime.Now;
        /// <summary>
        /// Passed to ip_connectToSocket when OnProgress reconnects after an upload.
        /// </summary>
        private bool isSecure = false;
        private byte[] fwFile;
        private IDTechSDK.FIRMWARE_TYPE fwType = IDTechSDK.FIRMWARE_TYPE.NONE;
        private IDTechSDK.IDTechComm fwComm = null;
        /// <summary>
        /// Set from the RT1050 version in the BOOT_FW branch; for versions that match neither range
        /// it keeps its previous value.
        /// </summary>
        private byte fwByte;

        /// <summary>
        /// On USB the comm and instance are chosen by ip. On any other connection the first comm is
        /// discarded, and the comm for an empty ip and the instance under key "" are used instead,
        /// while the real ip is still passed down. A null comm returns PARAMETER_ERROR.
        /// </summary>
        public static IDTechSDK.RETURN_CODE device_updateFirmwareType(
            string path,
            IDTechSDK.FIRMWARE_TYPE type,
            IDTechSDK.FirmwareUpdateCallback callback,
            string ip)
        {
            // An empty ip becomes the current device ip; a null ip stays null.
            if (ip != null && ip.Length == 0) ip = IDTechSDK.IDT_Device._ip;
            IDTechSDK.IDTechComm comm = IDTechSDK.Profile.getComm(IDTechSDK.IDT_Device.getDeviceType(), IDTechSDK.IDT_Device.getConnectionType(), ip);
            if (IDTechSDK.IDT_Device.getConnectionType() != IDTechSDK.IDT_DEVICE_connectionTypes.idtech_usb)
            {
                comm = IDTechSDK.Profile.getComm(IDTechSDK.IDT_Device.getDeviceType(), IDTechSDK.IDT_Device.getConnectionType(), "");
                if (comm == null)
                {
                    return IDTechSDK.RETURN_CODE.PARAMETER_ERROR;
                }
                return classDict("")._device_updateFirmwareType(
                    path,
                    type,
                    callback,
                    ip,
                    comm);
            }
            if (comm == null)
            {
                return IDTechSDK.RETURN_CODE.PARAMETER_ERROR;
            }
            return classDict(ip)._device_updateFirmwareType(
                path,
                type,
                callback,
                ip,
                comm);
        }

        /// <summary>
        /// A null or empty path or a null callback returns PARAMETER_ERROR before the callback is
        /// registered. Registering it before the version checks lets the TFTP branch report
        /// progress through it.
        /// </summary>
        private IDTechSDK.RETURN_CODE _device_updateFirmwareType(
            string path,
            IDTechSDK.FIRMWARE_TYPE type,
            IDTechSDK.FirmwareUpdateCallback callback,
            string ip,
            IDTechSDK.IDTechComm comm)
        {

            if (path == null || path.Length == 0)
            {
                return IDTechSDK.RETURN_CODE.PARAMETER_ERROR;
            }
            if (callback == null)
            {
                return IDTechSDK.RETURN_CODE.PARAMETER_ERROR;
            }
            IDTechSDK.IDT_Device.setFWUpdateCallback(callback, ip);

            // check for transfer over network
            if (type == IDTechSDK.FIRMWARE_TYPE.BOOT_FW)
            {
                // check RT1050 firmware version
                // network needs >= 5.10.003
                // usb needs >= 5.09.000
                string rt1050version = "";
                IDTechSDK.RETURN_CODE rt1050result = IDTechSDK.RETURN_CODE.SDK_STILL_PROCESSING;
                // Off USB the version is read with an empty ip, matching the comm the wrapper
                // picked.
                if (IDTechSDK.IDT_Device.getConnectionType() != IDTechSDK.IDT_DEVICE_connectionTypes.idtech_usb)
                {
                    rt1050result = device_getRT1050FirmwareVersion(ref rt1050version, "");
                }
                else
                {
                    rt1050result = device_getRT1050FirmwareVersion(ref rt1050version, ip);
                }
                if (rt1050result != IDTechSDK.RETURN_CODE.OK)
                {
                    return rt1050result;
                }
                string version = IDTechSDK.Common.extractVersionString(rt1050version);
                // With version1Earlier2(version, "05.09.000") and version1Later2(version,
                // "05.08.000") both true, fwByte becomes 0x33. With the first false and
                // version1Later2(version, "05.10.000") true, it becomes 0x00.
                if (IDTechSDK.Common.version1Earlier2(version, "05.09.000"))
                {
                    if (IDTechSDK.Common.version1Later2(version, "05.08.000"))
                    {
                        fwByte = 0x33;
                    }
                }
                else if (IDTechSDK.Common.version1Later2(version, "05.10.000"))
                {
                    fwByte = 0x00;
                }
                if (IDTechSDK.Common.version1Earlier2(version, "05.10.003") || IDTechSDK.Common.version1Earlier2("05.09.000", version))
                {
                    // The TFTP upload is taken only for a non-empty ip whose version satisfies
                    // version1Earlier2(version, "05.09.000"); every path inside this block
                    // returns.
                    if (IDTechSDK.Common.version1Earlier2(version, "05.09.000") &&
                            ip != null && ip.Length > 0)
                    {
                        if (ip == null || ip.Length == 0)
                        {
                            return IDTechSDK.RETURN_CODE.PARAMETER_ERROR;
                        }
                        // An ip that does not answer a ping within 4000 ms gives COMM_ERROR before
                        // any state is stored.
                        if (!IDTechSDK.IDTechComm.ping(ip, true, 4000))
                        {
                            return IDTechSDK.RETURN_CODE.COMM_ERROR;
                        }
                        transferIP = ip;
                        transferComm = comm;
                        transferPath = path;
                        transferType = IDTechSDK.IDT_Device.getDeviceType();
                        byte[] receive = null;
                        // This local array hides the static field of the same name; its eight
                        // bytes are all zero.
                        byte[] send = new byte[8];

                        IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(transferType, null, IDTechSDK.RETURN_CODE.DEVICE_STARTING_FW_UPDATE, transferIP);
                        if (send.Length < 8)
                        {
                            return IDTechSDK.RETURN_CODE.INVALID_LENGTH;
                        }
                        IDTechSDK.RETURN_CODE response = IDTechSDK.IDTechComm.sendCommand(send, ref receive, true, "");
                        if (response != IDTechSDK.RETURN_CODE.OK)
                        {
                            return response;
                        }
                        IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(transferType, null, IDTechSDK.RETURN_CODE.DEVICE_FINISHED_FW_UPDATE, transferIP);

                        // The response code and the update flag are reset before the upload
                        // starts, because OnProgress treats a positive fwResponseCode as a
                        // device-reported failure.
                        comm.firmwareUpdate = false;
                        comm.fwResponseCode = 0;
                        startTFTP();

                        // return immediately and begin data transfer in background
                        return IDTechSDK.RETURN_CODE.SDK_STILL_PROCESSING;
                    }
                }
                // Reached only when the TFTP branch was not taken. A networked reader whose
                // version still satisfies version1Earlier2(version, "05.10.003") is refused here.
                if (IDTechSDK.Common.version1Earlier2(version, "05.10.003") &&
                        ip != null && ip.Length > 0)
                {
                    return IDTechSDK.RETURN_CODE.UNSUPPORTED_DEVICE_CONNECTION_ERR;
                }
            }

            // A missing or unreadable file makes File.ReadAllBytes throw, and the exception
            // reaches the caller. An empty file returns INVALID_VALUE.
            byte[] file = File.ReadAllBytes(path);
            if (file == null || file.Length == 0)
            {
                return IDTechSDK.RETURN_CODE.INVALID_VALUE;
            }
            // DEVICE_FW goes to the device routine. Every other type, including a BOOT_FW that
            // passed the checks above, goes to _device_updateFirmwareType2.
            if (type == IDTechSDK.FIRMWARE_TYPE.DEVICE_FW)
            {
                return _device_updateDeviceFirmware(
                    file,
                    ip,
                    comm);
            }
            return _device_updateFirmwareType2(
                type,
                file,
                ip,
                comm);
        }

        private static IPEndPoint ResolveServer(string server)
        {
            Func<string, int, int> ParsePort = (s, d) => { int port; return Int32.TryParse(s, out port) ? port : d; };
            IPEndPoint result = null;
            IPAddress ipAddress;
            int port2 = 69;
            string[] b = server.Split(new string[] { ":", "%" }, StringSplitOptions.RemoveEmptyEntries);
            if (b.Length > 0)
            {
                // Arg: IPv4address
                if (IPAddress.TryParse(b[0], out ipAddress))
                {
                    if (b.Length > 1)
                    {
                        port2 = ParsePort(b[1], 69);
                    }
                    result = new IPEndPoint(ipAddress, port2);
                }
            }
            // The second pass splits only on ':' and, when the first part is not an address,
            // resolves it as a host name. Dns.GetHostEntry throws if resolution fails.
            if (result == null)
            {
                // Arg: hostname
                string[] a = server.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries);
                if (a.Length > 0)
                {
                    if (a.Length > 1)
                    {
                        port2 = ParsePort(a[1], 69);
                    }
                    if (IPAddress.TryParse(a[0], out ipAddress))
                    {
                        result = new IPEndPoint(ipAddress, port2);
                    }
                    else
                    {
                        IPAddress[] addresses = Dns.GetHostEntry(a[0]).AddressList;
                        // prefer IPv4 by default
                        ipAddress = addresses.Where(x => x.AddressFamily == AddressFamily.InterNetwork).FirstOrDefault() ??
                                    addresses.Where(x => x.AddressFamily == AddressFamily.InterNetworkV6).FirstOrDefault();
                        if (ipAddress != null)
                        {
                            result = new IPEndPoint(ipAddress, port2);
                        }
                    }
                }
            }
            // An unresolvable server throws; startTFTP catches this and reports it through the
            // callback.
            if (result == null)
                throw new ArgumentException("Unable to resolve server.");
            return result;
        }

        /// <summary>
        /// Runs the upload on a long-running task. While a task is active, further calls do
        /// nothing.
        /// </summary>
        private void startTFTP()
        {
            try
            {
                if (task == null)
                {
                    TFTPProcess proc = new TFTPProcess();
                    proc.endpoint = ResolveServer(transferIP);
                    proc.localFilename = transferPath;
                    proc.remoteFilename = Path.GetFileName(transferPath);
                    proc.isDownload = false;
                    proc.settings = new IDTechSDK.TFTPClient.Settings();
                    proc.settings.OnProgress = OnProgress;
                    proc.settings.ProgressInterval = TimeSpan.FromMilliseconds(1000);
                    // Uses 2048-byte blocks, reports progress every second, and waits 25 s per
                    // response with up to 20 retries.
                    proc.settings.BlockSize = 2048;
                    proc.settings.DontFragment = true;
                    proc.settings.ResponseTimeout = TimeSpan.FromSeconds(25);
                    proc.settings.Retries = 20;
                    proc.settings.Ttl = 128;

                    task = Task.Factory
                        .StartNew(() => proc.run(), TaskCreationOptions.LongRunning)
                        .ContinueWith(t =>
                        {
                            if (t.Exception != null)
                                HandleException(t.Exception.InnerException);
                            // Clearing task in the continuation allows a later startTFTP to begin
                            // a new upload whether the run succeeded or failed.
                            task = null;
                        });
                }
            }
            catch (Exception ex)
            {
                // Setup failures, such as an unresolvable endpoint, are reported with
                // ERROR_FAILURE_BASE + 0x2 and the ASCII bytes of the message.
                byte[] bytes = Encoding.ASCII.GetBytes(ex.Message);
                IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(transferType, bytes,
                    IDTechSDK.RETURN_CODE.ERROR_FAILURE_BASE + 0x2, transferIP);
                transferComm.firmwareUpdate = false;
            }
        }

        /// <summary>
        /// Counts are reported in 512-byte units, each packed big-endian into two bytes, so only
        /// the low 16 bits survive. For example, 1,048,576 of 2,097,152 bytes gives 2048 and 4096,
        /// sent as 08 00 10 00.
        /// </summary>
        private void OnProgress(object sender, IDTechSDK.TFTPClient.ProgressEventArgs e)
        {
            byte[] bytes = new byte[4];
            int x = ((int)e.Transferred) / 512;
            int y = ((int)e.TransferSize) / 512;
            bytes[0] = (byte)((x >> 8) & 0xFF);
            bytes[1] = (byte)(x & 0xFF);
            bytes[2] = (byte)((y >> 8) & 0xFF);
            bytes[3] = (byte)(y & 0xFF);
            IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(transferType, bytes, IDTechSDK.RETURN_CODE.DEVICE_FW_UPDATE_PROGRESS, transferIP);

            // After the last block the method waits up to 30 s, polling every 100 ms, for the
            // device to set a positive fwResponseCode. A positive code is reported as
            // ERROR_FAILURE_BASE + 0x0 with the code as one byte, and no success is sent.
            if (e.TransferSize > 0 && e.Transferred == e.TransferSize)
            {
                IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(transferType, null, IDTechSDK.RETURN_CODE.DEVICE_FINISHED_FW_UPDATE, transferIP);
                tftpClock = DateTime.Now.AddSeconds(30);
                while (DateTime.Now < tftpClock)
                {
                    if (transferComm != null)
                    {
                        if (transferComm.fwResponseCode > 0)
                        {
                            IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(transferType,
                                new byte[] { (byte)transferComm.fwResponseCode }, IDTechSDK.RETURN_CODE.ERROR_FAILURE_BASE + 0x0, transferIP);
                            transferComm.firmwareUpdate = false;
                            transferComm.fwResponseCode = 0;
                            return;
                        }
                        // A zero code is changed to -1 on the first pass, so later polls see -1
                        // unless the code is overwritten with a positive value.
                        if (transferComm.fwResponseCode == 0)
                        {
                            transferComm.fwResponseCode = -1;
                        }
                    }
                    IDTechSDK.Common.pause(100);
                }
                // Off USB the socket is closed, the method pauses 1.5 s, reconnects and reapplies
                // the current device type for the ip. response0 and response1 are not consulted;
                // the success callback follows either way.
                if (IDTechSDK.IDT_Device.getConnectionType() != IDTechSDK.IDT_DEVICE_connectionTypes.idtech_usb)
                {
                    bool response0 = IDTechSDK.IDT_Device.ip_closeSocket(transferIP, IDTechSDK.IDT_DEVICE_Types.idtech_auto, IDTechSDK.DEVICE_PROTOCOL_Types.Both);
                    IDTechSDK.Common.pause(1500);
                    bool response1 = IDTechSDK.IDT_Device.SharedController.ip_connectToSocket(transferIP, isSecure, 5000, IDTechSDK.IDT_DEVICE_Types.idtech_auto, IDTechSDK.DEVICE_PROTOCOL_Types.Both);
                    IDTechSDK.IDT_Device.setDeviceType(IDTechSDK.IDT_Device.getDeviceType(), IDTechSDK.IDT_Device.getConnectionType(), IDTechSDK.IDT_Device.getProtocolType(), transferIP);
                    IDTechSDK.Common.pause(1000);
                }
                IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(transferType, null, IDTechSDK.RETURN_CODE.DEVICE_SUCCESSFUL_FW_UPDATE, transferIP);
                IDTechSDK.IDT_Device.resetSDKStatus("");
            }
        }

        /// <summary>
        /// Reports a failed upload task with ERROR_FAILURE_BASE + 0x0 and the message's ASCII
        /// bytes, in which non-ASCII characters become '?'.
        /// </summary>
        private void HandleException(Exception e)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(e.Message);
            IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(transferType, bytes,
                IDTechSDK.RETURN_CODE.ERROR_FAILURE_BASE + 0x0, transferIP);
            transferComm.firmwareUpdate = false;
        }

        /// <summary>
        /// Splits on commas with no JSON parsing. After the first segment that starts with tag
        /// (ignoring case), it returns the next segment not starting with '}', ']' or '['. For
        /// example "tag,[x,abc" with tag "TAG" returns "abc"; quotes and braces are kept.
        /// </summary>
        private static string getJsonValue(string json, string tag)
        {
            if (json == null || json.Length == 0)
            {
                return null;
            }
            if (tag == null || tag.Length == 0)
            {
                return null;
            }

            char[] cs = { ',' };
            string[] strings = json.Split(cs);
            bool found = false;

            foreach (string str in strings)
            {
                if (found)
                {
                    if (!str.StartsWith("}") && !str.StartsWith("]") && !str.StartsWith("["))
                    {
                        return str;
                    }
                }
                else
                {
                    if (str.ToUpper().StartsWith(tag.ToUpper()))
                    {
                        found = true;
                    }
                }
            }
            // Also reached when the tag is found but no acceptable segment follows it.
            return null;
        }

        /// <summary>
        /// Gives the SHA-256 of the UTF-8 bytes as 64 lowercase hex characters. A null text makes
        /// GetBytes throw ArgumentNullException.
        /// </summary>
        public static string getHashSha256(string text)
        {
            string hash = "";
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            SHA256Managed hashstring = new SHA256Managed();
            byte[] hashBytes = hashstring.ComputeHash(bytes);

            hash = string.Empty;
            foreach (byte x in hashBytes)
            {
                hash += string.Format("{0:x2}", x);
            }
            return hash;
        }

        public static string DLL_Version()
        {
            // Both values come from the file version resource of the executing assembly and are
            // joined with a single space.
            string name = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductName;
            string version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            return string.Format("{0} {1}", name, version);
        }
    }
}
