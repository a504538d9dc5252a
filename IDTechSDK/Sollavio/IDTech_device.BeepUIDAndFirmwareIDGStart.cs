/*
 * Sends device-level commands through IDTechComm (beep, version read, UID setup) and prepares and
 * starts an IDG firmware update. The beep and version calls share one error mapping: a nonzero
 * status byte at index 2 becomes a code from bytes 4 and 5, or 0x1000 plus byte 4, depending on
 * frame length and byte 3. updateFirmwareIDG parses the text in firmwareFile into the shared send,
 * send13, send12 and send15 arrays. It then sends A126 and, once that succeeds, starts a
 * background worker that calls updateFirmwareIDGResume 15 seconds later. Every parse failure
 * clears the comm's firmwareUpdate flag and reports RETURN_CODE_FAIL through the firmware update
 * callback.
 */
namespace Sollavio
{
  using IDTechSDK;
  using RKIWeb;
  using System;
  using System.ComponentModel;
  using System.Text;
  using System.Threading;

  internal partial class IDTech_device
  {
    public static RETURN_CODE device_sendBeep(int time)
    {
      byte[] response = new byte[10];
      byte[] commandData = new byte[3];
      if (commandData.Length < 3)
      {
        return RETURN_CODE.RETURN_CODE_FAIL;
      }
      // The wait is time * 100 + 500 ms: time 10 gives 1500 ms.
      RETURN_CODE returnCodeSC = IDTechSDK.IDTechComm.sendCommand(commandData, ref response, false, (time * 100) + 500, "");
      if (returnCodeSC != RETURN_CODE.RETURN_CODE_DO_SUCCESS) { return returnCodeSC; }

      if (response[2] != 0)
      {
        // A 6- or 7-byte frame with 33 at byte 3 gives a big-endian code from bytes 4 and 5: 0x01,
        // 0x02 gives 0x0102.
        if ((response.Length == 6 || response.Length == 7) && response[3] == (byte)33)
        {
          return (RETURN_CODE)((response[4] << 8) + response[5]);
        }
        // An 8-byte frame with 224 at byte 3 maps into the 0x1000 range: byte 4 of 0x05 gives
        // 0x1005.
        if(response.Length == 8 && response[3] == (byte)224)
        {
          return (RETURN_CODE)(0x1000 + response[4]);
        }
        return RETURN_CODE.RETURN_CODE_FAIL;
      }
      return returnCodeSC;
    }

    public static RETURN_CODE device_getVersion(byte version, ref string response)
    {
      byte[] responseData = new byte[1028];
      byte[] commandData = new byte[3];
      if (commandData.Length < 3)
      {
        return RETURN_CODE.RETURN_CODE_FAIL;
      }
      RETURN_CODE returnCodeSC = IDTechSDK.IDTechComm.sendCommand(commandData, ref responseData, false, "");
      if (returnCodeSC != RETURN_CODE.RETURN_CODE_DO_SUCCESS) { return returnCodeSC; }

      // A frame shorter than 4 bytes takes the error path even with a zero status, since it has no
      // version text.
      if (responseData[2] != 0 || responseData.Length < 4)
      {
        if ((responseData.Length == 6 || responseData.Length == 7) && responseData[3] == (byte)33)
        {
          return (RETURN_CODE)((responseData[4] << 8) + responseData[5]);
        }
        if (responseData.Length == 8 && responseData[3] == (byte)224)
        {
          return (RETURN_CODE)(0x1000 + responseData[4]);
        }
        return RETURN_CODE.RETURN_CODE_FAIL;
      }
      // Everything after the 3-byte header is decoded as ASCII: a 20-byte response gives a
      // 17-character string.
      byte[] versionData = new byte[responseData.Length - 3];
      for (int i = 0; i < responseData.Length - 3; ++i)
      {
        versionData[i] = responseData[i + 3];
      }
      response = Encoding.ASCII.GetString(versionData);
      return returnCodeSC;
    }

    public static RETURN_CODE device_setUID(string UID, int keyType, ref IDTechSDK.SpectrumInfo info, int sessionTimeout)
    {
      // UID must be exactly 22 characters and keyType 0 or 1.
      if (UID.Length != 22)
      {
        return RETURN_CODE.RETURN_CODE_INVALID_PARAMS;
      }
      if (keyType < 0 || keyType > 1)
      {
        return RETURN_CODE.RETURN_CODE_INVALID_PARAMS;
      }
      byte[] response = new byte[1028];
      byte[] commandData = new byte[35];
      byte[] sendArr = new byte[6];
      sendArr[0] = (byte)0xbf;
      // sessionTimeout is stored little-endian in bytes 2 and 3: 300 gives 0x2C, 0x01.
      sendArr[2] = (byte)(sessionTimeout & 0xFF);
      sendArr[3] = (byte)(sessionTimeout >> 8 & 0xFF);
      if (commandData.Length < 35)
      {
        return RETURN_CODE.RETURN_CODE_FAIL;
      }
      // Allows up to 300000 ms for the reply and returns the transport result as is.
      RETURN_CODE returnCode = IDTechSDK.IDTechComm.sendCommand(commandData, ref response, false, 300000, "");
      return returnCode;
    }

    /// <summary>
    /// Returns the text after the first seven characters as bytes, or null when the line is missing
    /// or too short.
    /// </summary>
    private static byte[] getFirmwareLineBytes(string line)
    {
      if (line == null || line.Length < 7)
      {
        return null;
      }
      return Common.getByteArray(line.Substring(7));
    }

    /// <summary>
    /// Null-safe length check used before every indexed read of a parsed firmware line.
    /// </summary>
    private static bool hasFirmwareBytes(byte[] data, int count)
    {
      return data != null && data.Length >= count;
    }

    private static void failFirmwareUpdateIDG(IDTechSDK.IDTechComm currentDev, string ip)
    {
      if (currentDev != null)
      {
        currentDev.firmwareUpdate = false;
      }
      IDT_Device.sendFirmwareUpdateCallback(IDT_Device._deviceType, null, RETURN_CODE.RETURN_CODE_FAIL, ip);
    }

    private static void updateFirmwareIDG()
    {
      IDT_DEVICE_Types deviceType = IDT_Device._deviceType;
      IDTechSDK.IDTechComm currentDev = IDTechComm.currentComm("");
      string ip = IDT_Device._ip;
      int lineNumOffset = 0;
      string raw = Encoding.UTF8.GetString(firmwareFile);
      // Splits on both line-ending styles so that firmware files with either one parse the same
      // way.
      string[] resSplit = raw.Split(new string[] { "\n", "\r\n" }, StringSplitOptions.None);
      for (int i = 0; i < resSplit.Length; ++i)
      {
        if (resSplit[i].StartsWith("DATA"))
        {
          ++lineNumOffset;
        }
      }
      bool doStuff = false;
      int offArrPos = 0;
      // With no DATA lines, the file is read as RECORD lines: doStuff is set and offArrPos -2
      // moves the length field from bytes 2 and 3 to bytes 4 and 5.
      if (lineNumOffset == 0)
      {
        for (int i = 0; i < resSplit.Length; ++i)
        {
          if (resSplit[i].StartsWith("RECORD"))
          {
            ++lineNumOffset;
          }
        }
        if (lineNumOffset > 0)
        {
          doStuff = true;
          offArrPos = -2;
        }
      }
      if (lineNumOffset == 0)//NO RECORDS OR DATA
      {
        if (currentDev != null)
        {
          currentDev.firmwareUpdate = false;
        }
        IDT_Device.sendFirmwareUpdateCallback(IDT_Device._deviceType, null, RETURN_CODE.RETURN_CODE_FAIL, ip);
        return;
      }
      // send has one slot per counted DATA or RECORD line; the 5F13, 5F12 and 5F15 lines go into
      // their own arrays, and any not found stay null.
      send = new byte[lineNumOffset][]; // Sets the number of lines in send
      send13 = null;
      send12 = null;
      send15 = null;
      for (int i = 0, j = 0; i < resSplit.Length; ++i)
      {
        if (resSplit[i].StartsWith("DATA") || resSplit[i].StartsWith("RECORD"))
        {
          byte[] a = getFirmwareLineBytes(resSplit[i]);
          // j >= send.Length stops a line beyond the counted ones; this happens when DATA and
          // RECORD lines are mixed.
          if (j >= send.Length || !hasFirmwareBytes(a, 4 - offArrPos))
          {
            failFirmwareUpdateIDG(currentDev, ip);
            return;
          }
          // Big-endian length: bytes 0x01, 0x00 give 256, so send[j] gets 260 bytes, 4 more than
          // the payload.
          int commandLen = ((a[(byte)0x02 - offArrPos] << 8) + a[(byte)0x03 - offArrPos]);
          send[j] = new byte[commandLen + 4];
          if (!hasFirmwareBytes(a, doStuff ? 2 * commandLen : send[j].Length))
          {
            failFirmwareUpdateIDG(currentDev, ip);
            return;
          }
          if (doStuff)
          {
            // Copies only the odd-indexed bytes a[1], a[3], and so on into send[j] from index 4
            // on, which leaves indexes 0 to 3 zero; this needs 2 * commandLen input bytes.
            for (int srcIndex = 4, destIndex = 0; srcIndex < send[j].Length; ++destIndex)
            {
              if (destIndex % 2 != 0)
              {
                send[j][srcIndex++] = a[destIndex];
              }
            }
          }
          else
          {
            // In DATA form the line already holds the full frame of commandLen + 4 bytes, so it is
            // copied as is.
            Array.Copy(a, send[j], send[j].Length);
          }
          ++j;
        }
        else if (resSplit[i].StartsWith("5F13") || resSplit[i].StartsWith("BFEC13000D000C"))
        {
          byte[] ta = getFirmwareLineBytes(resSplit[i]);
          if (!hasFirmwareBytes(ta, 4 - offArrPos))
          {
            failFirmwareUpdateIDG(currentDev, ip);
            return;
          }
          send13 = new byte[ta[(byte)0x02 - offArrPos] * 256 + ta[(byte)0x03 - offArrPos] + 4];
          if (!hasFirmwareBytes(ta, doStuff ? 2 * (send13.Length - 4) : send13.Length))
          {
            failFirmwareUpdateIDG(currentDev, ip);
            return;
          }
          if (doStuff)
          {
            for (int srcIndex = 4, destIndex = 0; srcIndex < send13.Length; ++destIndex)
            {
              if (destIndex % 2 != 0)
              {
                send13[srcIndex++] = ta[destIndex];
              }
            }
          }
          else
          {
            Array.Copy(ta, send13, send13.Length);
          }
        }
        else if (resSplit[i].StartsWith("5F12") || resSplit[i].StartsWith("BFEC12000E000D"))
        {
          byte[] t12 = getFirmwareLineBytes(resSplit[i]);
          if (!hasFirmwareBytes(t12, 4 - offArrPos))
          {
            failFirmwareUpdateIDG(currentDev, ip);
            return;
          }
          send12 = new byte[t12[(byte)0x02 - offArrPos] * 256 + t12[(byte)0x03 - offArrPos] + 4];
          if (!hasFirmwareBytes(t12, 2 - offArrPos + send12.Length - 4))
          {
            failFirmwareUpdateIDG(currentDev, ip);
            return;
          }
          // Copies the declared length of bytes, starting at the length field's own index, into
          // send12 after four leading zero bytes.
          Array.Copy(t12, 2 - offArrPos, send12, 4, send12.Length - 4);
        }
        else if (resSplit[i].StartsWith("5F15") || resSplit[i].StartsWith("BFEC1500"))
        {
          byte[] t15 = getFirmwareLineBytes(resSplit[i]);
          if (!hasFirmwareBytes(t15, 4 - offArrPos))
          {
            failFirmwareUpdateIDG(currentDev, ip);
            return;
          }
          send15 = new byte[t15[2 - offArrPos] * 256 + t15[3 - offArrPos] + 4];
          if (!hasFirmwareBytes(t15, 2 - offArrPos + send15.Length - 4))
          {
            failFirmwareUpdateIDG(currentDev, ip);
            return;
          }
          Array.Copy(t15, 2 - offArrPos, send15, 4, send15.Length - 4);
        }
      }
      byte[] response = null;
      RETURN_CODE returnCode;
      // The callback reports RETURN_CODE_NO_RESPONSE_DATA before the A126 command is sent.
      IDT_Device.sendFirmwareUpdateCallback(IDT_Device._deviceType, null, RETURN_CODE.RETURN_CODE_NO_RESPONSE_DATA, IDT_Device._ip);
      returnCode = currentDev.executeCommand(Common.getByteArray("A126"), ref response, false, 5000);
      // A nonzero status byte becomes 0x1000 plus byte 3: byte 3 of 0x05 gives 0x1005.
      if (response != null && response.Length > 3 && returnCode == RETURN_CODE.RETURN_CODE_DO_SUCCESS && response[2] != 0)
      {
        returnCode = (RETURN_CODE)(response[3] + 4096);
      }
      if (returnCode == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
      {
        Common.pause(3000);
        // A USB HID connection closes all devices and discovers them again after the three-second
        // pause.
        if (IDT_Device._connectionType == IDT_Device.connectionType_t.CONNECTION_USB_HID)
        {
          IDTechSDK.Profile.closeAllDevices();
          IDTechSDK.Profile.discoverDevice();
        }
      }
      else
      {
        IDT_Device.sendFirmwareUpdateCallback(IDT_Device._deviceType, null, returnCode, ip);
        return;
      }
      // The method returns right away; the worker waits 15 seconds and then calls
      // updateFirmwareIDGResume, which uses the send arrays filled above.
      BackgroundWorker flashRespawn = new BackgroundWorker();
      flashRespawn.DoWork += (object e, DoWorkEventArgs x) =>
      {
        Thread.Sleep(TimeSpan.FromSeconds(15));
        updateFirmwareIDGResume();
      };
      flashRespawn.RunWorkerAsync();
    }
  }
}
