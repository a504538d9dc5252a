/*
 * Sends commands to a card reader through the IDTech SDK and checks its replies: one call reads
 * the firmware version as ASCII text, two switch pass-through mode, and a pair writes and reads
 * the merchant records the reader keeps in slots. Each method builds a request with
 * Common.grsiP2Command, sends it, then runs the same reply checks. A one-byte reply of 0x00 is a
 * timeout, a marker byte may shift every later field by one, and a nonzero status byte is turned
 * into an error code through Common.getIDGError. The shared ctlsRules setting sets the rule flag
 * passed with every send, and on success each method returns the code the send itself produced.
 */
using IDTechSDK;
using RKIWeb;
using System;
using System.Text;
using static RKIWeb.json.RKI;

namespace Sollavio
{
    partial class IDTech_device
    {
        /// <summary>
        /// Sends the firmware-revision request through the given comm object rather than the static
        /// sender, and fills version only when the reply passes every check and its payload
        /// decodes.
        /// </summary>
        RETURN_CODE device_getRT1050FirmwareVersion(ref string version, string ip, IDTechComm comm)
        {
            bool useCTLSRules = (AppConfigSettings.ctlsRules != 0);

            byte[] rdata = new byte[Constants.SIZEOF_IDG_COMMAND_ARGS];
            byte[] cmd = new byte[Constants.SIZEOF_GRSI_COMMAND_DATA_P2];

            // The request carries the FWREV command with a zero sub-parameter. A built command
            // shorter than SIZEOF_GRSI_COMMAND_DATA_P2 counts as a build failure and nothing is
            // sent.
            cmd = Common.grsiP2Command((byte)GRSI.Command.FWREV, (byte)0x00);
            if (cmd.Length < Constants.SIZEOF_GRSI_COMMAND_DATA_P2)
            {
                return RETURN_CODE.RETURN_CODE_ERROR;
            }
            RETURN_CODE rtCode = comm.executeCommand(cmd, ref rdata, useCTLSRules);

            if (rtCode != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rtCode;

            // A reply of exactly one zero byte means the reader did not answer, so it becomes a
            // timeout before any field is read.
            if ((rdata.Length == 1) && (rdata[0] == 0x00))
            {
                return RETURN_CODE.RETURN_CODE_EXE_EXE_TIMEOUT;
            }

            if (rdata == null)
            {
                return RETURN_CODE.RERUTN_CODE_EXE_NAK;
            }

            // Replies too short to reach the first command-data position are rejected as a bad
            // firmware response.
            if (rdata.Length < Constants.G90_RET_CMDDATA_P1)
            {
                return RETURN_CODE.RETURN_CODE_FW_RESP_BAD;
            }

            int modOffset = 0;

            // When the reply is long enough to hold the marker byte at GRSI.Reply.MOD and that
            // byte is 0x00 or 0x01, every later field sits one byte further on. modOffset adds
            // that shift to the status, SW2, length and data positions.
            if (rdata.Length > GRSI.Reply.IGNORE)
            {
                if (rdata[GRSI.Reply.MOD] == 0x00 || rdata[GRSI.Reply.MOD] == 0x01)
                {
                    modOffset = 1;
                }
            }

            // A nonzero status byte means the reader refused the command. The error is built from
            // SW1 at its fixed position and SW2 shifted by modOffset.
            if (rdata[Constants.G90_RET_STATUS1 + modOffset] != 0x00)
            {
                return Common.getIDGError(rdata[GRSI.Reply.SW1], rdata[GRSI.Reply.SW2 + modOffset]);
            }


            // The payload length is a two-byte count with the high byte first: high byte times 256
            // plus low byte, so 0x01 and 0x2C give 300.
            byte[] versionBytes = new byte[rdata[GRSI.Reply.CMDLEN + modOffset] * 256 + rdata[GRSI.Reply.OFFSET_LEN2 + modOffset]];
            try
            {
                // Any copy that falls outside rdata or the new buffer throws, and the catch turns
                // that into RETURN_CODE_INVALID_RESPONSE, leaving version untouched.
                Array.Copy(rdata, Constants.G90_RET_CMDDATA_P2 + modOffset, versionBytes, 0, versionBytes.Length);

                version = Encoding.ASCII.GetString(versionBytes);
            }
            catch
            {
                return RETURN_CODE.RETURN_CODE_INVALID_RESPONSE;
            }

            return rtCode;
        }

        /// <summary>
        /// Sends a parameter block whose first byte is 0x01 to enable pass-through and stays 0x00
        /// to disable it, then applies the shared reply checks.
        /// </summary>
        public static RETURN_CODE device_enablePassThrough(bool enablePassThrough)
        {
            byte[] rdata = new byte[Constants.SIZEOF_IDG_COMMAND_ARGS];
            byte[] cmd = new byte[Constants.SIZEOF_GRSI_COMMAND_DATA_P2];

            byte[] parameters = new byte[Constants.SIZEOF_RT_P2];
            if (enablePassThrough)
            {
                parameters[0] = 0x01;
            }

            cmd = Common.grsiP2Command((byte)GRSI.Command.PASSTHRU_ENABLE_9A, (byte)0x00, parameters);
            if (cmd.Length < Constants.SIZEOF_GRSI_COMMAND_DATA_P2)
            {
                return RETURN_CODE.RETURN_CODE_ERROR;
            }
            RETURN_CODE rtCode = IDTechComm.sendCommand(cmd, ref rdata, Utility.AppConfigSettings.ctlsRules != 0, Devices_List.deviceIP);


            if ((rdata.Length == 1) && (rdata[0] == 0x00))
            {
                return RETURN_CODE.RETURN_CODE_EXE_EXE_TIMEOUT;
            }

            int modOffset = 0;

            if (rdata.Length > GRSI.Reply.IGNORE)
            {
                if (rdata[GRSI.Reply.MOD] == 0x00 || rdata[GRSI.Reply.MOD] == 0x01)
                {
                    modOffset = 1;
                }
            }


            // The null and length guards keep the status read inside the reply. A reply too short
            // to hold the status byte skips the error check and returns the send code.
            if (rdata != null && rdata.Length > Constants.G90_RET_STATUS1 && rdata[Constants.G90_RET_STATUS1 + modOffset] != 0x00)
            {
                return Common.getIDGError(rdata[GRSI.Reply.SW1], rdata[GRSI.Reply.SW2 + modOffset]);
            }

            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), Devices_List.deviceIP);

            return rtCode;
        }


        /// <summary>
        /// Besides sending the command, this variant updates the comm object's pass-through flag
        /// and, when enabling, queries the firmware version.
        /// </summary>
        public static RETURN_CODE device_enableL100PassThrough(bool enablePassThrough)
        {
            byte[] rdata = new byte[Constants.SIZEOF_IDG_COMMAND_ARGS];
            byte[] cmd = new byte[Constants.SIZEOF_GRSI_COMMAND_DATA_P2];
            // The comm object is fetched before sending so its flag can be updated once the reader
            // accepts the change.
            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), Devices_List.deviceIP);

            byte[] parameters = new byte[Constants.SIZEOF_RT_P2];
            if (enablePassThrough)
            {
                parameters[0] = 0x01;
            }

            cmd = Common.grsiP2Command((byte)GRSI.Command.PASSTHRU_ENABLE_9A, (byte)0x00, parameters);
            if (cmd.Length < Constants.SIZEOF_GRSI_COMMAND_DATA_P2)
            {
                return RETURN_CODE.RETURN_CODE_ERROR;
            }
            RETURN_CODE rtCode = IDTechComm.sendCommand(cmd, ref rdata, Utility.AppConfigSettings.ctlsRules != 0, Devices_List.deviceIP);


            if (rdata.Length == 1)
            {
                if (rdata[0] == 0x00)
                {
                    return RETURN_CODE.RETURN_CODE_EXE_EXE_TIMEOUT;
                }
            }

            int modOffset = 0;

            if (rdata.Length > GRSI.Reply.IGNORE)
            {
                if (rdata[GRSI.Reply.MOD] == 0x00 || rdata[GRSI.Reply.MOD] == 0x01)
                {
                    modOffset = 1;
                }
            }

            if (rdata != null && rdata.Length > Constants.G90_RET_STATUS1 && rdata[Constants.G90_RET_STATUS1 + modOffset] != 0x00)
            {

                return Common.getIDGError(rdata[GRSI.Reply.SW1], rdata[GRSI.Reply.SW2 + modOffset]);
            }

            // The flag changes only after the reply showed no timeout and no nonzero status, so a
            // refused command leaves the local state as it was.
            if (comm != null)
            {
                comm.enablePassthrough = enablePassThrough;
            }

            if (enablePassThrough)
            {
                string version = null;
                // The version read here is discarded and its return code is not checked. Only the
                // query itself follows enabling.
                device_getFirmwareVersion(ref version, Devices_List.deviceIP);
            }

            return rtCode;
        }

        /// <summary>
        /// Builds a fixed-size merchant record and writes it to the reader. The index must lie in
        /// the MERCHANT_RECORD_0 to MERCHANT_RECORD_7 range and the merchant ID must be non-empty.
        /// </summary>
        public static RETURN_CODE device_setMerchantRecord(int index, bool enabled, string merchantID, string merchantURL)
        {
            byte[] rdata = new byte[Constants.SIZEOF_IDG_COMMAND_ARGS];
            byte[] cmd = new byte[Constants.SIZEOF_GRSI_COMMAND_DATA_P2];

            if (index < GRSI.Parameter.MERCHANT_RECORD_0 || index > GRSI.Parameter.MERCHANT_RECORD_7)
                return RETURN_CODE.RETURN_CODE_NOT_SUPPORT_ERR;

            if (merchantID == null || merchantID.Length == 0)
                return RETURN_CODE.RETURN_CODE_INVALID_INPUT;


            byte[] data = new byte[Constants.MERCHANT_RECORD_SIZE];

            for (int i = Constants.MERCHRC_RESERVED; i < Constants.MERCHRC_HASH; i++)
            {
                data[i] = 0;
            }
            // The record holds its own slot index. The enabled byte is set to 0x01 only when
            // enabled is true and otherwise keeps the array's default zero.
            data[Constants.MERCHRC_INDEX] = (byte)index;
            if (enabled)
                data[Constants.MERCHRC_ENABLED] = 0x01;

            //copy hash of merchantID
            Array.Copy(Common.getByteArray(getHashSha256(merchantID)), 0, data, Constants.MERCHRC_HASH, 32);

            // A URL is stored only when it is non-empty and shorter than the gap between the URL
            // length byte and the hash. A longer URL is left out without error and the record is
            // still sent. Its length goes into one byte, and its ASCII bytes, one per character,
            // follow at MERCHRC_URL.
            if ((merchantURL != null) && (merchantURL.Length > 0))
            {
                if (merchantURL.Length < Constants.MERCHRC_HASH - Constants.MERCHRC_URL_LEN)
                {
                    data[Constants.MERCHRC_URL_LEN] = (byte)merchantURL.Length;
                    byte[] URL = Encoding.ASCII.GetBytes(merchantURL);
                    if (URL != null)
                    {

                        //copy URL if specified
                        Array.Copy(URL, 0, data, Constants.MERCHRC_URL, URL.Length);
                    }
                }
            }


            // The sub-parameter here is always MERCHANT_RECORD_1. The slot actually written is
            // given by the index byte inside the record.
            cmd = Common.grsiP2Command((byte)GRSI.Command.MERCHANT_ID, (byte)GRSI.Parameter.MERCHANT_RECORD_1, data);
            if (cmd.Length < Constants.SIZEOF_GRSI_COMMAND_DATA_P2)
            {
                return RETURN_CODE.RETURN_CODE_ERROR;
            }
            RETURN_CODE rtCode = IDTechComm.sendCommand(cmd, ref rdata, Utility.AppConfigSettings.ctlsRules != 0, Devices_List.deviceIP);


            if ((rdata.Length == 1) && (rdata[0] == 0x00))
            {
                return RETURN_CODE.RETURN_CODE_EXE_EXE_TIMEOUT;
            }

            int modOffset = 0;

            if (rdata.Length > GRSI.Reply.IGNORE)
            {
                if (rdata[GRSI.Reply.MOD] == 0x00 || rdata[GRSI.Reply.MOD] == 0x01)
                {
                    modOffset = 1;
                }
            }

            if (rdata != null && rdata.Length > Constants.G90_RET_STATUS1 && rdata[Constants.G90_RET_STATUS1 + modOffset] != 0x00)
            {

                return Common.getIDGError(rdata[GRSI.Reply.SW1], rdata[GRSI.Reply.SW2 + modOffset]);
            }

            return rtCode;
        }

        /// <summary>
        /// Asks the reader for one stored record by slot and returns its bytes through record,
        /// which is assigned only when the reply passes the checks.
        /// </summary>
        public static RETURN_CODE device_getMerchantRecord(int index, ref byte[] record)
        {
            byte[] rdata = new byte[Constants.SIZEOF_IDG_COMMAND_ARGS];
            byte[] cmd = new byte[Constants.SIZEOF_GRSI_COMMAND_DATA_P2];

            if (index < GRSI.Parameter.MERCHANT_RECORD_0 || index > GRSI.Parameter.MERCHANT_RECORD_7)
                return RETURN_CODE.RETURN_CODE_NOT_SUPPORT_ERR;


            byte[] data = new byte[]{
                (byte)index
            };



            // The read uses the same MERCHANT_ID command, with MERCHANT_RECORD_2 as sub-parameter
            // and a one-byte payload holding the slot index.
            cmd = Common.grsiP2Command((byte)GRSI.Command.MERCHANT_ID, (byte)GRSI.Parameter.MERCHANT_RECORD_2, data);
            if (cmd.Length < Constants.SIZEOF_GRSI_COMMAND_DATA_P2)
            {
                return RETURN_CODE.RETURN_CODE_ERROR;
            }

            RETURN_CODE rtCode = IDTechComm.sendCommand(cmd, ref rdata, Utility.AppConfigSettings.ctlsRules != 0, Devices_List.deviceIP);
            if ((rdata.Length == 1) && (rdata[0] == 0x00))
            {
                return RETURN_CODE.RETURN_CODE_EXE_EXE_TIMEOUT;
            }

            int modOffset = 0;

            if (rdata.Length > GRSI.Reply.IGNORE)
            {
                if (rdata[GRSI.Reply.MOD] == 0x00 || rdata[GRSI.Reply.MOD] == 0x01)
                {
                    modOffset = 1;
                }
            }
            if (rdata.Length < Constants.G90_RET_CMDDATA_P1)
            {
                return RETURN_CODE.RETURN_CODE_FW_RESP_BAD;
            }
            if (rdata[Constants.G90_RET_STATUS1 + modOffset] != 0x00)
            {

                return Common.getIDGError(rdata[GRSI.Reply.SW1], rdata[GRSI.Reply.SW2 + modOffset]);
            }


            // The record length is the byte at MERCHRC_SIZE, shifted by modOffset, and the record
            // follows it. A length of 0 gives an empty array.
            record = new byte[rdata[Constants.MERCHRC_SIZE + modOffset]];

            Array.Copy(rdata, Constants.MERCHRC_SIZE + modOffset + 1, record, 0, record.Length);

            return rtCode;
        }
    }

}
