/*
 * Sends reset, raw, MAC-data and product-type commands to the reader and turns the replies into
 * RETURN_CODE values; a thin wrapper also starts a contactless transaction. The data-command entry
 * points resolve an empty ip to IDT_Device._ip, fetch a comm object through Profile.getComm, and
 * hand it to the per-device instance from classDict, whose private overloads do the sending.
 * Replies are sorted by the byte at STX_INDEX. A lone 0x00 is success, command replies have a
 * status byte checked through Common.getIDGError, and other replies may carry an RKI code packed
 * into two bytes. The reset call then reconnects the link before it returns.
 */
using IDTechSDK;
using System;
using System.Collections.Generic;

namespace Sollavio
{
    partial class IDTech_device
    {
        /// <summary>
        /// Minimum wait for the data-command path, which raises smaller timeouts to this value; the
        /// reset and MAC-data sends pass it directly.
        /// </summary>
        private const int DEVICE_RESPONSE_DEFAULT = 5000; // ms
        /// <summary>
        /// Starts at 0, so RKI_ENABLED != 0 is false; the reset, raw-command and product-type calls
        /// pass that comparison as their flag argument.
        /// </summary>
        private static int RKI_ENABLED = 0;

        /// <summary>
        /// Asks the reader to reset its application, checks the reply, then waits and reconnects so
        /// later commands reach the restarted device.
        /// </summary>
        private RETURN_CODE device_rebootDevice(String ip, IDTechComm comm)
        {
            byte[] response = new byte[0];
            byte[] command = new byte[0];

            // The reset request carries no payload, only the common task ID and the
            // application-reset command ID.
            command = Common.grsiP2Command((byte)DEVICE_TASK_IDs.DTID_COMMON, (byte)DEVICE_CMD_IDs.DCID_APPLICATIONRESET, null);

            if (command.Length < 0)
            {
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            }

            RETURN_CODE rt = comm.executeCommand(command, ref response, RKI_ENABLED != 0, DEVICE_RESPONSE_DEFAULT);

            if (response.Length == 1 && response[(int)RESPONSE_INDEXES.DATA_INDEX] == 0)
            {
                rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;   // a lone 00 acknowledges the reset; the reconnect follows
            }

            int errorIndex = 0;

            // When the reply is longer than IDG_INDEX and its byte at STX_INDEX marks a command or
            // IDG request, errorIndex takes the value of IDG_STATUS_INDEXES.ERR_INDEX; that shift
            // is added to both the status read and the second error byte below.
            if (response.Length > (int)RESPONSE_INDEXES.IDG_INDEX)
            {
                if (response[(int)RESPONSE_INDEXES.STX_INDEX] == (int)DEVICE_DATA_IDs.DATA_CMDREQ || response[(int)RESPONSE_INDEXES.STX_INDEX] == (int)DEVICE_DATA_IDs.DATA_IDGREQ)
                {
                    errorIndex = (int)IDG_STATUS_INDEXES.ERR_INDEX;
                }

            }

            // A reply no longer than ERR_INDEX skips this check, so the reconnect still runs. The
            // error code combines the byte at TASK_INDEX with the byte at CMD_INDEX plus the
            // shift.
            if (response != null && response.Length > (int)RESPONSE_INDEXES.ERR_INDEX && response[(int)RESPONSE_INDEXES.ERR_INDEX + errorIndex] != 0)
            {
                return Common.getIDGError(response[(int)RESPONSE_INDEXES.TASK_INDEX], response[(int)RESPONSE_INDEXES.CMD_INDEX + errorIndex]);
            }

            // On a network link the socket is closed, the code waits 10 s in two 5 s pauses,
            // reconnects with a 5 s timeout and re-registers the device type from comm. A good
            // reconnect returns RETURN_CODE_DO_SUCCESS even if rt held another code; a failed one
            // returns RETURN_CODE_DO_FAIL.
            if (ip != null && ip.Length > 0)
            {
                IDT_Device.ip_closeSocket(ip, IDT_DEVICE_Types.IDT_DEVICE_UNIPAY_III, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_FSV2);
                Common.pause(5000);
                Common.pause(5000);
                if (!IDT_Device.SharedController.ip_connectToSocket(ip, comm.isSecure, 5000, IDT_DEVICE_Types.IDT_DEVICE_UNIPAY_III, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_FSV2))
                {
                    return RETURN_CODE.RETURN_CODE_DO_FAIL;
                }
                IDT_Device.setDeviceType(comm.getDeviceType(), comm.getDeviceConnection(), comm.getDeviceProtocol(), ip);
                return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            }
            else if ((int)IDT_Device._connectionType == (int)CONNECTION_Types.CONN_USB_HID)
            {
                // Over USB HID every device is closed and discovery reruns after 500 ms; other
                // links just wait 5 s. Both of these paths return the reset command's code.
                Profile.closeAllDevices();
                Common.pause(500);
                Profile.discoverDevice();
            }
            else
            {
                Common.pause(5000);
            }

            return rt;
        }



        /// <summary>
        /// A null ip stays null while an empty one becomes IDT_Device._ip; with no comm object the
        /// call returns RETURN_CODE_DEVICE_NOT_CONNECTED before anything is sent.
        /// </summary>
        public static RETURN_CODE device_sendDataCommand(String cmd, bool calcLRC, ref byte[] response, string ip = "")
        {


            if (ip != null)
            { 
                if (ip.Length == 0)
                {
                   ip = IDT_Device._ip;
                }

            }

            //get instance of device object
            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);

            //do if device != null
            if (comm == null)
            {
                return RETURN_CODE.RETURN_CODE_DEVICE_NOT_CONNECTED;
            }

            return classDict(ip).device_sendDataCommand(cmd, calcLRC, ref response, ip, comm);
        }

        private RETURN_CODE device_sendDataCommand(String cmd, bool calcLRC, ref byte[] response, string ip, IDTechComm comm)
        {

            // Uses the default 5000 ms wait and always expects a reply.
            return device_sendDataCommand_ext(cmd, calcLRC, ref response, DEVICE_RESPONSE_DEFAULT, false, ip, comm);

        }

        /// <summary>
        /// Protocols outside the PROTOCOL_GENERIC_HID to PROTOCOL_ITP range fail. Generic HID and
        /// ITP commands are framed by Common.makeCommand or makeCommandITP and turned back into hex
        /// text, and any other protocol in that range is sent as given.
        /// </summary>
        public static RETURN_CODE device_sendRawCommand(String cmd, int protocol, ref byte[] response, int timeout, bool noResponse)
        {

            //check if protocol is valid
            if (protocol < (int)ProtocolConstants.PROTOCOL_GENERIC_HID || protocol > (int)ProtocolConstants.PROTOCOL_ITP)
            {
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            }

            if (protocol == (int)ProtocolConstants.PROTOCOL_GENERIC_HID)
            {
                cmd = Common.getHexStringFromBytes(Common.makeCommand(cmd));

            }
            if (protocol == (int)ProtocolConstants.PROTOCOL_ITP)
            {
                cmd = Common.getHexStringFromBytes(Common.makeCommandITP(cmd));
            }

            // The empty ip resolves to IDT_Device._ip in the static overload, and RKI_ENABLED != 0
            // is passed as calcLRC.
            return device_sendDataCommand_ext(cmd, RKI_ENABLED != 0, ref response, timeout, noResponse, "");

        }

        /// <summary>
        /// Resolves the target the same way as device_sendDataCommand, but lets the caller set the
        /// timeout and noResponse.
        /// </summary>
        public static RETURN_CODE device_sendDataCommand_ext(String cmd, bool calcLRC, ref byte[] response, int timeout, bool noResponse, string ip = "")
        {
            if (ip != null && ip.Length == 0)
            {
                ip = IDT_Device._ip;
            }

            //get instance of device object
            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);

            //do if device != null
            if (comm == null)
            {
                return RETURN_CODE.RETURN_CODE_DEVICE_NOT_CONNECTED;
            }

            return classDict(ip).device_sendDataCommand_ext(cmd, calcLRC, ref response, timeout, noResponse, ip, comm);

        }
        /// <summary>
        /// Sends a hex-text command and reads the reply in one of two modes chosen by
        /// IDTechComm.inRKI. response is written on a failed send (as a copy), and outside RKI mode
        /// on a checked command reply or a request reply (as the same array). Every other path
        /// leaves it as the caller passed it.
        /// </summary>
        private RETURN_CODE device_sendDataCommand_ext(String cmd, bool calcLRC, ref byte[] response, int timeout, bool noResponse, string ip, IDTechComm comm)
        {

            byte[] flipResponse = new byte[0];
            byte[] command = new byte[0];


            //get byte array for the command string
            if (cmd == null || cmd.Length == 0)
            {
                return RETURN_CODE.RETURN_CODE_DEVICE_RESPONSE_INCORRECT_PARAMETER;
            }

            // Common.getByteArray turns the hex text into the bytes that are sent.
            command = Common.getByteArray(cmd);
            if (command.Length < 0)
            {
                return RETURN_CODE.RETURN_CODE_INCORRECT_COMMAND_FORMAT;
            }

            if (noResponse)
                IDTechComm.noResponse("");
            RETURN_CODE rt = RETURN_CODE.RETURN_CODE_DO_FAIL;
            // The wait never drops below DEVICE_RESPONSE_DEFAULT: a timeout of 2000 ms becomes
            // 5000, while 8000 is kept.
            if (timeout > DEVICE_RESPONSE_DEFAULT)
                rt = comm.executeCommand(command, ref flipResponse, calcLRC, timeout);
            else
                rt = comm.executeCommand(command, ref flipResponse, calcLRC, DEVICE_RESPONSE_DEFAULT);

            // When no reply is expected, the send result is ignored and response stays untouched.
            if (noResponse)
            {
                return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            }

            // A failed send still hands back whatever bytes arrived, copied into a new array,
            // together with the failing code.
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                if (flipResponse != null)
                {
                    response = new Byte[flipResponse.Length];
                    System.Array.Copy(flipResponse, response, flipResponse.Length);
                }

                return rt;

            }

            if (IDTechComm.inRKI)
            {
                // In RKI mode a three-byte reply tagged DATA_RETURNCODE carries the code in its
                // next two bytes, high byte first: 0x12 then 0x34 gives 0x1234.
                if (flipResponse.Length == 3 && flipResponse[(int)RESPONSE_INDEXES.DATA_INDEX] == (int)DEVICE_DATA_IDs.DATA_RETURNCODE)
                {

                    return (RETURN_CODE)((flipResponse[(int)RESPONSE_INDEXES.DATA_INDEX + 1] << 8) + flipResponse[(int)RESPONSE_INDEXES.DATA_INDEX + 2]);
                }
                else if (flipResponse[(int)RESPONSE_INDEXES.STX_INDEX] != (int)DEVICE_DATA_IDs.DATA_CMDREQ)
                {
                    // Other non-request replies are read as RKI status. Three- or seven-byte
                    // replies with DATA_RKI at TASK_INDEX give a two-byte code. A four-byte reply
                    // with DATA_RKI at DATA_INDEX gives 0x3000 plus the next byte, so 0x05 gives
                    // 0x3005. Anything else is RETURN_CODE_PARSING_ERROR.
                    if (flipResponse.Length == 3 || flipResponse.Length == 7)
                    {
                        if (flipResponse[(int)RESPONSE_INDEXES.TASK_INDEX] == (int)DEVICE_DATA_IDs.DATA_RKI)
                        {
                            return (RETURN_CODE)((flipResponse[(int)RESPONSE_INDEXES.DATA_INDEX] << 8) + flipResponse[(int)RESPONSE_INDEXES.DATA_INDEX + 1]);
                        }
                    }
                    if (flipResponse.Length == 4 && flipResponse[(int)RESPONSE_INDEXES.DATA_INDEX] == (int)DEVICE_DATA_IDs.DATA_RKI)
                    {
                        return (RETURN_CODE)(0x3000 + flipResponse[(int)RESPONSE_INDEXES.DATA_INDEX + 1]);
                    }
                    return RETURN_CODE.RETURN_CODE_PARSING_ERROR;
                }
                else
                {
                    // Command request replies in RKI mode return the send code without filling
                    // response.
                    return rt;
                }

            }
            else
            {
                // Outside RKI mode a lone zero byte is success with no data returned.
                if (flipResponse.Length == 1 && flipResponse[(int)RESPONSE_INDEXES.DATA_INDEX] == 0)
                {
                    return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
                }
                else if (flipResponse[(int)RESPONSE_INDEXES.STX_INDEX] == (int)DEVICE_DATA_IDs.DATA_CMDRSP)
                {

                    // The shift and status check work as in the reset method; a zero status passes
                    // the reply back as response.
                    int errorIndex = 0;

                    if (flipResponse.Length > (int)RESPONSE_INDEXES.IDG_INDEX)
                    {
                        if (flipResponse[(int)RESPONSE_INDEXES.STX_INDEX] == (int)DEVICE_DATA_IDs.DATA_CMDREQ || flipResponse[(int)RESPONSE_INDEXES.STX_INDEX] == (int)DEVICE_DATA_IDs.DATA_IDGREQ)
                        {
                            errorIndex = (int)IDG_STATUS_INDEXES.ERR_INDEX;
                        }

                    }

                    if (flipResponse != null && flipResponse.Length > (int)RESPONSE_INDEXES.ERR_INDEX && flipResponse[(int)RESPONSE_INDEXES.ERR_INDEX + errorIndex] != 0)
                    {
                        return Common.getIDGError(flipResponse[(int)RESPONSE_INDEXES.TASK_INDEX], flipResponse[(int)RESPONSE_INDEXES.CMD_INDEX + errorIndex]);
                    }

                    response = flipResponse;
                    rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;

                }
                else if (flipResponse[(int)RESPONSE_INDEXES.STX_INDEX] != (int)DEVICE_DATA_IDs.DATA_CMDREQ && flipResponse[(int)RESPONSE_INDEXES.STX_INDEX] != (int)DEVICE_DATA_IDs.DATA_IDGREQ)
                {

                    // Replies that are neither command nor IDG requests get the same RKI decoding,
                    // with 12288 being 0x3000.
                    if (flipResponse.Length == 3 || flipResponse.Length == 7)
                    {
                        if (flipResponse[(int)RESPONSE_INDEXES.TASK_INDEX] == (int)DEVICE_DATA_IDs.DATA_RKI)
                        {
                            return (RETURN_CODE)((flipResponse[(int)RESPONSE_INDEXES.DATA_INDEX] << 8) + flipResponse[(int)RESPONSE_INDEXES.DATA_INDEX + 1]);
                        }
                    }
                    if (flipResponse.Length == 4 && flipResponse[(int)RESPONSE_INDEXES.DATA_INDEX] == (int)DEVICE_DATA_IDs.DATA_RKI)
                    {
                        return (RETURN_CODE)(12288 + flipResponse[(int)RESPONSE_INDEXES.DATA_INDEX + 1]);
                    }
                    return RETURN_CODE.RETURN_CODE_PARSING_ERROR;
                }
                else
                    response = flipResponse;

                // Every path that reaches here has rt equal to RETURN_CODE_DO_SUCCESS, since
                // failed sends returned earlier.
                return rt;

            }
        }


        /// <summary>
        /// Sends taskID, the DATA_SENDMACDATA command ID and functionID as one frame, with LRC on,
        /// the default wait and an empty ip. A reply marked DATA_CMDRSP at STX_INDEX is handed back
        /// without a status-byte check; other replies get the RKI decoding used by
        /// device_sendDataCommand_ext.
        /// </summary>
        public static RETURN_CODE device_sendMacDataCommand(byte taskID, byte[] functionID, byte[] data, bool macData, ref byte[] response)
        {

            byte[] flipResponse = new byte[0];
            byte[] command = new byte[0];
            // The frame is three bytes longer than functionID: the task ID goes at TASK_INDEX, the
            // command ID at CMD_INDEX, and functionID is copied from FUNC_INDEX on.
            byte[] functionIDArrayWTaskID = new byte[3 + functionID.Length];

            functionIDArrayWTaskID[(int)COMMAND_INDEXES.TASK_INDEX] = taskID;
            functionIDArrayWTaskID[(int)COMMAND_INDEXES.CMD_INDEX] = (byte)DEVICE_DATA_IDs.DATA_SENDMACDATA;
            System.Array.Copy(functionID, 0, functionIDArrayWTaskID, (int)COMMAND_INDEXES.FUNC_INDEX, functionID.Length);

            bool lrc = true;

            command = functionIDArrayWTaskID;
            if (command.Length < 0)
            {
                return RETURN_CODE.RETURN_CODE_INCORRECT_COMMAND_FORMAT;
            }


            RETURN_CODE rt = IDTechComm.sendCommand(command, ref flipResponse, lrc, DEVICE_RESPONSE_DEFAULT, "");

            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            if (flipResponse[(int)RESPONSE_INDEXES.STX_INDEX] != (int)DEVICE_DATA_IDs.DATA_CMDRSP)
            {

                if (flipResponse.Length == 3 || flipResponse.Length == 7)
                {
                    if (flipResponse[(int)RESPONSE_INDEXES.TASK_INDEX] == (int)DEVICE_DATA_IDs.DATA_RKI)
                    {
                        return (RETURN_CODE)((flipResponse[(int)RESPONSE_INDEXES.DATA_INDEX] << 8) + flipResponse[(int)RESPONSE_INDEXES.DATA_INDEX + 1]);
                    }
                }
                if (flipResponse.Length == 4 && flipResponse[(int)RESPONSE_INDEXES.DATA_INDEX] == (int)DEVICE_DATA_IDs.DATA_RKI)
                {
                    return (RETURN_CODE)(12288 + flipResponse[(int)RESPONSE_INDEXES.DATA_INDEX + 1]);
                }
                return RETURN_CODE.RETURN_CODE_PARSING_ERROR;
            }
            else
                response = flipResponse;

            return rt;
        }



        /// <summary>
        /// The function will activate contactless EMV transaction.
        /// </summary>
        /// <param name="timeout">Data transaction timeout.</param>
        /// <param name="tags">List of 2 hex characters values for tags to retrieve. (NULL to get all tags.)</param>
        /// <param name="isFastEMV">
        /// true = Fast EMV Support
        /// false = Nornal EMV Support
        ///</param>
        /// <returns>
        /// Success, failure and will return the error code
        /// </returns>
        public static RETURN_CODE device_activateTransaction(int timeout, byte[] tags, byte[] options, bool isFastEMV = false)
        {

            // Timeouts outside the ACTIVATE_DATA_TIMEOUT_MIN to ACTIVATE_DATA_TIMEOUT_MAX range
            // are rejected before anything is sent.
            if (timeout < (int)T_ACTIVATE_TIME.ACTIVATE_DATA_TIMEOUT_MIN || timeout > (int)T_ACTIVATE_TIME.ACTIVATE_DATA_TIMEOUT_MAX)
            {
                return RETURN_CODE.RETURN_CODE_INCORRECT_TIMEOUT_SPECIFIED;
            }

            bool setRSATagFlag = false;

            // The fast-EMV choice is set on the comm layer first and then passed again to the
            // activation; setRSATagFlag is always false here.
            IDTechComm.setFastEMV(isFastEMV, "");
           return IDT_Device.SharedController.ctls_activateTransaction(timeout, tags, setRSATagFlag, isFastEMV);
           

        }

        /// <summary>
        /// Sends an empty command and copies the product type from the reply into the caller's
        /// array. type must already exist, and its length sets how many bytes are read from
        /// FUNC_INDEX onward.
        /// </summary>
        public static RETURN_CODE device_getProductType(ref byte[] type)
        {
            byte[] flipResponse = new byte[0];
            byte[] command = new byte[0];

            if (command.Length < 0)
            {
                return RETURN_CODE.RETURN_CODE_DEVICE_RESPONSE_INCORRECT_PARAMETER;
            }

            RETURN_CODE rt = IDTechComm.sendCommand(command, ref flipResponse, RKI_ENABLED != 0, "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }
            // A lone zero reply returns success with type left unchanged.
            if (flipResponse.Length == 1 && flipResponse[(int)RESPONSE_INDEXES.DATA_INDEX] == 0)
            {
                return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            }

            int errorIndex = 0;

            if (flipResponse.Length > (int)RESPONSE_INDEXES.IDG_INDEX)
            {
                if (flipResponse[(int)RESPONSE_INDEXES.STX_INDEX] == (int)DEVICE_DATA_IDs.DATA_CMDREQ || flipResponse[(int)RESPONSE_INDEXES.STX_INDEX] == (int)DEVICE_DATA_IDs.DATA_IDGREQ)
                {
                    errorIndex = (int)IDG_STATUS_INDEXES.ERR_INDEX;
                }

            }

            // Unlike the reset method, this one treats a reply too short to hold the status byte
            // as RETURN_CODE_PARSING_ERROR.
            if (flipResponse.Length <= (int)RESPONSE_INDEXES.ERR_INDEX)
            {
                return RETURN_CODE.RETURN_CODE_PARSING_ERROR;
            }

            if (flipResponse[(int)RESPONSE_INDEXES.ERR_INDEX + errorIndex] != 0)
            {
                return Common.getIDGError(flipResponse[(int)RESPONSE_INDEXES.TASK_INDEX], flipResponse[(int)RESPONSE_INDEXES.CMD_INDEX + errorIndex]);
            }

            Array.Copy(flipResponse, (int)RESPONSE_INDEXES.FUNC_INDEX, type, 0, type.Length);

            return rt;
        }
    }
}
