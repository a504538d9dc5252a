// The library's link to a reader: a TCP connection to the reader's network address ("host:port"),
// one message framed by a 4-byte big-endian length in each direction, a reader thread that collects
// what the reader sends, and a listener that hands unasked data to the parser.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace IDTechSDK
{
    internal class IDTechComm
    {
        /// <summary>
        /// Port used by connect and ping when the address has no ":port" part.
        /// </summary>
        internal const int DEFAULT_PORT = 10000;
        /// <summary>
        /// Age a queued message must reach before the listener may take it, so a caller of take
        /// that arrives just after the message can still claim it as a command reply.
        /// </summary>
        const int LISTEN_GRACE_MS = 300;
        /// <summary>
        /// Guards comms and _current; each link's inbox has its own lock.
        /// </summary>
        static readonly object commsLock = new object();
        /// <summary>
        /// Open links keyed by the exact address string, so "host" and "host:10000" are separate
        /// entries.
        /// </summary>
        static readonly Dictionary<string, IDTechComm> comms = new Dictionary<string, IDTechComm>();
        /// <summary>
        /// The link last opened or reused by connect; find returns it for an empty address, and
        /// Close clears it.
        /// </summary>
        static IDTechComm _current;

        /// <summary>
        /// Shared by every link: the last reply that any exchange received.
        /// </summary>
        internal static byte[] _lastResponse = new byte[0];
        /// <summary>
        /// Used by toMs when a call passes a timeout of zero or less.
        /// </summary>
        internal static int commandTimeoutValue;
        internal static bool calcNextNGA, emvTerminate, inChangeInterface, inRKI;
        internal static int e2eStartIndex, RESPONSE_STATUS;

        readonly TcpClient client;
        readonly NetworkStream stream;
        readonly object writeLock = new object();
        /// <summary>
        /// Holds each message with its UTC arrival time, oldest first; the queue is also the
        /// monitor for closed, paused, emvPaused and waiters, and the object that readLoop, take
        /// and listenLoop wait and pulse on.
        /// </summary>
        readonly Queue<KeyValuePair<DateTime, byte[]>> inbox = new Queue<KeyValuePair<DateTime, byte[]>>();
        /// <summary>
        /// Count of threads inside take; while it is above zero the listener leaves the queue
        /// alone.
        /// </summary>
        int waiters;
        /// <summary>
        /// noReply is set by noResponse and cleared by the next exchange.
        /// </summary>
        bool closed, paused, emvPaused, noReply;
        /// <summary>
        /// Listen timeout in milliseconds; zero or less turns it off.
        /// </summary>
        internal int listenTimeoutMs;
        internal bool waitingForData, fastEMV, setEMV;
        readonly Dictionary<string, buttonCallback> buttons = new Dictionary<string, buttonCallback>();
        readonly Dictionary<string, tenKeyCallback> tenKeys = new Dictionary<string, tenKeyCallback>();
        internal readonly ReceivedDataParser parse = new ReceivedDataParser();
        /// <summary>
        /// Start of the listen-timeout window, moved forward by each reply, each message or timeout
        /// the listener handles, and by setListenTimeout.
        /// </summary>
        DateTime lastHeard = DateTime.UtcNow;

        internal string IP;
        internal IDT_DEVICE_Types deviceType;
        internal DEVICE_INTERFACE_Types connection = DEVICE_INTERFACE_Types.INTERFACE_ETHERNET;
        internal DEVICE_PROTOCOL_Types protocol;
        internal bool _waitForSecondResponse, autoPoll, burstMode, cameraEvent, captureMSR, cardSwiped, enablePassthrough,
            fileTransfer, firmwareUpdate, getEvent, hasNotifications, infirmwareUpdate, isAlternate, isPAE, isSecure, isSMKB,
            processingEMV, rkiUpdate, useSecureMag;
        internal int fwResponseCode;
        internal object msrCallback, msrDecodeErrorCallback, msrTimeoutCallback;
        internal readonly UsbLink usbDevice;
        /// <summary>
        /// Stored on IDT_Device, so every link reads and writes the same value.
        /// </summary>
        internal bool emvEvent { get { return IDT_Device.emvEvent; } set { IDT_Device.emvEvent = value; } }

        /// <summary>
        /// Both threads start at once as background threads, so they do not keep the process
        /// running; readLoop ends when the stream fails and listenLoop when closed is set.
        /// </summary>
        IDTechComm(string ip, TcpClient c)
        {
            IP = ip; client = c; stream = c.GetStream(); usbDevice = new UsbLink(this);
            new Thread(readLoop) { IsBackground = true, Name = "reader " + ip }.Start();
            new Thread(listenLoop) { IsBackground = true, Name = "listener " + ip }.Start();
        }

        // Opens the connection to ip ("host" or "host:port"), or returns the one already open.
        internal static IDTechComm connect(string ip, int timeoutMs)
        {
            lock (commsLock)
            {
                IDTechComm comm;
                // An open link under the same address is reused and made current; a closed one is
                // replaced by a new connection.
                if (comms.TryGetValue(ip, out comm) && !comm.closed) { _current = comm; return comm; }
                int colon = ip.LastIndexOf(':');
                string host = colon > 0 ? ip.Substring(0, colon) : ip;
                int port = colon > 0 ? int.Parse(ip.Substring(colon + 1)) : DEFAULT_PORT;
                TcpClient c = new TcpClient();
                try
                {
                    // Zero or negative timeouts wait 5000 ms. A timeout or connection error
                    // disposes the client and returns null, with nothing registered and _current
                    // unchanged.
                    if (!c.ConnectAsync(host, port).Wait(timeoutMs > 0 ? timeoutMs : 5000)) { c.Dispose(); return null; }
                }
                catch (Exception) { c.Dispose(); return null; }
                // Nagle's delay is turned off so small command frames leave at once.
                c.NoDelay = true;
                comm = new IDTechComm(ip, c);
                comms[ip] = comm;
                _current = comm;
                return comm;
            }
        }

        internal static IDTechComm find(string ip)
        {
            lock (commsLock)
            {
                IDTechComm comm;
                // An empty address or "singleInstance" means the current link; a closed link is
                // never returned.
                if (string.IsNullOrEmpty(ip) || ip == "singleInstance") return _current != null && !_current.closed ? _current : null;
                return comms.TryGetValue(ip, out comm) && !comm.closed ? comm : null;
            }
        }

        /// <summary>
        /// The copy is made under the lock, so callers can walk it while links open and close.
        /// </summary>
        internal static IDTechComm[] all() { lock (commsLock) { return new List<IDTechComm>(comms.Values).ToArray(); } }

        /// <summary>
        /// An empty ip means IDT_Device._ip; when that has no open link the current link is used,
        /// so a stale _ip still reaches the last reader connected.
        /// </summary>
        internal static IDTechComm currentComm(string ip = "") { return find(string.IsNullOrEmpty(ip) ? IDT_Device._ip : ip) ?? find(""); }

        internal void Close()
        {
            lock (commsLock)
            {
                IDTechComm c;
                // The entry is removed only if it still names this object, so a newer link opened
                // under the same address survives.
                if (IP != null && comms.TryGetValue(IP, out c) && c == this) comms.Remove(IP);
                if (_current == this) _current = null;
            }
            // Setting closed under the queue lock and pulsing wakes every take, which then returns
            // any message left or null, and it ends listenLoop.
            lock (inbox) { closed = true; Monitor.PulseAll(inbox); }
            // Closing the client ends the stream, so Read in readLoop fails and readLoop leaves;
            // its own call to Close then finds nothing left to remove.
            try { client.Close(); } catch (Exception) { }
        }

        /// <summary>
        /// When this link is closed, connect makes a new link object; this one stays closed, and
        /// the new one is reached through find or currentComm.
        /// </summary>
        internal bool Open() { return !closed || connect(IP, 5000) != null; }

        void readLoop()
        {
            try
            {
                byte[] head = new byte[4];
                while (readFully(head))
                {
                    // The 4 header bytes are a big-endian length, so 00 00 01 02 reads 258 bytes.
                    // A zero length enqueues an empty message.
                    byte[] msg = new byte[(head[0] << 24) | (head[1] << 16) | (head[2] << 8) | head[3]];
                    if (!readFully(msg)) break;
                    // Each message is timestamped for the listen grace, and the pulse wakes take
                    // and the listener.
                    lock (inbox) { inbox.Enqueue(new KeyValuePair<DateTime, byte[]>(DateTime.UtcNow, msg)); Monitor.PulseAll(inbox); }
                }
            }
            catch (Exception) { }
            // End of stream or any exception closes the link, which also stops the listener.
            Close();
        }

        bool readFully(byte[] buf)
        {
            // Read may return fewer bytes than asked, so it loops until the buffer is full; a
            // return of 0 means the reader closed the connection.
            for (int n = 0, r; n < buf.Length; n += r)
                if ((r = stream.Read(buf, n, buf.Length - n)) <= 0) return false;
            return true;
        }

        // Unasked data: a message that nobody waits for is handed to the parser once the listen
        // window after the last exchange has passed, unless listening is paused. While data is awaited
        // (waitForAdditionalData) and none comes for the listen timeout, the wait ends as timed out.
        void listenLoop()
        {
            while (true)
            {
                byte[] msg;
                lock (inbox)
                {
                    while (true)
                    {
                        if (closed) return;
                        // A message goes to the listener only when no take is waiting, neither
                        // pause is set and the message is at least 300 ms old.
                        if (inbox.Count > 0 && waiters == 0 && !paused && !emvPaused
                            && (DateTime.UtcNow - inbox.Peek().Key).TotalMilliseconds >= LISTEN_GRACE_MS)
                        { msg = inbox.Dequeue().Value; break; }
                        // The timeout fires only with an empty queue, no waiter, waitingForData
                        // set and a positive listenTimeoutMs. With 3000 ms and nothing heard for
                        // 3.2 s it fires, and clearing waitingForData makes it fire once.
                        if (inbox.Count == 0 && waiters == 0 && waitingForData && listenTimeoutMs > 0
                            && (DateTime.UtcNow - lastHeard).TotalMilliseconds >= listenTimeoutMs)
                        { msg = null; waitingForData = false; break; }
                        // The 50 ms wait lets the time-based checks above run again without
                        // needing a pulse.
                        Monitor.Wait(inbox, 50);
                    }
                }
                lastHeard = DateTime.UtcNow;
                // Handling runs outside the lock so the parser can call write or take on this
                // link. A message that sendDeviceLog accepts is not parsed, and exceptions are
                // dropped so the loop keeps running.
                try { if (msg == null) parse.listenTimedOut(this); else if (!IDT_Device.sendDeviceLog(msg)) parse.processReceivedData(IDT_Device.getDeviceType(), msg, this); }
                catch (Exception) { }
            }
        }

        internal bool write(byte[] data, int length)
        {
            if (data == null || closed) return false;
            // length is cut to data.Length, and the frame is that length as 4 big-endian bytes
            // followed by the data: 3 bytes go out as 00 00 00 03 and then the data.
            length = Math.Min(length, data.Length);
            byte[] frame = new byte[length + 4];
            frame[0] = (byte)(length >> 24); frame[1] = (byte)(length >> 16); frame[2] = (byte)(length >> 8); frame[3] = (byte)length;
            Array.Copy(data, 0, frame, 4, length);
            // writeLock keeps frames from two threads from interleaving on the stream; a failed
            // write returns false without closing the link.
            try { lock (writeLock) { stream.Write(frame, 0, frame.Length); } return true; }
            catch (Exception) { return false; }
        }

        // The next message from the reader, or null when none comes within timeoutMs.
        internal byte[] take(int timeoutMs)
        {
            // The deadline is fixed once, so waking early or by a pulse never lengthens the total
            // wait.
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (inbox)
            {
                // Raising waiters holds the listener off while this call waits; finally lowers it
                // again on every exit.
                waiters++;
                try
                {
                    // After close, a queued message is still returned; an empty closed link
                    // returns null at once.
                    while (inbox.Count == 0 && !closed)
                    {
                        int left = (int)(end - DateTime.UtcNow).TotalMilliseconds;
                        if (left <= 0) return null;
                        Monitor.Wait(inbox, left);
                    }
                    return inbox.Count > 0 ? inbox.Dequeue().Value : null;
                }
                finally { waiters--; }
            }
        }

        // Timeouts arrive in seconds (small numbers) or milliseconds; 0 means the default.
        static int toMs(long timeout)
        {
            // Zero or less falls back to commandTimeoutValue, itself converted, or else 5000 ms.
            // Values from 1 to 120 count as seconds, so 30 gives 30000 ms; larger values count as
            // milliseconds, so 500 stays 500, capped at int.MaxValue.
            if (timeout <= 0) return commandTimeoutValue > 0 ? toMs(commandTimeoutValue) : 5000;
            return (int)(timeout <= 120 ? timeout * 1000 : Math.Min(timeout, int.MaxValue));
        }

        RETURN_CODE exchange(byte[] command, ref byte[] response, long timeout)
        {
            if (closed) return RETURN_CODE.RETURN_CODE_DEVICE_NOT_CONNECTED;
            // noReply applies to this one exchange only and is cleared even if the write then
            // fails.
            bool awaitReply = !noReply;   // noResponse: this exchange awaits no reply
            noReply = false;
            // A null command sends nothing and only waits for the next message.
            if (command != null && !write(command, command.Length)) return RETURN_CODE.LOST_COMMUNICATION_WITH_DEVICE;
            if (!awaitReply) return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            // The reply is simply the next message in the queue; nothing matches it to the
            // command.
            byte[] reply = take(toMs(timeout));
            if (reply == null) return RETURN_CODE.RETURN_CODE_DO_TIMEOUT;
            response = reply;
            _lastResponse = reply;
            lastHeard = DateTime.UtcNow;
            return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
        }

        /// <summary>
        /// Each overload runs exchange on this link; only the int and uint timeouts reach toMs, and
        /// the others pass 0, which means the default.
        /// </summary>
        internal RETURN_CODE executeCommand(byte[] command, ref byte[] response, bool flag, int timeout) { return exchange(command, ref response, timeout); }
        internal RETURN_CODE executeCommand(byte[] command, ref byte[] response, bool flag, uint timeout) { return exchange(command, ref response, timeout); }
        internal RETURN_CODE executeCommand(byte[] command, ref byte[] response, bool flag, string ip) { return exchange(command, ref response, 0); }
        internal RETURN_CODE executeCommand(byte[] command, ref byte[] response, bool flag, ID_AUTOMATION_COMMAND automation) { return exchange(command, ref response, 0); }
        internal RETURN_CODE executeCommand(byte[] command, ref byte[] response, bool flag) { return exchange(command, ref response, 0); }
        internal RETURN_CODE insertCommand(byte[] command, ref byte[] response, bool flag) { return exchange(command, ref response, 0); }

        static RETURN_CODE send(byte[] command, ref byte[] response, long timeout, string ip)
        {
            // The link is chosen by currentComm, so an empty ip means IDT_Device._ip or else the
            // current link.
            IDTechComm comm = currentComm(ip);
            if (comm == null) return RETURN_CODE.RETURN_CODE_DEVICE_NOT_CONNECTED;
            return comm.exchange(command, ref response, timeout);
        }

        internal static RETURN_CODE sendCommand(byte[] command, ref byte[] response, bool flag, long timeout, string ip) { return send(command, ref response, timeout, ip); }
        internal static RETURN_CODE sendCommand(byte[] command, ref byte[] response, bool flag, int timeout) { return send(command, ref response, timeout, ""); }
        internal static RETURN_CODE sendCommand(byte[] command, ref byte[] response, bool flag, string ip) { return send(command, ref response, 0, ip); }
        internal static RETURN_CODE sendCommand(byte[] command, ref byte[] response, bool flag) { return send(command, ref response, 0, ""); }
        internal static RETURN_CODE sendCommandKIII(byte[] command, ref byte[] response, bool flag, int timeout) { return send(command, ref response, timeout, ""); }

        // Special commands: command byte, sub-command and data travel as one frame through grsiP2Command.
        internal static RETURN_CODE sendCommand(int command, int subCommand, byte[] data, out DEVICE_RESPONSE deviceResponse, out byte[] response, int timeout, COMMTYPE type, string ip)
        {
            // The reader's reply is returned in response; deviceResponse is a new default object.
            response = new byte[0];
            RETURN_CODE rt = send(Common.grsiP2Command(command, subCommand, data), ref response, timeout, ip);
            deviceResponse = new DEVICE_RESPONSE();
            return rt;
        }

        // Further frames of a reply that comes in several parts; an empty array when no more come.
        internal static RETURN_CODE readAdditionalData(ref byte[] response, int timeout)
        {
            IDTechComm comm = currentComm("");
            // With no open link, or nothing within the timeout, the result is an empty array and
            // RETURN_CODE_DO_TIMEOUT.
            byte[] more = comm == null ? null : comm.take(toMs(timeout));
            response = more ?? new byte[0];
            return more == null ? RETURN_CODE.RETURN_CODE_DO_TIMEOUT : RETURN_CODE.RETURN_CODE_DO_SUCCESS;
        }

        internal uint serial_Read(ref byte[] buffer, int length)
        {
            // Waits the default time from toMs(0); buffer is replaced by the whole message and its
            // length is returned, or 0 when none came.
            byte[] msg = take(toMs(0));
            if (msg == null) return 0;
            buffer = msg;
            return (uint)msg.Length;
        }
        internal bool serial_Write(byte[] data, int length) { return write(data, length); }
        /// <summary>
        /// Returns data.Length on success, and 0 on failure or null data.
        /// </summary>
        internal uint usb_com_Write(byte[] data) { return write(data, data == null ? 0 : data.Length) ? (uint)data.Length : 0; }
        internal bool usb_read(ref byte[] buffer, int timeout, bool flag)
        {
            // timeout is used directly as milliseconds, without toMs.
            byte[] msg = take(timeout);
            if (msg == null) return false;
            buffer = msg;
            return true;
        }
        internal bool injectEMVCommand(byte[] command) { return write(command, command == null ? 0 : command.Length); }

        // The reader link as the USB firmware path uses it: each Write of the stream is one message.
        internal class UsbLink
        {
            internal readonly Stream _fileStream;
            readonly IDTechComm comm;
            /// <summary>
            /// The stream only writes; replies are read through ReadUSB.
            /// </summary>
            internal UsbLink(IDTechComm c) { comm = c; _fileStream = new LinkStream(c); }
            internal bool ReadUSB(ref byte[] buffer, int timeout, bool flag) { return comm.usb_read(ref buffer, timeout, flag); }
        }

        class LinkStream : Stream
        {
            readonly IDTechComm comm;
            internal LinkStream(IDTechComm c) { comm = c; }
            public override void Write(byte[] buffer, int offset, int count)
            {
                // The slice is copied because write frames from index 0; a failed write throws
                // IOException so stream users see it.
                byte[] part = new byte[count];
                Array.Copy(buffer, offset, part, 0, count);
                if (!comm.write(part, count)) throw new IOException("reader connection closed");
            }
            public override void Flush() { }
            public override bool CanRead { get { return false; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return true; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override int Read(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
        }

        /// <summary>
        /// paused and emvPaused are separate; the listener holds back while either is set, and
        /// resuming pulses so it checks again at once.
        /// </summary>
        internal void pauseListen(bool pause) { lock (inbox) { paused = pause; Monitor.PulseAll(inbox); } }
        internal void resumeListen() { pauseListen(false); }
        /// <summary>
        /// Returns true only when this call did the pausing, so a caller can tell whether it should
        /// resume.
        /// </summary>
        internal bool pauseEMVListen() { lock (inbox) { bool was = emvPaused; emvPaused = true; return !was; } }
        internal void resumeEMVListen() { lock (inbox) { emvPaused = false; Monitor.PulseAll(inbox); } }
        internal bool isListeningForEMV() { return processingEMV && !paused && !emvPaused; }

        internal IDT_DEVICE_Types getDeviceType() { return deviceType; }
        internal DEVICE_INTERFACE_Types getDeviceConnection() { return connection; }
        internal DEVICE_PROTOCOL_Types getDeviceProtocol() { return protocol; }
        internal string getIP() { return IP; }

        /// <summary>
        /// Buttons are keyed by screen name joined to object name, so "main" and "OK" give
        /// "mainOK".
        /// </summary>
        internal void addButtonToDict(string key, buttonCallback callback) { lock (buttons) { buttons[key] = callback; } }
        internal void removeButtonFromDict(string key) { lock (buttons) { buttons.Remove(key); } }
        internal void addTenKeyToDict(string key, tenKeyCallback callback) { lock (tenKeys) { tenKeys[key] = callback; } }
        internal void removeTenKeyFromDict(string key) { lock (tenKeys) { tenKeys.Remove(key); } }

        // An LCD input event: the button registered as screen + object name, else the ten-key entry
        // registered for the screen (the text is then the keys).
        internal void inputEvent(string screenName, string text, bool longPress)
        {
            buttonCallback button;
            tenKeyCallback tenKey = null;
            bool found;
            // A button entry wins, and the ten-key table is asked only when none is found.
            // Callbacks run outside the locks.
            lock (buttons) { found = buttons.TryGetValue(screenName + text, out button); }
            if (!found) lock (tenKeys) { found = tenKeys.TryGetValue(screenName, out tenKey); }
            if (button != null) button(screenName, text, longPress);
            if (tenKey != null) tenKey(screenName, text);
        }

        internal void resetStatus() { cameraEvent = false; getEvent = false; waitingForData = false; }
        internal void clearAllCallbacks() { msrCallback = msrDecodeErrorCallback = msrTimeoutCallback = null; }
        internal void c_cancelWaitForAdditionalData() { waitingForData = false; }

        // Switches the link to the reader's alternate interface; over the network link the
        // connection is re-opened and stays the same object.
        internal RETURN_CODE changeInterface(bool toPrimary)
        {
            // Only isAlternate changes here; the result says whether the link is still open.
            isAlternate = !toPrimary;
            return closed ? RETURN_CODE.RETURN_CODE_DEVICE_NOT_CONNECTED : RETURN_CODE.RETURN_CODE_DO_SUCCESS;
        }

        // Data that reached the library by another way than the listener, handed to the parser as if read.
        internal void parseData(byte[] data) { Alribex_parse.IDTech_parse.processReceivedData(IDT_Device.getDeviceType(), data); }
        // An EMV kernel callback frame (command 0x61) the parser hands on: it goes to the application as it came.
        internal bool parserEMVCallback(byte[] data) { if (data == null || data.Length == 0) return false; IDT_Device.sendCallback(DeviceState.EMV_CALLBACK, data, null, null, RETURN_CODE.RETURN_CODE_DO_SUCCESS); return true; }
        // The host's answer to a reader prompt that it should return: an acknowledgement frame (data 06).
        internal void writeARResponsePacket() { byte[] ack = Common.makeCommand(new byte[] { 0x06 }); write(ack, ack.Length); }

        /// <summary>
        /// Acts on the single link that currentComm(ip) picks, and does nothing when none is open.
        /// </summary>
        static void forEach(string ip, Action<IDTechComm> act) { IDTechComm c = currentComm(ip); if (c != null) act(c); }
        internal static void waitForAdditionalData(bool wait, string ip = "") { forEach(ip, c => c.waitingForData = true); }
        internal static void cancelWaitForAdditionalData(string ip = "") { forEach(ip, c => c.waitingForData = false); }
        internal static void cancelWaitForAdditionalDataKIII() { cancelWaitForAdditionalData(""); }
        internal static void possibleResponse(string ip) { forEach(ip, c => c.waitingForData = true); }
        /// <summary>
        /// The next exchange on that link then writes its command and returns success without
        /// waiting for a reply.
        /// </summary>
        internal static void noResponse(string ip) { forEach(ip, c => { c.waitingForData = false; c.noReply = true; }); }
        /// <summary>
        /// Also restarts the listen-timeout window, so the full time counts from now.
        /// </summary>
        internal static void setListenTimeout(int ms, string ip = "") { forEach(ip, c => { c.listenTimeoutMs = ms; c.lastHeard = DateTime.UtcNow; }); }
        internal static void setFastEMV(bool fast, string ip = "") { forEach(ip, c => c.fastEMV = fast); }
        internal static void setSetEMV(bool set, string ip) { forEach(ip, c => c.setEMV = set); }
        internal static void transactionCancel() { forEach("", c => { c.processingEMV = false; c.waitingForData = false; }); }
        /// <summary>
        /// Drops every queued message on the current link.
        /// </summary>
        internal static void forceResetUSBBus() { forEach("", c => { lock (c.inbox) { c.inbox.Clear(); } }); }
        internal static void forceResetUSBBusKIII() { forceResetUSBBus(); }

        // True when the reader at ip accepts a connection within timeoutMs.
        internal static bool ping(string ip, bool tcp, int timeoutMs)
        {
            if (string.IsNullOrEmpty(ip)) return false;
            // An address with an open link counts as reachable without a new connection.
            if (find(ip) != null) return true;
            int colon = ip.LastIndexOf(':');
            try
            {
                // The test client is disposed either way; the result is true only if the
                // connection completes within timeoutMs.
                using (TcpClient c = new TcpClient())
                    return c.ConnectAsync(colon > 0 ? ip.Substring(0, colon) : ip, colon > 0 ? int.Parse(ip.Substring(colon + 1)) : DEFAULT_PORT).Wait(timeoutMs) && c.Connected;
            }
            catch (Exception) { return false; }
        }
    }
}
