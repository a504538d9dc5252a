/*
 * Every method follows one pattern: it sends a command through IDTechComm.sendCommand into a
 * 300-byte reply buffer, tests for a method-specific early-success reply shape, finds the status
 * byte, turns a non-zero status into an error through Common.getIDGError, and otherwise reads a
 * payload that starts at byte 7. The methods share no state, so they may be called in any order.
 * Each result comes back through a ref parameter, which is written only after the status check
 * passes.
 */
using System;
using System.Text;
using IDTechSDK;

namespace Sollavio
{
    partial class IDTech_device
    {
        /// <summary>
        /// The caller sizes type beforehand. Exactly type.Length bytes are copied from offset 7, so
        /// the array must be non-null and no longer than the reply minus 7 bytes, or Array.Copy
        /// throws.
        /// </summary>
        public static RETURN_CODE device_getProcessorType(ref byte[] type)  //GETX_PROCESSOR_TYPE
        {
            byte[] rsp = new byte[300];
            byte[] cmd = new byte[7];

            if (cmd.Length < 7)
            {
                return RETURN_CODE.RETURN_CODE_LIB_PARAMETER_ERR;
            }
            // rsp is passed by ref, so sendCommand may hand back a different array; the length
            // checks that follow test the returned array, not the 300-byte one.
            RETURN_CODE retStatus = IDTechComm.sendCommand(cmd, ref rsp, false, "");
            // A 289-byte reply whose first byte is zero counts as success straight away, leaving
            // type untouched.
            if ((289 == rsp.Length) && (00 == rsp[0]))
            {
                return RETURN_CODE.RETURN_CODE_SUCCESS;
            }
            // When byte 3 is 0xE0 or 0xE1, the status byte moves from index 4 to 5 and the error
            // detail byte moves from 6 to 7.
            int nOffset = 0;
            if (rsp.Length > 4)
            {
                if ((rsp[3] == 0xE1) || (rsp[3] == 0xE0))
                {
                    nOffset = 1;
                }
            }
            if (rsp[4 + nOffset] != 0x00)
            {
                // A non-zero status becomes a RETURN_CODE built by Common.getIDGError from byte 5
                // and the detail byte.
                return Common.getIDGError(rsp[5], rsp[6 + nOffset]);
            }
            // No length field is read here; the length of the caller's array alone decides how
            // many bytes are taken.
            Array.Copy(rsp, 7, type, 0, type.Length);
            // The returned code is the status sendCommand gave, even though the payload has
            // already been copied.
            return retStatus;
        }
        public static RETURN_CODE device_getHardwareInfor(ref string ascii) //GETX_HARDWARE_INFOR
        {
            byte[] rsp = new byte[300];
            byte[] cmd = new byte[7];

            if (cmd.Length < 7)
            {
                return RETURN_CODE.RETURN_CODE_LIB_PARAMETER_ERR;
            }

            RETURN_CODE retStatus = IDTechComm.sendCommand(cmd, ref rsp, false, "");
            if ((289 == rsp.Length) && (00 == rsp[0]))
            {
                return RETURN_CODE.RETURN_CODE_SUCCESS;
            }
            int nOffset = 0;
            if (rsp.Length > 4)
            {
                if ((rsp[3] == 0xE1) || (rsp[3] == 0xE0))
                {
                    nOffset = 1;
                }
            }
            if (rsp[4 + nOffset] != 0x00)
            {
                return Common.getIDGError(rsp[5], rsp[6 + nOffset]);
            }
            // The payload length is little-endian, with rsp[5] as the low byte and rsp[6] as the
            // high byte, so 0x10 and 0x01 give 16 + 256 = 272. A length above rsp.Length - 7 makes
            // Array.Copy throw.
            byte[] hardwareInfo = new byte[rsp[5] + rsp[6] * 256];
            Array.Copy(rsp, 7, hardwareInfo, 0, hardwareInfo.Length);
            // The capacity is twice the byte count because each byte becomes two hex digits.
            StringBuilder sb = new StringBuilder(hardwareInfo.Length * 2);
            foreach (byte b in hardwareInfo)
                sb.AppendFormat("{0:x2}", b);

            String hexText = sb.ToString();
            ascii = string.Empty;
            // Each hex pair is parsed back to a number and cast to a char, so every byte maps to
            // the character with the same code; for example, bytes 0x56 0x32 become "5632" and
            // then "V2".
            for (int i = 0; i < hexText.Length; i += 2)
            {
                char t = Convert.ToChar(Convert.ToUInt32(hexText.Substring(i, 2), 16));
                ascii += t.ToString();
            }
            return retStatus;
        }
        public static RETURN_CODE device_getUIDofMCU(ref String uid)  //GETX_UID_OF_MCU
        {
            byte[] rsp = new byte[300];
            byte[] cmd = new byte[7];

            if (cmd.Length < 7)
            {
                return RETURN_CODE.RETURN_CODE_LIB_PARAMETER_ERR;
            }

            RETURN_CODE retStatus = IDTechComm.sendCommand(cmd, ref rsp, false, "");
            if ((289 == rsp.Length) && (00 == rsp[0]))
            {
                return RETURN_CODE.RETURN_CODE_SUCCESS;
            }
            int nOffset = 0;
            if (rsp.Length > 4)
            {
                if ((rsp[3] == 0xE1) || (rsp[3] == 0xE0))
                {
                    nOffset = 1;
                }
            }
            if (rsp[4 + nOffset] != 0x00)
            {
                return Common.getIDGError(rsp[5], rsp[6 + nOffset]);
            }
            byte[] uidout = new byte[rsp[5] + rsp[6] * 256];
            Array.Copy(rsp, 7, uidout, 0, uidout.Length);
            StringBuilder sb = new StringBuilder(uidout.Length * 2);
            foreach (byte b in uidout)
                sb.AppendFormat("{0:x2}", b);
            // uid holds lowercase hex with two digits per byte, so {0x1A, 0x2B} gives "1a2b".
            uid = sb.ToString();
            return retStatus;
        }
        public static RETURN_CODE device_getModuleVer(ref String moduleVer) //GETX_MODULE_VER
        {
            byte[] rsp = new byte[300];
            byte[] cmd = new byte[7];

            if (cmd.Length < 7)
            {
                return RETURN_CODE.RETURN_CODE_LIB_PARAMETER_ERR;
            }

            RETURN_CODE retStatus = IDTechComm.sendCommand(cmd, ref rsp, false, "");
            if ((289 == rsp.Length) && (00 == rsp[0]))
            {
                return RETURN_CODE.RETURN_CODE_SUCCESS;
            }
            int nOffset = 0;
            if (rsp.Length > 4)
            {
                if ((rsp[3] == 0xE1) || (rsp[3] == 0xE0))
                {
                    nOffset = 1;
                }
            }
            if (rsp[4 + nOffset] != 0x00)
            {
                return Common.getIDGError(rsp[5], rsp[6 + nOffset]);
            }
            // The payload length is read the same little-endian way as in device_getHardwareInfor.
            byte[] modulever = new byte[rsp[5] + rsp[6] * 256];
            Array.Copy(rsp, 7, modulever, 0, modulever.Length);
            StringBuilder sb = new StringBuilder(modulever.Length * 2);
            foreach (byte b in modulever)
                sb.AppendFormat("{0:x2}", b);

            String hexText = sb.ToString();
            // moduleVer is reset before the loop, so a zero-length payload yields an empty string.
            moduleVer = string.Empty;
            for (int i = 0; i < hexText.Length; i += 2)
            {
                char t = Convert.ToChar(Convert.ToUInt32(hexText.Substring(i, 2), 16));
                moduleVer += t.ToString();
            }
            return retStatus;
        }
        public static RETURN_CODE device_getUsbBootLoader(ref String bootLoader) //GETX_USB_BOOTLOADER
        {
            byte[] rsp = new byte[300];
            byte[] cmd = new byte[7];

            if (cmd.Length < 7)
            {
                return RETURN_CODE.RETURN_CODE_LIB_PARAMETER_ERR;
            }

            RETURN_CODE retStatus = IDTechComm.sendCommand(cmd, ref rsp, false, "");
            // This getter's early-success shape differs from the ones above: it is a 258-byte
            // reply with byte 7 zero, not byte 0.
            if ((258 == rsp.Length) && (0 == rsp[7]))
            {
                return RETURN_CODE.RETURN_CODE_SUCCESS;
            }
            int nOffset = 0;
            if (rsp.Length > 4)
            {
                if ((rsp[3] == 0xE1) || (rsp[3] == 0xE0))
                {
                    nOffset = 1;
                }
            }
            if (rsp[4 + nOffset] != 0x00)
            {
                return Common.getIDGError(rsp[5], rsp[6 + nOffset]);
            }
            byte[] blversion = new byte[rsp[5] + rsp[6] * 256];
            Array.Copy(rsp, 7, blversion, 0, blversion.Length);
            StringBuilder sb = new StringBuilder(blversion.Length * 2);
            foreach (byte b in blversion) sb.AppendFormat("{0:x2}", b);
            // bootLoader is left as lowercase hex, not converted to characters as the module
            // version is.
            bootLoader = sb.ToString();
            return retStatus;
        }
        public static RETURN_CODE device_getRemoteKeyInjectionTO(ref int timeout) //GETX_REMOTE_KEY_INJECT_TO
        {
            byte[] rsp = new byte[300];
            byte[] cmd = new byte[7];

            if (cmd.Length < 7)
            {
                return RETURN_CODE.RETURN_CODE_LIB_PARAMETER_ERR;
            }

            RETURN_CODE retStatus = IDTechComm.sendCommand(cmd, ref rsp, false, "");
            // The method returns success for a 258-byte reply whose byte 7 is zero, and otherwise
            // reads the reply the way the getters above do and returns the code that sendCommand gave.
            if ((258 == rsp.Length) && (0 == rsp[7]))
            {
                return RETURN_CODE.RETURN_CODE_SUCCESS;
            }
            int nOffset = (rsp.Length > 4 && (rsp[3] == 0xE1 || rsp[3] == 0xE0)) ? 1 : 0;
            if (rsp[4 + nOffset] != 0x00)
                return Common.getIDGError(rsp[5], rsp[6 + nOffset]);
            // The payload is the timeout, low byte first like the length field before it.
            timeout = 0;
            for (int i = rsp[5] + rsp[6] * 256 - 1; i >= 0; i--)
                timeout = timeout << 8 | rsp[7 + i];
            return retStatus;

        }
        public static RETURN_CODE device_getCashTranRiskPara(ref byte[] tlv) //GETX_CASH_TRAN_RISK_PARA
        {
            byte[] rsp = new byte[300];
            byte[] cmd = new byte[7];

            if (cmd.Length < 7)
            {
                return RETURN_CODE.RETURN_CODE_LIB_PARAMETER_ERR;
            }
            RETURN_CODE retStatus = IDTechComm.sendCommand(cmd, ref rsp, false, "");
            // A 12-byte reply that starts with zero is reported as success before any parsing.
            if ((12 == rsp.Length) && (00 == rsp[0]))
            {
                return RETURN_CODE.RETURN_CODE_SUCCESS;
            }
            int nOffset = 0;
            if (rsp.Length > 4)
            {
                if ((rsp[3] == 0xE1) || (rsp[3] == 0xE0))
                {
                    nOffset = 1;
                }
            }

            if (rsp[4 + nOffset] != 0x00)
            {
                return Common.getIDGError(rsp[5], rsp[6 + nOffset]);
            }
            // tlv is replaced with a new array sized from the length field, so the caller does not
            // need to preallocate it.
            tlv = new byte[rsp[5] + rsp[6] * 256];
            Array.Copy(rsp, 7, tlv, 0, tlv.Length);
            return retStatus;
        }
        public static RETURN_CODE device_getDrlReaderRiskPara(byte index, ref byte[] tlv)
        {
            byte[] rsp = new byte[300];
            byte[] cmd = new byte[7];

            // Accepted values run from 0 through 0x0A; a larger index returns RETURN_CODE_NG
            // before any command is sent.
            if (index < 0 || index > 0x0A)
            {
                return RETURN_CODE.RETURN_CODE_NG;
            }
            if (cmd.Length < 7)
            {
                return RETURN_CODE.RETURN_CODE_LIB_PARAMETER_ERR;
            }
            RETURN_CODE retStatus = IDTechComm.sendCommand(cmd, ref rsp, false, "");
            // Here the early success is a 267-byte reply with byte 7 zero.
            if ((267 == rsp.Length) && (0 == rsp[7]))
            {
                return RETURN_CODE.RETURN_CODE_SUCCESS;
            }
            int nOffset = 0;
            if (rsp.Length > 4)
            {
                if ((rsp[3] == 0xE1) || (rsp[3] == 0xE0))
                {
                    nOffset = 1;
                }
            }

            if (rsp[4 + nOffset] != 0x00)
            {
                return Common.getIDGError(rsp[5], rsp[6 + nOffset]);
            }
            // As in device_getCashTranRiskPara, the raw payload bytes are returned without
            // conversion.
            tlv = new byte[rsp[5] + rsp[6] * 256];
            Array.Copy(rsp, 7, tlv, 0, tlv.Length);
            return retStatus;
        }
    }
}
