// The device class's resource strings: reader commands kept as hex text.
namespace Sollavio.Properties
{
    internal static class AppResources
    {
        // Start of the VP8800 USB firmware update: the P2 frame of command 0x06, sub-command 0x02
        // (the update's closing steps send 0x06 0x03 and 0x06 0x01).
        internal static string cmdVP8800UpdateFirmware { get { return IDTechSDK.Common.getHexStringFromBytes(IDTechSDK.Common.grsiP2Command(0x06, 0x02)); } }
    }
}
