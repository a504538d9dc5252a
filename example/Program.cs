// The library's start: connects to the reader at the address on the command line ("host:port") and
// runs a few jobs, printing each result. Try it against the reader stand-in (see README.md).
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using IDTechSDK;
using No_lcd;

static class Program
{
    static int Main(string[] args)
    {
        string address = args.Length > 0 ? args[0] : "127.0.0.1:10000";
        if (!IDT_Device.SharedController.ip_connectToSocket(address, false, 5000, IDT_DEVICE_Types.IDT_DEVICE_NEO2, DEVICE_PROTOCOL_Types.PROTOCOL_P2))
        {
            Console.WriteLine("cannot connect to " + address);
            return 1;
        }
        Console.WriteLine("connected to " + address);

        Console.WriteLine("lcd_displayMessage: " + IDTech_lcd.lcd_displayMessage(1, "Hello"));

        bool backlight = false;
        RETURN_CODE rt = IDTech_lcd.lcd_getBacklightStatus(ref backlight);
        Console.WriteLine("lcd_getBacklightStatus: " + rt + ", backlight " + (backlight ? "on" : "off"));

        byte count = 0;
        Dictionary<ushort, string> screens = null;
        rt = IDTech_lcd.lcd_getAllScreens(ref count, ref screens, "");
        Console.WriteLine("lcd_getAllScreens: " + rt + ", " + count + " screens");
        if (screens != null)
            foreach (KeyValuePair<ushort, string> screen in screens) Console.WriteLine("  screen " + screen.Key + ": " + screen.Value);
        return 0;
    }
}
