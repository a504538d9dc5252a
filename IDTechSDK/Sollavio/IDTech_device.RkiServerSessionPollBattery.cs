/*
 * Runs remote key injection for the connected reader in one of two ways, and separately polls card
 * slots and battery voltage with fixed four-byte commands. device_startRKI_PKI_Task reads the
 * serial number, cancels a TDES session where needed, fetches the device certificates and passes
 * them to API.ProcessRKIPKI or ProcessRKIPKI2. It reports every outcome through
 * IDT_Device.sendRKICallback rather than a return value. device_startRKI relays a four-step
 * exchange with the server named by RKI_SERVER_URL: each server reply carries a hex command for
 * the device, and the hex of IDTechComm._lastResponse after that command goes to the next step.
 * IDTechComm.inRKI is true only while each relayed command runs.
 */
using System;
using System.Collections; // For hashtables
using System.Linq;
using System.Text;
using System.Threading; // For sleep()
using System.Diagnostics; // For StopWatch()
using System.IO; // For logfile

using IDTechSDK;
using RKIUtility;
using RKIWeb;
using IDTechPKI;

namespace Sollavio
{
    partial class IDTech_device
    {
        // Key-injection server steps (HTTP GET); the server address is the RKI_SERVER_URL environment variable.
        private static string REQUEST_DEVICECERTIFICATE_URL { get { return RkiServer + "?step=1&serial="; } }
        private static string REQUEST_DEVICECERTIFICATE_STEP2 { get { return RkiServer + "?step=2&data="; } }
        private static string REQUEST_DEVICECERTIFICATE_STEP3 { get { return RkiServer + "?step=3&serial="; } }
        private static string REQUEST_DEVICECERTIFICATE_STEP4 { get { return RkiServer + "?step=4&serial="; } }
        /// <summary>
        /// The variable is read on every use; when it is unset the URLs reduce to their query
        /// strings alone.
        /// </summary>
        private static string RkiServer { get { return Environment.GetEnvironmentVariable("RKI_SERVER_URL") ?? ""; } }
        /// <summary>
        /// Steps 1, 3 and 4 put the serial number before this separator and the payload after it;
        /// step 2 sends only data.
        /// </summary>
        private const string REQUEST_DEVICECERTIFICATE_URL2 = "&data=";
        // Server replies are comma-separated names and values, read by getJsonValue.
        private const string JSON_ERROR_NAME = "Error", RESPONSE_NO_ERROR_VALUE = "NO ERROR", JSON_RESPONSE_CODE_NAME = "ResponseCode",
            JSON_SEND_NAME = "Send", JSON_RESPONSE_TO_APPEND_HEX = "Step2Command", JSON_RESPONSE_TO_APPEND_HEX_STEP3 = "Step3Command", COMMAND_PREFIX = "0x";

        /// <summary>
        /// Performs RKI/PKI (Assumes transactional port is closed prior)
        /// </summary>
        /// <param name="isTest"></param>
        /// <param name="ip"></param>
        /// <param name="currentComm"></param>
        private void device_startRKI_PKI_Task(Boolean isTest, String ip, IDTechComm currentComm)
        {
            // Every exit reports through sendRKICallback, and any exception is caught at the end,
            // so callers learn the result only from callbacks.
            try
            {
                String serialNumber = "";
                String transactionID = "";
                String deviceSerial = IDT_Device._ip;

                // The first callback reports success with an empty transaction ID, which marks the
                // start of the task.
                IDT_Device.sendRKICallback(IDT_Device._deviceType, Encoding.ASCII.GetBytes(transactionID), RETURN_CODE.RETURN_CODE_DO_SUCCESS, deviceSerial);
                if (null != currentComm) currentComm.rkiUpdate = true;

                // The serial number is requested at most twice; if both attempts fail or return an
                // empty string, the serial-not-found code is reported and the task stops.
                RETURN_CODE rt = IDT_Device.SharedController.config_getSerialNumber(ref serialNumber, "");
                if (currentComm != null) currentComm.rkiUpdate = true;
                if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS || serialNumber == null || serialNumber.Length == 0)
                {
                    if (null != currentComm) currentComm.rkiUpdate = true;
                    rt = IDT_Device.SharedController.config_getSerialNumber(ref serialNumber, "");
                    if (currentComm != null) currentComm.rkiUpdate = true;
                    if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS || serialNumber == null || serialNumber.Length == 0)
                    {
                        IDT_Device.sendRKICallback(IDT_Device._deviceType, null, RETURN_CODE.RKI_CAPK_ERR_DEVICE_SERIALNO_NOT_FOUND, deviceSerial);
                        return;
                    }
                }

                // A short pause separates the serial read from the next device command.
                Common.pause(100);

                // Cancel an already active TDES session (if any)
                string cancelOutput = "";
                if (currentComm.getDeviceProtocol() == DEVICE_PROTOCOL_Types.DUKPT_2009 || currentComm.getDeviceType() == IDT_DEVICE_Types.IDT_DEVICE_AUGUSTA)
                {
                    if (null != currentComm) currentComm.rkiUpdate = true;
                    byte[] cancelRespContainer = null;
                    // This sends the value 0 to the EVENT_CONFIG_8B register; a failure is
                    // reported as a TDES-cancel error, and cancelOutput is still empty at that
                    // point.
                    rt = IDT_Device.SharedController.device_sendVivoCommandP2((byte)VivoMiniPciRegEnum.EVENT_CONFIG_8B, (byte)2, new byte[] { 0 }, ref cancelRespContainer, "");
                    if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                    {
                        IDT_Device.sendRKICallback(IDT_Device._deviceType, Encoding.ASCII.GetBytes(cancelOutput), RETURN_CODE.RKI_CANCEL_TDES_SESSION_ERROR, deviceSerial);
                        return;
                    }
                    Common.pause(200);
                }
                if (null != currentComm) currentComm.rkiUpdate = true;

                // Get the device public key cert and serial number from API
                IDT_DEVICE_Types deviceType = IDT_Device.getDeviceType();
                // The protocol is read from currentComm here and is later passed to the PKI API
                // and checked at the end of the task.
                DEVICE_PROTOCOL_Types deviceProt = currentComm.getDeviceProtocol();

                XML x = new XML();
                byte[] rootCert = null;
                byte[] intCert = null;

                if (null != currentComm) currentComm.rkiUpdate = true;

                // UDYNAMO and SANTAINTERFACE return one certificate through GetDeviceCert; all
                // other types use GetDeviceCert2, which puts the CSK in rootCert and may put the
                // CEK in intCert.
                if (deviceType == IDT_DEVICE_Types.IDT_DEVICE_UDYNAMO)
                {
                    // No tags
                    rt = GetDeviceCert(ref rootCert);
                }
                else if (deviceType == IDT_DEVICE_Types.IDT_DEVICE_SANTAINTERFACE)
                {
                    rt = GetDeviceCert(ref rootCert);
                }
                else
                {
                    // New v5 address for Augusta and other UIDs
                    rt = GetDeviceCert2(ref rootCert, ref intCert);
                }
                // A send failure is reported as a connection error, and a successful but empty
                // certificate as a PKI-processing error.
                if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
                    if (rootCert.Length == 0)
                    {
                        IDT_Device.sendRKICallback(IDT_Device._deviceType, null, RETURN_CODE.RKI_CAPK_ERR_PROCESS_PKI, deviceSerial);
                        return;
                    }
                }
                else
                {
                    IDT_Device.sendRKICallback(IDT_Device._deviceType, null, RETURN_CODE.RKI_CAPK_ERR_CONNECTION, deviceSerial);
                    return;
                }

                if (null != currentComm) currentComm.rkiUpdate = true;

                String output = "";
                String transactionIDProc1 = "";

                Int32 numRetries = 3;
                Stopwatch stopwatch = new Stopwatch();
                // Every pass ends in a return or in the break after a successful update callback,
                // so the API is called once.
                while (numRetries > 0)
                {
                    Boolean rkistatus = false;

                    // The two-certificate call is chosen only when intCert holds more than 2
                    // bytes; otherwise only rootCert is sent.
                    if (intCert != null && intCert.Length > 2)
                    {
                        // Send in raw TLV pairs instead of XML object
                        rkistatus = API.ProcessRKIPKI2(deviceProt, serialNumber, rootCert, intCert, ref transactionIDProc1, ref output);
                    } else
                    {
                        rkistatus = API.ProcessRKIPKI(deviceProt, serialNumber, rootCert, ref transactionIDProc1, ref output);
                    }

                    // The transaction status is compared with the enum names as text; RKI_Fail
                    // maps to a PKI error and RKI_Processed maps to the certificate-expired code,
                    // and both checks come before rkistatus.
                    if (transactionIDProc1 == RKITransactionStatus.RKI_Fail.ToString())
                    {
                        IDT_Device.sendRKICallback(IDT_Device._deviceType, Encoding.ASCII.GetBytes(transactionID), RETURN_CODE.RKI_CAPK_ERR_PROCESS_PKI, deviceSerial);
                        if (null != currentComm) currentComm.rkiUpdate = true;

                        return;
                    }

                    if (transactionIDProc1 == RKITransactionStatus.RKI_Processed.ToString())
                    {
                        IDT_Device.sendRKICallback(IDT_Device._deviceType, Encoding.ASCII.GetBytes(transactionID), RETURN_CODE.RKI_CAPK_ERR_CERTIFICATE_EXPIRED, deviceSerial);
                        if (null != currentComm) currentComm.rkiUpdate = true;

                        return;
                    }

                    if (!rkistatus)
                    {
                        IDT_Device.sendRKICallback(IDT_Device._deviceType, Encoding.ASCII.GetBytes(transactionID), RETURN_CODE.RKI_CAPK_ERR_PROCESS_PKI, deviceSerial);
                        if (null != currentComm) currentComm.rkiUpdate = true;

                        return;
                    }

                    // On success the API's output text is sent to the caller as an operation
                    // update.
                    numRetries = 0;

                    IDT_Device.sendRKICallback(IDT_Device._deviceType, Encoding.ASCII.GetBytes(output), RETURN_CODE.RKI_CAPK_DEVICE_OPERATION_UPDATE, deviceSerial);
                    break;
                }
                stopwatch.Stop();
                
                if (null != currentComm) currentComm.rkiUpdate = true;

                // Finish RKI transaction
                if (deviceProt == DEVICE_PROTOCOL_Types.DUKPT_2009)
                {
                    // Only DUKPT_2009 devices get this closing call; Augusta devices that had a
                    // session cancelled above do not.
                    rt = UMFG.EndSecureTask(ref cancelOutput);
                }
            }
            catch (Exception ex)
            {
                // The full exception text goes to the callback together with the API-error code.
                IDT_Device.sendRKICallback(IDT_Device._deviceType, Encoding.ASCII.GetBytes(ex.ToString()), RETURN_CODE.RETURN_CODE_ERROR_API_ERROR, IDT_Device._ip);
            }
        }

        /// <summary>
        /// Starts and processes RKI transactions
        /// </summary>
        public static RETURN_CODE device_startRKI(Boolean isTest, String ip)
        {
            IDTechComm currentComm = IDTechComm.currentComm("");

            String serialNumber = null;
            Byte[] response = null;
            // serialNumber gets only a success check here; the value actually used comes from the
            // hex of IDTechComm._lastResponse after this exchange.
            RETURN_CODE rt = IDT_Device.SharedController.config_getSerialNumber(ref serialNumber, "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                rt = IDT_Device.SharedController.config_getSerialNumber(ref serialNumber, "");
                if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
                    return RETURN_CODE.RKI_ERR_NO_DEVICE;
                }
            }
            String deviceserialnumber = Common.getHexStringFromBytes(IDTechComm._lastResponse);

            // serialNumber is reused as the output buffer, and the firmware revision sent to the
            // server is again taken from _lastResponse.
            rt = device_getFirmwareVersion(ref serialNumber, "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return RETURN_CODE.RKI_ERR_NO_DEVICE;
            }
            String deviceFWRevision = Common.getHexStringFromBytes(IDTechComm._lastResponse);

            // Step 1 sends the serial and firmware revision; the server reply must carry an Error
            // value beginning "NO ERROR" before its command is used.
            String postresult = postURL(REQUEST_DEVICECERTIFICATE_URL + deviceserialnumber + REQUEST_DEVICECERTIFICATE_URL2 + deviceFWRevision);

            // On a server error, the ResponseCode value is parsed as hex and returned as the code,
            // so "0F" returns 15.
            String errno = getJsonValue(postresult, JSON_ERROR_NAME);
            if (!errno.ToUpper().StartsWith(RESPONSE_NO_ERROR_VALUE))
            {
                return (RETURN_CODE)Convert.ToInt32(getJsonValue(postresult, JSON_RESPONSE_CODE_NAME), 16);
            }

            // inRKI is set only around executeCommand and is cleared before the reply is checked.
            IDTechComm.inRKI = true;

            String hexCmd = getJsonValue(postresult, JSON_SEND_NAME);
            // A leading "0x" is removed so that getByteArray receives plain hex.
            if (hexCmd.StartsWith(COMMAND_PREFIX))
            {
                hexCmd = hexCmd.Substring(2);
            }
            rt = currentComm.executeCommand(Common.getByteArray(hexCmd), ref response, isTest, IDT_Device._ip);
            IDTechComm.inRKI = false;

            // A device reply whose first byte is 0xE0 is reported as SRED mode before rt is
            // checked, even when the send succeeded.
            if (response != null && response.Length != 0 && response[0] == 0xE0)
            {
                return RETURN_CODE.RKI_VIVO_IN_SRED_MODE;
            }

            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            String deviceresponse = Common.getHexStringFromBytes(IDTechComm._lastResponse);
            // Step 2 forwards the device's reply to the step 1 command; its Step2Command value is
            // the next command for the device.
            postresult = postURL(REQUEST_DEVICECERTIFICATE_STEP2 + deviceresponse);

            errno = getJsonValue(postresult, JSON_ERROR_NAME);
            if (!errno.ToUpper().StartsWith(RESPONSE_NO_ERROR_VALUE))
            {
                return (RETURN_CODE)Convert.ToInt32(getJsonValue(postresult, JSON_RESPONSE_CODE_NAME), 16);
            }

            IDTechComm.inRKI = true;

            hexCmd = getJsonValue(postresult, JSON_RESPONSE_TO_APPEND_HEX);
            if (hexCmd.StartsWith(COMMAND_PREFIX))
            {
                hexCmd = hexCmd.Substring(2);
            }
            rt = currentComm.executeCommand(Common.getByteArray(hexCmd), ref response, isTest, IDT_Device._ip);
            IDTechComm.inRKI = false;

            if (response != null && response.Length != 0 && response[0] == 0xE0)
            {
                return RETURN_CODE.RKI_VIVO_IN_SRED_MODE;
            }

            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            String deviceresponse2 = Common.getHexStringFromBytes(IDTechComm._lastResponse);
            // Step 3 sends the serial number with the reply to the step 2 command, and the server
            // returns Step3Command.
            postresult = postURL(REQUEST_DEVICECERTIFICATE_STEP3 + deviceserialnumber + REQUEST_DEVICECERTIFICATE_URL2 + deviceresponse2);

            errno = getJsonValue(postresult, JSON_ERROR_NAME);
            if (!errno.ToUpper().StartsWith(RESPONSE_NO_ERROR_VALUE))
            {
                return (RETURN_CODE)Convert.ToInt32(getJsonValue(postresult, JSON_RESPONSE_CODE_NAME), 16);
            }

            IDTechComm.inRKI = true;

            hexCmd = getJsonValue(postresult, JSON_RESPONSE_TO_APPEND_HEX_STEP3);
            if (hexCmd.StartsWith(COMMAND_PREFIX))
            {
                hexCmd = hexCmd.Substring(2);
            }
            rt = currentComm.executeCommand(Common.getByteArray(hexCmd), ref response, isTest, IDT_Device._ip);
            IDTechComm.inRKI = false;

            if (response != null && response.Length != 0 && response[0] == 0xE0)
            {
                return RETURN_CODE.RKI_VIVO_IN_SRED_MODE;
            }

            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            String deviceresponse3 = Common.getHexStringFromBytes(IDTechComm._lastResponse);
            // Step 4 hands over the final device reply; the server's answer to it is only checked
            // for an error.
            postresult = postURL(REQUEST_DEVICECERTIFICATE_STEP4 + deviceserialnumber + REQUEST_DEVICECERTIFICATE_URL2 + deviceresponse3);

            errno = getJsonValue(postresult, JSON_ERROR_NAME);
            if (!errno.ToUpper().StartsWith(RESPONSE_NO_ERROR_VALUE))
            {
                return (RETURN_CODE)Convert.ToInt32(getJsonValue(postresult, JSON_RESPONSE_CODE_NAME), 16);
            }

            // Success means all four server steps reported no error and the three device commands
            // succeeded.
            return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
        }

        /// <summary>
        /// Poll the device to see what cards exist
        /// Status is Vivo proprietary command 100024E0
        /// 01 - 0 slots - USB or ICC is operational
        /// 00 - 0 slots - No devices plugged in, or time limit expired while waiting for response
        /// 66 - 0 slot - USBKB, MTEK, BT, SPI, or audio is operational
        /// </summary>
        /// <param name="status"></param>
        /// <returns></returns>
        public static RETURN_CODE device_pollCardReader(ref Byte[] status)
        {
            byte[] response = new byte[128];
            // The command is 10 00 24 followed by the EVENT_STATUS_E0 register value.
            byte[] cmd = new byte[] { 0x10, 0x00, 0x24, (byte)VivoMiniPciRegEnum.EVENT_STATUS_E0 };
            if (cmd.Length < 4)
            {
                return RETURN_CODE.RETURN_CODE_ERROR_BAD_CMD;
            }
            RETURN_CODE rt = IDTechComm.sendCommand(cmd, ref response, false, "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }
            // A valid reply starts with 0x66 and has at least 5 bytes; status then receives every
            // byte from index 5 onward, so a 5-byte reply gives an empty array.
            if (response[0] != 0x66 || response.Length < 5)
            {
                if (response.Length == 6 || response.Length == 7)
                {
                    if (response[0] == 0x67)
                    {
                        // A 6- or 7-byte reply starting with 0x67 carries a code in bytes 3–4,
                        // high byte first, so 0x00,0x05 returns 5.
                        return (RETURN_CODE)((response[3] << 8) + response[4]);
                    }
                }
                return RETURN_CODE.RETURN_CODE_ERROR_PROD_RESPONSE;
            }
            // status is replaced only on this success path; on every other path it keeps the
            // caller's array.
            status = new byte[response.Length - 5];
            Array.Copy(response, 5, status, 0, response.Length - 5);
            return rt;
        }

        /// <summary>
        /// Get the battery voltage from 0 - 5 V
        /// Battery percentage can be determined by using Voltage - VBattMin / VBattMax - VBattMin
        /// </summary>
        /// <param name="voltage"></param>
        /// <returns></returns>
        public static RETURN_CODE device_getBatteryVoltage(ref String voltage)
        {
            byte[] response = new byte[128];
            // The command is 10 00 28 followed by the EVENT_BATTERY_VOLTAGE_E4 register value; the
            // reply must start with 0x68 and have at least 7 bytes.
            byte[] cmd = new byte[] { 0x10, 0x00, 0x28, (byte)VivoMiniPciRegEnum.EVENT_BATTERY_VOLTAGE_E4 };
            if (cmd.Length < 4)
            {
                return RETURN_CODE.RETURN_CODE_ERROR_BAD_CMD;
            }
            RETURN_CODE rt = IDTechComm.sendCommand(cmd, ref response, false, "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }
            if (response[0] != 0x68 || response.Length < 7)
            {
                if (response.Length == 6 || response.Length == 7)
                {
                    if (response[0] == 0x67)
                    {
                        return (RETURN_CODE)((response[3] << 8) + response[4]);
                    }
                }
                return RETURN_CODE.RETURN_CODE_ERROR_PROD_RESPONSE;
            }

            // Only the odd-offset bytes from index 6 are kept; a 15-byte reply copies bytes 6, 8,
            // 10, 12 and 14 into slots 0–4 and leaves slots 5–9 zero.
            byte[] voltageArr = new byte[response.Length - 5];
            for (int i = 5; i < response.Length - 1; i += 2)
            {
                voltageArr[(i - 5) / 2] = response[i + 1];
            }
            // A voltage string is produced only when the reply is exactly 15 bytes, giving 10
            // slots; the unused zero slots are then trimmed off the end.
            if (voltageArr.Length == 10)
            {
                voltage = Encoding.UTF8.GetString(voltageArr).TrimEnd('\0');
            }
            else
            {
                voltage = "";
            }
            return rt;
        }
    }
}
