using IDTechSDK;
using System;

namespace Sollavio
{
  internal partial class IDTech_device
  {
    public static IDTechSDK.RETURN_CODE device_getMsrSecurePar(bool b0, bool b1, bool b2, bool b3, ref byte[] tlv)
    {
      IDTechSDK.IDTechComm currentComm = IDTechSDK.IDTechComm.currentComm("");
      byte[] array = new byte[5];
      byte[] array2 = new byte[255];
      byte b = 240;
      if (b0)
        b = 241;
      if (b1)
        b |= 2;
      if (b2)
        b |= 4;
      if (b3)
        b |= 8;
      if (array.Length < 5)
        return IDTechSDK.RETURN_CODE.RETURN_CODE_INCORRECT_PARAM_LEN;
      IDTechSDK.RETURN_CODE result = IDTechSDK.IDTechComm.sendCommand(array, ref array2, 0 != 0, "");
      if (array2.Length == 2 && array2[0] == 0)
        return IDTechSDK.RETURN_CODE.RETURN_CODE_INCORRECT_PARAM_LEN;
      int num = 0;
      if (array2.Length > 0 && (array2[0] == 117 || array2[0] == 118))
        num = 1;
      if (array2[0 + num] != 0)
        return IDTechSDK.Common.getIDGError(array2[1], array2[1 + num]);
      tlv = new byte[(int)array2[1] + (int)array2[2] * 256];
      Array.Copy(array2, 3, tlv, 0, tlv.Length);
      return result;
    }

    public static IDTechSDK.RETURN_CODE device_enableSecureHeadForMSII()
    {
      if (IDTechSDK.IDT_Device.getDeviceType() != IDTechSDK.IDT_DEVICE_Types.IDT_DEVICE_MSR)
        return IDTechSDK.RETURN_CODE.RETURN_CODE_TRANS_NOT_SUPPORTED;
      IDTechSDK.DEVICE_INTERFACE_Types connectionType = IDTechSDK.IDT_Device.getConnectionType();
      IDTechSDK.IDTechComm comm = IDTechSDK.Profile.getComm(IDTechSDK.IDT_DEVICE_Types.IDT_DEVICE_AUTO, IDTechSDK.DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB, "");
      if (comm == null)
        comm = IDTechSDK.Profile.getComm(IDTechSDK.IDT_DEVICE_Types.IDT_DEVICE_AUTO, IDTechSDK.DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB, "");
      if (comm == null)
        return IDTechSDK.RETURN_CODE.RETURN_CODE_ERROR_INIT;
      if (comm.isSMKB)
      {
        uint num = comm.usb_com_Write(IDTechSDK.Common.getByteArray("01 21"));
        IDTechSDK.Profile.closeDevice(comm.getDeviceType(), comm.getDeviceConnection(), "");
        IDTechSDK.Common.pause(3000);
        IDTechSDK.Profile.initSecureMag();
        IDTechSDK.IDT_Device.setDeviceType(IDTechSDK.IDT_DEVICE_Types.IDT_DEVICE_AUTO, connectionType, IDTechSDK.DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDTECH, "");
      }
      comm.useSecureMag = (1 != 0);
      comm = IDTechSDK.Profile.getComm(IDTechSDK.IDT_DEVICE_Types.IDT_DEVICE_KB, connectionType, "");
      if (comm != null)
      {
        comm.useSecureMag = (1 != 0);
      }
      return IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS;
    }

    public static IDTechSDK.RETURN_CODE device_getPanLength(ref byte prePan, ref byte postPan)
    {
      byte[] array = new byte[255];
      byte[] array2 = new byte[5];
      if (array2.Length < 5)
        return IDTechSDK.RETURN_CODE.RETURN_CODE_INCORRECT_PARAM_LEN;
      IDTechSDK.RETURN_CODE result = IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS;
      result = IDTechSDK.IDTechComm.sendCommand(array2, ref array, 0 != 0, "");
      if (result != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS)
        return result;
      if (array[0] != 0 || array.Length < 3)
      {
        if (array.Length == 131 || array.Length == 19)
        {
          if (array[3] == 16)
          {
            return (IDTechSDK.RETURN_CODE)((int)array[4] << 8) + array[5];
          }
        }
        return IDTechSDK.RETURN_CODE.RETURN_CODE_HID_RESPONSE_FAIL;
      }
      prePan = array[array.Length - 2];
      postPan = array[array.Length - 1];
      return result;
    }

    public static IDTechSDK.RETURN_CODE icc_getICCReaderStatus(ref byte status, IDTechSDK.IDTechComm comm)
    {
      byte[] array = new byte[255];
      byte[] array2 = new byte[6];
      if (array2.Length < 6)
        return IDTechSDK.RETURN_CODE.RETURN_CODE_INCORRECT_PARAM_LEN;
      IDTechSDK.RETURN_CODE result = IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS;
      result = comm.executeCommand(array2, ref array, 0 != 0, 3000);
      if (result != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS)
        return result;
      if (array[0] != 0 || array.Length < 3)
      {
        if (array.Length == 131 || array.Length == 19)
        {
          if (array[3] == 16)
          {
            return (IDTechSDK.RETURN_CODE)((int)array[4] << 8) + array[5];
          }
        }
        return IDTechSDK.RETURN_CODE.RETURN_CODE_ICC_RESPONSE_FAIL;
      }
      byte[] array3 = new byte[array.Length - 4];
      for (int i = 0; i < array.Length - 4; i += 1)
      {
        array3[i] = array[i + 4];
      }
      status = array3[8];
      return result;
    }

    private static void waitForInsert(bool isFastEMV = false)
    {
      IDTechSDK.IDTechComm comm = IDTechSDK.Profile.getComm(IDTechSDK.IDT_DEVICE_Types.IDT_DEVICE_KB, IDTechSDK.DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB, "");
      if (comm == null)
      {
        comm = IDTechSDK.Profile.getComm(IDTechSDK.IDT_DEVICE_Types.IDT_DEVICE_KB, IDTechSDK.DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB, "");
      }
      if (comm == null)
      {
        return;
      }
      while (comm.cardSwiped)
      {
        IDTechSDK.Common.pause(100);
        byte b = 0;
        if (IDTech_device.icc_getICCReaderStatus(ref b, comm) == IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS && (b & 8) == 8)
        {
          comm.cardSwiped = 0 != 0;
          comm.emvEvent = (1 != 0);
          comm = IDTechSDK.Profile.getComm(IDTechSDK.IDT_DEVICE_Types.IDT_DEVICE_AUTO, IDTechSDK.DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB, "");
          if (comm == null)
          {
            comm = IDTechSDK.Profile.getComm(IDTechSDK.IDT_DEVICE_Types.IDT_DEVICE_AUTO, IDTechSDK.DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB, "");
          }
          if (comm != null)
          {
            comm.usb_com_Write(IDTechSDK.Common.getByteArray("01 20"));
          }
          IDTechSDK.RETURN_CODE result = IDTechSDK.IDT_Device.SharedController.emv_startTransaction(IDTech_device._amount, IDTech_device._amtOther, IDTech_device._exponent, IDTech_device._type, IDTech_device._timeout, IDTech_device._tags, 0 != 0, isFastEMV);
          break;
        }
      }
    }

    public static IDTechSDK.RETURN_CODE device_startTransaction(double amount, double amtOther, int exponent, int type, int timeout, byte[] tags, byte[] options, bool isFastEMV = false, int transMode = 0, string ip = "")
    {
      if (ip != null && ip.Length == 0)
      {
        ip = IDTechSDK.IDT_Device._ip;
      }
      IDTechSDK.IDTechComm comm = IDTechSDK.Profile.getComm(IDTechSDK.IDT_Device.getDeviceType(), IDTechSDK.IDT_Device.getConnectionType(), ip);
      if (comm == null)
      {
        return IDTechSDK.RETURN_CODE.RETURN_CODE_ERROR_SET_STATE;
      }
      return IDTech_device.classDict(ip).device_startTransaction(amount, amtOther, exponent, type, timeout, tags, options, isFastEMV, transMode, ip, comm);
    }

    private IDTechSDK.RETURN_CODE device_startTransaction(double amount, double amtOther, int exponent, int type, int timeout, byte[] tags, byte[] options, bool isFastEMV, int transMode, string ip, IDTechSDK.IDTechComm comm)
    {
      if (amount < 0.005 || amount > 10000000.0)
      {
        return IDTechSDK.RETURN_CODE.RETURN_CODE_INCORRECT_PARAM_LEN;
      }
      if (amtOther < 0 || amtOther > 10000000.0)
      {
        return IDTechSDK.RETURN_CODE.RETURN_CODE_INCORRECT_PARAM_LEN;
      }
      if (timeout < 0 || timeout > 255)
      {
        return IDTechSDK.RETURN_CODE.RETURN_CODE_INCORRECT_PARAM_LEN;
      }
      bool encrypt = false;
      byte[] array = new byte[1];
      byte[] buff = new byte[255];
      bool calledFromInternal = 0 != 0;
      IDTechSDK.IDTechComm.setFastEMV(isFastEMV, "");
      IDTechSDK.IDTechComm.setSetEMV(1 != 0, "");
      IDTechSDK.IDT_Device._cancelEMV = false;
      comm.clearAllCallbacks();
      if (comm != null)
      {
        comm.msrCallback = null;
        comm.msrDecodeErrorCallback = null;
        comm.msrTimeoutCallback = null;
      }
      return IDTechSDK.IDT_Device.SharedController.ctls_startTransaction(amount, amtOther, exponent, type, timeout, tags, 1 != 0, isFastEMV);
    }

    public static IDTechSDK.RETURN_CODE device_calibrateParameters(byte delta)
    {
      byte[] array = new byte[255];
      byte[] tx_data = new byte[]
      {
        0,
        delta
      };
      bool calledFromInternal = 0 != 0;
      IDTechSDK.RETURN_CODE result = IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS;
      if (array.Length < 2)
      {
        return IDTechSDK.RETURN_CODE.RETURN_CODE_INCORRECT_PARAM_LEN;
      }
      result = IDTechSDK.IDTechComm.sendCommand(tx_data, ref tx_data, calledFromInternal, 5000, "");
      int num = 0;
      if (tx_data.Length > 0 && (tx_data[0] == 117 || tx_data[0] == 118))
      {
        num = 1;
      }
      if (tx_data.Length > (int)(1 + num) && tx_data[1 + num] != 0)
      {
        return IDTechSDK.Common.getIDGError(tx_data[0], tx_data[1 + num]);
      }
      return result;
    }

    public static IDTechSDK.RETURN_CODE device_disBlueLED()
    {
      byte[] array = new byte[255];
      byte[] array2 = new byte[5];
      IDTechSDK.RETURN_CODE result = IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS;
      if (array.Length < 5)
      {
        return IDTechSDK.RETURN_CODE.RETURN_CODE_INCORRECT_PARAM_LEN;
      }
      result = IDTechSDK.IDTechComm.sendCommand(array, ref array2, 0 != 0, "");
      int num = 0;
      if (array2.Length > 0 && (array2[0] == 117 || array2[0] == 118))
      {
        num = 1;
      }
      if (array2.Length > (int)(1 + num) && array2[1 + num] != 0)
      {
        return IDTechSDK.Common.getIDGError(array2[0], array2[1 + num]);
      }
      return result;
    }

    public static IDTechSDK.RETURN_CODE device_enaBlueLED(byte[] dataCmd)
    {
      byte[] array = new byte[255];
      byte[] tx_data = new byte[1];
      IDTechSDK.RETURN_CODE result = IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS;
      if (array.Length < 1)
      {
        return IDTechSDK.RETURN_CODE.RETURN_CODE_INCORRECT_PARAM_LEN;
      }
      result = IDTechSDK.IDTechComm.sendCommand(dataCmd, ref tx_data, 0 != 0, "");
      int num = 0;
      if (tx_data.Length > 0 && (tx_data[0] == 117 || tx_data[0] == 118))
      {
        num = 1;
      }
      if (tx_data.Length > (int)(1 + num) && tx_data[1 + num] != 0)
      {
        return IDTechSDK.Common.getIDGError(tx_data[0], tx_data[1 + num]);
      }
      return result;
    }
  }
}
