// Stand-in replacement for the RKIUtility helper library: builds key-injection commands as hex text and reads the replies.
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace RKIUtility
{
    // A command is a head (class and operation bytes) and then each field as a 2-byte little-endian length and
    // its bytes; the IDG forms carry the fields only (the caller sends class 0x27 and the operation itself).
    // A reply is a status byte (0x00 = done) and, from offset 7, fields laid out the same way.
    public class RKI
    {
        private const string KEY_CLASS = "27", SET_KEY = "B2", KEY_VERIFICATION = "C8";
        private const int REPLY_FIELDS = 7;

        // commandString holds the fields (unused slots null); operation is a letter sent as its ASCII code.
        public bool createCommandString(string[] commandString, string keyOperation, string operation, ref string command)
        {
            return build(keyOperation + Convert.ToHexString(Encoding.ASCII.GetBytes(operation)), Array.FindAll(commandString, f => f != null), ref command);
        }

        public bool cmdStringSetKey(string kn, string ap, string kb, string ka, string nonce, string sc, ref string command)
        {
            return build(KEY_CLASS + SET_KEY, new[] { kn, ap, kb, ka, nonce, sc }, ref command);
        }

        public bool cmdStringSetKeyIDG(string kn, string ap, string kb, string ka, string nonce, string sc, ref string command, ref string log)
        {
            return logged("cmdStringSetKeyIDG", build("", new[] { kn, ap, kb, ka, nonce, sc }, ref command), command, ref log);
        }

        public bool cmdStringKeyVerification(string nonce, ref string command)
        {
            return build(KEY_CLASS + KEY_VERIFICATION, new[] { nonce }, ref command);
        }

        public bool cmdStringKeyVerificationIDG(string nonce, ref string command, ref string log)
        {
            return logged("cmdStringKeyVerificationIDG", build("", new[] { nonce }, ref command), command, ref log);
        }

        public bool parseSetKeys(byte[] reply)
        {
            return reply != null && reply.Length > 0 && reply[0] == 0x00;
        }

        // Reply fields: key verification value, reader nonce, key attributes.
        public bool parseKeyVerification(byte[] reply, ref byte[] kv, ref byte[] nonce, ref byte[] ka)
        {
            if (!parseSetKeys(reply)) return false;
            byte[][] fields = new byte[3][];
            int pos = REPLY_FIELDS;
            for (int i = 0; i < fields.Length; i++)
            {
                if (pos + 2 > reply.Length) return false;
                int length = reply[pos] + reply[pos + 1] * 256;
                pos += 2;
                if (pos + length > reply.Length) return false;
                fields[i] = new byte[length];
                Array.Copy(reply, pos, fields[i], 0, length);
                pos += length;
            }
            kv = fields[0];
            nonce = fields[1];
            ka = fields[2];
            return true;
        }

        // Fields must be hex text; any other field fails the build.
        private static bool build(string head, string[] fields, ref string command)
        {
            StringBuilder text = new StringBuilder(head);
            foreach (string field in fields)
            {
                if (field == null || !Regex.IsMatch(field, "^([0-9A-Fa-f]{2})*$")) return false;
                int length = field.Length / 2;
                text.Append((length & 0xFF).ToString("X2")).Append((length >> 8).ToString("X2")).Append(field.ToUpperInvariant());
            }
            command = text.ToString();
            return true;
        }

        private static bool logged(string name, bool built, string command, ref string log)
        {
            log += built ? name + ":" + command + "\n" : "ERROR: " + name + " could not build the command\n";
            return built;
        }
    }
}
