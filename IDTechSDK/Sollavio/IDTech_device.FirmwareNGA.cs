/*
 * Runs a complete firmware update of the reader currently selected in IDTechSDK, as one long
 * static method that sends a fixed series of commands and stops at the first reply it cannot
 * recover from. It reads the image from the shared firmwareFile array. Bytes 0 to 13 describe the
 * image, two 64-byte headers sit at offsets 2048 and 4096, data blocks start at 4160, and a
 * closing 64-byte block follows the last data block. Every outcome, including per-block progress,
 * goes out through sendFirmwareUpdateCallback together with the six-byte cmd1 array. Each path
 * that reports a callback and then stops also puts back the command timeout that was saved at the
 * start.
 */
using System;
using RKIWeb;

namespace Sollavio
{
    internal partial class IDTech_device
    {
        private static bool enablePassthrough = false, useListenWorker = true;
        private static int firmwareUpdateCommandTimeoutInSeconds = 30;

        /// <summary>
        /// Returns nothing and never throws a result back to the caller; success, progress and
        /// every error are reported only through sendFirmwareUpdateCallback. Before calling,
        /// firmwareFile must hold a full image, because later steps index it up to the header
        /// bytes, the data blocks and the closing block.
        /// </summary>
        private static void updateFirmwareNGA() {
            IDTechSDK.IDTechComm comm = IDTechSDK.IDTechComm.currentComm();
            comm.pauseListen(enablePassthrough && useListenWorker);
            string ipAddress = IDTechSDK.IDT_Device._ip;
            // A single 50-byte reply buffer is reused for every command. Only bytes 0 to 3 of it
            // are ever read.
            byte[] reData = new byte[50];
            // The first command sent is this buffer exactly as allocated. After that step the
            // variable is replaced by the boot-mode command.
            byte[] cmd = new byte[1200];
            // The device type, interface and protocol are captured here so that setDeviceType can
            // restore the same selection after the serial close and reopen and after the reboot.
            IDTechSDK.IDT_DEVICE_Types type = IDTechSDK.IDT_Device.getDeviceType();
            IDTechSDK.DEVICE_INTERFACE_Types connType = IDTechSDK.IDT_Device.getConnectionType();
            IDTechSDK.DEVICE_PROTOCOL_Types protocolType = IDTechSDK.IDT_Device.getProtocolType();
            if (comm != null)
            {
                comm.firmwareUpdate = true;
            }

            // The current timeout is saved so the exit paths can restore it. Until then, every
            // command in the update runs with the firmware-update timeout.
            int oldCommTimeout = IDTechSDK.IDTechComm.commandTimeoutValue;
            IDTechSDK.IDTechComm.commandTimeoutValue = firmwareUpdateCommandTimeoutInSeconds;
            // cmd1 is passed to every callback. Bytes 0 and 1 come from the image, bytes 2 and 3
            // are filled from image bytes 12 and 13 inside the block loop, and bytes 4 and 5 carry
            // the progress count.
            byte[] cmd1 = new byte[] { firmwareFile[0], firmwareFile[1], 0, 0, 0, 0 };
            if (cmd.Length < 1200)
                return;
            // Both DO_SUCCESS and DO_SUCCESS_MSR are accepted for this first command. Any other
            // code is reported and ends the update.
            IDTechSDK.RETURN_CODE ret = IDTechSDK.IDTechComm.sendCommand(cmd, ref reData, true);
            if (ret != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS && ret != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS_MSR)
            {
                IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(type, cmd1, ret, ipAddress);
                if (comm != null)
                {
                    comm.firmwareUpdate = false;
                }
                IDTechSDK.IDTechComm.commandTimeoutValue = oldCommTimeout;
                if (comm != null)
                {
                    comm.resumeListen();
                }
                return;
            }
            if (ret != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_TIMEOUT)
            {
                // When the first reply byte is 0x00, a timeout code is reported but the update
                // carries on. On a serial port without passthrough, the device is closed, cleared
                // to unknown for 5 s, set back, and given another 2 s before the next step.
                if (reData[0] == 0x00)
                {
                    IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(type, cmd1, IDTechSDK.RETURN_CODE.RETURN_CODE_DO_TIMEOUT, ipAddress);
                    if (IDTechSDK.IDT_Device._connectionType == IDTechSDK.DEVICE_INTERFACE_Types.DEVICE_INTERFACE_SERIAL_PORT)
                    {
                        if (!comm.enablePassthrough)
                        {
                            bool bCloseDevice = IDTechSDK.Profile.closeDevice(type, connType);

                            IDTechSDK.IDT_Device.setDeviceType(IDTechSDK.IDT_DEVICE_Types.IDT_DEVICE_UNKNOWN, IDTechSDK.DEVICE_INTERFACE_Types.DEVICE_INTERFACE_UNKNOWN, IDTechSDK.DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_UNKNOWN);
                            IDTechSDK.Common.pause(5000);
                            IDTechSDK.IDT_Device.setDeviceType(type, connType, protocolType);
                            IDTechSDK.Common.pause(2000);

                            // comm is fetched again after the device is reselected, so the
                            // following calls use whatever object the SDK now reports. If there is
                            // none, the update fails here.
                            comm = IDTechSDK.IDTechComm.currentComm();
                            if (comm == null)
                            {
                                IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(type, cmd1, IDTechSDK.RETURN_CODE.RETURN_CODE_DO_FAILURE, ipAddress);
                                IDTechSDK.IDTechComm.commandTimeoutValue = oldCommTimeout;
                                return;
                            }

                            comm.pauseListen(enablePassthrough && useListenWorker);
                        }
                    }
                    else
                    {
                        if (!comm.enablePassthrough)
                        {
                            IDTechSDK.Common.pause(2000);
                        }
                    }
                }
                else if (reData[0] == 0x01 && reData[1] != 0x0C && reData[1] != 0x10)
                {
                    // A 0x01 reply whose second byte is neither 0x0C nor 0x10 is treated as an
                    // error. The two bytes form the reported code; for example, 0x01,0x05 gives
                    // 1*256+5 = 261.
                    IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(type, cmd1, (IDTechSDK.RETURN_CODE)(reData[0] * 256 + reData[1]), ipAddress);
                    if (comm != null)
                    {
                        comm.firmwareUpdate = false;
                    }
                    IDTechSDK.IDTechComm.commandTimeoutValue = oldCommTimeout;
                    if (comm != null)
                    {
                        comm.resumeListen();
                    }
                    return;
                }
            }

            if (comm.enablePassthrough)
            {
                // With passthrough enabled, a 125 ms pause comes before the boot-mode command.
                IDTechSDK.Common.pause(125);
            }
            //enter firmware mode
            cmd = IDTechSDK.Common.getByteArray("7301230F706A6300");
            // Unlike the first command, only DO_SUCCESS counts here. A DO_SUCCESS_MSR reply ends
            // the update.
            ret = IDTechSDK.IDTechComm.sendCommand(cmd, ref reData, true);
            if (ret != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(type, cmd1, ret, ipAddress);
                if (comm != null)
                {
                    comm.firmwareUpdate = false;
                }
                IDTechSDK.IDTechComm.commandTimeoutValue = oldCommTimeout;
                comm.resumeListen();
                return;
            }
            if (reData[0] == 0x01)
            {
                // The reply pair 0x0C,0x0E after 0x01 gets exactly one resend after 200 ms. Every
                // other 0x01 reply, or a second 0x01 reply, is reported as the combined code and
                // stops the update. The header, data and closing steps below use the same pattern.
                if (reData[1] == 0x0C && reData[2] == 0x0E)
                {
                    // might have a boot version we don't know about
                    // wait and then try again
                    IDTechSDK.Common.pause(200);
                    ret = IDTechSDK.IDTechComm.sendCommand(cmd, ref reData, true);
                    if (ret != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                    {
                        IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(type, cmd1, ret, ipAddress);
                        if (comm != null)
                        {
                            comm.firmwareUpdate = false;
                        }
                        IDTechSDK.IDTechComm.commandTimeoutValue = oldCommTimeout;
                        comm.resumeListen();
                        return;
                    }
                    if (reData[0] == 0x01)
                    {
                        IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(type, cmd1, (IDTechSDK.RETURN_CODE)(reData[0] * 256 + reData[1]), ipAddress);
                        if (comm != null)
                        {
                            comm.firmwareUpdate = false;
                        }
                        IDTechSDK.IDTechComm.commandTimeoutValue = oldCommTimeout;
                        comm.resumeListen();
                        return;
                    }
                }
                else
                {
                    IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(type, cmd1, (IDTechSDK.RETURN_CODE)(reData[0] * 256 + reData[1]), ipAddress);
                    if (comm != null)
                    {
                        comm.firmwareUpdate = false;
                    }
                    IDTechSDK.IDTechComm.commandTimeoutValue = oldCommTimeout;
                    comm.resumeListen();
                    return;
                }
            }

            //query algorithm
            int ALG = firmwareFile[3];
            // Both checks read the boot-mode reply. The high bit of byte 2 sets doCrc, and byte 3
            // must equal image byte 3. For example, a reply byte 2 of 0x81 gives doCrc true.
            bool doCrc = (reData[2] & 0x80) == 0x80;
            // A mismatch between the image's ALG byte and the value the reader returns is reported
            // as DO_FAILURE, and nothing is written.
            if (reData[3] != ALG)
            {
                IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(type, cmd1, IDTechSDK.RETURN_CODE.RETURN_CODE_DO_FAILURE, ipAddress);
                if (comm != null)
                {
                    comm.firmwareUpdate = false;
                }
                IDTechSDK.IDTechComm.commandTimeoutValue = oldCommTimeout;
                comm.resumeListen();
                return;
            }
            // When the reader sets the doCrc bit, image byte 4 must be 0x02. Otherwise the update
            // stops with DO_FAILURE.
            if (doCrc && firmwareFile[4] != 0x02)
            {
                IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(type, cmd1, IDTechSDK.RETURN_CODE.RETURN_CODE_DO_FAILURE, ipAddress);
                if (comm != null)
                {
                    comm.firmwareUpdate = false;
                }
                IDTechSDK.IDTechComm.commandTimeoutValue = oldCommTimeout;
                comm.resumeListen();
                return;
            }
            if (comm != null)
            {
                comm.firmwareUpdate = true;
            }
            byte[] cmdCrc = new byte[71];
            // The block buffer holds ALG*1024+2051 bytes; ALG 1 gives 3075. Bytes 0 to 4 stay
            // zero, byte 5 is 0x28, bytes 6 to 9 hold the address and data starts at byte 10.
            // size1 must therefore not exceed ALG*1024+2041, or the copy in the loop throws.
            byte[] cmdCom9 = new byte[ALG * 1024 + 2051];
            // The data length is read little-endian from image bytes 5 and 6. For example,
            // 0x00,0x08 gives 2048.
            int dataSize = firmwareFile[5] + firmwareFile[6] * 256;
            int dataOffset = 2048;
            // The first header is a five-byte prefix with byte 4 set to 0x10, followed by 64 image
            // bytes starting at offset 2048. Together they fill 69 of the 71 bytes.
            cmdCrc[0] = 0x7f;
            cmdCrc[1] = 0x04;
            cmdCrc[2] = 0x00;
            cmdCrc[3] = 0x10;
            cmdCrc[4] = 0x10;
            Array.Copy(firmwareFile, dataOffset, cmdCrc, 5, 64);
            // The offset jumps straight to 4096 for the second header, so image bytes 2112 to 4095
            // are never sent.
            dataOffset += 2048;
            ret = IDTechSDK.IDTechComm.sendCommand(cmdCrc, ref reData, true);
            if (ret != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(type, cmd1, ret, ipAddress);
                if (comm != null)
                {
                    comm.firmwareUpdate = false;
                }
                IDTechSDK.IDTechComm.commandTimeoutValue = oldCommTimeout;
                comm.resumeListen();
                return;
            }
            if (reData[0] == 0x01)
            {
                if (reData[1] == 0x0C && reData[2] == 0x0E)
                {
                    IDTechSDK.Common.pause(200);
                    ret = IDTechSDK.IDTechComm.sendCommand(cmdCrc, ref reData, true);
                    if (ret != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                    {
                        IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(type, cmd1, ret, ipAddress);
                        if (comm != null)
                        {
                            comm.firmwareUpdate = false;
                        }
                        IDTechSDK.IDTechComm.commandTimeoutValue = oldCommTimeout;
                        comm.resumeListen();
                        return;
                    }
                    if (reData[0] == 0x01)
                    {
                        IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(type, cmd1, (IDTechSDK.RETURN_CODE)(reData[0] * 256 + reData[1]), "");
                        if (comm != null)
                        {
                            comm.firmwareUpdate = false;
                        }
                        IDTechSDK.IDTechComm.commandTimeoutValue = oldCommTimeout;
                        comm.resumeListen();
                        return;
                    }
                }
                else
                {
                    IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(type, cmd1, (IDTechSDK.RETURN_CODE)(reData[0] * 256 + reData[1]), ipAddress);
                    if (comm != null)
                    {
                        comm.firmwareUpdate = false;
                    }
                    IDTechSDK.IDTechComm.commandTimeoutValue = oldCommTimeout;
                    comm.resumeListen();
                    return;
                }

            }
            // The second header differs from the first only in byte 4 (0x11) and in its 64 bytes,
            // which come from offset 4096. The offset then moves to 4160, where the data blocks
            // begin.
            cmdCrc[4] = 0x11;
            Array.Copy(firmwareFile, dataOffset, cmdCrc, 5, 64);
            dataOffset += 64;
            ret = IDTechSDK.IDTechComm.sendCommand(cmdCrc, ref reData, true);
            if (ret != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(type, cmd1, ret, ipAddress);
                if (comm != null)
                {
                    comm.firmwareUpdate = false;
                }
                IDTechSDK.IDTechComm.commandTimeoutValue = oldCommTimeout;
                comm.resumeListen();
                return;
            }
            if (reData[0] == 0x01)
            {
                if (reData[1] == 0x0C && reData[2] == 0x0E)
                {
                    IDTechSDK.Common.pause(200);
                    ret = IDTechSDK.IDTechComm.sendCommand(cmdCrc, ref reData, true);
                    if (ret != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                    {
                        IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(type, cmd1, ret, ipAddress);
                        if (comm != null)
                        {
                            comm.firmwareUpdate = false;
                        }
                        IDTechSDK.IDTechComm.commandTimeoutValue = oldCommTimeout;
                        comm.resumeListen();
                        return;
                    }
                    if (reData[0] == 0x01)
                    {
                        IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(type, cmd1, (IDTechSDK.RETURN_CODE)(reData[0] * 256 + reData[1]), ipAddress);
                        if (comm != null)
                        {
                            comm.firmwareUpdate = false;
                        }
                        IDTechSDK.IDTechComm.commandTimeoutValue = oldCommTimeout;
                        comm.resumeListen();
                        return;
                    }
                }
                else
                {
                    IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(type, cmd1, (IDTechSDK.RETURN_CODE)(reData[0] * 256 + reData[1]), ipAddress);
                    if (comm != null)
                    {
                        comm.firmwareUpdate = false;
                    }
                    IDTechSDK.IDTechComm.commandTimeoutValue = oldCommTimeout;
                    comm.resumeListen();
                    return;
                }
            }
            // Block size is image byte 7 times 256; for example, 4 gives 1024. The loop counter,
            // the offset and the address all step by size1, so ceil(dataSize/size1) blocks go out;
            // a dataSize of 2500 with size1 1024 runs for i = 0, 1024 and 2048, three blocks.
            int size1 = (firmwareFile[7]) * 256;

            // The start address is read big-endian from image bytes 8 to 11 and written
            // little-endian into the block header. For example, 00 01 20 00 gives 73728, which
            // goes out as 00 20 01 00.
            int address = firmwareFile[11] + firmwareFile[10] * 256 + firmwareFile[9] * 256 * 256 + firmwareFile[8] * 256 * 256 * 256;
            for (int i = 0; i < dataSize; i += size1)
            {
                cmd1[2] = firmwareFile[12];
                cmd1[3] = firmwareFile[13];
                if (comm != null)
                {
                    // The firmwareUpdate flag is cleared before each block is sent. It was set to
                    // true just before the headers.
                    comm.firmwareUpdate = false;
                }
                cmdCom9[5] = 0x28;
                cmdCom9[6] = (byte)((address) & 0xff);
                cmdCom9[7] = (byte)((address >> 8) & 0xff);
                cmdCom9[8] = (byte)((address >> 16) & 0xff);
                cmdCom9[9] = (byte)((address >> 24) & 0xff);
                Array.Copy(firmwareFile, dataOffset, cmdCom9, 10, size1);
                // A timed-out block triggers a forced USB bus reset and one resend. This happens
                // whatever the connection type is.
                ret = IDTechSDK.IDTechComm.sendCommand(cmdCom9, ref reData, true);
                if (ret == IDTechSDK.RETURN_CODE.RETURN_CODE_DO_TIMEOUT)
                {
                    IDTechSDK.IDTechComm.forceResetUSBBus();
                    ret = IDTechSDK.IDTechComm.sendCommand(cmdCom9, ref reData, true);
                }
                // If the block still has not succeeded, the bus is reset again and the block is
                // sent a third time. Only after that is the 0x01 status examined.
                if (ret != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
                    IDTechSDK.IDTechComm.forceResetUSBBus();
                    ret = IDTechSDK.IDTechComm.sendCommand(cmdCom9, ref reData, true);
                    if (reData[0] == 0x01)
                    {
                        if (reData[1] == 0x0C && reData[2] == 0x0E)
                        {
                            IDTechSDK.Common.pause(200);
                            ret = IDTechSDK.IDTechComm.sendCommand(cmdCom9, ref reData, true);
                            if (ret != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                            {
                                IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(type, cmd1, ret, ipAddress);
                                if (comm != null)
                                {
                                    comm.firmwareUpdate = false;
                                }
                                IDTechSDK.IDTechComm.commandTimeoutValue = oldCommTimeout;
                                comm.resumeListen();
                                return;
                            }
                            if (reData[0] == 0x01)
                            {
                                IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(type, cmd1, (IDTechSDK.RETURN_CODE)(reData[0] * 256 + reData[1]), ipAddress);
                                if (comm != null)
                                {
                                    comm.firmwareUpdate = false;
                                }
                                IDTechSDK.IDTechComm.commandTimeoutValue = oldCommTimeout;
                                comm.resumeListen();
                                return;
                            }
                        }
                        else
                        {
                            IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(type, cmd1, (IDTechSDK.RETURN_CODE)(reData[0] * 256 + reData[1]), ipAddress);
                            if (comm != null)
                            {
                                comm.firmwareUpdate = false;
                            }
                            IDTechSDK.IDTechComm.commandTimeoutValue = oldCommTimeout;
                            comm.resumeListen();
                            return;
                        }
                    }
                }
                // If the block has failed after every resend, the last return code is reported and
                // the update stops.
                if (ret != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
                    IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(type, cmd1, ret, ipAddress);
                    if (comm != null)
                    {
                        comm.firmwareUpdate = false;
                    }
                    IDTechSDK.IDTechComm.commandTimeoutValue = oldCommTimeout;
                    comm.resumeListen();
                    return;
                }
                // This applies the same 0x01 handling to a block that succeeded at transport level
                // but returned an error status. The 0x0C,0x0E pair gets one more resend after 200
                // ms.
                if (reData[0] == 0x01)
                {
                    if (reData[1] == 0x0C && reData[2] == 0x0E)
                    {
                        IDTechSDK.Common.pause(200);
                        ret = IDTechSDK.IDTechComm.sendCommand(cmdCom9, ref reData, true);
                        if (ret != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                        {
                            IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(type, cmd1, ret, ipAddress);
                            if (comm != null)
                            {
                                comm.firmwareUpdate = false;
                            }
                            IDTechSDK.IDTechComm.commandTimeoutValue = oldCommTimeout;
                            comm.resumeListen();
                            return;
                        }
                        if (reData[0] == 0x01)
                        {
                            IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(type, cmd1, (IDTechSDK.RETURN_CODE)(reData[0] * 256 + reData[1]), ipAddress);
                            if (comm != null)
                            {
                                comm.firmwareUpdate = false;
                            }
                            IDTechSDK.IDTechComm.commandTimeoutValue = oldCommTimeout;
                            comm.resumeListen();
                            return;
                        }
                    }
                    else
                    {
                        IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(type, cmd1, (IDTechSDK.RETURN_CODE)(reData[0] * 256 + reData[1]), ipAddress);
                        if (comm != null)
                        {
                            comm.firmwareUpdate = false;
                        }
                        IDTechSDK.IDTechComm.commandTimeoutValue = oldCommTimeout;
                        comm.resumeListen();
                        return;
                    }
                }

                // The progress value is the end of the counter span, i+size1, sent big-endian. For
                // i = 1024 and size1 1024 it is 2048, sent as 0x08,0x00. On the last block it can
                // exceed dataSize; for example, 2500 ends at 3072.
                dataOffset += size1;
                address += size1;
                cmd1[4] = (byte)(((i + size1) >> 8) & 0xff);
                cmd1[5] = (byte)((i + size1) & 0xff);

                // One DO_SUCCESS callback is sent for each block the reader accepts.
                IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(type, cmd1, IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS, "");
            }

            //end firmware update
            cmdCrc[0] = 0x7f;
            // The closing command reuses cmdCrc with a four-byte prefix and 64 image bytes placed
            // from index 4. They are copied from the offset just past the last block, which is
            // 4160 plus the block count times size1.
            cmdCrc[1] = 0x01;
            cmdCrc[2] = 0x00;
            cmdCrc[3] = 0x05;
            Array.Copy(firmwareFile, dataOffset, cmdCrc, 4, 64);

            // One more DO_SUCCESS callback with the final progress is sent, followed by a 100 ms
            // pause before the closing command.
            IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(type, cmd1, IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS, "");
            IDTechSDK.Common.pause(100);

            // A timed-out closing command gets one bus reset and one resend. After that, the usual
            // success check and 0x01 status handling decide whether the update fails.
            ret = IDTechSDK.IDTechComm.sendCommand(cmdCrc, ref reData, true);
            if (ret == IDTechSDK.RETURN_CODE.RETURN_CODE_DO_TIMEOUT)
            {
                IDTechSDK.IDTechComm.forceResetUSBBus();
                ret = IDTechSDK.IDTechComm.sendCommand(cmdCrc, ref reData, true);
            }
            if (ret != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(type, cmd1, ret, "");
                if (comm != null)
                {
                    comm.firmwareUpdate = false;
                }
                IDTechSDK.IDTechComm.commandTimeoutValue = oldCommTimeout;
                comm.resumeListen();
                return;
            }
            if (reData[0] == 0x01)
            {
                if (reData[1] == 0x0C && reData[2] == 0x0E)
                {
                    IDTechSDK.Common.pause(200);
                    ret = IDTechSDK.IDTechComm.sendCommand(cmdCrc, ref reData, true);
                    if (ret != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                    {
                        IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(type, cmd1, ret, "");
                        if (comm != null)
                        {
                            comm.firmwareUpdate = false;
                        }
                        IDTechSDK.IDTechComm.commandTimeoutValue = oldCommTimeout;
                        comm.resumeListen();
                        return;
                    }
                    if (reData[0] == 0x01)
                    {
                        IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(type, cmd1, (IDTechSDK.RETURN_CODE)(reData[0] * 256 + reData[1]), "");
                        if (comm != null)
                        {
                            comm.firmwareUpdate = false;
                        }
                        IDTechSDK.IDTechComm.commandTimeoutValue = oldCommTimeout;
                        comm.resumeListen();
                        return;
                    }
                }
                else
                {
                    IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(type, cmd1, (IDTechSDK.RETURN_CODE)(reData[0] * 256 + reData[1]), "");
                    if (comm != null)
                    {
                        comm.firmwareUpdate = false;
                    }
                    IDTechSDK.IDTechComm.commandTimeoutValue = oldCommTimeout;
                    comm.resumeListen();
                    return;
                }

            }


            //reboot
            if (IDTechSDK.IDT_Device._connectionType == IDTechSDK.DEVICE_INTERFACE_Types.DEVICE_INTERFACE_SERIAL_PORT)
            {
                // The reboot wait only happens on a serial port without passthrough. The code
                // waits 20 s, closes all devices, runs discovery, waits 1 s, and then reselects
                // the type captured at the start.
                if (!comm.enablePassthrough)
                {
                    // wait a while for the reboot
                    IDTechSDK.Common.pause(20000);
                    IDTechSDK.Profile.closeAllDevices();
                    IDTechSDK.Profile.discoverDevice();
                    IDTechSDK.Common.pause(1000);
                    IDTechSDK.IDT_Device.setDeviceType(type, connType, protocolType);
                }
            }

            // DO_SUCCESS_MSR marks completion and is sent only on this final path. It is distinct
            // from the DO_SUCCESS used for per-block progress.
            IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(type, cmd1, IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS_MSR, "");
            if (comm != null)
            {
                comm.firmwareUpdate = false;
                comm.resumeListen();
            }
            IDTechSDK.IDTechComm.commandTimeoutValue = oldCommTimeout;
        }
    }
}
