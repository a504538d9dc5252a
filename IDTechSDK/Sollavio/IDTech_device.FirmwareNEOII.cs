/*
 * Writes the firmwareFile image to a NEO2 or NEO2 Pro reader using P2 commands built by
 * Common.grsiP2Command(0x21, 0x03, payload). If the reported firmware version lacks "SREDKEY", a
 * 0x82/0x04 command is sent first and the connection is re-established afterwards. Two header
 * commands built from file bytes 24–29 follow. The image then goes out in 512-byte chunks, each
 * prefixed with its little-endian load address. A closing command carries the three bytes after
 * the image. Progress and results reach the caller only through sendFirmwareUpdateCallback, while
 * the static flags disableCallbackMonitoring and IDTechComm.inChangeInterface and the comm's
 * firmwareUpdate and infirmwareUpdate flags are held during the update and reset on its failure
 * and completion exits.
 */
using System;
using IDTechSDK;

namespace Sollavio
{
    internal partial class IDTech_device
    {
        /// <summary>
        /// The file header is read at fixed offsets. Bytes 0–3 hold the big-endian start address,
        /// 18–19 the initial callback data, and 22–23 the size. Payload bytes start at 24.
        /// </summary>
        private void updateFirmwareNEOII(IDTechComm currentComm)
        {
            // True only for a non-null comm that uses the P2 protocol over Ethernet or WiFi. In
            // that case chunks are written and read raw with serial_Write and serial_Read instead
            // of executeCommand.
            var needDisconnect = currentComm != null && (currentComm.getDeviceConnection() == DEVICE_INTERFACE_Types.INTERFACE_ETHERNET || currentComm.getDeviceConnection() == DEVICE_INTERFACE_Types.INTERFACE_WIFI) && currentComm.getDeviceProtocol() == DEVICE_PROTOCOL_Types.PROTOCOL_P2;

            isSecure = currentComm.isSecure;
            // Static flag, so it affects callback monitoring for every device until one of the
            // exits below clears it.
            IDT_Device.disableCallbackMonitoring = true;
            if (currentComm != null)
            {
                currentComm.pauseListen(true);
            }

            string ip = currentComm.IP;
            IDT_DEVICE_Types deviceType = IDT_Device.getDeviceType();
            // Any other device type returns here without a callback and without clearing the flags
            // set just above.
            if (deviceType != IDT_DEVICE_Types.IDT_DEVICE_NEO2 && deviceType != IDT_DEVICE_Types.IDT_DEVICE_NEO2_PRO)
            {
                return;
            }
            DEVICE_INTERFACE_Types connectionType = IDT_Device.getConnectionType();
            DEVICE_PROTOCOL_Types protocolType = IDT_Device.getProtocolType();
            // These two bytes are the payload of failure callbacks until the chunk loop overwrites
            // them with progress data.
            byte[] firmwareVersionData = new byte[] { firmwareFile[18], firmwareFile[19] };
            RETURN_CODE rc = RETURN_CODE.RETURN_CODE_NO_RESPONSE;
            byte[] outdata = null;
            byte[] dataToSend = new byte[512];
            string strFWversion = "";
            // commandTimeoutValue is static, so it applies to every IDTechComm command issued
            // after this point.
            IDTechComm.commandTimeoutValue = 100;
            if (connectionType == DEVICE_INTERFACE_Types.INTERFACE_USB_KB)
            {
                IDTechComm.inChangeInterface = true;
            }


            // One retry is made if the first read fails. Afterwards only whether strFWversion
            // contains "SREDKEY" matters.
            if (device_getFirmwareVersion(ref strFWversion, "") != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                var ret = device_getFirmwareVersion(ref strFWversion, "");
            }

            if (currentComm != null)
            {
                currentComm.infirmwareUpdate = true;
                currentComm.c_cancelWaitForAdditionalData();
            }

            // Without "SREDKEY" in the version string, the 0x82/0x04 command must succeed before
            // programming starts. On failure the update ends with that command's return code.
            if (!strFWversion.Contains("SREDKEY"))
            {
                if (currentComm != null)
                {
                    currentComm.firmwareUpdate = true;
                }

                dataToSend = Common.grsiP2Command(0x82, 0x04, null);
                // The comm is fetched again, so every later command uses the instance that is
                // current at this moment.
                currentComm = IDTechComm.currentComm("");
                rc = currentComm.executeCommand(dataToSend, ref outdata, (connectionType == DEVICE_INTERFACE_Types.INTERFACE_ETHERNET || connectionType == DEVICE_INTERFACE_Types.INTERFACE_WIFI), 1000);
                if (currentComm != null)
                {
                    currentComm.firmwareUpdate = false;
                }

                if (rc == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
                    if (connectionType == DEVICE_INTERFACE_Types.INTERFACE_ETHERNET)
                    {
                        // Polls until the device stops answering ping. The loop pauses 10 s once
                        // and then exits because waitedMs reaches 10000, so it waits at most one
                        // ping plus 10 s.
                        int waitedMs = 0;
                        while (waitedMs < 10000)
                        {

                            if (!IDT_Device.simplePing(currentComm.IP))
                            {
                                break;
                            }
                            Common.pause(10000);
                            waitedMs += 10000;
                        }
                        // Reopens the socket for the same IP as an EDYNAMO P2 device and
                        // re-registers the device under that type. The rest of the update runs on
                        // the comm returned by Profile.getComm.
                        var closeSocket = IDT_Device.ip_closeSocket(ip, IDT_DEVICE_Types.IDT_DEVICE_EDYNAMO, DEVICE_PROTOCOL_Types.PROTOCOL_P2);
                        var connSocket = IDT_Device.SharedController.ip_connectToSocket(ip, isSecure, 0, IDT_DEVICE_Types.IDT_DEVICE_EDYNAMO, DEVICE_PROTOCOL_Types.PROTOCOL_P2);
                        IDT_Device.setDeviceType(IDT_DEVICE_Types.IDT_DEVICE_EDYNAMO, connectionType, protocolType, ip);
                        currentComm = Profile.getComm(IDT_DEVICE_Types.IDT_DEVICE_EDYNAMO, connectionType, ip);
                    }
                    else
                    {
                        // An audio-jack link is closed, given 4 s, rediscovered and re-registered
                        // as EDYNAMO. Every other non-Ethernet link simply waits 6 s in total.
                        if (connectionType == DEVICE_INTERFACE_Types.INTERFACE_AUDIO_JACK)
                        {
                            Profile.closeAllDevices();
                        }
                        Common.pause(4000);
                        if (connectionType == DEVICE_INTERFACE_Types.INTERFACE_AUDIO_JACK)
                        {
                            Profile.discoverDevice();
                            IDT_Device.setDeviceType(IDT_DEVICE_Types.IDT_DEVICE_EDYNAMO, connectionType, protocolType, ip);
                        }

                        Common.pause(2000);
                    }
                }
                else
                {
                    // Failure exit for the 0x82/0x04 command: clears both comm flags and the
                    // static flags, then reports rc with the header bytes 18–19.
                    if (currentComm != null)
                    {
                        currentComm.firmwareUpdate = false;
                    }

                    if (currentComm != null)
                    {
                        currentComm.infirmwareUpdate = false;
                    }

                    IDT_Device.sendFirmwareUpdateCallback(deviceType, firmwareVersionData, rc, ip);
                    IDT_Device.disableCallbackMonitoring = false;

                    if (connectionType == DEVICE_INTERFACE_Types.INTERFACE_USB_KB)
                    {
                        IDTechComm.inChangeInterface = false;
                    }
                    return;
                }
            }

            if (currentComm != null)
            {
                currentComm.firmwareUpdate = true;
            }

            // 0a command
            byte[] IDT_Programmer_P2_Index = new byte[7];
            byte[] firmwareDataChunk = new byte[516];
            // Byte 22 is added as is and byte 23 is multiplied by 65536; bytes 0x00 and 0x04 give
            // 262144.
            int firmwareFileSize = firmwareFile[22] + firmwareFile[23] * 65536;
            int readPtr = 24;
            // The first header payload is 00 61 00 00 followed by file bytes 24–26, after which
            // readPtr points at 27.
            IDT_Programmer_P2_Index[0] = 0x00;
            IDT_Programmer_P2_Index[1] = 0x61;
            IDT_Programmer_P2_Index[2] = 0x00;
            IDT_Programmer_P2_Index[3] = 0x00;
            Array.Copy(firmwareFile, readPtr, IDT_Programmer_P2_Index, 4, 3);
            readPtr += 3;
            dataToSend = Common.grsiP2Command(0x21, 0x03, IDT_Programmer_P2_Index);
            rc = currentComm.executeCommand(dataToSend, ref outdata, (connectionType == DEVICE_INTERFACE_Types.INTERFACE_ETHERNET || connectionType == DEVICE_INTERFACE_Types.INTERFACE_WIFI), 1000);
            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                IDT_Device.sendFirmwareUpdateCallback(deviceType, firmwareVersionData, rc, ip);
                if (currentComm != null)
                {
                    currentComm.firmwareUpdate = false;
                }

                if (currentComm != null)
                {
                    currentComm.infirmwareUpdate = false;
                }

                IDT_Device.disableCallbackMonitoring = false;
                if (connectionType == DEVICE_INTERFACE_Types.INTERFACE_USB_KB)
                {
                    IDTechComm.inChangeInterface = false;
                }

                // When the device reports that it is resetting, all devices are closed so the
                // connection is not reused in that state.
                if (rc == RETURN_CODE.RETURN_CODE_DEVICE_IS_RESETTING)
                {
                    Profile.closeAllDevices();
                }
                return;
            }

            // 0x30 command
            IDT_Programmer_P2_Index[0] = 0x30;
            // Only slots 1–3 are refilled, with file bytes 27–29. Slots 4–6 keep bytes 24–26 from
            // the previous payload, and readPtr moves on to 30.
            Array.Copy(firmwareFile, readPtr, IDT_Programmer_P2_Index, 1, 3);
            readPtr += 3;
            Common.pause(100);
            dataToSend = Common.grsiP2Command(0x21, 0x03, IDT_Programmer_P2_Index);
            rc = currentComm.executeCommand(dataToSend, ref outdata, (connectionType == DEVICE_INTERFACE_Types.INTERFACE_ETHERNET || connectionType == DEVICE_INTERFACE_Types.INTERFACE_WIFI), 1000);
            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                IDT_Device.sendFirmwareUpdateCallback(deviceType, firmwareVersionData, rc, ip);
                if (currentComm != null)
                {
                    currentComm.firmwareUpdate = false;
                }

                if (currentComm != null)
                {
                    currentComm.infirmwareUpdate = false;
                }

                IDT_Device.disableCallbackMonitoring = false;

                if (connectionType == DEVICE_INTERFACE_Types.INTERFACE_USB_KB)
                {
                    IDTechComm.inChangeInterface = false;
                }

                if (rc == RETURN_CODE.RETURN_CODE_DEVICE_IS_RESETTING)
                {
                    Profile.closeAllDevices();
                }
                return;
            }

            // remaining
            int divFirmwareFileSize = firmwareFileSize / 4;
            // Chunks sent through executeCommand use a 5000 timeout argument, against 1000 for the
            // header commands.
            int commandTimeoutForFw = 5000;
            if (currentComm != null)
            {
                currentComm.infirmwareUpdate = true;
            }

            // Big-endian start address; header bytes 00 01 20 00 give 0x00012000.
            int firmwareAddress = firmwareFile[0] * 16777216 + firmwareFile[1] * 65536 + firmwareFile[2] * 256 + firmwareFile[3];
            // One pass per 512 bytes of the stated size, rounded up: a size of 1000 sends chunks
            // at i = 0 and 512. Each pass copies a full 512 bytes, and the closing command reads
            // three more, so firmwareFile must reach at least three bytes past the last full chunk
            // or Array.Copy throws.
            for (int i = 0; i < firmwareFileSize; i += 512)
            {
                // For images over 512 bytes, the callback data becomes DI_ACTION_DEVICE_CONTINUE
                // in both bytes. For a single-chunk image it becomes header bytes 2–3.
                if (firmwareFileSize > 512)
                {
                    firmwareVersionData[0] = TransactionDefinitions.DI_ACTION_DEVICE_CONTINUE;
                    firmwareVersionData[1] = TransactionDefinitions.DI_ACTION_DEVICE_CONTINUE;
                }
                else
                {
                    firmwareVersionData[0] = firmwareFile[2];
                    firmwareVersionData[1] = firmwareFile[3];
                }

                if (currentComm != null)
                {
                    currentComm.firmwareUpdate = true;
                }

                // The address is written little-endian ahead of the 512 data bytes; 0x00012000
                // becomes 00 20 01 00.
                firmwareDataChunk[0] = (byte)((firmwareAddress & 0xFF) >> 0);
                firmwareDataChunk[1] = (byte)((firmwareAddress & 0xFF00) >> 8);
                firmwareDataChunk[2] = (byte)((firmwareAddress & 0xFF0000) >> 16);
                firmwareDataChunk[3] = (byte)((firmwareAddress & 0xFF000000) >> 24);
                Array.Copy(firmwareFile, readPtr, firmwareDataChunk, 4, 512);
                // Raw path: a chunk is accepted only if the reply, read in up to two parts, is at
                // least 7 bytes long and its byte 6 is zero. A rejected chunk is written once more
                // and checked the same way, and a second rejection ends the update with
                // RETURN_CODE_DO_FAIL.
                if (needDisconnect)
                {
                    dataToSend = Common.grsiP2Command(0x21, 0x03, firmwareDataChunk);
                    bool result = currentComm.serial_Write(dataToSend, dataToSend.Length);
                    if (!result)
                    {
                        IDT_Device.sendFirmwareUpdateCallback(deviceType, firmwareVersionData, RETURN_CODE.RETURN_CODE_DO_FAIL, ip);
                        if (currentComm != null)
                        {
                            currentComm.firmwareUpdate = false;
                        }

                        if (currentComm != null)
                        {
                            currentComm.infirmwareUpdate = false;
                        }

                        IDT_Device.disableCallbackMonitoring = false;
                        if (connectionType == DEVICE_INTERFACE_Types.INTERFACE_USB_KB)
                        {
                            IDTechComm.inChangeInterface = false;
                        }
                        return;
                    }
                    else
                    {
                        byte[] bufferReadBytes = null;
                        var readLength = currentComm.serial_Read(ref bufferReadBytes, 1000);
                        if (readLength == 0)
                        {
                            IDT_Device.sendFirmwareUpdateCallback(deviceType, firmwareVersionData, RETURN_CODE.RETURN_CODE_DO_FAIL, ip);
                            if (currentComm != null)
                            {
                                currentComm.firmwareUpdate = false;
                            }

                            if (currentComm != null)
                            {
                                currentComm.infirmwareUpdate = false;
                            }

                            IDT_Device.disableCallbackMonitoring = false;
                            if (connectionType == DEVICE_INTERFACE_Types.INTERFACE_USB_KB)
                            {
                                IDTechComm.inChangeInterface = false;
                            }
                            return;
                        }
                        byte[] bufferReadBytes2 = null;
                        var readLength2 = (uint)0;
                        // A second read is made only when the first returns fewer than 6 bytes, so
                        // a reply split across two reads can still be checked at byte 6.
                        if (readLength < 6)
                        {
                            readLength2 = currentComm.serial_Read(ref bufferReadBytes2, 1000);
                        }

                        byte[] bufferRead = new byte[512];
                        if (readLength > 0)
                        {
                            // Both parts are joined into one 512-byte buffer. A 4-byte first read
                            // and a 5-byte second read give 9 bytes, and byte 6 then comes from
                            // index 2 of the second read.
                            Array.Copy(bufferReadBytes, bufferRead, (long)readLength);
                            if (readLength2 > 0)
                            {
                                Array.Copy(bufferReadBytes2, 0, bufferRead, (long)readLength, (long)readLength2);
                            }
                        }

                        if (bufferRead == null || readLength + readLength2 < 7 || bufferRead[6] != 0)
                        {
                            bool result2 = currentComm.serial_Write(dataToSend, dataToSend.Length);
                            if (!result2)
                            {
                                IDT_Device.sendFirmwareUpdateCallback(deviceType, firmwareVersionData, RETURN_CODE.RETURN_CODE_DO_FAIL, ip);
                                if (currentComm != null)
                                {
                                    currentComm.firmwareUpdate = false;
                                }

                                if (currentComm != null)
                                {
                                    currentComm.infirmwareUpdate = false;
                                }

                                IDT_Device.disableCallbackMonitoring = false;
                                if (connectionType == DEVICE_INTERFACE_Types.INTERFACE_USB_KB)
                                {
                                    IDTechComm.inChangeInterface = false;
                                }
                                return;
                            }
                            else
                            {
                                bufferReadBytes = null;
                                readLength = currentComm.serial_Read(ref bufferReadBytes, 1000);
                                if (readLength == 0)
                                {
                                    IDT_Device.sendFirmwareUpdateCallback(deviceType, firmwareVersionData, RETURN_CODE.RETURN_CODE_DO_FAIL, ip);
                                    if (currentComm != null)
                                    {
                                        currentComm.firmwareUpdate = false;
                                    }

                                    if (currentComm != null)
                                    {
                                        currentComm.infirmwareUpdate = false;
                                    }
                                    IDT_Device.disableCallbackMonitoring = false;

                                    if (connectionType == DEVICE_INTERFACE_Types.INTERFACE_USB_KB)
                                    {
                                        IDTechComm.inChangeInterface = false;
                                    }
                                    return;
                                }
                                else
                                {
                                    bufferReadBytes2 = null;
                                    readLength2 = (uint)0;
                                    if (readLength < 6)
                                    {
                                        readLength2 = currentComm.serial_Read(ref bufferReadBytes2, 1000);
                                    }

                                    bufferRead = new byte[512];
                                    if (readLength > 0)
                                    {
                                        Array.Copy(bufferReadBytes, bufferRead, (long)readLength);
                                        if (readLength2 > 0)
                                        {
                                            Array.Copy(bufferReadBytes2, 0, bufferRead, (long)readLength, (long)readLength2);
                                        }
                                    }

                                    if (bufferRead == null || readLength + readLength2 < 7 || bufferRead[6] != 0)
                                    {
                                        IDT_Device.sendFirmwareUpdateCallback(deviceType, firmwareVersionData, RETURN_CODE.RETURN_CODE_DO_FAIL, ip);
                                        if (currentComm != null)
                                        {
                                            currentComm.firmwareUpdate = false;
                                        }

                                        if (currentComm != null)
                                        {
                                            currentComm.infirmwareUpdate = false;
                                        }

                                        IDT_Device.disableCallbackMonitoring = false;
                                        if (connectionType == DEVICE_INTERFACE_Types.INTERFACE_USB_KB)
                                        {
                                            IDTechComm.inChangeInterface = false;
                                        }
                                        return;
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Command path: a failed chunk is sent once more after 20 ms. If it fails
                    // again, its code is reported and the update stops, with all devices closed if
                    // the device is resetting.
                    dataToSend = Common.grsiP2Command(0x21, 0x03, firmwareDataChunk);
                    rc = currentComm.executeCommand(dataToSend, ref outdata, (connectionType == DEVICE_INTERFACE_Types.INTERFACE_ETHERNET || connectionType == DEVICE_INTERFACE_Types.INTERFACE_WIFI), commandTimeoutForFw);
                    if (currentComm != null)
                    {
                        currentComm.infirmwareUpdate = false;
                    }

                    if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                    {
                        Common.pause(20);
                        dataToSend = Common.grsiP2Command(0x21, 0x03, firmwareDataChunk);
                        rc = currentComm.executeCommand(dataToSend, ref outdata, (connectionType == DEVICE_INTERFACE_Types.INTERFACE_ETHERNET || connectionType == DEVICE_INTERFACE_Types.INTERFACE_WIFI), commandTimeoutForFw);
                        if (currentComm != null)
                        {
                            currentComm.infirmwareUpdate = false;
                        }

                        if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                        {
                            IDT_Device.sendFirmwareUpdateCallback(deviceType, firmwareVersionData, rc, ip);
                            if (currentComm != null)
                            {
                                currentComm.firmwareUpdate = false;
                            }

                            if (currentComm != null)
                            {
                                currentComm.infirmwareUpdate = false;
                            }

                            IDT_Device.disableCallbackMonitoring = false;
                            if (connectionType == DEVICE_INTERFACE_Types.INTERFACE_USB_KB)
                            {
                                IDTechComm.inChangeInterface = false;
                            }

                            if (rc == RETURN_CODE.RETURN_CODE_DEVICE_IS_RESETTING)
                            {
                                Profile.closeAllDevices();
                            }
                            return;
                        }
                    }
                    Common.pause(1);
                }
                if (commandTimeoutForFw == 1)
                {
                    commandTimeoutForFw = 50;
                }

                // Advances the file position and the load address together so the next chunk's
                // prefix matches the bytes that follow it.
                readPtr += 512;
                firmwareAddress += 512;
                if (firmwareFileSize > 512)
                {
                    // The size > 512 guard keeps divFirmwareFileSize at 128 or more, so the modulo
                    // never divides by zero. For a size of 262144 the divisor is 65536, and
                    // callbacks fire at i = 0, 65536, 131072 and 196608 with values 1, 2, 3 and 4.
                    if (i % divFirmwareFileSize == 0)
                    {
                        int percentCompletion = i / divFirmwareFileSize + 1;
                        if (percentCompletion > 100)
                        {
                            percentCompletion = 100;
                        }

                        firmwareVersionData[0] = TransactionDefinitions.DI_ACTION_DEVICE_CONTINUE;
                        firmwareVersionData[1] = (byte)(percentCompletion & 0xFF);
                        IDT_Device.sendFirmwareUpdateCallback(deviceType, firmwareVersionData, RETURN_CODE.RETURN_CODE_DO_SUCCESS, "");
                    }
                }
                else
                {
                    // For a single-chunk image the callback carries the bytes sent so far,
                    // big-endian: after i = 0 that is 512, sent as 0x02, 0x00.
                    firmwareVersionData[0] = (byte)((i + 512) >> 8 & 0xFF);
                    firmwareVersionData[1] = (byte)((i + 512) & 0xFF);
                    IDT_Device.sendFirmwareUpdateCallback(deviceType, firmwareVersionData, RETURN_CODE.RETURN_CODE_DO_SUCCESS, "");
                }
            }

            // 0b command
            IDT_Programmer_P2_Index[0] = TransactionDefinitions.DI_ACTION_DEVICE_RESET_DEVICE;
            // The closing payload is four DI_ACTION_DEVICE_RESET_DEVICE bytes followed by the
            // three file bytes right after the last chunk.
            IDT_Programmer_P2_Index[1] = TransactionDefinitions.DI_ACTION_DEVICE_RESET_DEVICE;
            IDT_Programmer_P2_Index[2] = TransactionDefinitions.DI_ACTION_DEVICE_RESET_DEVICE;
            IDT_Programmer_P2_Index[3] = TransactionDefinitions.DI_ACTION_DEVICE_RESET_DEVICE;
            Array.Copy(firmwareFile, readPtr, IDT_Programmer_P2_Index, 4, 3);
            // Fired before the closing command goes out, with RETURN_CODE_NO_RESPONSE and the last
            // progress bytes.
            IDT_Device.sendFirmwareUpdateCallback(deviceType, firmwareVersionData, RETURN_CODE.RETURN_CODE_NO_RESPONSE, "");
            Common.pause(200);
            if (currentComm != null)
            {
                currentComm.infirmwareUpdate = false;
            }

            dataToSend = Common.grsiP2Command(0x21, 0x03, IDT_Programmer_P2_Index);
            // The closing command uses a 500 timeout argument. Its failure handling matches the
            // header commands, including closing all devices on a resetting status.
            rc = currentComm.executeCommand(dataToSend, ref outdata, (connectionType == DEVICE_INTERFACE_Types.INTERFACE_ETHERNET || connectionType == DEVICE_INTERFACE_Types.INTERFACE_WIFI), 500);
            if (currentComm != null)
            {
                currentComm.infirmwareUpdate = false;
            }

            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                IDT_Device.sendFirmwareUpdateCallback(deviceType, firmwareVersionData, rc, ip);
                if (currentComm != null)
                {
                    currentComm.firmwareUpdate = false;
                }

                if (currentComm != null)
                {
                    currentComm.infirmwareUpdate = false;
                }

                IDT_Device.disableCallbackMonitoring = false;

                if (connectionType == DEVICE_INTERFACE_Types.INTERFACE_USB_KB)
                {
                    IDTechComm.inChangeInterface = false;
                }

                if (rc == RETURN_CODE.RETURN_CODE_DEVICE_IS_RESETTING)
                {
                    Profile.closeAllDevices();
                }
                return;
            }
            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                IDT_Device.sendFirmwareUpdateCallback(deviceType, firmwareVersionData, rc, "");
                if (currentComm != null)
                {
                    currentComm.firmwareUpdate = false;
                }

                if (currentComm != null)
                {
                    currentComm.infirmwareUpdate = false;
                }

                IDT_Device.disableCallbackMonitoring = false;

                if (connectionType == DEVICE_INTERFACE_Types.INTERFACE_USB_KB)
                {
                    IDTechComm.inChangeInterface = false;
                }

                if (rc == RETURN_CODE.RETURN_CODE_DEVICE_IS_RESETTING)
                {
                    Profile.closeAllDevices();
                }
                return;
            }
            // This uses the live IDT_Device._connectionType. An audio-jack device gets 3 s, is
            // closed and rediscovered, and then 1 s more.
            if (IDT_Device._connectionType == DEVICE_INTERFACE_Types.INTERFACE_AUDIO_JACK)
            {
                Common.pause(3000);
                Profile.closeAllDevices();
                Profile.discoverDevice();
                Common.pause(1000);
            }

            if (IDT_Device._connectionType == DEVICE_INTERFACE_Types.INTERFACE_ETHERNET)
            {
                int waitedMs = 0;
                // Waits while the device still answers ping. waitedMs steps 0, 6000, 12000 and
                // then 18000, which ends the loop, so there are at most three 6-s pauses.
                while (waitedMs < 15000)
                {
                    if (!IDT_Device.simplePing(currentComm.IP))
                    {
                        break;
                    }

                    waitedMs += 6000;
                    Common.pause(6000);
                }

                var closeSocket2 = IDT_Device.ip_closeSocket(ip, IDT_DEVICE_Types.IDT_DEVICE_EDYNAMO, DEVICE_PROTOCOL_Types.PROTOCOL_P2);
                var connSocket2 = IDT_Device.SharedController.ip_connectToSocket(ip, isSecure, 0, IDT_DEVICE_Types.IDT_DEVICE_EDYNAMO, DEVICE_PROTOCOL_Types.PROTOCOL_P2);
                // Unlike the earlier Ethernet reconnect, this one restores the device type
                // captured at entry rather than EDYNAMO before fetching the comm again.
                IDT_Device.setDeviceType(deviceType, connectionType, protocolType, ip);
                currentComm = Profile.getComm(deviceType, connectionType, ip);
            }

            // For USB keyboard links the interface-change flag is cleared, and after 1 s the comm
            // is closed and reopened.
            if (connectionType == DEVICE_INTERFACE_Types.INTERFACE_USB_KB)
            {
                IDTechComm.inChangeInterface = false;
                Common.pause(1000);
                currentComm.Close();
                var currCommOpen = currentComm.Open();
            }

            if (currentComm != null)
            {
                currentComm.firmwareUpdate = false;
            }

            if (currentComm != null)
            {
                currentComm.infirmwareUpdate = false;
            }

            IDT_Device.disableCallbackMonitoring = false;
            // Final success callback, sent with an empty IP string after all flags are cleared.
            IDT_Device.sendFirmwareUpdateCallback(deviceType, firmwareVersionData, RETURN_CODE.RETURN_CODE_DO_SUCCESS, "");
        }
    }
}
