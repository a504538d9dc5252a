// STAND-IN for the key-injection server, not the server: an HTTP listener on 127.0.0.1 that prints every
// request it receives (method, path with query, body) and answers each with the next reply its caller
// queued (text). It knows nothing of key injection and computes nothing; with no reply queued it answers 503.
// The library finds it through RKI_SERVER_URL (key-injection steps) and RKI_PKI_URL (PKI requests).
// Console: dotnet run --project stubs/RKIServerStandIn -- PORT REPLIES_FILE
//   REPLIES_FILE: one reply a line ("#" starts a comment).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

public class RKIServerStandIn : IDisposable
{
    public record Request(string Method, string Url, string Body);

    readonly HttpListener listener = new HttpListener();
    readonly Queue<string> replies = new Queue<string>();
    readonly List<Request> received = new List<Request>();
    public bool Echo;
    public int Port { get; }
    public string Url => "http://127.0.0.1:" + Port + "/";

    public RKIServerStandIn(int port = 0)
    {
        if (port == 0) { TcpListener free = new TcpListener(IPAddress.Loopback, 0); free.Start(); port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop(); }
        Port = port;
        listener.Prefixes.Add(Url);
        listener.Start();
        new Thread(serve) { IsBackground = true }.Start();
    }

    // Queues replies, one per request to come.
    public void Reply(params string[] text) { lock (replies) foreach (string t in text) replies.Enqueue(t); }

    // The requests received so far.
    public List<Request> Received { get { lock (received) return new List<Request>(received); } }

    public bool WaitForRequests(int count, int timeoutMs = 5000)
    {
        DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (Received.Count < count) { if (DateTime.UtcNow > end) return false; Thread.Sleep(10); }
        return true;
    }

    void serve()
    {
        try
        {
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                string body;
                using (StreamReader r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
                Request req = new Request(ctx.Request.HttpMethod, ctx.Request.RawUrl, body);
                lock (received) received.Add(req);
                if (Echo) Console.WriteLine("<- " + req.Method + " " + req.Url + (body.Length > 0 ? " " + body : ""));
                string reply = null;
                lock (replies) if (replies.Count > 0) reply = replies.Dequeue();
                if (reply == null) ctx.Response.StatusCode = 503;
                byte[] bytes = Encoding.UTF8.GetBytes(reply ?? "");
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
                if (Echo) Console.WriteLine("-> " + (reply ?? "(503, no reply queued)"));
            }
        }
        catch (Exception) { }
    }

    public void Dispose() { listener.Close(); }

    public static void Main(string[] args)
    {
        if (args.Length < 2) { Console.WriteLine("usage: RKIServerStandIn PORT REPLIES_FILE"); return; }
        using RKIServerStandIn server = new RKIServerStandIn(int.Parse(args[0])) { Echo = true };
        foreach (string raw in File.ReadAllLines(args[1]))
        {
            string line = raw.Split('#')[0].Trim();
            if (line.Length > 0) server.Reply(line);
        }
        Console.WriteLine("key-injection server stand-in listening on " + server.Url);
        Thread.Sleep(Timeout.Infinite);
    }
}
