// What a connection does with data from the reader that no command took as its reply (comm.parse):
// the reader's status after a TFTP firmware upload goes to the update that waits for it, a signature
// after lcd_captureSignature and the images of a camera capture to the application's callback, an
// LCD input event awaited after lcd_getInputEvent to the button or ten-key callback registered for
// it; anything else to the card-data parser.
using System;
using System.Text;

namespace IDTechSDK
{
    internal class ReceivedDataParser
    {
        internal void processReceivedData(IDT_DEVICE_Types type, byte[] data, IDTechComm comm)
        {
            // A TFTP firmware upload waits for the reader's status (fwResponseCode -1): byte 11 of its frame,
            // or the first byte of a message shorter than a frame.
            if (comm.fwResponseCode == -1 && data.Length > 0)
            {
                comm.fwResponseCode = data.Length > 11 ? data[11] : data[0];
                return;
            }
            if (IDT_Device.sigEvent)
            {
                IDT_Device.sigEvent = false;
                IDT_Device.sendCallback(DeviceState.SIGNATURE, data, null, null, RETURN_CODE.RETURN_CODE_DO_SUCCESS, comm.IP);
                return;
            }
            if (comm.cameraEvent)
            {
                IDT_Device.sendCallback(DeviceState.CAMERA, data, null, null, RETURN_CODE.RETURN_CODE_DO_SUCCESS, comm.IP);
                return;
            }
            if (comm.getEvent)
            {
                comm.getEvent = false;
                inputEvent(data, comm);
                return;
            }
            Alribex_parse.IDTech_parse.processReceivedData(type, data);
        }

        // No data came within the listen timeout: a signature still awaited is reported as timed out.
        internal void listenTimedOut(IDTechComm comm)
        {
            if (!IDT_Device.sigEvent) return;
            IDT_Device.sigEvent = false;
            IDT_Device.sendCallback(DeviceState.SIGNATURE, null, null, null, RETURN_CODE.SV_TIMEOUT, comm.IP);
        }

        // An input event is laid out as lcd_getInputEvent reads its reply (status at 7, error at 8; 4 later
        // in the shifted layout), followed by the event as lcd_getButtonEvent reads one: screen id (2),
        // object id (2), names' length (2), screen name NUL, object name (or the keys entered) NUL, and
        // the long-press flag as the last byte.
        static void inputEvent(byte[] data, IDTechComm comm)
        {
            int start = 15 + (data.Length > 6 && (data[2] == 0x00 || (data[2] == 0x01 && data[5] == 0x6F && data[6] == 0x6B)) ? 4 : 0);
            if (data.Length <= start) return;
            int end = Array.IndexOf(data, (byte)0, start);
            if (end < 0) end = data.Length;
            int next = end + 1 < data.Length ? Array.IndexOf(data, (byte)0, end + 1) : -1;
            if (next < 0) next = data.Length;
            string text = next > end + 1 ? Encoding.UTF8.GetString(data, end + 1, next - end - 1) : "";
            comm.inputEvent(Encoding.UTF8.GetString(data, start, end - start), text, data[data.Length - 1] == 0x01);
        }
    }
}
