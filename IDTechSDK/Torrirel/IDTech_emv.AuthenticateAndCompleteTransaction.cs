/*
 * Sends the frames that authenticate and complete a chip transaction on the reader, and forwards
 * cancellation to the shared device controller. Before sending, both send methods set
 * processingEMV on the connection profile's comm. If the send fails, they clear that flag, resume
 * listening on the current comm and return the failure. If it succeeds, they record emvStart and
 * clear emvEvent. Each frame is built as hex text from fixed prefixes, caller data and device
 * settings, and then converted to bytes.
 */
using IDTechSDK;
using System;
using System.Linq;

namespace Torrirel
{
    partial class IDTech_emv
    {
        public static RETURN_CODE emv_authenticateTransaction(byte[] updatedTLV)
        {
            if (IDT_Device._autoAuthenticate)
            {
                // When auto-authenticate is on and tags are stored, a copy of the stored tags
                // replaces whatever TLV the caller passed.
                if (IDT_Device._autoAuthenticateTags != null)
                {
                    updatedTLV = new byte[IDT_Device._autoAuthenticateTags.Length];
                    Array.Copy(IDT_Device._autoAuthenticateTags, updatedTLV, updatedTLV.Length);
                }
            }
            IDTechComm currentComm = IDTechComm.currentComm("");
            if (currentComm != null)
            {
                currentComm.emvEvent = true;
            }
            byte[] response = new byte[256];
            byte[] command = new byte[256];
            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), "");
            if (comm != null)
            {
                comm.processingEMV = true;
            }
            // A null TLV becomes an empty array, so the frame then carries only the prefix, mode
            // and timeout.
            if (updatedTLV == null)
            {
                updatedTLV = new byte[0];
            }
            IDTechComm.waitForAdditionalData(true, "");
            // _forceOnline selects which of the two fixed mode strings goes into the frame.
            string mode = IDT_Device._forceOnline ? "80034101105" : "80034101428";
            string timeout = Common.getTimeout(IDT_Device._timeout);
            command = Common.getByteArray("800303" + mode + timeout + Common.getHexStringFromBytes(updatedTLV));
            // A converted frame shorter than six bytes returns BAD_PARAMS before anything is sent.
            if (command.Length < 6)
            {
                return RETURN_CODE.RETURN_CODE_BAD_PARAMS;
            }
            IDTechComm.waitForAdditionalData(true, "");
            RETURN_CODE result = IDTechComm.sendCommand(command, ref response, true, "");
            if (result != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                if (comm != null)
                {
                    comm.processingEMV = false;
                }
                Profile.resumeListen(currentComm);
                return result;
            }
            emvStart = DateTime.Now;
            if (currentComm != null)
            {
                currentComm.emvEvent = false;
            }
            return result;
        }

        public static RETURN_CODE emv_cancelTransaction()
        {
            return IDT_Device.SharedController.device_cancelTransaction("");
        }

        public static RETURN_CODE emv_completeTransaction(bool commError, byte[] authCode, byte[] iad, byte[] tlvScripts, byte[] tlv)
        {
            byte[] response = new byte[256];
            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), "");
            if (comm != null)
            {
                comm.processingEMV = true;
            }
            // The responseCode text matches the endings of the two mode strings in
            // emv_authenticateTransaction: "105" with commError, "428" without.
            string responseCode = commError ? "105" : "428";
            string extraTlv = "";
            string authCodeTag = "";
            string iadTag = "";
            string scripts = "";
            if (!commError)
            {
                if (authCode != null)
                {
                    // Wrapped as "DF", a two-digit hex length, then the bytes. For example, a
                    // two-byte authCode 0x30 0x30 gives "DF023030". None of these three parts is
                    // added when commError is true.
                    authCodeTag = "DF" + authCode.Length.ToString("X2") + Common.getHexStringFromBytes(authCode);
                }
                if (iad != null)
                {
                    iadTag = "DF" + iad.Length.ToString("X2") + Common.getHexStringFromBytes(iad);
                }
                if (tlvScripts != null)
                {
                    scripts = Common.getHexStringFromBytes(tlvScripts);
                }
            }
            if (tlv != null)
            {
                extraTlv = Common.getHexStringFromBytes(tlv).ToUpper();
            }
            // The search runs on the uppercased hex text. If either marker is present,
            // _bypassCompletion is set and every occurrence of both markers is removed before the
            // frame is built.
            if (extraTlv.Contains("DFEF22") || extraTlv.Contains("DFEE22"))
            {
                IDT_Device._bypassCompletion = true;
                extraTlv = extraTlv.Replace("DFEF22", "").Replace("DFEE22", "");
            }
            byte[] command = Common.getByteArray("8003010" + responseCode + authCodeTag + iadTag + scripts + extraTlv);
            IDTechComm.noResponse("");
            RETURN_CODE result = IDTechComm.sendCommand(command, ref response, true, "");
            IDTechComm currentComm = IDTechComm.currentComm("");
            // currentComm is fetched after the send, so the failure path resumes listening on
            // whichever comm is current at that point.
            if (result != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                if (comm != null)
                {
                    comm.processingEMV = false;
                }
                Profile.resumeListen(currentComm);
                return result;
            }
            emvStart = DateTime.Now;
            result = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            if (currentComm != null)
            {
                currentComm.emvEvent = false;
            }
            return result;
        }
    }
}
