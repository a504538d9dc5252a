/*
 * Sends the firmware image held in fwFile to a reader of the idtUniPayII1050 device type, and
 * returns at once for any other type. The image goes out in order as a start command, a two-part
 * header for boot images only, numbered fixed-size blocks and a final short block. The method then
 * waits for the reader to restart and reconnects it over USB, IP or COM. All commands are built by
 * grsiP2Command with command byte 238; fwType chooses the block size, header length and first
 * block number. Failures and progress go through sendFirmwareUpdateCallback with the three-byte
 * progressData array, and every exit after the type check clears firmwareUpdate, infirmwareUpdate
 * and disableCallbackMonitoring.
 */
using System;
using System.IO.Ports;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using Sollavio.Properties;

namespace Sollavio
{
    internal partial class IDTech_device
    {
        private void updateFirmwareNEOII1050(IDTechSDK.IDTechComm currentComm)
        {
            // Blocks go through raw serial_Write and serial_Read instead of executeCommand only
            // when this is true: an Ethernet or WiFi interface using the P2 protocol.
            bool needDisconnect = currentComm != null && (currentComm.getDeviceConnection() == IDTechSDK.DEVICE_INTERFACE_Types.INTERFACE_ETHERNET || currentComm.getDeviceConnection() == IDTechSDK.DEVICE_INTERFACE_Types.INTERFACE_WIFI) && currentComm.getDeviceProtocol() == IDTechSDK.DEVICE_PROTOCOL_Types.PROTOCOL_P2;
            bool waitForLongReboot = false;
            // An image of 8 bytes or fewer leaves waitForLongReboot false. Otherwise it is false
            // only when bytes 5 to 7 are 170, 1, 18 and byte 4 is not 3; it adds 12 s to the
            // reboot wait.
            if (this.fwFile.Length > 7)
            {
                bool flag3 = this.fwFile[5] == 170 && this.fwFile[6] == 1 && this.fwFile[7] == 18;
                waitForLongReboot = (!flag3 || this.fwFile[4] == 3);
            }
            // Kept so that the IP reconnect after the reboot opens the socket with the same secure
            // setting.
            this.isSecure = currentComm.isSecure;
            IDTechSDK.IDT_Device.disableCallbackMonitoring = true;
            if (currentComm != null)
            {
                currentComm.pauseListen(true);
            }
            // The IP is captured before any reconnect, so error callbacks and the reconnect both
            // use the original address.
            string ip = currentComm.IP;
            byte[] startResponse = new byte[256];
            IDTechSDK.IDT_DEVICE_Types deviceType = IDTechSDK.IDT_Device.getDeviceType();
            if (deviceType != IDTechSDK.IDT_DEVICE_Types.idtUniPayII1050)
            {
                return;
            }
            IDTechSDK.DEVICE_INTERFACE_Types connectionType = IDTechSDK.IDT_Device.getConnectionType();
            IDTechSDK.DEVICE_PROTOCOL_Types protocolType = IDTechSDK.IDT_Device.getProtocolType();
            byte[] progressData = new byte[3];
            IDTechSDK.RETURN_CODE rc = IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            byte[] response = null;
            // This 30 s timeout applies to the start and header commands. Data blocks use
            // blockTimeout instead.
            IDTechSDK.IDTechComm.commandTimeoutValue = 30000;

            if (currentComm != null)
            {
                currentComm.infirmwareUpdate = true;
            }
            int fileLength = this.fwFile.Length;
            // The length is split into four bytes and sent little-endian in startData. For
            // example, 70000 (0x00011170) goes out as 0x70, 0x11, 0x01, 0x00; startData[5] stays
            // zero.
            byte lengthByte3 = (byte)((fileLength >> 24) & 255);
            byte lengthByte2 = (byte)((fileLength & 16711680) >> 16);
            byte lengthByte1 = (byte)((fileLength & 65280) >> 8);
            byte lengthByte0 = (byte)(fileLength & 255);
            byte[] command = new byte[256];
            int cmdP = 238;
            // The start command uses fwByte as its second command byte, while every header and
            // block command below uses 2.
            byte cmdP2 = this.fwByte;

            byte[] startData = new byte[6];
            startData[0] = (byte)this.fwType;
            startData[1] = lengthByte0;
            startData[2] = lengthByte1;
            startData[3] = lengthByte2;
            startData[4] = lengthByte3;

            command = IDTechSDK.Common.grsiP2Command((byte)cmdP, cmdP2, startData);
            rc = currentComm.executeCommand(command, ref startResponse, false, IDTechSDK.IDTechComm.commandTimeoutValue);
            // The 500 ms pause separates the start command from the first header or data block.
            IDTechSDK.Common.pause(500);
            if (currentComm != null)
            {
                currentComm.firmwareUpdate = true;
            }
            // Types ordered below MAIN_FIRMWARE use 128-byte blocks; the rest use 256. blockData
            // holds a 4-byte block header plus one block.
            int blockSize = 128;
            if (this.fwType >= IDTechSDK.FIRMWARE_TYPE.FIRMWARE_TYPE_MAIN_FIRMWARE)
            {
                blockSize = 256;
            }
            int headerLength = 0;
            int firstBlockNumber = 64;
            // Boot images carry a 256-byte header that is sent separately and left out of the
            // block count, and their block numbers start at 8192 instead of 64.
            if (this.fwType == IDTechSDK.FIRMWARE_TYPE.FIRMWARE_TYPE_BOOT || this.fwType == IDTechSDK.FIRMWARE_TYPE.FIRMWARE_TYPE_BOOT_BOOTLOADER)
            {
                headerLength = 256;
                firstBlockNumber = 8192;
            }
            byte[] blockData = new byte[blockSize + 4];
            // Only whole blocks are counted; the remainder goes in the final short block. For
            // example, a 1000-byte main image gives 3 blocks and 232 leftover bytes, and a
            // 1000-byte boot image gives (1000-256)/128 = 5 blocks and 104 leftover bytes.
            int blockCount = (fileLength - headerLength) / blockSize;
            int lastBlockLength = (fileLength - headerLength) % blockSize;
            int fileOffset = 0;

            if (this.fwType == IDTechSDK.FIRMWARE_TYPE.FIRMWARE_TYPE_BOOT || this.fwType == IDTechSDK.FIRMWARE_TYPE.FIRMWARE_TYPE_BOOT_BOOTLOADER)
            {
                // 4 prefix bytes plus 128 image bytes fill 132 of the 133 bytes, so the last byte
                // stays zero.
                byte[] headerData = new byte[133];
                if (currentComm != null)
                {
                    currentComm.firmwareUpdate = true;
                }
                headerData[0] = (byte)this.fwType;
                // Byte 1 is 7 for the first 128 header bytes and is changed to 8 for the second
                // half below.
                headerData[1] = 7;
                headerData[2] = 0;
                headerData[3] = 0;
                Array.Copy(this.fwFile, fileOffset, headerData, 4, 128);
                command = IDTechSDK.Common.grsiP2Command(238, 2, headerData);
                rc = currentComm.executeCommand(command, ref response, false, IDTechSDK.IDTechComm.commandTimeoutValue);
                if (rc != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
                    IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(deviceType, progressData, rc, ip);
                    if (currentComm != null)
                    {
                        currentComm.firmwareUpdate = false;
                    }
                    if (currentComm != null)
                    {
                        currentComm.infirmwareUpdate = false;
                    }
                    IDTechSDK.IDT_Device.disableCallbackMonitoring = false;
                    return;
                }
                // After both halves fileOffset is 256, so the first data block starts right after
                // the header.
                fileOffset += 128;
                IDTechSDK.Common.pause(500);
                headerData[1] = 8;
                Array.Copy(this.fwFile, fileOffset, headerData, 4, 128);
                command = IDTechSDK.Common.grsiP2Command(238, 2, headerData);
                rc = currentComm.executeCommand(command, ref response, false, IDTechSDK.IDTechComm.commandTimeoutValue);
                if (rc != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
                    IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(deviceType, progressData, rc, ip);
                    if (currentComm != null)
                    {
                        currentComm.firmwareUpdate = false;
                    }
                    if (currentComm != null)
                    {
                        currentComm.infirmwareUpdate = false;
                    }
                    IDTechSDK.IDT_Device.disableCallbackMonitoring = false;
                    return;
                }
                fileOffset += 128;
                IDTechSDK.Common.pause(500);
            }
            // Used only when blockCount exceeds 200, so it is at least 1 there. For example, 1000
            // blocks give one progress step every 5 blocks.
            int blocksPerStep = blockCount / 200;
            // The first block waits at most 2 s for a reply. From the second block on the timeout
            // is 30 s.
            int blockTimeout = 2000;
            if (currentComm != null)
            {
                currentComm.infirmwareUpdate = true;
            }
            for (int i = 0; i < blockCount; i++)
            {
                // Bytes 1 and 2 hold the total block count big-endian, capped at 0xFFFF. Any
                // failure callback in this iteration reports it; the progress code further down
                // can overwrite these bytes later.
                if (blockCount > 65535)
                {
                    progressData[1] = byte.MaxValue;
                    progressData[2] = byte.MaxValue;
                }
                else
                {
                    progressData[1] = (byte)((blockCount & 65280) >> 8);
                    progressData[2] = (byte)(blockCount & 255);
                }
                if (currentComm != null)
                {
                    currentComm.firmwareUpdate = true;
                }
                blockData[0] = (byte)this.fwType;
                // Each block header is the type, 0xAA and the block number little-endian. For
                // example, the first main block is 64 (0x40, 0x00), and the first boot block is
                // 8192 (0x00, 0x20).
                blockData[1] = 170;
                blockData[2] = (byte)((i + firstBlockNumber) & 255);
                blockData[3] = (byte)((i + firstBlockNumber) >> 8 & 255);
                Array.Copy(this.fwFile, fileOffset, blockData, 4, blockSize);
                if (needDisconnect)
                {
                    command = IDTechSDK.Common.grsiP2Command(238, 2, blockData);
                    if (!currentComm.serial_Write(command, command.Length))
                    {
                        IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(deviceType, progressData, IDTechSDK.RETURN_CODE.RETURN_CODE_ERROR, ip);
                        if (currentComm != null)
                        {
                            currentComm.firmwareUpdate = false;
                        }
                        if (currentComm != null)
                        {
                            currentComm.infirmwareUpdate = false;
                        }
                        IDTechSDK.IDT_Device.disableCallbackMonitoring = false;
                        return;
                    }
                    byte[] bufferReadBytes = null;
                    // An empty read ends the update with RETURN_CODE_ERROR.
                    uint readLength = currentComm.serial_Read(ref bufferReadBytes, 16);
                    if (readLength == 0u)
                    {
                        IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(deviceType, progressData, IDTechSDK.RETURN_CODE.RETURN_CODE_ERROR, ip);
                        if (currentComm != null)
                        {
                            currentComm.firmwareUpdate = false;
                        }
                        if (currentComm != null)
                        {
                            currentComm.infirmwareUpdate = false;
                        }
                        IDTechSDK.IDT_Device.disableCallbackMonitoring = false;
                        return;
                    }
                    byte[] bufferReadBytes2 = null;
                    uint readLength2 = 0u;
                    // A reply shorter than 5 bytes gets one more read, which is appended after the
                    // first.
                    if (readLength < 5u)
                    {
                        readLength2 = currentComm.serial_Read(ref bufferReadBytes2, 1);
                    }
                    byte[] bufferRead = new byte[6];
                    if (readLength > 0u)
                    {
                        Array.Copy(bufferReadBytes, bufferRead, (long)((ulong)readLength));
                        if (readLength2 > 0u)
                        {
                            Array.Copy(bufferReadBytes2, 0L, bufferRead, (long)((ulong)readLength), (long)((ulong)readLength2));
                        }
                    }
                    // The reply is judged by byte 5 of the six assembled bytes and must be zero.
                    // Bytes the reads did not fill stay zero.
                    if (bufferRead == null || bufferRead.Length < 6 || bufferRead[5] != 0)
                    {
                        IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(deviceType, progressData, IDTechSDK.RETURN_CODE.RETURN_CODE_ERROR, ip);
                        if (currentComm != null)
                        {
                            currentComm.firmwareUpdate = false;
                        }
                        if (currentComm != null)
                        {
                            currentComm.infirmwareUpdate = false;
                        }
                        IDTechSDK.IDT_Device.disableCallbackMonitoring = false;
                        return;
                    }
                }
                else
                {
                    command = IDTechSDK.Common.grsiP2Command(238, 2, blockData);
                    // A failed block gets one resend after 100 ms. A second failure reports its
                    // return code and ends the update.
                    rc = currentComm.executeCommand(command, ref response, false, blockTimeout);
                    if (currentComm != null)
                    {
                        currentComm.infirmwareUpdate = false;
                    }
                    if (rc != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                    {
                        IDTechSDK.Common.pause(100);
                        if (currentComm != null)
                        {
                            currentComm.infirmwareUpdate = false;
                        }
                        command = IDTechSDK.Common.grsiP2Command(238, 2, blockData);
                        rc = currentComm.executeCommand(command, ref response, false, blockTimeout);
                        if (currentComm != null)
                        {
                            currentComm.infirmwareUpdate = false;
                        }
                        if (rc != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                        {
                            IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(deviceType, progressData, rc, ip);
                            if (currentComm != null)
                            {
                                currentComm.firmwareUpdate = false;
                            }
                            if (currentComm != null)
                            {
                                currentComm.infirmwareUpdate = false;
                            }
                            IDTechSDK.IDT_Device.disableCallbackMonitoring = false;
                            return;
                        }
                    }
                    // This 10 ms gap between blocks applies only on the executeCommand path.
                    IDTechSDK.Common.pause(10);
                }
                if (blockTimeout == 2000)
                {
                    blockTimeout = 30000;
                }
                fileOffset += blockSize;
                // For large images progressData[0] is 1 and byte 1 carries a step from 1 to 199,
                // sent once every blocksPerStep blocks. For example, with 1000 blocks, i=995 gives
                // 200, which is clamped to 199.
                if (blockCount > 200)
                {
                    if (i % blocksPerStep == 0)
                    {
                        int progressStep = i / blocksPerStep + 1;
                        if (progressStep > 199)
                        {
                            progressStep = 199;
                        }
                        progressData[0] = 1;
                        progressData[1] = (byte)(progressStep & 255);
                        IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(deviceType, progressData, IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS, "");
                    }
                }
                else
                {
                    // For up to 200 blocks, bytes 0 and 1 carry the count of blocks sent,
                    // big-endian; for example, the 150th block gives 0x00, 0x96. Byte 2 still
                    // holds the low byte of the total.
                    progressData[0] = (byte)((i + 1 & 65280) >> 8 & 255);
                    progressData[1] = (byte)((i + 1 & 255) >> 0 & 255);
                    IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(deviceType, progressData, IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS, "");
                }
            }
            // The final block has only the type byte and the leftover bytes, with no 0xAA marker
            // or block number. With no leftover bytes it carries the type byte alone.
            byte[] lastBlockData = new byte[lastBlockLength + 1];
            lastBlockData[0] = (byte)this.fwType;
            Array.Copy(this.fwFile, fileOffset, lastBlockData, 1, lastBlockLength);
            IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(deviceType, progressData, IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS, "");
            if (!needDisconnect)
            {
                IDTechSDK.Common.pause(200);
            }
            if (currentComm != null)
            {
                currentComm.infirmwareUpdate = false;
            }
            // The final block is always sent through executeCommand, even on the raw serial path.
            command = IDTechSDK.Common.grsiP2Command(238, 2, lastBlockData);
            rc = currentComm.executeCommand(command, ref response, false, blockTimeout);
            if (currentComm != null)
            {
                currentComm.infirmwareUpdate = false;
            }
            // A FW_UPDATE_FILE_INVALID reply to the final block is accepted like success.
            if (rc != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS && rc != IDTechSDK.RETURN_CODE.RETURN_CODE_FW_UPDATE_FILE_INVALID)
            {
                IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(deviceType, progressData, rc, ip);
                if (currentComm != null)
                {
                    currentComm.firmwareUpdate = false;
                }
                if (currentComm != null)
                {
                    currentComm.infirmwareUpdate = false;
                }
                IDTechSDK.IDT_Device.disableCallbackMonitoring = false;
                return;
            }
            // Over USB the reader is rediscovered after 4 s, or 16 s for a long reboot. The type,
            // interface and protocol captured at the start are then set again with an empty IP.
            if (IDTechSDK.IDT_Device._connectionType == IDTechSDK.DEVICE_INTERFACE_Types.ditUSB)
            {
                if (waitForLongReboot)
                {
                    IDTechSDK.Common.pause(12000);
                }
                IDTechSDK.Common.pause(4000);
                IDTechSDK.Profile.closeAllDevices();
                IDTechSDK.Profile.discoverDevice();
                IDTechSDK.Common.pause(4000);
                IDTechSDK.IDT_Device.setDeviceType(deviceType, connectionType, protocolType, "");
            }
            if (IDTechSDK.IDT_Device._connectionType == IDTechSDK.DEVICE_INTERFACE_Types.ditIP)
            {
                // The reader is pinged every 2 s until a ping fails, up to 30 tries or about 60 s.
                // This waits for the reader to drop off the network before the socket is closed
                // and reopened.
                for (int j = 0; j < 30; j++)
                {
                    if (!IDTechSDK.IDT_Device.simplePing(currentComm.IP))
                    {
                        break;
                    }
                    IDTechSDK.Common.pause(2000);
                }
                IDTechSDK.IDT_Device.ip_closeSocket(ip, IDTechSDK.IDT_DEVICE_Types.idtUniPayII1050, IDTechSDK.DEVICE_PROTOCOL_Types.dsptGRSICustom);
                if (waitForLongReboot)
                {
                    IDTechSDK.Common.pause(12000);
                }
                bool connected = IDTechSDK.IDT_Device.SharedController.ip_connectToSocket(ip, this.isSecure, 0, IDTechSDK.IDT_DEVICE_Types.idtUniPayII1050, IDTechSDK.DEVICE_PROTOCOL_Types.dsptGRSICustom);
                IDTechSDK.IDT_Device.setDeviceType(deviceType, connectionType, protocolType, ip);
                // currentComm is replaced, so the flag resets at the end apply to the new
                // connection object.
                currentComm = IDTechSDK.Profile.getComm(deviceType, connectionType, ip);
            }
            if (IDTechSDK.IDT_Device._connectionType == IDTechSDK.DEVICE_INTERFACE_Types.ditCOM)
            {
                if (waitForLongReboot)
                {
                    IDTechSDK.Common.pause(12000);
                }
                IDTechSDK.Common.pause(4000);
                // Over COM the same connection object is closed and reopened after the reboot
                // wait.
                currentComm.Close();
                bool reopened = currentComm.Open();
            }
            // The final success callback carries progressData as last set by the block loop.
            IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(deviceType, progressData, IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS, "");
            if (currentComm != null)
            {
                currentComm.firmwareUpdate = false;
            }
            if (currentComm != null)
            {
                currentComm.infirmwareUpdate = false;
            }
            IDTechSDK.IDT_Device.disableCallbackMonitoring = false;
        }
    }
}
