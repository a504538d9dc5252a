// STAND-IN for a card reader, not a reader: a TCP listener on 127.0.0.1 that prints every command it
// receives as hex and answers each with the next reply its caller queued (hex), and pushes an unasked
// message (card data) when told. It knows nothing of commands and computes nothing. On the link each
// message is framed by a 4-byte big-endian length, as the library's IDTechComm frames it.
// Console: dotnet run --project stubs/ReaderStandIn -- PORT REPLIES_FILE
//   REPLIES_FILE: one reply a line, hex ("|" splits a reply into several messages, "#" starts a comment);
//   a line "push HEX" is sent unasked one second after the reply before it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

public class ReaderStandIn : IDisposable
{
    readonly TcpListener listener;
    readonly Queue<string[]> replies = new Queue<string[]>();
    readonly List<byte[]> received = new List<byte[]>();
    NetworkStream stream;
    readonly object writeLock = new object();
    public bool Echo;

    public ReaderStandIn(int port = 0)
    {
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        new Thread(acceptLoop) { IsBackground = true }.Start();
    }

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;
    public string Address => "127.0.0.1:" + Port;

    // Queues replies, one per command to come; "A|B" answers one command with two messages.
    public void Reply(params string[] hex) { lock (replies) foreach (string h in hex) replies.Enqueue(new[] { h, null }); }

    // Queues a reply, then a message sent unasked one second after that reply went out.
    public void ReplyThenPush(string hex, string push) { lock (replies) replies.Enqueue(new[] { hex, push }); }

    // Sends a message that no command asked for.
    public void Push(string hex) => send(Hex(hex));

    // The commands received so far.
    public List<byte[]> Received { get { lock (received) return new List<byte[]>(received); } }

    public bool WaitForCommands(int count, int timeoutMs = 5000)
    {
        DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (Received.Count < count) { if (DateTime.UtcNow > end) return false; Thread.Sleep(10); }
        return true;
    }

    void acceptLoop()
    {
        try
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                NetworkStream s = client.GetStream();
                stream = s;
                new Thread(() => readLoop(s)) { IsBackground = true }.Start();
            }
        }
        catch (Exception) { }
    }

    void readLoop(NetworkStream s)
    {
        try
        {
            byte[] head = new byte[4];
            while (readFully(s, head))
            {
                byte[] msg = new byte[(head[0] << 24) | (head[1] << 16) | (head[2] << 8) | head[3]];
                if (!readFully(s, msg)) break;
                lock (received) received.Add(msg);
                if (Echo) Console.WriteLine("<- " + Convert.ToHexString(msg));
                string[] reply = null;
                lock (replies) if (replies.Count > 0) reply = replies.Dequeue();
                if (reply == null) continue;
                foreach (string part in reply[0].Split('|')) send(Hex(part));
                if (reply[1] != null) new Thread(() => { Thread.Sleep(1000); Push(reply[1]); }) { IsBackground = true }.Start();
            }
        }
        catch (Exception) { }
    }

    static bool readFully(NetworkStream s, byte[] buf)
    {
        for (int n = 0, r; n < buf.Length; n += r) if ((r = s.Read(buf, n, buf.Length - n)) <= 0) return false;
        return true;
    }

    void send(byte[] msg)
    {
        byte[] frame = new byte[msg.Length + 4];
        frame[0] = (byte)(msg.Length >> 24); frame[1] = (byte)(msg.Length >> 16); frame[2] = (byte)(msg.Length >> 8); frame[3] = (byte)msg.Length;
        msg.CopyTo(frame, 4);
        lock (writeLock) stream?.Write(frame, 0, frame.Length);
        if (Echo) Console.WriteLine("-> " + Convert.ToHexString(msg));
    }

    public static byte[] Hex(string hex) => Convert.FromHexString(hex.Replace(" ", "").Trim());

    public void Dispose() { listener.Stop(); stream?.Close(); }

    public static void Main(string[] args)
    {
        if (args.Length < 2) { Console.WriteLine("usage: ReaderStandIn PORT REPLIES_FILE"); return; }
        using ReaderStandIn reader = new ReaderStandIn(int.Parse(args[0])) { Echo = true };
        Console.WriteLine("reader stand-in listening on " + reader.Address);
        List<string[]> lines = new List<string[]>();
        foreach (string raw in File.ReadAllLines(args[1]))
        {
            string line = raw.Split('#')[0].Trim();
            if (line.Length == 0) continue;
            if (line.StartsWith("push ") && lines.Count > 0) lines[lines.Count - 1][1] = line.Substring(5);
            else lines.Add(new[] { line, null });
        }
        foreach (string[] l in lines) reader.ReplyThenPush(l[0], l[1]);
        Thread.Sleep(Timeout.Infinite);
    }
}
