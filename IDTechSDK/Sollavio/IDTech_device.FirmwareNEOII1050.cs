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
            bool flag = currentComm != null && (currentComm.getDeviceConnection() == IDTechSDK.DEVICE_INTERFACE_Types.INTERFACE_ETHERNET || currentComm.getDeviceConnection() == IDTechSDK.DEVICE_INTERFACE_Types.INTERFACE_WIFI) && currentComm.getDeviceProtocol() == IDTechSDK.DEVICE_PROTOCOL_Types.PROTOCOL_P2;
            bool flag2 = false;
            if (this.fwFile.Length > 7)
            {
                bool flag3 = this.fwFile[5] == 170 && this.fwFile[6] == 1 && this.fwFile[7] == 18;
                flag2 = (!flag3 || this.fwFile[4] == 3);
            }
            this.isSecure = currentComm.isSecure;
            IDTechSDK.IDT_Device.disableCallbackMonitoring = true;
            if (currentComm != null)
            {
                currentComm.pauseListen(true);
            }
            string iP = currentComm.IP;
            byte[] array = new byte[256];
            IDTechSDK.IDT_DEVICE_Types deviceType = IDTechSDK.IDT_Device.getDeviceType();
            if (deviceType != IDTechSDK.IDT_DEVICE_Types.idtUniPayII1050)
            {
                return;
            }
            IDTechSDK.DEVICE_INTERFACE_Types connectionType = IDTechSDK.IDT_Device.getConnectionType();
            IDTechSDK.DEVICE_PROTOCOL_Types protocolType = IDTechSDK.IDT_Device.getProtocolType();
            byte[] array2 = new byte[3];
            IDTechSDK.RETURN_CODE rETURN_CODE = IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            byte[] array3 = null;
            IDTechSDK.IDTechComm.commandTimeoutValue = 30000;

            if (currentComm != null)
            {
                currentComm.infirmwareUpdate = true;
            }
            int num = this.fwFile.Length;
            byte b = (byte)((num >> 24) & 255);
            byte b2 = (byte)((num & 16711680) >> 16);
            byte b3 = (byte)((num & 65280) >> 8);
            byte b4 = (byte)(num & 255);
            byte[] array4 = new byte[256];
            int cmdP = 238;
            byte cmdP2 = this.fwByte;

            byte[] array5 = new byte[6];
            array5[0] = (byte)this.fwType;
            array5[1] = b4;
            array5[2] = b3;
            array5[3] = b2;
            array5[4] = b;

            array4 = IDTechSDK.Common.grsiP2Command((byte)cmdP, cmdP2, array5);
            rETURN_CODE = currentComm.executeCommand(array4, ref array, false, IDTechSDK.IDTechComm.commandTimeoutValue);
            IDTechSDK.Common.pause(500);
            if (currentComm != null)
            {
                currentComm.firmwareUpdate = true;
            }
            int num2 = 128;
            if (this.fwType >= IDTechSDK.FIRMWARE_TYPE.FIRMWARE_TYPE_MAIN_FIRMWARE)
            {
                num2 = 256;
            }
            int num3 = 0;
            int num4 = 64;
            if (this.fwType == IDTechSDK.FIRMWARE_TYPE.FIRMWARE_TYPE_BOOT || this.fwType == IDTechSDK.FIRMWARE_TYPE.FIRMWARE_TYPE_BOOT_BOOTLOADER)
            {
                num3 = 256;
                num4 = 8192;
            }
            byte[] array6 = new byte[num2 + 4];
            int num5 = (num - num3) / num2;
            int num6 = (num - num3) % num2;
            int num7 = 0;

            if (this.fwType == IDTechSDK.FIRMWARE_TYPE.FIRMWARE_TYPE_BOOT || this.fwType == IDTechSDK.FIRMWARE_TYPE.FIRMWARE_TYPE_BOOT_BOOTLOADER)
            {
                byte[] array7 = new byte[133];
                if (currentComm != null)
                {
                    currentComm.firmwareUpdate = true;
                }
                array7[0] = (byte)this.fwType;
                array7[1] = 7;
                array7[2] = 0;
                array7[3] = 0;
                Array.Copy(this.fwFile, num7, array7, 4, 128);
                array4 = IDTechSDK.Common.grsiP2Command(238, 2, array7);
                rETURN_CODE = currentComm.executeCommand(array4, ref array3, false, IDTechSDK.IDTechComm.commandTimeoutValue);
                if (rETURN_CODE != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
                    IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(deviceType, array2, rETURN_CODE, iP);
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
                num7 += 128;
                IDTechSDK.Common.pause(500);
                array7[1] = 8;
                Array.Copy(this.fwFile, num7, array7, 4, 128);
                array4 = IDTechSDK.Common.grsiP2Command(238, 2, array7);
                rETURN_CODE = currentComm.executeCommand(array4, ref array3, false, IDTechSDK.IDTechComm.commandTimeoutValue);
                if (rETURN_CODE != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
                    IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(deviceType, array2, rETURN_CODE, iP);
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
                num7 += 128;
                IDTechSDK.Common.pause(500);
            }
            int num8 = num5 / 200;
            int num9 = 2000;
            if (currentComm != null)
            {
                currentComm.infirmwareUpdate = true;
            }
            for (int i = 0; i < num5; i++)
            {
                if (num5 > 65535)
                {
                    array2[1] = byte.MaxValue;
                    array2[2] = byte.MaxValue;
                }
                else
                {
                    array2[1] = (byte)((num5 & 65280) >> 8);
                    array2[2] = (byte)(num5 & 255);
                }
                if (currentComm != null)
                {
                    currentComm.firmwareUpdate = true;
                }
                array6[0] = (byte)this.fwType;
                array6[1] = 170;
                array6[2] = (byte)((i + num4) & 255);
                array6[3] = (byte)((i + num4) >> 8 & 255);
                Array.Copy(this.fwFile, num7, array6, 4, num2);
                if (flag)
                {
                    array4 = IDTechSDK.Common.grsiP2Command(238, 2, array6);
                    if (!currentComm.serial_Write(array4, array4.Length))
                    {
                        IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(deviceType, array2, IDTechSDK.RETURN_CODE.RETURN_CODE_ERROR, iP);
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
                    byte[] array8 = null;
                    uint num10 = currentComm.serial_Read(ref array8, 16);
                    if (num10 == 0u)
                    {
                        IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(deviceType, array2, IDTechSDK.RETURN_CODE.RETURN_CODE_ERROR, iP);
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
                    byte[] array9 = null;
                    uint num11 = 0u;
                    if (num10 < 5u)
                    {
                        num11 = currentComm.serial_Read(ref array9, 1);
                    }
                    byte[] array10 = new byte[6];
                    if (num10 > 0u)
                    {
                        Array.Copy(array8, array10, (long)((ulong)num10));
                        if (num11 > 0u)
                        {
                            Array.Copy(array9, 0L, array10, (long)((ulong)num10), (long)((ulong)num11));
                        }
                    }
                    if (array10 == null || array10.Length < 6 || (int)array10[5] != 0)
                    {
                        IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(deviceType, array2, IDTechSDK.RETURN_CODE.RETURN_CODE_ERROR, iP);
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
                    array4 = IDTechSDK.Common.grsiP2Command(238, 2, array6);
                    rETURN_CODE = currentComm.executeCommand(array4, ref array3, false, num9);
                    if (currentComm != null)
                    {
                        currentComm.infirmwareUpdate = false;
                    }
                    if (rETURN_CODE != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                    {
                        IDTechSDK.Common.pause(100);
                        if (currentComm != null)
                        {
                            currentComm.infirmwareUpdate = false;
                        }
                        array4 = IDTechSDK.Common.grsiP2Command(238, 2, array6);
                        rETURN_CODE = currentComm.executeCommand(array4, ref array3, false, num9);
                        if (currentComm != null)
                        {
                            currentComm.infirmwareUpdate = false;
                        }
                        if (rETURN_CODE != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                        {
                            IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(deviceType, array2, rETURN_CODE, iP);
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
                    IDTechSDK.Common.pause(10);
                }
                if (num9 == 2000)
                {
                    num9 = 30000;
                }
                num7 += num2;
                if (num5 > 200)
                {
                    if (i % num8 == 0)
                    {
                        int num12 = i / num8 + 1;
                        if (num12 > 199)
                        {
                            num12 = 199;
                        }
                        array2[0] = 1;
                        array2[1] = (byte)(num12 & 255);
                        IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(deviceType, array2, IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS, "");
                    }
                }
                else
                {
                    array2[0] = (byte)((i + 1 & 65280) >> 8 & 255);
                    array2[1] = (byte)((i + 1 & 255) >> 0 & 255);
                    IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(deviceType, array2, IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS, "");
                }
            }
            byte[] array11 = new byte[num6 + 1];
            array11[0] = (byte)this.fwType;
            Array.Copy(this.fwFile, num7, array11, 1, num6);
            IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(deviceType, array2, IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS, "");
            if (!flag)
            {
                IDTechSDK.Common.pause(200);
            }
            if (currentComm != null)
            {
                currentComm.infirmwareUpdate = false;
            }
            array4 = IDTechSDK.Common.grsiP2Command(238, 2, array11);
            rETURN_CODE = currentComm.executeCommand(array4, ref array3, false, num9);
            if (currentComm != null)
            {
                currentComm.infirmwareUpdate = false;
            }
            if (rETURN_CODE != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS && rETURN_CODE != IDTechSDK.RETURN_CODE.RETURN_CODE_FW_UPDATE_FILE_INVALID)
            {
                IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(deviceType, array2, rETURN_CODE, iP);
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
            if (IDTechSDK.IDT_Device._connectionType == IDTechSDK.DEVICE_INTERFACE_Types.ditUSB)
            {
                if (flag2)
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
                for (int j = 0; j < 30; j++)
                {
                    if (!IDTechSDK.IDT_Device.simplePing(currentComm.IP))
                    {
                        break;
                    }
                    IDTechSDK.Common.pause(2000);
                }
                IDTechSDK.IDT_Device.ip_closeSocket(iP, IDTechSDK.IDT_DEVICE_Types.idtUniPayII1050, IDTechSDK.DEVICE_PROTOCOL_Types.dsptGRSICustom);
                if (flag2)
                {
                    IDTechSDK.Common.pause(12000);
                }
                bool connected = IDTechSDK.IDT_Device.SharedController.ip_connectToSocket(iP, this.isSecure, 0, IDTechSDK.IDT_DEVICE_Types.idtUniPayII1050, IDTechSDK.DEVICE_PROTOCOL_Types.dsptGRSICustom);
                IDTechSDK.IDT_Device.setDeviceType(deviceType, connectionType, protocolType, iP);
                currentComm = IDTechSDK.Profile.getComm(deviceType, connectionType, iP);
            }
            if (IDTechSDK.IDT_Device._connectionType == IDTechSDK.DEVICE_INTERFACE_Types.ditCOM)
            {
                if (flag2)
                {
                    IDTechSDK.Common.pause(12000);
                }
                IDTechSDK.Common.pause(4000);
                currentComm.Close();
                bool flag4 = currentComm.Open();
            }
            IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(deviceType, array2, IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS, "");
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
