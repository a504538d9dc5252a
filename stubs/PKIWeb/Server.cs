// Stand-in replacement for the PKIWeb helper library: where the PKI key-injection server is.
using System;

namespace PKIWeb
{
    public static class Server
    {
        // Address of the PKI key-injection server, from the RKI_PKI_URL environment variable (none by default).
        public static string Url { get { return Environment.GetEnvironmentVariable("RKI_PKI_URL") ?? ""; } }
    }
}
