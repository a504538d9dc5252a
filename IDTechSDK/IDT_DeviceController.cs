// The library's one controller object (IDT_Device.SharedController): its methods hand on to the
// project's own method of the same purpose in the device, EMV and contactless classes.
using System;
using System.Collections.Generic;
using System.Text;

namespace IDTechSDK
{
    internal class IDT_DeviceController
    {
        /// <summary>
        /// Command and sub-command bytes that config_getSerialNumber sends through
        /// device_sendVivoCommandP2 to ask for the serial number.
        /// </summary>
        internal const byte SERIAL_NUMBER_COMMAND = 0x12, SERIAL_NUMBER_SUB_COMMAND = 0x01;

        // Opens the network link to the reader at ip ("host" or "host:port") and makes it the current reader;
        // asked for auto on the address of the reader it knows, it keeps that reader's type and protocol.
        internal bool ip_connectToSocket(string ip, bool isSecure, int timeout, IDT_DEVICE_Types type, DEVICE_PROTOCOL_Types protocol)
        {
            // A null or empty address fails at once, so the current reader and its recorded type
            // stay as they were.
            if (string.IsNullOrEmpty(ip)) return false;
            // Only an auto request for the address already stored in IDT_Device._ip takes on the
            // stored type and protocol; for any other address, auto is passed to setDeviceType as
            // given.
            if (type == IDT_DEVICE_Types.idtech_auto && ip == IDT_Device._ip) { type = IDT_Device._deviceType; protocol = IDT_Device._protocolType; }
            // Timeouts of 100 ms or less, zero and negatives included, become 5000 ms: 50 gives
            // 5000, while 3000 stays 3000. connect returns the link already open under the same
            // address string instead of opening a second one.
            IDTechComm comm = IDTechComm.connect(ip, timeout > 100 ? timeout : 5000);
            // When the connection fails or times out, the reader is not recorded, so later calls
            // keep using the previous one.
            if (comm == null) return false;
            comm.isSecure = isSecure;
            // The reader is recorded as an Ethernet device under ip only once the link exists.
            IDT_Device.setDeviceType(type, DEVICE_INTERFACE_Types.INTERFACE_ETHERNET, protocol, ip);
            return true;
        }

        // The reader's serial number: the data of its serial-number command, as text.
        internal RETURN_CODE config_getSerialNumber(ref string serial, string ip)
        {
            byte[] response = new byte[0];
            RETURN_CODE rt = Sollavio.IDTech_device.device_sendVivoCommandP2(SERIAL_NUMBER_COMMAND, SERIAL_NUMBER_SUB_COMMAND, null, ref response, ip);
            // The caller's serial is overwritten only on success with a reply; otherwise it keeps
            // its old value. NULs and spaces at both ends are cut, so the bytes "A1B2\0\0" give
            // "A1B2".
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS && response != null) serial = Encoding.ASCII.GetString(response).Trim('\0', ' ');
            return rt;
        }

        // A contactless-only start: the amounts and type go in as their EMV tags (9F02, 9F03, 9C) beside the caller's tags.
        internal RETURN_CODE ctls_startTransaction(double amount, double amtOther, int exponent, int type, int timeout, byte[] tags, bool forceOnline, bool isFastEMV)
        {
            // The caller's TLV bytes are decoded into a tag-to-hex map, so the three tags set
            // below replace any 9F02, 9F03 or 9C the caller passed; null tags start from an empty
            // map.
            Dictionary<string, string> all = tags == null ? new Dictionary<string, string>() : Common.processTLVUnencrypted(tags);
            double scale = Math.Pow(10, exponent);
            // Amounts become whole minor units, rounded, written as 12 zero-padded decimal digits:
            // 12.34 with exponent 2 is 1234, sent as "000000001234".
            all["9F02"] = ((long)Math.Round(amount * scale)).ToString("D12");
            all["9F03"] = ((long)Math.Round(amtOther * scale)).ToString("D12");
            // The transaction type is written as two hex digits, so 0 gives "00" and 32 gives
            // "20".
            all["9C"] = type.ToString("X2");
            // The merged tags are encoded back to bytes; timeout, forceOnline and isFastEMV go on
            // unchanged.
            return Renvonix.IDTech_ctls.ctls_activateTransaction(timeout, Common.encodeTags(all), forceOnline, isFastEMV);
        }

        /// <summary>
        /// A swipe is cancelled through the device's general cancel, with an empty address.
        /// </summary>
        internal RETURN_CODE msr_cancelMSRSwipe() { return Sollavio.IDTech_device.device_cancelTransaction(""); }

        internal RETURN_CODE device_setBurstMode(byte mode) { return Sollavio.IDTech_device.device_setBurstMode(mode); }
        internal RETURN_CODE device_setPollMode(byte mode) { return Sollavio.IDTech_device.device_setPollMode(mode); }
        internal RETURN_CODE device_sendVivoCommandP2(byte command, byte subCommand, byte[] data, ref byte[] response, string ip) { return Sollavio.IDTech_device.device_sendVivoCommandP2(command, subCommand, data, ref response, ip); }
        internal RETURN_CODE device_sendVivoCommandP2_ext(byte command, byte subCommand, byte[] data, ref byte[] response, int timeout, bool noResponse, string ip) { return Sollavio.IDTech_device.device_sendVivoCommandP2_ext(command, subCommand, data, ref response, timeout, noResponse, ip); }
        /// <summary>
        /// The status is asked on currentComm(""), which is the link for IDT_Device._ip or else the
        /// current link.
        /// </summary>
        internal RETURN_CODE icc_getICCReaderStatus(ref byte status) { return Sollavio.IDTech_device.icc_getICCReaderStatus(ref status, IDTechComm.currentComm("")); }
        internal RETURN_CODE device_cancelTransaction(string ip) { return Sollavio.IDTech_device.device_cancelTransaction(ip); }
        internal RETURN_CODE device_controlLED_ICC(int controlMode, int interval) { return Sollavio.IDTech_device.device_controlLED_ICC(controlMode, interval); }
        internal void device_listenForCardRemoval() { Sollavio.IDTech_device.device_listenForCardRemoval(); }
        internal RETURN_CODE device_sendDataCommand(string cmd, bool calcLRC, ref byte[] response) { return Sollavio.IDTech_device.device_sendDataCommand(cmd, calcLRC, ref response); }
        internal RETURN_CODE device_getFirmwareVersion(ref string version) { return Sollavio.IDTech_device.device_getFirmwareVersion(ref version); }
        /// <summary>
        /// Unlike ctls_startTransaction, this takes its tags already encoded and adds no amount
        /// tags.
        /// </summary>
        internal RETURN_CODE ctls_activateTransaction(int timeout, byte[] tags, bool forceOnline, bool isFastEMV) { return Renvonix.IDTech_ctls.ctls_activateTransaction(timeout, tags, forceOnline, isFastEMV); }
        /// <summary>
        /// The EMV start gets the raw amounts and exponent; the tag building above is done only for
        /// the contactless start.
        /// </summary>
        internal RETURN_CODE emv_startTransaction(double amount, double amtOther, int exponent, int type, int timeout, byte[] tags, bool forceOnline, bool isFastEMV) { return Torrirel.IDTech_emv.emv_startTransaction(amount, amtOther, exponent, type, timeout, tags, forceOnline, isFastEMV); }
        internal RETURN_CODE emv_retrieveTransactionResult(byte[] tags, ref IDTTransactionData result) { return Torrirel.IDTech_emv.emv_retrieveTransactionResult(tags, ref result); }
        internal RETURN_CODE emv_cancelTransaction() { return Torrirel.IDTech_emv.emv_cancelTransaction(); }
        internal RETURN_CODE emv_authenticateTransaction(byte[] updatedTLV) { return Torrirel.IDTech_emv.emv_authenticateTransaction(updatedTLV); }
    }
}
