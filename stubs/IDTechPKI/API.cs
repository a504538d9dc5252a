// Stand-in replacement for the IDTechPKI helper library: the PKI key-injection exchange with the key-injection server.
using System;
using System.Collections.Generic;

namespace IDTechPKI
{
    // Transaction IDs the server gives instead of a real one: the injection failed, or was already done.
    public enum RKITransactionStatus { RKI_Fail, RKI_Processed }

    public static class API
    {
        // Sends the reader's serial number and certificate to the server (PKIWeb.Server.Url); the reply's
        // "transactionID" and "output" fields come back through the ref parameters.
        public static bool ProcessRKIPKI(Enum protocol, string serialNumber, byte[] rootCert, ref string transactionID, ref string output)
        {
            return ProcessRKIPKI2(protocol, serialNumber, rootCert, null, ref transactionID, ref output);
        }

        public static bool ProcessRKIPKI2(Enum protocol, string serialNumber, byte[] rootCert, byte[] intermediateCert, ref string transactionID, ref string output)
        {
            Dictionary<string, string> request = new Dictionary<string, string>
            {
                { "protocol", protocol.ToString() },
                { "serialNumber", serialNumber },
                { "rootCert", Convert.ToHexString(rootCert) },
                { "intermediateCert", intermediateCert == null ? "" : Convert.ToHexString(intermediateCert) }
            };
            string reply = RKIWeb.json.RKI.Post(PKIWeb.Server.Url, request);
            transactionID = RKIWeb.json.RKI.Value(reply, "transactionID") ?? RKITransactionStatus.RKI_Fail.ToString();
            output = RKIWeb.json.RKI.Value(reply, "output") ?? "";
            return transactionID != RKITransactionStatus.RKI_Fail.ToString() && transactionID != RKITransactionStatus.RKI_Processed.ToString();
        }
    }
}
