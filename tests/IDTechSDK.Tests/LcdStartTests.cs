/*
 * Drives a few LCD calls against queued reader replies and checks the results: a line message
 * going out as one command, the backlight flag being read from a reply, screen names being parsed
 * from a list reply, and a non-zero status turning into a 0x03xx reader error.
 */
using System.Collections.Generic;
using IDTechSDK;
using No_lcd;
using Xunit;

public class LcdStartTests : ReaderTest
{
    [Fact]
    public void DisplayMessageSendsOneCommandAndSucceeds()
    {
        Reader.Reply("000000000000");
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_lcd.lcd_displayMessage(1, "Hello"));
        Assert.Single(Reader.Received);
    }

    [Fact]
    public void BacklightStatusIsReadFromTheReply()
    {
        bool on = true;
        Reader.Reply("00000000000000");
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_lcd.lcd_getBacklightStatus(ref on));
        Assert.False(on);
    }

    [Fact]
    public void AllScreensKeepEveryNameWhole()
    {
        byte count = 0;
        Dictionary<ushort, string> screens = null;
        // The reply holds the status, a count of 2, the names' length 0x000D, then a two-byte id
        // and a NUL-ended name per screen: 7 bytes for MAIN plus 6 for PAY makes 13.
        Reader.Reply("00000000 02 000D 00014D41494E00 000250415900");
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_lcd.lcd_getAllScreens(ref count, ref screens, ""));
        Assert.Equal(2, count);
        Assert.Equal(new Dictionary<ushort, string> { { 1, "MAIN" }, { 2, "PAY" } }, screens);
    }

    [Fact]
    public void NonZeroStatusGivesTheReaderErrorCode()
    {
        byte count = 0;
        Dictionary<ushort, string> screens = null;
        Reader.Reply("0000 01 05 0A");
        Assert.Equal((RETURN_CODE)0x030A, IDTech_lcd.lcd_getAllScreens(ref count, ref screens, ""));
    }
}
