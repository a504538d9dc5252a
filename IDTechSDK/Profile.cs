// Finds the open reader connection for a device and address, and opens, closes and pauses them.
namespace IDTechSDK
{
    internal static class Profile
    {
        // Where a reply carries its protocol byte (plain, encrypted or DUKPT-encrypted framing).
        internal class ConfigurationProfile { internal int addressByte = 1; }
        internal static ConfigurationProfile currentConfigurationProfile = new ConfigurationProfile();
        internal static IDTechComm KioskIIIComm;

        internal static IDTechComm getComm(IDT_DEVICE_Types type, DEVICE_INTERFACE_Types connection, string ip = "")
        {
            return IDTechComm.find(string.IsNullOrEmpty(ip) ? IDT_Device._ip : ip) ?? (string.IsNullOrEmpty(ip) ? IDTechComm.find("") : null);
        }

        internal static void pauseListen(IDTechComm comm) { if (comm != null) comm.pauseListen(true); }
        internal static void resumeListen(IDTechComm comm) { if (comm != null) comm.resumeListen(); }

        internal static bool closeDevice(IDT_DEVICE_Types type, DEVICE_INTERFACE_Types connection) { return IDT_Device.ip_closeSocket(IDT_Device._ip, type, IDT_Device._protocolType); }
        internal static void closeDevice(IDT_DEVICE_Types type, DEVICE_INTERFACE_Types connection, string ip) { IDT_Device.ip_closeSocket(string.IsNullOrEmpty(ip) ? IDT_Device._ip : ip, type, IDT_Device._protocolType); }
        internal static void closeAllDevices() { foreach (IDTechComm comm in IDTechComm.all()) comm.Close(); }

        // Finds the reader again (after a reboot or an interface change): reconnects to its address.
        internal static void discoverDevice()
        {
            if (!string.IsNullOrEmpty(IDT_Device._ip) && IDTechComm.connect(IDT_Device._ip, 5000) != null)
                IDT_Device.setDeviceType(IDT_Device._deviceType, IDT_Device._connectionType, IDT_Device._protocolType, IDT_Device._ip);
        }

        // Secure magnetic-stripe reading goes through the connection's secure-MSR mode.
        internal static void initSecureMag() { IDTechComm comm = IDTechComm.currentComm(""); if (comm != null) comm.useSecureMag = true; }
    }
}
