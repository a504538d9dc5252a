// The LCD jobs of No_lcd.IDTech_lcd end to end: each test queues the replies a reader would send, laid
// out as each method reads them, and checks what the library made of them.
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using IDTechSDK;
using No_lcd;
using Xunit;

/// <summary>
/// Replies are queued in the order the calls use them, normally one per command; Reader.Received
/// then counts the commands the library sent.
/// </summary>
public class LcdTests : ReaderTest
{
    const string Ok = "000000";                       // status at [2] (lcd.3, lcd.4, lcd.5 replies)
    const string LineOk = "000000000000";             // status at [3], data from [4] (line display)
    const string AckA = "0102030405060700";           // status at [7] (lcd.cs replies), no data
    const string AckB = "00000000010000";             // command at [4], status at [5] (lcd.2 replies)
    // An input event: the reply layout of lcd_getInputEvent, then ids, names' length, "MAIN" NUL, name NUL, long-press flag.
    static string Event(string name, bool longPress) =>
        "010203040506070000" + "00010007000A" + "4D41494E00" + Convert.ToHexString(Encoding.ASCII.GetBytes(name)) + "00" + (longPress ? "01" : "00");

    /// <summary>
    /// Decodes a sent frame as ASCII after dropping start bytes at the front and end bytes at the
    /// back, so Text(frame, 14, 2) reads only the text between a 14-byte head and a 2-byte tail.
    /// </summary>
    static string Text(byte[] frame, int start, int end) => Encoding.ASCII.GetString(frame, start, frame.Length - start - end);

    /// <summary>
    /// Callbacks run off the test thread, so the test blocks up to three seconds for the signal and
    /// fails with a message if it never comes.
    /// </summary>
    static void Wait(ManualResetEventSlim done) => Assert.True(done.Wait(3000), "callback not reached");

    [Fact]
    public void ManageScreens()
    {
        ushort id = 0, cloneId = 0;
        string active = null;
        // There are five replies, one each for create, show, clone, active and destroy; create
        // reads its id 0x0105 after the status, clone reads 0x0102 after AckA's status, and the
        // BEEF bytes that trail the create and active replies are not taken into the id or the
        // name.
        Reader.Reply("0000000001" + "00" + "0105" + "BEEF", Ok, AckA + "000102", "0000000001" + "00" + "4D41494E" + "BEEF", AckB);
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_lcd.lcd_createScreen("MAIN", ref id, ""));
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_lcd.lcd_showScreen("MAIN", ""));
        // Clone reports success as SV_OK, where the other screen calls here report
        // RETURN_CODE_DO_SUCCESS.
        Assert.Equal(RETURN_CODE.SV_OK, IDTech_lcd.lcd_cloneScreen("MAIN", "COPY", ref cloneId, ""));
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_lcd.lcd_getActiveScreen(ref active, ""));
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_lcd.lcd_destroyScreen("COPY", ""));
        Assert.Equal((0x0105, 0x0102, "MAIN"), (id, cloneId, active));
        Assert.Equal(5, Reader.Received.Count);
    }

    [Fact]
    public void ListAndQueryScreensAndObjects()
    {
        byte count = 0, result = 0, found = 0;
        string name = null;
        Dictionary<ushort, string> objects = null;
        List<string> items = null;
        // These are the replies for the objects list, the object-name query, the screen-name query
        // and the screen-id query; the objects list gives the names' length 0x000A as 10, which is
        // 5 bytes for id 1 with OK NUL plus 5 for id 2 with NO NUL, and the trailing BEEF is
        // ignored, while the name query carries only the NUL-ended names in 0x0006 bytes.
        Reader.Reply("00000000" + "02" + "000A" + "00014F4B00" + "00024E4F00" + "BEEF", "00000000" + "02" + "0006" + "4F4B004E4F00",
            "0000000001", "0000000001" + "4D41494E00");
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_lcd.lcd_getAllObjects("MAIN", ref count, ref objects, ""));
        Assert.Equal(new Dictionary<ushort, string> { { 1, "OK" }, { 2, "NO" } }, objects);
        // The name query writes the same count variable again, and the reply's 02 sets it to 2.
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_lcd.lcd_queryObjectbyName("MAIN", ref count, ref items, ""));
        Assert.Equal(new List<string> { "OK", "NO" }, items);
        Assert.Equal(2, count);
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_lcd.lcd_queryScreenbyName("MAIN", ref found, ""));
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_lcd.lcd_queryScreenbyID(1, ref result, ref name, ""));
        Assert.Equal((1, 1, "MAIN"), (found, result, name));
    }

    [Fact]
    public void PlaceItemsAndAButtonPressReachesItsCallback()
    {
        lcdItem button = null, item = null;
        var presses = new List<string>();
        // Each press is recorded as screen/object/long-press, so a single list shows which button
        // fired and how it was pressed.
        buttonCallback onPress = (screen, obj, longPress) => presses.Add(screen + "/" + obj + "/" + longPress);
        // item reply: status at [2], then screen id, object id, top-left x, y, bottom-right x, y (2 bytes each, low first) from [11]
        Reader.Reply(Ok + "0000000000000000" + "0100" + "0700" + "0A00" + "1400" + "6E00" + "3C00", Ok, Ok, Ok, Ok, Ok + "0000000000000000" + "0100" + "0800");
        // The coordinates in the button reply are low byte first: 0A00 is 10, 1400 is 20, 6E00 is
        // 110 and 3C00 is 60, which gives the bounds checked below; the sixth reply's 0100 0800
        // gives the added item screen 1 and object 8.
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_lcd.lcd_addButton("MAIN", "OK", 1, 0, 10, 20, "OK", ref button, onPress, ""));
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_lcd.lcd_addText("MAIN", "T", 0, 10, 80, 200, 30, 1, new byte[] { 0, 0, 0 }, "Hi", ref item, ""));
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_lcd.lcd_addImage("MAIN", "P", 0, 10, 120, "logo.png", ref item, ""));
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_lcd.lcd_addLED("MAIN", "L", 0, 10, 160, ref item, new byte[] { 0, 1, 1 }, ""));
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_lcd.lcd_addEthernet("MAIN", "E", 0, 10, 200, ref item, ""));
        // lcd_addItem with a callback registers the NO object the same way as a button, and the
        // names in the returned item come from the arguments rather than from the reply.
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_lcd.lcd_addItem("MAIN", "NO", 1, 0, 120, 20, 100, 40, 0, null, "NO", ref item, onPress));
        Assert.Equal((1, 7, 10, 20, 110, 60), (button.screenID, button.objectID, button.topLeftX, button.topLeftY, button.bottomRightX, button.bottomRightY));
        Assert.Equal(("MAIN", "NO", 8), (item.screenName, item.objectName, item.objectID));

        // Event("OK", true) names screen MAIN, object OK and long-press 01, so only the callback
        // registered for that pair runs, and it runs once.
        Reader.Reply(Event("OK", true));
        Assert.Equal(RETURN_CODE.SV_OK, IDTech_lcd.lcd_getInputEvent(10));
        Assert.Equal(new[] { "MAIN/OK/True" }, presses);
        // Six add calls and one event poll send seven commands.
        Assert.Equal(7, Reader.Received.Count);
    }

    [Fact]
    public void ChangeAndRemoveItems()
    {
        lcdItem item = null;
        bool pressed = false;
        // The five Ok replies answer the add, the label, colour and position updates, and the
        // remove, in that order; the last reply is an event for the button that has been removed.
        Reader.Reply(Ok, Ok, Ok, Ok, Ok, Event("OK", false));
        IDTech_lcd.lcd_addButton("MAIN", "OK", 1, 0, 10, 20, "OK", ref item, (s, o, l) => pressed = true, "");
        // The update and remove calls report RETURN_CODE_OK, not the DO_SUCCESS that the add calls
        // return.
        Assert.Equal(RETURN_CODE.RETURN_CODE_OK, IDTech_lcd.lcd_updateLabel("MAIN", "OK", "Yes"));
        Assert.Equal(RETURN_CODE.RETURN_CODE_OK, IDTech_lcd.lcd_updateColor("MAIN", "OK", new byte[] { 0, 255, 0, 0 }));
        Assert.Equal(RETURN_CODE.RETURN_CODE_OK, IDTech_lcd.lcd_updatePosition("MAIN", "OK", 1, 40, 60));
        Assert.Equal(RETURN_CODE.RETURN_CODE_OK, IDTech_lcd.lcd_removeItem("MAIN", "OK"));
        Assert.Equal(RETURN_CODE.SV_OK, IDTech_lcd.lcd_getInputEvent(10));
        Assert.False(pressed); // a removed button's callback is gone
    }

    [Fact]
    public void StoreLoadAndClearScreenLayouts()
    {
        // Store reports RETURN_CODE_OK while load and clear report DO_SUCCESS; each sends exactly
        // one command.
        Reader.Reply(Ok, Ok, Ok);
        Assert.Equal(RETURN_CODE.RETURN_CODE_OK, IDTech_lcd.lcd_storeScreenInfo());
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_lcd.lcd_loadScreenInfo());
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_lcd.lcd_clearScreenInfo(""));
        Assert.Equal(3, Reader.Received.Count);
    }

    [Fact]
    public void UserInputReachesTheApplication()
    {
        lcdItem item = null;
        string keys = null;
        byte[] signature = null;
        RETURN_CODE sigCode = RETURN_CODE.FAIL;
        var keyed = new ManualResetEventSlim();
        var signed = new ManualResetEventSlim();
        // Signature results come through the device callback instead of a return value, so the
        // handler keeps the data and code and then releases the waiting test.
        IDT_Device.setCallback((state, data, card, emv, code, ip) => { if (state == DeviceState.SIGNATURE) { signature = data; sigCode = code; signed.Set(); } });

        // Ok answers lcd_addItem and AckA answers the event poll; the key entry arrives later
        // without any command.
        Reader.Reply(Ok, AckA);
        // The last argument is a key callback, which is handed the screen name and the entered
        // text instead of a press.
        IDTech_lcd.lcd_addItem("MAIN", "PIN", 1, 0, 10, 20, 100, 40, 0, null, "PIN", ref item, null, "", (s, k) => { keys = s + ":" + k; keyed.Set(); });
        Assert.Equal(RETURN_CODE.SV_OK, IDTech_lcd.lcd_getInputEvent(10));
        // Pushed data is unsolicited and is handled on another thread, which is why the test waits
        // before reading keys.
        Reader.Push(Event("1234", false));
        Wait(keyed);
        Assert.Equal("MAIN:1234", keys);

        // The replies answer the poll, the clear of input events and the signature capture, in
        // that order.
        Reader.Reply(AckA, AckA, "00");
        Assert.Equal(RETURN_CODE.SV_OK, IDTech_lcd.lcd_getInputEvent(10));   // no press follows
        Assert.Equal(RETURN_CODE.SV_OK, IDTech_lcd.lcd_clearInputEvents());
        // The capture call returns SV_PENDING straight away, and the signature bytes reach the
        // device callback afterwards with DO_SUCCESS.
        Assert.Equal(RETURN_CODE.SV_PENDING, IDTech_lcd.lcd_captureSignature(30, 1));
        Reader.Push("5349474E");
        Wait(signed);
        Assert.Equal(("5349474E", RETURN_CODE.RETURN_CODE_DO_SUCCESS), (Convert.ToHexString(signature), sigCode));
        signed.Reset();
        // Only the capture's acknowledgement is queued, so no signature data ever follows this
        // request.
        Reader.Reply("00");
        Assert.Equal(RETURN_CODE.SV_PENDING, IDTech_lcd.lcd_captureSignature(1, 1));
        Wait(signed);   // nothing signed: the wait ends a second past the time asked for
        Assert.Equal(RETURN_CODE.SV_TIMEOUT, sigCode);

        ushort screenId = 0, objectId = 0;
        string screen = null, obj = null;
        bool longPress = false;
        // last button: length (2), status, screen id, object id, names' length, "MAIN" NUL, "OK" NUL, long-press flag
        Reader.Reply("0014" + "00" + "0101" + "0007" + "0008" + "4D41494E00" + "4F4B00" + "01");
        // Here 0x0014 is the reply length, 0x0007 is the object id, and the names' length 0x0008
        // covers MAIN NUL (5 bytes) and OK NUL (3 bytes).
        Assert.Equal(RETURN_CODE.RETURN_CODE_OK, IDTech_lcd.lcd_getButtonEvent(ref screenId, ref objectId, ref screen, ref obj, ref longPress));
        Assert.Equal((0x0101, 7, "MAIN", "OK", true), (screenId, objectId, screen, obj, longPress));
    }

    [Fact]
    public void ImagesAndSlideShowReachTheReader()
    {
        // The replies go, in order, to the display image, the slide show, the background image and
        // the screen saver.
        Reader.Reply("0100", "0100", "00000000", AckA);
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_lcd.lcd_setDisplayImage("logo.png", 10, 20, 0, false, true));
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_lcd.lcd_startSlideShow("a.png;b.png", 0, 0, 1, true, true, false, 3, 2, false));
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_lcd.lcd_setBackgroundImage("bg.txt", true));
        Assert.Equal(RETURN_CODE.SV_OK, IDTech_lcd.lcd_startScreenSaver("saver", ""));
        // Bytes 10 and 11 of each sent frame set the two commands apart: 10 01 for the image and
        // 10 02 for the slide show.
        Assert.Equal(new byte[] { 0x10, 0x01 }, Command(0)[10..12]);
        // The image parameters are sent as comma-separated text ending in a comma; the third field
        // is 1 for the arguments 0, false, true.
        Assert.Equal("10,20,1,logo.png,", Text(Command(0), 14, 2));
        Assert.Equal(new byte[] { 0x10, 0x02 }, Command(1)[10..12]);
        // The third field, 16, is built by the library from the call's middle arguments, and the
        // file list goes out unchanged with its semicolon.
        Assert.Equal("0,0,16,3,2,a.png;b.png,", Text(Command(1), 14, 2));
        // The background image command is written entirely as readable text of the call with its
        // arguments, with the bool sent as 1.
        Assert.Equal("lcd_setBackgroundImage(bg.txt,1)", Text(Command(2), 0, 0));
    }

    [Fact]
    public void PlayAndStopAudio()
    {
        // Each audio call returns SV_OK on an AckA reply and sends exactly one command.
        Reader.Reply(AckA, AckA);
        Assert.Equal(RETURN_CODE.SV_OK, IDTech_lcd.lcd_playAudio("beep.wav", 1, ""));
        Assert.Equal(RETURN_CODE.SV_OK, IDTech_lcd.lcd_stopAudio(""));
        Assert.Equal(2, Reader.Received.Count);
    }

    [Fact]
    public void CameraImagesReachTheApplicationAndQrScanStarts()
    {
        byte[] image = null;
        var got = new ManualResetEventSlim();
        IDT_Device.setCallback((state, data, card, emv, code, ip) => { if (state == DeviceState.CAMERA) { image = data; got.Set(); } });
        // The three replies cover starting the scan, stopping it and starting camera capture; the
        // stop of capture gets its own reply further down.
        Reader.Reply("00000000" + "01" + "0A" + "F0", AckB, AckB);   // status 0A with F0 after it: the scan is under way
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_lcd.lcd_startScanQR(30, ""));
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_lcd.lcd_stopScanQR(""));
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_lcd.lcd_startCameraCapture(30, ""));
        // Data pushed with no command reaches the device callback in the CAMERA state as raw
        // bytes.
        Reader.Push("FFD8FFD9");
        Wait(got);
        Assert.Equal("FFD8FFD9", Convert.ToHexString(image));
        Reader.Reply(AckB);
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_lcd.lcd_stopCameraCapture(""));
    }

    [Fact]
    public void TextLinesAndPrompts()
    {
        // There are five replies for four calls: the first differs from LineOk by the 01 at [4],
        // and lcd_clearDisplay answers it by sending its command a second time, which uses up the
        // first LineOk.
        Reader.Reply("000000000100", LineOk, LineOk, LineOk, LineOk);
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_lcd.lcd_clearDisplay(1));
        Assert.Equal(Command(0), Command(1));   // the reader asked for the clear again: the command is sent again
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_lcd.lcd_clearAllLines());
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_lcd.lcd_savePrompt(1, "Insert card"));
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_lcd.lcd_displayPrompt(1, 0));
        Assert.Equal(5, Reader.Received.Count);
    }

    [Fact]
    public void DisplayModeAndLook()
    {
        // Four calls use five replies because the colour call takes two of them.
        Reader.Reply(AckA, "00000000", LineOk, "00000000", LineOk);
        Assert.Equal(RETURN_CODE.SV_OK, IDTech_lcd.lcd_customDisplayMode(true));
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_lcd.lcd_setForeBackColor(new byte[] { 0, 0, 0 }, new byte[] { 255, 255, 255 }));
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_lcd.lcd_resetInitialState());
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_lcd.lcd_enableBacklight(true));
        Assert.Equal(5, Reader.Received.Count);   // setting the colours clears line 1
    }

    [Fact]
    public void DllVersionNamesTheLibrary() => Assert.Equal("IDTechSDK .NET v1.0.0.0", IDTech_lcd.DLL_Version());

    [Fact]
    public void InputMistakesReachNoReader()
    {
        lcdItem item = null;
        byte count = 0;
        Dictionary<ushort, string> objects = null;
        // Each mistake is refused before anything is sent; the same empty screen name gives a
        // different code from showScreen and from getAllObjects, x = 801 is refused where 10 is
        // accepted, and a 2-byte LED colour is refused where 3 bytes are accepted.
        Assert.Equal(RETURN_CODE.NO_LCD_SCREEN_SPECIFIED, IDTech_lcd.lcd_showScreen("", ""));
        Assert.Equal(RETURN_CODE.LCD_SCREEN_NAME_ERROR, IDTech_lcd.lcd_getAllObjects("", ref count, ref objects, ""));
        Assert.Equal(RETURN_CODE.INVALID_LCD_X_COORDINATE, IDTech_lcd.lcd_addButton("MAIN", "OK", 1, 0, 801, 20, "OK", ref item, null, ""));
        Assert.Equal(RETURN_CODE.INVALID_LCD_LED_LEGTH, IDTech_lcd.lcd_addLED("MAIN", "L", 0, 10, 20, ref item, new byte[2], ""));
        Assert.Empty(Reader.Received);
    }

    [Fact]
    public void NonZeroStatusGivesTheReaderErrorCodeInEveryLayout()
    {
        ushort id = 0;
        // Each reply puts a non-zero byte where that call's layout expects its status, and the
        // reply sets the low byte of 0x03xx: for clone, 0A at [7] followed by 0B gives 0x030B, and
        // for show, 05 at [2] gives 0x0305.
        Reader.Reply("010203040506070A0B", "010203040506070C0D", "00000000010A00", "000005", "000701", "000000010C0D", "010B");
        Assert.Equal((RETURN_CODE)0x030B, IDTech_lcd.lcd_cloneScreen("MAIN", "COPY", ref id, ""));
        Assert.Equal((RETURN_CODE)0x030D, IDTech_lcd.lcd_clearInputEvents());
        Assert.Equal((RETURN_CODE)0x030A, IDTech_lcd.lcd_createScreen("MAIN", ref id, ""));
        Assert.Equal((RETURN_CODE)0x0305, IDTech_lcd.lcd_showScreen("MAIN", ""));
        Assert.Equal((RETURN_CODE)0x0307, IDTech_lcd.lcd_removeItem("MAIN", "OK"));
        Assert.Equal((RETURN_CODE)0x030D, IDTech_lcd.lcd_resetInitialState());
        Assert.Equal((RETURN_CODE)0x030B, IDTech_lcd.lcd_setDisplayImage("logo.png", 0, 0, 0, false, false));
    }

    [Fact]
    public void ShiftedLayoutsMoveDataWithTheStatus()
    {
        ushort screenId = 0, cloneId = 0, id = 0, objectId = 0;
        string screen = null, obj = null;
        // The flag starts as true so the test can see the reply's closing 00 flag written back as
        // false.
        bool longPress = true;
        byte count = 0;
        Dictionary<ushort, string> objects = null;
        // Lead bytes such as 6F, 9F81 and 03 at the start of a reply push the whole layout later,
        // yet the ids, the names and the 0B error code are still found after the moved status.
        Reader.Reply("6F000000" + "01" + "00000000" + "00" + "0105", "0102000405060708090A0B0000" + "0102",
            "9F81" + "14" + "00" + "0002" + "0003" + "0006" + "414200" + "434400" + "00",
            "0300000000" + "0000000002000A" + "00014F4B00" + "00024E4F00" + "BEEF", "01440000000B");
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_lcd.lcd_createScreen("MAIN", ref screenId, ""));
        Assert.Equal(RETURN_CODE.SV_OK, IDTech_lcd.lcd_cloneScreen("MAIN", "COPY", ref cloneId, ""));
        Assert.Equal(RETURN_CODE.RETURN_CODE_OK, IDTech_lcd.lcd_getButtonEvent(ref id, ref objectId, ref screen, ref obj, ref longPress));
        Assert.Equal((0x0105, 0x0102), (screenId, cloneId));
        Assert.Equal((2, 3, "AB", "CD", false), (id, objectId, screen, obj, longPress));
        Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_lcd.lcd_getAllObjects("MAIN", ref count, ref objects, ""));
        Assert.Equal(new Dictionary<ushort, string> { { 1, "OK" }, { 2, "NO" } }, objects);
        Assert.Equal((RETURN_CODE)0x030B, IDTech_lcd.lcd_setDisplayImage("logo.png", 0, 0, 0, false, false));
    }

    [Fact]
    public void LineDisplayErrorsCarryTheirCodeAfterTheMarker()
    {
        // In each failing reply a 57 byte follows the failure flag and the two bytes after it form
        // the code, so 01 57 01 02 gives 0x0102.
        Reader.Reply("00000001570102", "000000015701", "0000000001570304");
        Assert.Equal((RETURN_CODE)0x0102, IDTech_lcd.lcd_displayMessage(1, "Hi"));
        Assert.Equal((RETURN_CODE)0xFFFF, IDTech_lcd.lcd_enableBacklight(true));   // too short to carry a code
        Assert.Equal((RETURN_CODE)0x0304, IDTech_lcd.lcd_displayPrompt(1, 0));   // one byte later in this reply
    }
}
