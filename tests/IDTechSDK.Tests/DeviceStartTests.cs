/*
 * Checks the IDTech_device start-up calls and the swipe callback against the scripted reader from
 * ReaderTest. Each test queues answers with Reader.Reply or pushes unasked data with Reader.Push,
 * then calls the SDK. It then checks the return code, the output and the bytes sent, which it
 * reads back with Command(n).
 */
using System;
using System.Globalization;
using System.Text;
using System.Threading;
using IDTechSDK;
using Sollavio;
using Xunit;

public class DeviceStartTests : ReaderTest
{
    [Fact]
    public void FirmwareVersionIsTheReplyText()
    {
        string version = null;
        // The last group holds the twelve ASCII bytes that come back as the version text.
        Reader.Reply("000C 00 00 000C 4E454F2076312E30312E3037");
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_device.device_getFirmwareVersion(ref version));
        Assert.Equal("NEO v1.01.07", version);
        Assert.Equal(Common.grsiP2Command((byte)GRSI_P1.OTHER, (byte)GRSI_P2.CURRENT_VERSION), Command(0));
    }

    [Fact]
    public void FirmwareVersionErrorStatusGivesTheReaderCode()
    {
        // A non-null start value shows that an error reply leaves the ref argument as it was.
        string version = "unchanged";
        Reader.Reply("000C 01 00 05 00 00000000000000000000");
        Assert.Equal((RETURN_CODE)0x0305, IDTech_device.device_getFirmwareVersion(ref version));
        Assert.Equal("unchanged", version);
    }

    [Fact]
    public void ClockIsReadAsTimeThenDate()
    {
        byte[] clock = null;
        // Two answers for the two requests, time first; the date answer ends with the status byte
        // 00.
        Reader.Reply("0000 31323A33343A3536", "0000 32362F31322F3138 00");
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_device.device_getDateTime(ref clock));
        Assert.Equal("12:34:5626/12/18", Encoding.ASCII.GetString(clock, 0, 16));
    }

    [Fact]
    public void ClockIsSetAsTimeAndDateText()
    {
        Reader.Reply("0000", "0000", "0000", "00");
        // Saved so that finally can restore it; otherwise the German culture would stay on this
        // thread for later tests.
        CultureInfo culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");   // the host writes dates as 18.12.2026
        try { Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_device.device_setDateTime()); }
        finally { CultureInfo.CurrentCulture = culture; }
        // Both texts start at byte 14 of their command; the date must use slashes even though the
        // host culture writes dots.
        string time = Encoding.ASCII.GetString(Command(0), 14, 8), date = Encoding.ASCII.GetString(Command(1), 14, 10);
        Assert.True(TimeSpan.TryParse(time, out _), time);
        Assert.Equal(DateTime.Now.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture), date);
        // A reader that answers the date with its one status byte 00 has taken it.
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_device.device_setDateTime());
    }

    [Fact]
    public void PingSucceedsOnAnAnswer()
    {
        Reader.Reply("0000");
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_device.device_pingDevice());
    }

    [Fact]
    public void SwipeReachesTheApplicationWithItsTracks()
    {
        IDTTransactionData card = null;
        ManualResetEventSlim got = new ManualResetEventSlim();
        // The callback runs on another thread, so it stores the card and sets the event that the
        // test waits on for up to five seconds.
        IDT_Device.setCallback((state, data, cardData, emv, code, ip) => { card = cardData; got.Set(); });
        Reader.Push("01000C 2542343131313131313131313131313131315E444F452F4A4F484E5E323531323130313F 3B343131313131313131313131313131313D323531323130313F");
        Assert.True(got.Wait(5000));
        Assert.Equal("%B4111111111111111^DOE/JOHN^2512101", card.msr_track1);
        Assert.Equal(";4111111111111111=2512101", card.msr_track2);
    }
}
