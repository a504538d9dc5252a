/*
 * Starts reader firmware updates in the background and, for one reader model, streams the image
 * over USB itself. The public entry points resolve a connection, pick the instance for the IP,
 * check the image, copy it into firmwareFile and store the connection in fwComm. They then return
 * at once while a long-running task calls updateFirmware. Those two fields are the state the
 * background routines read, so they are set before the task starts. Progress and outcome reach the
 * caller only through sendFirmwareUpdateCallback.
 */
using System;
using System.Net.Sockets;
using System.IO.Ports;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Threading;
using System.Timers;
using Sollavio.Properties;

namespace Sollavio
{
    internal partial class IDTech_device
    {
        private void updateFirmware1050()
        {
            // Uses the connection that the entry points stored in fwComm, so it is valid only
            // after one of them has run.
            updateFirmwareNEOII1050(fwComm);
        }

        /// <summary>
        /// Sends a start command, then counts down about three seconds. Next it writes firmwareFile
        /// as 64-byte packets tagged in byte 63: 0xF2 for the first, 0xF1 for the middle ones and
        /// 0xF3 for the last. Finally it waits for a USB reply and sends two follow-up commands.
        /// </summary>
        private void updateFirmwareVP8800()
        {
            IDTechSDK.IDTechComm comm = IDTechSDK.Profile.getComm(IDTechSDK.IDT_DEVICE_Types.IDT_DEVICE_TDYNAMO, IDTechSDK.DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB, "");

            byte[] outStatus = null;
            byte[] parseOutData = new byte[4];
            string localIP = IDTechSDK.IDT_Device._ip;


            if (comm == null)
            {
                IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(IDTechSDK.IDT_Device._deviceType, null, IDTechSDK.RETURN_CODE.ERR_NULL_OBJECT, localIP);
                return;
            }

            // If the connection is not in alternate mode it is switched with
            // changeInterface(false), and the check below lets the update go on only when the same
            // object then reports alternate mode.
            if (!comm.isAlternate)
            {
                if (comm.changeInterface(false) != IDTechSDK.RETURN_CODE.noERROR)
                {
                    IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(IDTechSDK.IDT_DEVICE_Types.IDT_DEVICE_UNIMAG_ANDROID, null, IDTechSDK.RETURN_CODE.ERR_UPDATE_FIRMWARE, localIP);
                    return;
                }
            }

            if (comm == null || ((comm != null) && (!comm.isAlternate)))
            {
                IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(IDTechSDK.IDT_DEVICE_Types.IDT_DEVICE_UNIMAG_ANDROID, null, IDTechSDK.RETURN_CODE.ERR_UPDATE_FIRMWARE, localIP);
                return;
            }

            // Packets are written straight to the USB device's file stream, so both the device and
            // its stream must exist.
            if (comm.usbDevice == null)
            {
                IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(IDTechSDK.IDT_DEVICE_Types.IDT_DEVICE_UNIMAG_ANDROID, null, IDTechSDK.RETURN_CODE.ERR_UPDATE_FIRMWARE, localIP);
                return;
            }

            if (comm.usbDevice._fileStream == null)
            {
                IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(IDTechSDK.IDT_DEVICE_Types.IDT_DEVICE_UNIMAG_ANDROID, null, IDTechSDK.RETURN_CODE.ERR_UPDATE_FIRMWARE, localIP);
                return;
            }
            // The resource command is copied into a zeroed 64-byte buffer, so the packet is always
            // full size with zero padding. A command longer than 64 bytes would make Array.Copy
            // throw.
            byte[] updateCmd = new byte[64];
            byte[] updateCmdP2 = IDTechSDK.Common.getByteArray(AppResources.cmdVP8800UpdateFirmware);
            Array.Clear(updateCmd, 0, 64);
            Array.Copy(updateCmdP2, updateCmd, updateCmdP2.Length);


            comm.usbDevice._fileStream.Write(updateCmd, 0, 64);
            comm.usbDevice._fileStream.Flush();

            // For a 10000-byte image, fwCount is 156 and lastLength is 16. For an exact multiple
            // such as 10240, fwCount drops from 160 to 159 and lastLength becomes 64, so the final
            // block still goes out as the closing packet.
            int fwCount = firmwareFile.Length / 64;
            int lastLength = firmwareFile.Length % 64;
            if (lastLength == 0)
            {
                lastLength = 64;
                fwCount -= 1; //use last 64 for new command
            }


            int i = 0;
            // Waits 30 × 100 ms, reporting the step in byte 2 and 30 in byte 3 as a countdown.
            while (i < 30)
            {
                IDTechSDK.Common.pause(100);
                parseOutData[2] = (byte)i;
                parseOutData[3] = (byte)30;
                IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(IDTechSDK.IDT_DEVICE_Types.IDT_DEVICE_VP8800, parseOutData, IDTechSDK.RETURN_CODE.noERROR, localIP);
                i++;
            }



            int counter = 0;
            int bNum = 1;
            // The first packet copies 64 bytes from offset 62, and bNum moves to 2, so the next
            // copy starts at 126. The 512-byte minimum keeps this read in range.
            Array.Copy(firmwareFile, 62, updateCmd, 0, 64);
            updateCmd[63] = (byte)0xF2;
            bNum += 1;

            comm.usbDevice._fileStream.Write(updateCmd, 0, 64);
            comm.usbDevice._fileStream.Flush();

            // Bytes 0–1 hold the total as (fwCount - 2) / 256, so fwCount 1562 gives 1560 / 256 =
            // 6. Here bytes 2–3 hold counter itself, which is 0.
            parseOutData[2] = (byte)(counter >> 8 & 0xFF);
            parseOutData[3] = (byte)(counter & 0xFF);
            parseOutData[0] = (byte)((fwCount - 2) / 256 >> 8 & 0xFF);
            parseOutData[1] = (byte)((fwCount - 2) / 256 & 0xFF);
            IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(IDTechSDK.IDT_DEVICE_Types.IDT_DEVICE_VP8800, parseOutData, IDTechSDK.RETURN_CODE.noERROR, localIP);


            // The loop sends fwCount - 2 middle packets (bNum 2 to fwCount - 1), the total the
            // progress bytes 0–1 count, so the closing packet reads from fwCount * 64 - 2.
            updateCmd[63] = (byte)0xF1;
            int loopBlk = 0;

            while (counter < fwCount - 2)
            {
                
                // Each middle packet reads from bNum * 64 - 2, keeping the first packet's 2-byte
                // offset, so bNum 2 reads from 126 and bNum 3 from 190.
                Array.Copy(firmwareFile, bNum * 64 - 2, updateCmd, 0, 64);
                bNum += 1;
                updateCmd[63] = (byte)0xF1;

                comm.usbDevice._fileStream.Write(updateCmd, 0, 64);
                comm.usbDevice._fileStream.Flush();

                counter += 1;
                loopBlk += 1;

                // Every 256 packets, progress reports counter / 256 in bytes 2–3, in the same
                // units as the total in bytes 0–1.
                if (loopBlk == 256)
                {
                    parseOutData[2] = (byte)(counter / 256 >> 8 & 0xFF);
                    parseOutData[3] = (byte)(counter / 256 & 0xFF);
                    parseOutData[0] = (byte)((fwCount - 2) / 256 >> 8 & 0xFF);
                    parseOutData[1] = (byte)((fwCount - 2) / 256 & 0xFF);
                    loopBlk = 0;
                    IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(IDTechSDK.IDT_DEVICE_Types.IDT_DEVICE_VP8800, parseOutData, IDTechSDK.RETURN_CODE.noERROR, localIP);
                }

            }

            // The buffer is zeroed first, so bytes past lastLength stay zero in the closing
            // packet.
            Array.Clear(updateCmd, 0, 64);
            Array.Copy(firmwareFile, bNum * 64 - 2, updateCmd, 0, lastLength);
            bNum += 1;
            updateCmd[63] = (byte)0xF3;

            comm.usbDevice._fileStream.Write(updateCmd, 0, 64);
            comm.usbDevice._fileStream.Flush();

            // Repeats the last progress values once all packets are written.
            IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(IDTechSDK.IDT_DEVICE_Types.IDT_DEVICE_VP8800, parseOutData, IDTechSDK.RETURN_CODE.noERROR, localIP);

            byte[] cmdByteArray = null;
            // Waits up to 12000 for a USB reply, then sends the commands 0x06 0x03 and 0x06 0x01.
            // A reply that never comes is reported as a timeout.
            bool done = comm.usbDevice.ReadUSB(ref cmdByteArray, 12000, true);
            IDTechSDK.RETURN_CODE retCode = device_sendVivoCommandP2(0x06, 0x03, null, ref outStatus, "");

            IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(IDTechSDK.IDT_DEVICE_Types.IDT_DEVICE_VP8800, parseOutData, done ? retCode : IDTechSDK.RETURN_CODE.RETURN_CODE_DO_TIMEOUT, localIP);
            device_sendVivoCommandP2(0x06, 0x01, null, ref outStatus, "");
        }

        /// <summary>
        /// Runs on the background task and hands the update to the engine of the connected reader type.
        /// </summary>
        private void updateFirmware()
        {
            IDTechSDK.IDTechComm comm = this.fwComm;
            switch (IDTechSDK.IDT_Device.getDeviceType())
            {
                case IDTechSDK.IDT_DEVICE_Types.IDT_DEVICE_NEO2:
                case IDTechSDK.IDT_DEVICE_Types.IDT_DEVICE_NEO2_PRO: updateFirmwareNEOII(comm); break;
                case IDTechSDK.IDT_DEVICE_Types.idtUniPayII1050: fwFile = firmwareFile; updateFirmware1050(); break;
                case IDTechSDK.IDT_DEVICE_Types.NGA: updateFirmwareNGA(); break;
                case IDTechSDK.IDT_DEVICE_Types.IDT_DEVICE_VP8800: updateFirmwareVP8800(); break;
                default: updateFirmwareIDG(); break;
            }
        }

        #region device_updateFirmware
        public static IDTechSDK.RETURN_CODE device_updateDeviceFirmware(byte[] firmwareData, string ip)
        {
            // Only an empty string is replaced by the default IP; null is passed on unchanged.
            if (ip != null)
            {
                if (ip.Length == 0)
                {
                    ip = IDTechSDK.IDT_Device._ip;
                }
            }
            // If no connection exists for the current device type, interface and IP, the call
            // returns invalid parameters before any instance is touched.
            IDTechSDK.IDTechComm comm = IDTechSDK.Profile.getComm(IDTechSDK.IDT_Device.getDeviceType(), IDTechSDK.IDT_Device.getConnectionType(), ip);
            if (comm == null)
            {
                return IDTechSDK.RETURN_CODE.err_INVALID_PARAMETERS;
            }

            // The firmwareFile and fwComm that get set belong to the instance classDict returns
            // for this IP.
            return classDict(ip)._device_updateDeviceFirmware(firmwareData, ip, comm);
        }

        /// <summary>
        /// Firmware is updated
        /// </summary>
        private IDTechSDK.RETURN_CODE _device_updateDeviceFirmware(byte[] firmwareData, string ip, IDTechSDK.IDTechComm comm)
        {
            byte[] deviceInfo = new byte[256];
            byte[] data = new byte[2];
            // Images under 512 bytes are rejected; the first VP8800 packet alone reads up to
            // offset 125.
            if ((firmwareData == null) || (firmwareData.Length < 512))
            {
                return IDTechSDK.RETURN_CODE.err_INVALID_PARAMETERS;
            }

            // The image is copied, so the task does not depend on the caller's array after this
            // returns.
            firmwareFile = new byte[firmwareData.Length];
            Array.Copy(firmwareData, firmwareFile, firmwareFile.Length);
            fwComm = comm;
            fwType = IDTechSDK.FIRMWARE_TYPE.DEVICE_FW;

            // LongRunning hints that the transfer should get its own thread. A return of noERROR
            // means only that the task started.
            var t = Task.Factory.StartNew(() =>
            {
                updateFirmware();
            },
            CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            return IDTechSDK.RETURN_CODE.noERROR;

        }

        private IDTechSDK.RETURN_CODE _device_updateFirmwareType2(IDTechSDK.FIRMWARE_TYPE type, byte[] firmwareData, string ip, IDTechSDK.IDTechComm comm)
        {
            byte[] deviceInfo = new byte[256];
            byte[] data = new byte[2];
            if ((firmwareData == null) || (firmwareData.Length < 512))
            {
                return IDTechSDK.RETURN_CODE.err_INVALID_PARAMETERS;
            }

            firmwareFile = new byte[firmwareData.Length];
            Array.Copy(firmwareData, firmwareFile, firmwareFile.Length);
            fwComm = comm;
            fwType = type;
            Task.Factory.StartNew(() => updateFirmware(), CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            return IDTechSDK.RETURN_CODE.noERROR;

        }

        /// <summary>
        /// Device updates it own firmware.
        /// </summary>
        /// <returns>RETURN_CODE</returns>
        public static IDTechSDK.RETURN_CODE device_updateFirmware(byte[] firmwareData, string firmwareName, int encryptionType, byte[] keyBlob, string ip)
        {
            if (ip != null && ip.Length == 0)
            {
                ip = IDTechSDK.IDT_Device._ip;
            }


            IDTechSDK.IDTechComm comm = IDTechSDK.Profile.getComm(IDTechSDK.IDT_Device.getDeviceType(), IDTechSDK.IDT_Device.getConnectionType(), ip);
            if (comm == null)
            {
                return IDTechSDK.RETURN_CODE.err_INVALID_PARAMETERS;
            }

            return classDict(ip)._device_updateFirmware(firmwareData, firmwareName, encryptionType, keyBlob, ip, comm);
        }

        private IDTechSDK.RETURN_CODE _device_updateFirmware(byte[] firmwareData, string firmwareName, int encryptionType, byte[] keyBlob, string ip, IDTechSDK.IDTechComm comm)
        {
            byte[] outStatus = new byte[2];
            byte[] cmdByteArr = new byte[64];
            if (cmdByteArr.Length < 12)
            {
                return IDTechSDK.RETURN_CODE.err_INVALID_PARAMETERS;
            }

            // Sends the 64-byte zero buffer and waits up to 5000 for status; a transport error
            // returns before the image is touched.
            IDTechSDK.RETURN_CODE retCode = comm.executeCommand(cmdByteArr, ref outStatus, true, 5000);
            if (retCode != IDTechSDK.RETURN_CODE.noERROR)
            {
                return retCode;
            }

            // A first status byte of 0x57 counts as acceptance. Otherwise a 4- or 64-byte reply
            // with 0xFF in byte 1 carries a big-endian code in bytes 2–3, so 0x01 0x02 gives 258.
            if (outStatus[0] != 0x57 || outStatus.Length < 2)
            {
                if ((outStatus.Length == 4 || outStatus.Length == 64) && outStatus[1] == 0xFF)
                {
                    return (IDTechSDK.RETURN_CODE)((outStatus[2] << 8) + outStatus[3]);
                }

                return IDTechSDK.RETURN_CODE.err_INVALID_DATA;
            }
            // Here retCode is noERROR, so the caller learns only that the device accepted the
            // command; the update itself reports through callbacks.
            firmwareFile = new byte[firmwareData.Length];
            Array.Copy(firmwareData, firmwareFile, firmwareFile.Length);
            fwComm = comm;
            fwType = IDTechSDK.FIRMWARE_TYPE.DEVICE_FW;

            var t = Task.Factory.StartNew(() =>
            {
                updateFirmware();
            },
            CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);

            return retCode;
        }
        #endregion
    }
}
