/*
 * MSR and ICC commands, a card-insert wait and a transaction entry point. Several methods shift
 * their status index by one when the first reply byte is 117 or 118. device_getPanLength and
 * icc_getICCReaderStatus instead expect a zero first byte and unpack an embedded return code from
 * 131- or 19-byte replies. waitForInsert polls icc_getICCReaderStatus every 100 ms while
 * comm.cardSwiped is set. Once status bit 0x08 appears, it starts an EMV transaction on
 * SharedController from the stored static amounts. device_startTransaction validates its
 * arguments, sets the EMV flags, clears callbacks and delegates to ctls_startTransaction.
 */
using IDTechSDK;
using System;

namespace Sollavio
{
  internal partial class IDTech_device
  {
    public static IDTechSDK.RETURN_CODE device_getMsrSecurePar(bool b0, bool b1, bool b2, bool b3, ref byte[] tlv)
    {
      IDTechSDK.IDTechComm currentComm = IDTechSDK.IDTechComm.currentComm("");
      byte[] command = new byte[5];
      byte[] response = new byte[255];
      // b starts at 240 (0xF0); b0 sets bit 0 and b1, b2, b3 OR in 0x02, 0x04 and 0x08. Example:
      // b0 and b3 true give 0xF9.
      byte b = 240;
      if (b0)
        b = 241;
      if (b1)
        b |= 2;
      if (b2)
        b |= 4;
      if (b3)
        b |= 8;
      if (command.Length < 5)
        return IDTechSDK.RETURN_CODE.RETURN_CODE_INCORRECT_PARAM_LEN;
      IDTechSDK.RETURN_CODE result = IDTechSDK.IDTechComm.sendCommand(command, ref response, false, "");
      // A two-byte reply starting with 0 is reported as INCORRECT_PARAM_LEN.
      if (response.Length == 2 && response[0] == 0)
        return IDTechSDK.RETURN_CODE.RETURN_CODE_INCORRECT_PARAM_LEN;
      int statusOffset = 0;
      if (response.Length > 0 && (response[0] == 117 || response[0] == 118))
        statusOffset = 1;
      // Status sits at index 0 plus offset; getIDGError receives byte 1 and byte 1 plus offset.
      if (response[0 + statusOffset] != 0)
        return IDTechSDK.Common.getIDGError(response[1], response[1 + statusOffset]);
      // Length is little-endian here: byte 1 low, byte 2 high, data from index 3, none shifted by
      // statusOffset. Example: 0x10 0x00 gives 16 bytes.
      tlv = new byte[response[1] + response[2] * 256];
      Array.Copy(response, 3, tlv, 0, tlv.Length);
      return result;
    }

    public static IDTechSDK.RETURN_CODE device_enableSecureHeadForMSII()
    {
      // Only the MSR device type is handled; anything else returns TRANS_NOT_SUPPORTED.
      if (IDTechSDK.IDT_Device.getDeviceType() != IDTechSDK.IDT_DEVICE_Types.IDT_DEVICE_MSR)
        return IDTechSDK.RETURN_CODE.RETURN_CODE_TRANS_NOT_SUPPORTED;
      IDTechSDK.DEVICE_INTERFACE_Types connectionType = IDTechSDK.IDT_Device.getConnectionType();
      // The AUTO-over-USB lookup is retried once with the same arguments, and a second null
      // returns ERROR_INIT.
      IDTechSDK.IDTechComm comm = IDTechSDK.Profile.getComm(IDTechSDK.IDT_DEVICE_Types.IDT_DEVICE_AUTO, IDTechSDK.DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB, "");
      if (comm == null)
        comm = IDTechSDK.Profile.getComm(IDTechSDK.IDT_DEVICE_Types.IDT_DEVICE_AUTO, IDTechSDK.DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB, "");
      if (comm == null)
        return IDTechSDK.RETURN_CODE.RETURN_CODE_ERROR_INIT;
      // For an SMKB comm the two bytes are written and the device is closed. The code then waits
      // 3000 ms, calls initSecureMag and resets the device type to AUTO with the saved connection
      // type and the IDTECH protocol.
      if (comm.isSMKB)
      {
        comm.usb_com_Write(IDTechSDK.Common.getByteArray("01 21"));
        IDTechSDK.Profile.closeDevice(comm.getDeviceType(), comm.getDeviceConnection(), "");
        IDTechSDK.Common.pause(3000);
        IDTechSDK.Profile.initSecureMag();
        IDTechSDK.IDT_Device.setDeviceType(IDTechSDK.IDT_DEVICE_Types.IDT_DEVICE_AUTO, connectionType, IDTechSDK.DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDTECH, "");
      }
      // useSecureMag is set on the first comm and, if one exists, on the KB comm for the saved
      // connection type; success is returned either way.
      comm.useSecureMag = true;
      comm = IDTechSDK.Profile.getComm(IDTechSDK.IDT_DEVICE_Types.IDT_DEVICE_KB, connectionType, "");
      if (comm != null)
      {
        comm.useSecureMag = true;
      }
      return IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS;
    }

    public static IDTechSDK.RETURN_CODE device_getPanLength(ref byte prePan, ref byte postPan)
    {
      byte[] response = new byte[255];
      byte[] command = new byte[5];
      if (command.Length < 5)
        return IDTechSDK.RETURN_CODE.RETURN_CODE_INCORRECT_PARAM_LEN;
      IDTechSDK.RETURN_CODE result = IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS;
      result = IDTechSDK.IDTechComm.sendCommand(command, ref response, false, "");
      if (result != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS)
        return result;
      // A nonzero first byte or a reply under three bytes is a failure.
      if (response[0] != 0 || response.Length < 3)
      {
        if (response.Length == 131 || response.Length == 19)
        {
          // In a 131- or 19-byte reply with 16 at index 3, bytes 4 and 5 form the returned code,
          // high then low. Example: 0x0A, 0x05 returns code 0x0A05.
          if (response[3] == 16)
          {
            return (IDTechSDK.RETURN_CODE)(response[4] << 8) + response[5];
          }
        }
        return IDTechSDK.RETURN_CODE.RETURN_CODE_HID_RESPONSE_FAIL;
      }
      // The last two reply bytes are the pre- and post-PAN values.
      prePan = response[response.Length - 2];
      postPan = response[response.Length - 1];
      return result;
    }

    public static IDTechSDK.RETURN_CODE icc_getICCReaderStatus(ref byte status, IDTechSDK.IDTechComm comm)
    {
      byte[] response = new byte[255];
      byte[] command = new byte[6];
      if (command.Length < 6)
        return IDTechSDK.RETURN_CODE.RETURN_CODE_INCORRECT_PARAM_LEN;
      IDTechSDK.RETURN_CODE result = IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS;
      // Runs on the caller's comm with a 3000 ms timeout.
      result = comm.executeCommand(command, ref response, false, 3000);
      if (result != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS)
        return result;
      if (response[0] != 0 || response.Length < 3)
      {
        if (response.Length == 131 || response.Length == 19)
        {
          if (response[3] == 16)
          {
            return (IDTechSDK.RETURN_CODE)(response[4] << 8) + response[5];
          }
        }
        return IDTechSDK.RETURN_CODE.RETURN_CODE_ICC_RESPONSE_FAIL;
      }
      // data drops the first four reply bytes, so data[8] is response[12]; a reply shorter than 13
      // bytes throws IndexOutOfRangeException.
      byte[] data = new byte[response.Length - 4];
      for (int i = 0; i < response.Length - 4; i += 1)
      {
        data[i] = response[i + 4];
      }
      status = data[8];
      return result;
    }

    private static void waitForInsert(bool isFastEMV = false)
    {
      // The KB-over-USB lookup is retried once; with no comm the method returns without waiting.
      IDTechSDK.IDTechComm comm = IDTechSDK.Profile.getComm(IDTechSDK.IDT_DEVICE_Types.IDT_DEVICE_KB, IDTechSDK.DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB, "");
      if (comm == null)
      {
        comm = IDTechSDK.Profile.getComm(IDTechSDK.IDT_DEVICE_Types.IDT_DEVICE_KB, IDTechSDK.DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB, "");
      }
      if (comm == null)
      {
        return;
      }
      // Loops only while cardSwiped is true, waiting 100 ms before each status query; it ends once
      // bit 0x08 is seen or when cardSwiped is found false.
      while (comm.cardSwiped)
      {
        IDTechSDK.Common.pause(100);
        byte status = 0;
        if (IDTech_device.icc_getICCReaderStatus(ref status, comm) == IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS && (status & 8) == 8)
        {
          // cardSwiped is cleared and emvEvent set on the KB comm before the switch to the AUTO
          // USB comm for the write.
          comm.cardSwiped = false;
          comm.emvEvent = true;
          comm = IDTechSDK.Profile.getComm(IDTechSDK.IDT_DEVICE_Types.IDT_DEVICE_AUTO, IDTechSDK.DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB, "");
          if (comm == null)
          {
            comm = IDTechSDK.Profile.getComm(IDTechSDK.IDT_DEVICE_Types.IDT_DEVICE_AUTO, IDTechSDK.DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB, "");
          }
          if (comm != null)
          {
            comm.usb_com_Write(IDTechSDK.Common.getByteArray("01 20"));
          }
          // Amounts, type, timeout and tags come from the static IDTech_device fields rather than
          // from parameters.
          IDTechSDK.IDT_Device.SharedController.emv_startTransaction(IDTech_device._amount, IDTech_device._amtOther, IDTech_device._exponent, IDTech_device._type, IDTech_device._timeout, IDTech_device._tags, false, isFastEMV);
          break;
        }
      }
    }

    public static IDTechSDK.RETURN_CODE device_startTransaction(double amount, double amtOther, int exponent, int type, int timeout, byte[] tags, byte[] options, bool isFastEMV = false, int transMode = 0, string ip = "")
    {
      // An empty ip means IDT_Device._ip; with no comm found, ERROR_SET_STATE is returned.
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
      // Accepted ranges are amount 0.005 to 10,000,000, amtOther 0 to 10,000,000 and timeout 0 to
      // 255, all inclusive; anything else returns INCORRECT_PARAM_LEN. Example: amount 0.004 or
      // timeout 256 is rejected.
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
      // The fast-EMV and EMV flags and _cancelEMV are set before callbacks are cleared, so they
      // are in place for the transaction started below.
      IDTechSDK.IDTechComm.setFastEMV(isFastEMV, "");
      IDTechSDK.IDTechComm.setSetEMV(true, "");
      IDTechSDK.IDT_Device._cancelEMV = false;
      comm.clearAllCallbacks();
      if (comm != null)
      {
        // The MSR, decode-error and timeout callbacks are also set to null after
        // clearAllCallbacks.
        comm.msrCallback = null;
        comm.msrDecodeErrorCallback = null;
        comm.msrTimeoutCallback = null;
      }
      return IDTechSDK.IDT_Device.SharedController.ctls_startTransaction(amount, amtOther, exponent, type, timeout, tags, true, isFastEMV);
    }

    public static IDTechSDK.RETURN_CODE device_calibrateParameters(byte delta)
    {
      byte[] array = new byte[255];
      // The request is two bytes, 0 then delta; it is also passed by ref, so tx_data holds the
      // reply after the 5000 ms call.
      byte[] tx_data = new byte[]
      {
        0,
        delta
      };
      bool calledFromInternal = false;
      IDTechSDK.RETURN_CODE result = IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS;
      if (array.Length < 2)
      {
        return IDTechSDK.RETURN_CODE.RETURN_CODE_INCORRECT_PARAM_LEN;
      }
      result = IDTechSDK.IDTechComm.sendCommand(tx_data, ref tx_data, calledFromInternal, 5000, "");
      int statusOffset = 0;
      if (tx_data.Length > 0 && (tx_data[0] == 117 || tx_data[0] == 118))
      {
        statusOffset = 1;
      }
      // Status is at index 1 plus offset; getIDGError gets byte 0 as its first argument.
      if (tx_data.Length > 1 + statusOffset && tx_data[1 + statusOffset] != 0)
      {
        return IDTechSDK.Common.getIDGError(tx_data[0], tx_data[1 + statusOffset]);
      }
      return result;
    }

    public static IDTechSDK.RETURN_CODE device_disBlueLED()
    {
      byte[] command = new byte[255];
      byte[] response = new byte[5];
      IDTechSDK.RETURN_CODE result = IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS;
      if (command.Length < 5)
      {
        return IDTechSDK.RETURN_CODE.RETURN_CODE_INCORRECT_PARAM_LEN;
      }
      // The reply replaces response; status handling matches device_calibrateParameters.
      result = IDTechSDK.IDTechComm.sendCommand(command, ref response, false, "");
      int statusOffset = 0;
      if (response.Length > 0 && (response[0] == 117 || response[0] == 118))
      {
        statusOffset = 1;
      }
      if (response.Length > 1 + statusOffset && response[1 + statusOffset] != 0)
      {
        return IDTechSDK.Common.getIDGError(response[0], response[1 + statusOffset]);
      }
      return result;
    }

    public static IDTechSDK.RETURN_CODE device_enaBlueLED(byte[] dataCmd)
    {
      byte[] array = new byte[255];
      byte[] response = new byte[1];
      IDTechSDK.RETURN_CODE result = IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS;
      if (array.Length < 1)
      {
        return IDTechSDK.RETURN_CODE.RETURN_CODE_INCORRECT_PARAM_LEN;
      }
      // dataCmd is sent unchanged as the request, and the reply status is checked the same way.
      result = IDTechSDK.IDTechComm.sendCommand(dataCmd, ref response, false, "");
      int statusOffset = 0;
      if (response.Length > 0 && (response[0] == 117 || response[0] == 118))
      {
        statusOffset = 1;
      }
      if (response.Length > 1 + statusOffset && response[1 + statusOffset] != 0)
      {
        return IDTechSDK.Common.getIDGError(response[0], response[1 + statusOffset]);
      }
      return result;
    }
  }
}
