/*
 * Reads and sets the reader's clock, pings it, drives its LEDs, waits for an ICC card to be pulled
 * out and starts a device-log read. Commands are built with Common.grsiP2Command and sent through
 * the static IDTechComm.sendCommand or through a comm that Profile.getComm returns for the stored
 * device type, connection type and IP. Each static entry point with an ip parameter swaps an empty
 * ip for IDT_Device._ip, fails when no comm exists, and hands the comm to the instance that
 * classDict returns for that ip. Most replies are read one way: a first byte of 0 or 1 is taken as
 * a prefix that moves the status byte along by one, and a nonzero status is turned into a code by
 * Common.getIDGError.
 */
using System;
using IDTechSDK;

namespace Sollavio
{
  partial class IDTech_device
  {
    public static IDTechSDK.RETURN_CODE device_getDateTime(ref byte[] dateTime)
    {
      byte[] respPckt = new byte[8192];
      byte[] cmdPckt = new byte[1024];
      cmdPckt = Common.grsiP2Command((byte)'X', (byte)0x00);
      if (cmdPckt.Length < 2)
        return IDTechSDK.RETURN_CODE.RETURN_CODE_BUILD_PACKET_ERROR;
      
      // Any result other than RETURN_CODE_DO_SUCCESS is returned before the reply is read, and
      // dateTime is left untouched.
      IDTechSDK.RETURN_CODE rc = IDTechComm.sendCommand(cmdPckt, ref respPckt, (IDTechSDK.IDT_Device._debugMessageStatus != 0),"");
      if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
        return rc;

      int sOffset = 0;
      if (respPckt.Length > 0)
      {
        // For example {0x01,0x00,...} gives sOffset 1 and a zero status at respPckt[1], so parsing
        // goes on; a reply starting 0x05 keeps sOffset 0, and its nonzero first byte makes it an
        // error.
        if (respPckt[0] == (byte)0 || 
            respPckt[0] == (byte)1)
          sOffset = 1;              //in case the source/destination are there.
      }
      if (respPckt[0 + sOffset] != (byte)0x00)
        return IDTechSDK.Common.getIDGError(respPckt[1], respPckt[2 + sOffset]);
      // dateTime holds 18 bytes: 8 taken from the first reply at index 2, 9 taken from the second
      // reply at index 2, and a zero in the last byte.
      dateTime = new byte[18];

      if (respPckt != null && respPckt.Length > 2)
        Array.Copy(respPckt, 2, dateTime, 0, 8);

      // The second command's result is not checked before its bytes are copied; it becomes the
      // method's return value.
      cmdPckt = Common.grsiP2Command((byte)'D', (byte)0x02);
      rc = IDTechComm.sendCommand(cmdPckt, ref respPckt, (IDTechSDK.IDT_Device._debugMessageStatus != 0), "");

      if (respPckt != null && respPckt.Length > 2)
        Array.Copy(respPckt, 2, dateTime, 8, 9);
      dateTime[17] = (byte)0x00;
      return rc;
    }
    public static IDTechSDK.RETURN_CODE device_setDateTime()
    {
      byte[] respPckt = new byte[1024];
      byte[] cmdPckt = new byte[1024];
      String cmdString;
      IDTechSDK.RETURN_CODE rc;
      int offset;

      //send the time
      cmdString = DateTime.Now.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
      // The time goes out as 24-hour ASCII under the invariant culture, for example 14:05:09, and
      // a failed send returns before the date is sent.
      cmdPckt = Common.grsiP2Command((byte)'H', (byte)0x00, Common.EncodeStringToBytes(cmdString));
      if (cmdPckt.Length < 2)
        return IDTechSDK.RETURN_CODE.RETURN_CODE_BUILD_PACKET_ERROR;
      rc = IDTechComm.sendCommand(cmdPckt, ref respPckt, (IDTechSDK.IDT_Device._debugMessageStatus != 0), "");

      if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
        return rc;

      //send the date
      cmdString = DateTime.Now.ToString("yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture);
      // The clock is read again here, and the date is sent as yyyy/MM/dd text with slashes, since
      // the invariant culture is given.
      cmdPckt = Common.grsiP2Command((byte)'D', (byte)0x00, Common.EncodeStringToBytes(cmdString));
      rc = IDTechComm.sendCommand(cmdPckt, ref respPckt, (IDTechSDK.IDT_Device._debugMessageStatus != 0), "");

      // Only the date reply is parsed, and a reply of one zero byte returns the date command's
      // result at once.
      if (respPckt.Length == 1 && respPckt[0] == 0x00)
        return rc;

      offset = 0;
      if (respPckt.Length > 1)
      {
        if (respPckt[0] == (byte)0 ||
            respPckt[0] == (byte)1)
          offset = 1;              //in case the source/destination are there.
      }
      if (respPckt[0 + offset] != (byte)0x00)
        return IDTechSDK.Common.getIDGError(respPckt[1], respPckt[2 + offset]);

      return rc;
    }
    /// <summary>
    /// Blocks the caller while _ledStatus is 2, polling the ICC reader status every 100 ms. A
    /// status of 1 first sets the ICC LED to mode 0x02 and moves the status to 2; a status of 0
    /// returns at once.
    /// </summary>
    public static void device_listenForCardRemoval()
    {
      // Starts at 0xFF so that the loop keeps polling until the reader reports a status of 0.
      byte status = (byte)0xFF;
      if (IDTechSDK.IDT_Device._ledStatus == 0)
        return;
      IDTechSDK.Common.pause(1000);

      if (IDTechSDK.IDT_Device._ledStatus == 1)
      {
        device_controlLED_ICC(0x02, 0x40);
        IDTechSDK.IDT_Device._ledStatus = 2;
      }

      while (IDTechSDK.IDT_Device._ledStatus == 2)
      {
        IDTechSDK.IDT_Device.SharedController.icc_getICCReaderStatus(ref status);
        // A status of 0 sets the ICC LED to mode 0x01, sets _ledStatus to 0 so that the loop ends,
        // and reports ICC_CARD_REMOVED through IDT_Device.sendCallback.
        if (status == 0)
        {
          device_controlLED_ICC(0x01, 0x40);
          IDTechSDK.IDT_Device._ledStatus = 0;

          IDTechSDK.IDTTransactionData transData = new IDTechSDK.IDTTransactionData(null);
          transData.Notification = IDTechSDK.EVENT_NOTIFICATION_Types.ICC_CARD_REMOVED;
          IDTechSDK.IDT_Device.sendCallback(IDTechSDK.DeviceState.ICC, null, transData, null,
              IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS, "");
          IDTechSDK.Common.pause(1000);
        }

        IDTechSDK.Common.pause(100);
      }
    }
    public static IDTechSDK.RETURN_CODE device_pingDevice(String ip="")
    {
      if (ip != null)
      {
        if (ip.Length == 0)
          ip = IDTechSDK.IDT_Device._ip;
      }
      IDTechComm comm = Profile.getComm(IDTechSDK.IDT_Device.getDeviceType(), IDTechSDK.IDT_Device.getConnectionType(), ip);
      // A missing comm is reported here as RETURN_CODE_INITIALIZED_ERROR, the same as in
      // device_controlLED and device_logRead.
      if (comm == null)
        return IDTechSDK.RETURN_CODE.RETURN_CODE_INITIALIZED_ERROR;

      return classDict(ip).device_pingDevice(ip, comm);
    }
    private IDTechSDK.RETURN_CODE device_pingDevice(String ip, IDTechComm comm)
    {
      byte[] respPckt = new byte[8192];
      byte[] cmdPckt = new byte[1024];
      cmdPckt = Common.grsiP2Command((byte)0x50, (byte)0x00);
      if (cmdPckt.Length < 2)
        return IDTechSDK.RETURN_CODE.RETURN_CODE_BUILD_PACKET_ERROR;

      IDTechSDK.RETURN_CODE rc = comm.executeCommand(cmdPckt, ref respPckt, (IDTechSDK.IDT_Device._debugMessageStatus != 0), "Ping Reader");
      if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
        return rc;

      int sOffset = 0;
      if (respPckt.Length > 0)
      {
        if (respPckt[0] == (byte)0 ||
            respPckt[0] == (byte)1)
          sOffset = 1;              //in case the source/destination are there.
      }
      // The ping passes when the status byte is zero or respPckt[1] is '$'; for example
      // {0x06,0x24} passes through the second test. Any other reply gives RETURN_CODE_DO_FAILURE.
      if (respPckt[0 + sOffset] == (byte)0 || respPckt[1] == (byte)'$')
        rc = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
      else
        rc = RETURN_CODE.RETURN_CODE_DO_FAILURE;
      return rc;
    }


    public static IDTechSDK.RETURN_CODE device_controlLED(byte indexLED, byte control, int intervalOn = 500, int intervalOff = 500, String ip = "")
    {
      if (ip != null)
      {
        if (ip.Length == 0)
          ip = IDTechSDK.IDT_Device._ip;
      }
      IDTechComm comm = Profile.getComm(IDTechSDK.IDT_Device.getDeviceType(), IDTechSDK.IDT_Device.getConnectionType(), ip);
      if (comm == null)
        return IDTechSDK.RETURN_CODE.RETURN_CODE_INITIALIZED_ERROR;
      return classDict(ip).device_controlLED(indexLED, control, intervalOn, intervalOff, ip, comm);
    }
    private IDTechSDK.RETURN_CODE device_controlLED( byte indexLED, byte control, int intervalOn = 500, int intervalOff = 500, String ip = "", IDTechComm comm = null )
    {
      // The LED index and control byte are the whole payload of command 0xC5, sub-command 0x02.
      byte[] data = new byte[2] { indexLED, control };
      byte[] respPckt = new byte[8192];
      byte[] cmdPckt = new byte[1024];

      cmdPckt = Common.grsiP2Command((byte)0xC5, (byte)0x02, data);
      if (cmdPckt.Length < 2)
        return IDTechSDK.RETURN_CODE.RETURN_CODE_BUILD_PACKET_ERROR;
      IDTechSDK.RETURN_CODE rc = RETURN_CODE.RETURN_CODE_NOT_READY;
      // While the comm is listening for EMV, the command is inserted into that exchange; otherwise
      // it runs as its own command.
      if (comm.isListeningForEMV())
          rc = comm.insertCommand(cmdPckt, ref respPckt, (IDTechSDK.IDT_Device._debugMessageStatus != 0));
      else
          rc = comm.executeCommand(cmdPckt, ref respPckt, (IDTechSDK.IDT_Device._debugMessageStatus != 0), "device_controlLED");

      if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
        return rc;

      // A reply of one zero byte is taken as success before the prefix check.
      if (respPckt.Length == 1 && respPckt[0] == 0x00)
        return IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS;

      int sOffset = 0;
      if (respPckt.Length > 0)
      {
        if (respPckt[0] == (byte)0 ||
            respPckt[0] == (byte)1)
          sOffset = 1;              //in case the source/destination are there.
      }
      if (respPckt != null && respPckt.Length > 0 && respPckt[0 + sOffset] != (byte)0x00)
        return IDTechSDK.Common.getIDGError(respPckt[1], respPckt[2 + sOffset]);

      return rc;
    }
    public static IDTechSDK.RETURN_CODE device_controlIndicator(int indicator, bool enable)
    {
      byte[] respPckt = new byte[8192];
      byte[] cmdPckt = new byte[1024];
      if (cmdPckt.Length < 2)
        return IDTechSDK.RETURN_CODE.RETURN_CODE_BUILD_PACKET_ERROR;


      IDTechSDK.RETURN_CODE rc = IDTechComm.sendCommand(cmdPckt, ref respPckt, (IDTechSDK.IDT_Device._debugMessageStatus != 0), Globals.STR_COMMAND, "device_controlIndicator()");
      if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
        return rc;

      int sOffset = 0;
      if (respPckt.Length > 0)
      {
        if (respPckt[0] == (byte)0 ||
            respPckt[0] == (byte)1)
          sOffset = 1;              //in case the source/destination are there.
      }
      if (respPckt != null && respPckt.Length > 0 && respPckt[0 + sOffset] != (byte)0x00)
        return IDTechSDK.Common.getIDGError(respPckt[1], respPckt[2 + sOffset]);

      // Any reply whose status byte is zero is reported as RETURN_CODE_DO_SUCCESS, whatever code
      // the send returned.
      rc = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
      return rc;
    }
    public static IDTechSDK.RETURN_CODE device_logRead(DeviceLogCallback callback, String ip)
    {
  
      if (ip != null)
      {
        if (ip.Length == 0)
          ip = IDTechSDK.IDT_Device._ip;
      }
      IDTechComm comm = Profile.getComm(IDTechSDK.IDT_Device.getDeviceType(), IDTechSDK.IDT_Device.getConnectionType(), ip);
      if (comm == null)
        return IDTechSDK.RETURN_CODE.RETURN_CODE_INITIALIZED_ERROR;

      return classDict(ip).device_logRead(callback, ip, comm);
    }
    /// <summary>
    /// Waits 500 ms, then reads and discards whatever the comm delivers, in three loops with read
    /// timeouts of 100, 200 and 500 ms, pausing 10 ms after each read. Each loop runs until a read
    /// returns false, so the method ends only once a 500 ms read gets nothing.
    /// </summary>
    private void pingDelay(String ip, IDTechComm comm) 
    {
          byte[] respPckt = null;

          //this loop lets it timeout within 100-200ms the first time,
          //but will wait for the reader to respond for 500ms last time.
          IDTechSDK.Common.pause(500);

          while (comm.usb_read(ref respPckt, 100, IDTechSDK.IDT_Device._debugMessageStatus != 0))
            IDTechSDK.Common.pause(10);

          while (comm.usb_read(ref respPckt, 200, IDTechSDK.IDT_Device._debugMessageStatus != 0))
            IDTechSDK.Common.pause(10);

          while (comm.usb_read(ref respPckt, 500, IDTechSDK.IDT_Device._debugMessageStatus != 0))
            IDTechSDK.Common.pause(10);
    }
    private RETURN_CODE device_logRead(DeviceLogCallback callback, String ip, IDTechComm comm)
    {
      byte[] respPckt = new byte[1024 * 8];
      byte[] cmdPckt = new byte[1024];

      if (cmdPckt.Length < 2)
        return IDTechSDK.RETURN_CODE.RETURN_CODE_BUILD_PACKET_ERROR;


      // The callback is stored in the shared static IDT_Device.deviceLogCallback before sending,
      // replacing any earlier one. It stays set on success and is cleared on each error path
      // below.
      IDTechSDK.IDT_Device.deviceLogCallback = callback;
      if (comm.getDeviceConnection() == IDTechSDK.DeviceConnectionType.DEVICE_COMM_SCRA)
      {
        //tell the com to expect another packet.
        comm._waitForSecondResponse = true;
      }

      IDTechSDK.RETURN_CODE rc = comm.executeCommand(cmdPckt, ref respPckt, (IDTechSDK.IDT_Device._debugMessageStatus != 0), "Device Log");
      // RETURN_CODE_DO_FAIL does not stop here; such a reply goes on to the status check below.
      if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS && rc != RETURN_CODE.RETURN_CODE_DO_FAIL)
      {
        IDTechSDK.IDT_Device.deviceLogCallback = null;
        return rc;
      }
      int sOffset = 0;
      if (respPckt.Length > 0)
      {
        if (respPckt[0] == (byte)0 ||
            respPckt[0] == (byte)1)
          sOffset = 1;              //in case the source/destination are there.
      }
      if (respPckt != null && respPckt.Length > 0 && respPckt[0 + sOffset] != (byte)0x00)
      {
        IDTechSDK.IDT_Device.deviceLogCallback = null;
        return IDTechSDK.Common.getIDGError(respPckt[1], respPckt[2 + sOffset]);
      }

      rc = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
      
      // On an SCRA connection the second response is read by a call with a null command, and its
      // result does not change the returned code.
      if (comm.getDeviceConnection() == IDTechSDK.DeviceConnectionType.DEVICE_COMM_SCRA)
      {
          comm.executeCommand(null, ref respPckt, (IDTechSDK.IDT_Device._debugMessageStatus != 0), "Device Log2");
      }

      return rc;
    }
  }
}
