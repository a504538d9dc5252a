// The library's start: connects to the reader at the address on the command line ("host:port") and
// runs a few jobs, printing each result. Try it against the reader stand-in (see README.md).
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using IDTechSDK;
using No_lcd;
using Sollavio;

static class Program
{
    static int Main(string[] args)
    {
        string address = args.Length > 0 ? args[0] : "127.0.0.1:10000";
        // Set by the callback and waited on before the key-injection step, so the program pauses
        // for up to ten seconds until the reader reports something.
        ManualResetEventSlim swiped = new ManualResetEventSlim();
        // Registered before connecting, so a message the reader sends right after the link comes
        // up already has somewhere to go. card is null for callbacks without card data, which is
        // why the print checks it.
        IDT_Device.setCallback((state, data, card, emv, code, ip) =>
        {
            Console.WriteLine("callback: " + state + ", " + code + (card == null ? "" : ", track1 " + card.msr_track1 + ", track2 " + card.msr_track2));
            swiped.Set();
        });
        // Asks for a NEO2 that speaks P2 (2, the ViVOpay frames). If this fails, the program exits
        // with code 1 before any job runs.
        if (!IDT_Device.SharedController.ip_connectToSocket(address, false, 5000, IDT_DEVICE_Types.IDT_DEVICE_NEO2, DEVICE_PROTOCOL_Types.PROTOCOL_P2))
        {
            Console.WriteLine("cannot connect to " + address);
            return 1;
        }
        Console.WriteLine("connected to " + address);

        Console.WriteLine("lcd_displayMessage: " + IDTech_lcd.lcd_displayMessage(1, "Hello"));

        bool backlight = false;
        // The flag is filled through ref and printed whatever rt says, so it reads off unless the
        // call set it.
        RETURN_CODE rt = IDTech_lcd.lcd_getBacklightStatus(ref backlight);
        Console.WriteLine("lcd_getBacklightStatus: " + rt + ", backlight " + (backlight ? "on" : "off"));

        byte count = 0;
        Dictionary<ushort, string> screens = null;
        // screens may come back null, which the loop below checks for.
        rt = IDTech_lcd.lcd_getAllScreens(ref count, ref screens, "");
        Console.WriteLine("lcd_getAllScreens: " + rt + ", " + count + " screens");
        if (screens != null)
            foreach (KeyValuePair<ushort, string> screen in screens) Console.WriteLine("  screen " + screen.Key + ": " + screen.Value);

        string version = null;
        Console.WriteLine("device_getFirmwareVersion: " + IDTech_device.device_getFirmwareVersion(ref version) + ", " + version);
        byte[] clock = null;
        rt = IDTech_device.device_getDateTime(ref clock);
        // The clock comes back as bytes, shown as ASCII with trailing NUL bytes cut off.
        Console.WriteLine("device_getDateTime: " + rt + (clock == null ? "" : ", " + Encoding.ASCII.GetString(clock).TrimEnd('\0')));
        Console.WriteLine("device_setDateTime: " + IDTech_device.device_setDateTime());
        Console.WriteLine("device_pingDevice: " + IDTech_device.device_pingDevice());

        Console.WriteLine("waiting for a card swipe...");
        // Any callback sets the event, so a notification ends the wait just as a swipe does.
        if (!swiped.Wait(10000)) Console.WriteLine("no swipe");

        // Key injection through the server found at RKI_SERVER_URL (set it to run this job).
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("RKI_SERVER_URL")))
            Console.WriteLine("device_startRKI: " + IDTech_device.device_startRKI(false, ""));
        // Job results are only printed, so exit code 0 says only that the connection was made.
        return 0;
    }
}
