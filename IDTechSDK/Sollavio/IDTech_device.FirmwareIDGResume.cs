/*
 * Flashes firmware over the current connection by sending a fixed sequence: a prelude command,
 * then send12 and send13, then every block in send, then send15, and finally a closing command.
 * Each reply is checked the same way: a success code with a reply longer than 17 bytes and a
 * nonzero third byte becomes an error code equal to that byte plus 0x90. Callers learn progress
 * and outcome only through sendFirmwareUpdateCallback. Its 4-byte sendBytes carries the block
 * index and the reported total. The comm flag firmwareUpdate is raised before the prelude, and
 * infirmwareUpdate is raised only for the block transfer; both are lowered again on the way out.
 */
using IDTechSDK;

namespace Sollavio
{
    internal partial class IDTech_device
    {

        /// <summary>
        /// Takes no arguments and returns nothing. Everything sent comes from the class-level
        /// arrays send, send12, send13 and send15, and the outcome is visible only through the
        /// callbacks it fires.
        /// </summary>
        private static void updateFirmwareIDGResume()
        {
            // The same comm instance carries every command except send15, which goes through
            // device_sendDataCommand_ext.
            IDTechSDK.IDTechComm comm = IDTechSDK.IDTechComm.currentComm("");

            string ip = IDTechSDK.IDT_Device._ip;
            // blockCount is the number of blocks in send. The total reported to callbacks is
            // blockCount minus 4. In C# subtraction binds tighter than >>, so the high byte is
            // ((blockCount - 4) >> 8); for 104 blocks the total is 100, giving 0x00 and 0x64.
            int blockCount = send.Length;
            byte[] sendBytes = new byte[4];
            sendBytes[1] = (byte)((blockCount - 4 >> 8) & 0xff);
            sendBytes[2] = (byte)((blockCount - 4) & 0xff);
            // This starting value is what the callback receives when send holds 16 blocks or fewer
            // and nothing is sent.
            IDTechSDK.RETURN_CODE s = IDTechSDK.RETURN_CODE.RETURN_CODE_FIRMWARE_UPDATE_SUCCESS1;
            IDTechSDK.IDT_DEVICE_Types deviceType = IDTechSDK.IDT_Device._deviceType;
            IDTechSDK.DEVICE_INTERFACE_Types connectionType = IDTechSDK.IDT_Device._connectionType;

            byte[] rspBuffer = null;
            // The update runs only when send has more than 16 blocks; otherwise the else branch
            // reports the initial code and returns at once.
            if (send.Length > 0x10)
            {
                if (comm != null)
                {
                    comm.firmwareUpdate = true;
                }
                // Captured before anything is sent so that the LAN failure paths can rediscover
                // the device and re-register it exactly as it was.
                IDTechSDK.IDT_DEVICE_Types savedDeviceType = IDTechSDK.IDT_Device.getDeviceType();
                IDTechSDK.DEVICE_INTERFACE_Types savedConnectionType = IDTechSDK.IDT_Device.getConnectionType();
                IDTechSDK.DEVICE_PROTOCOL_Types savedProtocolType = IDTechSDK.IDT_Device.getProtocolType();
                s = comm.executeCommand(IDTechSDK.Common.getByteArray("FF310300030201FF3103"), ref rspBuffer, true, 3);
                // Example of the status mapping: with a success code and a reply of 18 or more
                // bytes whose third byte is 0x05, s becomes (RETURN_CODE)0x95. A zero third byte
                // leaves the success code in place.
                if (((rspBuffer != null) && (rspBuffer.Length > 0x11)) && ((s == IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS) && (rspBuffer[2] != 0)))
                {
                    s = (IDTechSDK.RETURN_CODE)(rspBuffer[2] + 0x90);
                }
                // A prelude failure reports s with sendBytes still in its pre-loop layout (0,
                // total high, total low, 0).
                if (s != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
                    if (comm != null)
                    {
                        comm.firmwareUpdate = false;
                    }
                    IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(deviceType, sendBytes, s, ip);
                    return;
                }
                IDTechSDK.Common.pause(500);
                s = comm.executeCommand(send12, ref rspBuffer, true, 3);
                if (((rspBuffer != null) && (rspBuffer.Length > 0x11)) && ((s == IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS) && (rspBuffer[2] != 0)))
                {
                    s = (IDTechSDK.RETURN_CODE)(rspBuffer[2] + 0x90);
                }
                if (s != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
                    if (comm != null)
                    {
                        comm.firmwareUpdate = false;
                    }
                    IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(deviceType, sendBytes, s, ip);
                    return;
                }
                IDTechSDK.Common.pause(500);
                s = comm.executeCommand(send13, ref rspBuffer, true, 3);
                if (((rspBuffer != null) && (rspBuffer.Length > 0x11)) && ((s == IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS) && (rspBuffer[2] != 0)))
                {
                    s = (IDTechSDK.RETURN_CODE)(rspBuffer[2] + 0x90);
                }
                if (s != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
                    if (comm != null)
                    {
                        comm.firmwareUpdate = false;
                    }
                    IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(deviceType, sendBytes, s, ip);
                    return;
                }
                IDTechSDK.Common.pause(300);
                if (comm != null)
                {
                    // Marks the comm as inside the block transfer and cancels any pending wait for
                    // extra data before the first block goes out.
                    comm.infirmwareUpdate = true;
                    comm.c_cancelWaitForAdditionalData();
                }
                for (int i = 0; i < send.Length; i++)
                {
                    // Inside the loop sendBytes is re-laid as index high, index low, total high,
                    // total low; block 300 of a total of 100 reads 0x01, 0x2C, 0x00, 0x64.
                    sendBytes[0] = (byte)((i >> 8) & 0xff);
                    sendBytes[1] = (byte)(i & 0xff);
                    sendBytes[2] = (byte)((blockCount - 4 >> 8) & 0xff);
                    sendBytes[3] = (byte)((blockCount - 4) & 0xff);
                    s = comm.executeCommand(send[i], ref rspBuffer, true, 3);
                    if (((rspBuffer != null) && (rspBuffer.Length > 0x11)) && ((s == IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS) && (rspBuffer[2] != 0)))
                    {
                        s = (IDTechSDK.RETURN_CODE)(rspBuffer[2] + 0x90);
                    }
                    // Retry ladder per block: a NAK on the first send is retried after 100 ms. Any
                    // result still not success is retried after 200 ms, and a NAK there gets one
                    // last try after 300 ms. A block is therefore sent at most four times, and a
                    // non-NAK first failure skips the 100 ms step.
                    if (s == IDTechSDK.RETURN_CODE.RETURN_CODE_NAK_OR_INVALID)
                    {
                        IDTechSDK.Common.pause(100);
                        s = comm.executeCommand(send[i], ref rspBuffer, true, 3);
                        if (((rspBuffer != null) && (rspBuffer.Length > 0x11)) && ((s == IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS) && (rspBuffer[2] != 0)))
                        {
                            s = (IDTechSDK.RETURN_CODE)(rspBuffer[2] + 0x90);
                        }
                    }
                    if (s != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                    {
                        IDTechSDK.Common.pause(200);
                        s = comm.executeCommand(send[i], ref rspBuffer, true, 3);
                        if (((rspBuffer != null) && (rspBuffer.Length > 0x11)) && ((s == IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS) && (rspBuffer[2] != 0)))
                        {
                            s = (IDTechSDK.RETURN_CODE)(rspBuffer[2] + 0x90);
                        }
                        if (s == IDTechSDK.RETURN_CODE.RETURN_CODE_NAK_OR_INVALID)
                        {
                            IDTechSDK.Common.pause(300);
                            s = comm.executeCommand(send[i], ref rspBuffer, true, 3);
                            if (((rspBuffer != null) && (rspBuffer.Length > 0x11)) && ((s == IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS) && (rspBuffer[2] != 0)))
                            {
                                s = (IDTechSDK.RETURN_CODE)(rspBuffer[2] + 0x90);
                            }
                        }
                    }
                    if (s != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                    {
                        if (comm != null)
                        {
                            comm.firmwareUpdate = false;
                        }
                        IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(deviceType, sendBytes, s, ip);
                        // This checks the live IDT_Device._connectionType, not the value captured
                        // at entry. Over LAN all devices are closed and rediscovered, and the
                        // saved type, interface and protocol are restored; other links only wait
                        // two seconds.
                        if (IDTechSDK.IDT_Device._connectionType == IDTechSDK.DEVICE_INTERFACE_Types.DEVICE_INTERFACE_LAN)
                        {
                            IDTechSDK.Profile.closeAllDevices();
                            IDTechSDK.Common.pause(300);
                            IDTechSDK.Profile.discoverDevice();
                            IDTechSDK.Common.pause(2000);
                            IDTechSDK.IDT_Device.setDeviceType(savedDeviceType, savedConnectionType, savedProtocolType, "");
                        }
                        else
                        {
                            IDTechSDK.Common.pause(2000);
                        }
                        comm.infirmwareUpdate = false;
                        return;
                    }
                    // Sent after every accepted block so the caller can track index against total.
                    IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(deviceType, sendBytes, IDTechSDK.RETURN_CODE.RETURN_CODE_FIRMWARE_UPDATE_INPROCESS, ip);
                    IDTechSDK.Common.pause(100);
                }
                // All blocks accepted; send15 is then issued as a hex string through the
                // data-command path with a timeout argument of 60000.
                IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(deviceType, sendBytes, IDTechSDK.RETURN_CODE.RETURN_CODE_FIRMWARE_UPDATE_SUCCESS2, ip);
                IDTechSDK.Common.pause(300);
                s = device_sendDataCommand_ext(IDTechSDK.Common.getHexStringFromBytes(send15), true, ref rspBuffer, 60000, true, "");
                if (((rspBuffer != null) && (rspBuffer.Length > 0x11)) && ((s == IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS) && (rspBuffer[2] != 0)))
                {
                    s = (IDTechSDK.RETURN_CODE)(rspBuffer[2] + 0x90);
                }
                if (s != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
                    if (comm != null)
                    {
                        comm.firmwareUpdate = false;
                    }
                    IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(deviceType, sendBytes, s, ip);
                    if (IDTechSDK.IDT_Device._connectionType == IDTechSDK.DEVICE_INTERFACE_Types.DEVICE_INTERFACE_LAN)
                    {
                        IDTechSDK.Profile.closeAllDevices();
                        IDTechSDK.Common.pause(300);
                        IDTechSDK.Profile.discoverDevice();
                        IDTechSDK.Common.pause(2000);
                        IDTechSDK.IDT_Device.setDeviceType(savedDeviceType, savedConnectionType, savedProtocolType, "");
                    }
                    else
                    {
                        IDTechSDK.Common.pause(2000);
                    }
                    comm.infirmwareUpdate = false;
                    return;
                }
                IDTechSDK.Common.pause(500);
                s = comm.executeCommand(IDTechSDK.Common.getByteArray("FF310200303101"), ref rspBuffer, true, 3);
                IDTechSDK.Common.pause(1000);
                // Re-registers the device with the enhanced protocol, using the type and interface
                // captured at entry rather than the saved values.
                IDTechSDK.IDT_Device.setDeviceType(deviceType, connectionType, IDTechSDK.DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_ENHANCED, "");
                if (comm != null)
                {
                    comm.firmwareUpdate = false;
                }
                // Reached only after every step above has succeeded.
                IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(deviceType, sendBytes, IDTechSDK.RETURN_CODE.RETURN_CODE_FIRMWARE_UPDATE_SUCCESS3, ip);
            }
            else
            {
                if (comm != null)
                {
                    comm.firmwareUpdate = false;
                }
                // Short-input exit: the callback receives the initial
                // RETURN_CODE_FIRMWARE_UPDATE_SUCCESS1 and the zeroed sendBytes.
                IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(deviceType, sendBytes, s, ip);
                comm.infirmwareUpdate = false;
                return;
            }
            comm.infirmwareUpdate = false;
        }
        /// <summary>
        /// Builds a seven-byte command buffer and hands it to IDTechComm.sendCommand, passing
        /// enable straight through as the boolean argument; the result of that call is returned
        /// unchanged.
        /// </summary>
        public static IDTechSDK.RETURN_CODE device_enableAdminKey(bool enable)
        {
            byte[] rspBuffer = new byte[0];
            byte[] toSend = new byte[7];
            if (toSend.Length < 7)
            {
                return IDTechSDK.RETURN_CODE.RETURN_CODE_INPUT_PARAMTER_NULL;
            }
            return IDTechSDK.IDTechComm.sendCommand(toSend, ref rspBuffer, enable, "");
        }
    }
}
