using System;
using IDTechSDK;


namespace Sollavio
{
    internal partial class IDTech_device
    {
        private int _byte_StatusBuffer_index = 0;
        private static int enumIndex = (int)IDT_VP3300_DEVICE_SECURE_COMMANDS.GET_DEVICE_CERTIFICATE - IDTechComm.e2eStartIndex;

        #region START PUBLIC EXTENSION FUNCTION DECLARATIONS

        /// <summary>
        /// The start of the token procedure.
        /// </summary>
        /// <param name="seconds"> The functions uses one byte to hold this value so it can range from 1 to 255, 
        /// but there is a limitation of the command response window which may be as small as 6 seconds
        /// depending on the type of interface used
        /// This function will end before the max number of seconds has elapsed if it finds 
        /// a contactless token.</param>
        /// <param name="card">Element to hold what type of card was found during the card search</param>
        /// <param name="serialNumber">Holds the serial number of the object found.</param>
        /// <returns>A RETURN_CODE enum</returns>
        public static RETURN_CODE device_pollForToken(byte seconds, ref byte card, ref byte[] serialNumber)
        {
            if (seconds == 0)
            {
                return RETURN_CODE.BAD_HOST_PARAMETER;
            }

            byte[] response = new byte[6];
            byte[] packet = new byte[6];
            int command = 0;
            int subCommand = 5;
            byte[] param = new byte[1];
            param[0] = seconds;

            packet = Common.grsiP2Command((byte)command, (byte)subCommand, param);
            if (packet.Length < 6)
            {
                return RETURN_CODE.ERROR_BUILDING_COMMAND;
            }

            Common.pause(100);
            int timeOut = (seconds + 3) * 1000;
            RETURN_CODE rt = IDTechComm.sendCommand(packet, ref response, Common.isSecureTransport(), timeOut);

            // Reply: [3] length from the status on, [4] status, [5] card type, [6..] serial number; two lead bytes E1/E0 02 shift it by 2.
            int responseOffset = 0;
            if (response.Length > 2)
            {
                if (response[0] == Common.grsiP2SecureHeader[0] || response[0] == Common.idtHeader[0])
                {
                    responseOffset = 2;
                }

            }

            if (response.Length > 4 + responseOffset && response.Length > response[3 + responseOffset] + responseOffset && response[4 + responseOffset] != 0)
            {
                return Common.getIDGError(response[2], response[4 + responseOffset]);
            }
            if (response.Length > 5 + responseOffset)
            {
                card = response[5 + responseOffset];
            }
            if (response.Length > 6 + responseOffset)
            {
                int serialLength = response[3 + responseOffset] - 2;
                if (serialLength >= 0 && serialLength <= response.Length - 6 - responseOffset)
                {
                    serialNumber = new byte[serialLength];
                    Array.Copy(response, 6 + responseOffset, serialNumber, 0, serialLength);
                }
            }
            return rt;

        }



        /// <summary>
        /// This function call with cancel an existing transaction that is waiting for input from within
        /// the callback to device_messageReceived(). The response of the device is not evaluated.
        /// </summary>
        /// <returns> A RETURN_CODE enum</returns>
        public static RETURN_CODE device_cancelTransactionInCallback()
        {
            // only calling to make sure it still connected.
            IDTechSDK.Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType);
            byte[] response = new byte[6];
            byte[] packet = new byte[6];
            packet = Common.grsiP2Command(0x20, 0x10);
            if (packet.Length < 6)
            {
                return RETURN_CODE.ERROR_BUILDING_COMMAND;
            }

            Common.pause(100);
            IDTechComm.sendCommand(packet, ref response, Common.isSecureTransport());

            return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
        }

        /// <summary>
        /// This function call with cancel an existing transaction that is waiting for input.
        /// </summary>
        /// <param name="ip"> Specified ip address of the device</param>
        /// <returns> A RETURN_CODE enum</returns>
        public static RETURN_CODE device_cancelTransaction(string ip)
        {
            if (ip != null)
            {
                if (ip.Length == 0)
                {
                    ip = IDT_Device._ip;
                }
            }
            IDTechSDK.IDTechComm currentComm = IDTechSDK.Profile.getComm(IDTechSDK.IDT_Device.getDeviceType(), IDTechSDK.IDT_Device.getConnectionType(), ip);
            if (currentComm == null)
            {
                return RETURN_CODE.LOST_COMMUNICATION_WITH_DEVICE;
            }

            return classDict(ip)._device_cancelTransaction(ip, currentComm);
        }

        /// <summary>
        /// This function call with cancel an existing transaction that is waiting for input.
        /// </summary>
        /// <param name="ip"> Specified ip address of the device</param>
        /// <returns> A RETURN_CODE enum</returns>
        RETURN_CODE _device_cancelTransaction(string ip, IDTechSDK.IDTechComm currentComm)
        {
            IDTechSDK.IDTechComm.transactionCancel();

            // Only ethernet devices talk to each other vs serial VP3350 constantly
            // talks to the host with trade indications. VP3350 devices need to
            // shut that off or it could interfere
            if (currentComm != null)
            {
                if (currentComm.emvEvent)
                {
                    currentComm.emvEvent = false;
                }
            }
            IDTechSDK.Profile.pauseListen(currentComm);

            byte[] response = new byte[6];
            byte[] packet = new byte[6];
            packet = Common.grsiP2Command(0x20, 0x10);
            if (packet.Length < 6)
            {
                return RETURN_CODE.ERROR_BUILDING_COMMAND;
            }

            Common.pause(100);
            IDTechSDK.RETURN_CODE rt = currentComm.executeCommand(packet, ref response, Common.isSecureTransport(), 3000);
            if (rt == RETURN_CODE.SYSTEM_ERROR)
            {
                rt = RETURN_CODE.LOST_COMMUNICATION_WITH_DEVICE;
            }
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                IDTechSDK.Profile.resumeListen(currentComm);
                return rt;
            }

            int responseOffset = 0;
            if (response.Length > 2)
            {
                if (response[0] == Common.grsiP2SecureHeader[0] || response[0] == Common.idtHeader[0])
                {
                    responseOffset = 2;
                }

            }
            
            if (response.Length > 4 + responseOffset && response.Length > response[3 + responseOffset] + responseOffset && response[4+ responseOffset] != 0)
            {
                IDTechSDK.IDTechComm.cancelWaitForAdditionalData();
                IDTechSDK.Common.pause(IDTechSDK.IDT_Device._guiSleep);
                IDTechSDK.Profile.resumeListen(currentComm);
                return IDTechSDK.Common.getIDGError(response[2], response[4 + responseOffset]);
            }

            // tell the app about the cancelled token from the device
            if (!IDT_Device._cancelEMV)
            {
                IDT_Device.sendCallback(DeviceState.ERROR, null, null, null, RETURN_CODE.EMV_TIMEOUT_WAITING_FOR_TOKEN);
            }

            IDT_Device._cancelEMV = true;

            // now that we have the MESSSAGE_RESPONSE for device_cancelTransaction we can reset these var
            IDTechComm tcomm = IDTechSDK.Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType());
            // tell the comm object to reset emv_processing
            if (tcomm != null)
            {
                tcomm.processingEMV = false;
                if (IDT_Device.getConnectionType() == DEVICE_INTERFACE_Types.ALRIBEX_IN)
                {
                    _byte_StatusBuffer_index = 0;
                }
            }
            IDTechSDK.Profile.resumeListen(currentComm);

            IDTechSDK.Common.pause(500);

            return rt;
        }
        /// <summary>
        /// Create and send a special formated packet for the Priletec
        /// Starting point for device keys. This function pulls the Device Certificate containing the
        /// device's Public ket.
        /// </summary>
        /// <param name="certCSK">Holds the result of the function. This is the device's Public Key</param>
        /// <returns>A RETURN_CODE</returns>
        public static RETURN_CODE GetDeviceCert(ref byte[] certCSK)
        {
            //certCSK certificate CSK-T-KME usc
            byte[] dat = null;
            int timeout = 0x0201;
            if (IDT_Device.getProtocolType() == DEVICE_PROTOCOL_Types.VIVOPAY)
            {
                return device_sendVivoCommandP2_ext(Common.getByteArray(EnumHelper.GetDescription((IDT_VP3300_DEVICE_SECURE_COMMANDS)(enumIndex + IDTechSDK.IDTechComm.e2eStartIndex)))[0],
                                                              Common.getByteArray(EnumHelper.GetDescription((IDT_VP3300_DEVICE_SECURE_COMMANDS)(enumIndex + IDTechSDK.IDTechComm.e2eStartIndex)))[1],
                                                               dat, ref certCSK, timeout, Common.isSecureTransport());

            }

            // RKI
            RETURN_CODE rtx = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            byte[] resp = new byte[1024];
            // for whatever reason this alwyas works with type string
            RKIUtility.RKI rki = new RKIUtility.RKI();
            string hexCommand = "";
            string[] commandString = new string[100];
            rki.createCommandString(commandString, EnumHelper.GetDescription(DEVICE_KEY_OPERATIONS.RKI_BRIDGE), EnumHelper.GetDescription(IDT_RKI_COMMAND_OPERATION.REVISION_B), ref hexCommand);
            rtx = IDTechComm.sendCommand(Common.getByteArray(hexCommand), ref resp, Common.isSecureTransport(), IDT_Device._guiSleep);
            if (resp == null || resp.Length < 9 || resp[0] != 0)
            {
                if (resp != null && (resp.Length == 5 || resp.Length == 6 || resp.Length == 8))
                {
                    if (resp[0] == 0x05)
                    {
                        rtx = (RETURN_CODE)(resp[1] << 8) + resp[2];
                    }

                }
            }

            if (resp == null || resp.Length < 9)
            {
                return rtx;
            }
            int certLength = resp[7] + resp[8] * 256;
            if (certLength > resp.Length - 9)
            {
                return rtx;
            }
            certCSK = new byte[certLength];
            Array.Copy(resp, 9, certCSK, 0, certCSK.Length);
            return rtx;
        }

        #endregion END PUBLIC EXTENSION CLASS
    }
}
