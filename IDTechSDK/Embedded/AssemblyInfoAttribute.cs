/*
 * Loads two byte tables from manifest resources of the executing assembly the first time their
 * classes are used, then serves numbers, raw blocks and UTF-16 strings read at byte offsets in
 * them. ConstantTable and StringTable each hold a resource name as Base64 text, open that resource
 * and pass the stream to ResourceDecoder, which skips a header, reads a flag byte and, depending
 * on its bits, DES-decrypts the rest, inflates it with Deflate, or both. Both tables mark each
 * block with the same variable-width length prefix, and both decode through shared static buffers
 * guarded by one lock.
 */
using System;
using System.Linq;
using System.Text;

namespace Embedded
{
    /// <summary>
    /// Attribute whose constructor accepts a string and discards it; instances carry no data.
    /// </summary>
    class AssemblyInfoAttribute : Attribute
    {
        public AssemblyInfoAttribute(string str)
        {

        }
    }

    /// <summary>
    /// Read-only table of numeric constants and raw byte blocks, each addressed by its byte offset
    /// into the decoded resource.
    /// </summary>
    class ConstantTable
    {
        /// <summary>
        /// Filled once by the static constructor, so it is ready before any accessor below runs.
        /// </summary>
        internal static readonly byte[] data;

        internal readonly int sectionCount;

        static ConstantTable()
        {
            if (data == null)
            {
                // The resource name is kept Base64-encoded and turned back into text through UTF-8
                // before the lookup.
                string s = "VmVuZGlfZW12JQ==";
                byte[] bytes = Convert.FromBase64String(s);
                s = System.Text.Encoding.UTF8.GetString(bytes, 0, bytes.Length);
                // GetManifestResourceStream returns null when no resource has that name, and the
                // decoder then fails inside this static constructor, so the type cannot be
                // initialized.
                System.IO.Stream stream = System.Reflection.Assembly.GetExecutingAssembly().
                    GetManifestResourceStream(s);

                data = ResourceDecoder.DecodeResource(97L, stream);
            }
        }

        /// <summary>
        /// BitConverter reads in the machine's byte order; the offset must leave 4 bytes (8 for the
        /// 64-bit readers) before the end of data, or BitConverter throws.
        /// </summary>
        internal static int GetInt32(int offset)
        {
            int result = BitConverter.ToInt32(data, offset);
            return result;
        }

        internal static long GetInt64(int offset)
        {
            long result = BitConverter.ToInt64(data, offset);
            return result;
        }

        internal static float GetSingle(int offset)
        {
            float result = BitConverter.ToSingle(data, offset);
            return result;
        }

        internal static double GetDouble(int offset)
        {
            double result = BitConverter.ToDouble(data, offset);
            return result;
        }

        /// <summary>
        /// The first byte picks the prefix width: top bit clear gives a one-byte count of 0–127,
        /// top bits 10 give a 14-bit count over two bytes, and top bits 11 give a 30-bit count over
        /// four bytes. For example, 0x81 0x02 gives (0x01 &lt;&lt; 8) | 0x02 = 258 bytes, starting
        /// at offset + 2.
        /// </summary>
        internal static void CopyPrefixedBlock(Array destination,
            int offset)
        {
            int count = 0;
            if ((data[offset] & 128) == 0)
            {
                count = data[offset];
                offset++;
            }
            else if ((data[offset] & 64) == 0)
            {
                count = (data[offset] & 0x7f) << 8;
                count |= data[offset + 1];
                offset += 2;
            }
            else
            {
                count = (data[offset] & 0x3f) << 24;
                count |= data[offset + 1] << 16;
                count |= data[offset + 2] << 8;
                count |= data[offset + 3];
                offset += 4;
            }
            // A zero count leaves destination untouched.
            if (count < 1)
            {
                return;
            }
            // BlockCopy counts bytes, not elements, and writes from index 0, so destination must
            // hold at least count bytes.
            System.Buffer.BlockCopy(data, offset,
                destination, 0, count);
        }
    }

    /// <summary>
    /// Table of strings addressed by byte offset, decoded the same way as ConstantTable.
    /// </summary>
    class StringTable
    {
        internal static readonly byte[] data;

        static StringTable()
        {
            if (data == null)
            {
                string s = "VmVuZGlfZW12JA==";
                byte[] bytes = Convert.FromBase64String(s);
                s = System.Text.Encoding.UTF8.GetString(bytes, 0, bytes.Length);
                System.IO.Stream stream = System.Reflection.Assembly.GetExecutingAssembly().
                    GetManifestResourceStream(s);

                data = ResourceDecoder.DecodeResource(97L, stream);
            }
        }

        /// <summary>
        /// Uses the same length prefix as CopyPrefixedBlock; here the length counts bytes of
        /// UTF-16LE text, so a five-character string has length 10.
        /// </summary>
        internal static string GetString(int offset)
        {
            int length = 0;
            if ((data[offset] & 128) == 0)
            {
                length = data[offset];
                offset++;
            }
            else if ((data[offset] & 64) == 0)
            {
                length = (data[offset] & 0x7f) << 8;
                length |= data[offset + 1];
                offset += 2;
            }
            else
            {
                length = (data[offset] & 0x3f) << 24;
                length |= data[offset + 1] << 16;
                length |= data[offset + 2] << 8;
                length |= data[offset + 3];
                offset += 4;
            }
            if (length < 1)
            {
                return string.Empty;
            }
            // Interning makes repeated lookups of equal text return one shared string instance.
            string result = System.Text.Encoding.Unicode.GetString(data,
                offset, length);
            return string.Intern(result);
        }
    }

    /// <summary>
    /// Turns a resource stream into plain bytes, undoing optional DES encryption and Deflate
    /// compression.
    /// </summary>
    class ResourceDecoder
    {
        /// <summary>
        /// Serializes DecodeStream calls, because each call rewinds and rewrites the shared buffers
        /// below.
        /// </summary>
        private static readonly object
            syncRoot;

        /// <summary>
        /// int.MaxValue and int.MinValue act as markers meaning "size from the stream" for the two
        /// buffers.
        /// </summary>
        private static readonly int
            decryptCapacity;

        private static readonly int
            inflateCapacity;

        private static readonly System.IO.MemoryStream
            decryptBuffer = null;

        private static readonly System.IO.MemoryStream
            inflateBuffer = null;

        private static readonly byte
            sectionCount;

        /// <summary>
        /// Both buffers start with zero capacity and grow as bytes are written.
        /// </summary>
        static ResourceDecoder()
        {
            decryptCapacity = int.MaxValue;
            inflateCapacity = int.MinValue;
            decryptBuffer = new System.IO.MemoryStream(0);
            inflateBuffer = new System.IO.MemoryStream(0);
            syncRoot = new object();
        }

        /// <summary>
        /// Finds "PublicKeyToken=" in the full name, skips its 15 characters and parses the next 16
        /// hex digits as a long. On a little-endian machine GetBytes yields the low byte first, so
        /// the reverse restores text order: "0123456789abcdef" becomes 01 23 45 67 89 AB CD EF.
        /// </summary>
        private static byte[] GetPublicKeyToken(System.Reflection.Assembly assembly)
        {
            byte[] result;
            try
            {
                string fullName = assembly.FullName;
                int index = fullName.IndexOf("PublicKeyToken=");
                if (index < 0)
                {
                    index = fullName.IndexOf("publickeytoken=");
                }
                if (index < 0)
                {
                    result = null;
                }
                else
                {
                    index += 15;
                    // A value of "null" means the assembly is unsigned, so there is no token.
                    if (fullName[index] == 'n' || fullName[index] == 'N')
                    {
                        result = null;
                    }
                    else
                    {
                        string tokenText = fullName.Substring(index, 16);
                        long token = Int64.Parse(tokenText, System.Globalization.NumberStyles.HexNumber);
                        byte[] tokenBytes = BitConverter.GetBytes(token);
                        Array.Reverse(tokenBytes);
                        result = tokenBytes;
                    }
                }
            }
            catch
            {
                result = null;
            }
            return result;
        }

        internal static byte[] DecodeSynchronized(System.IO.Stream stream)
        {
            byte[] result;
            // The lock is held for the whole decode, so two callers never interleave writes to the
            // shared buffers.
            lock (syncRoot)
            {
                result = DecodeStream(97L, stream);
            }
            return result;
        }

        /// <summary>
        /// The sectionCount argument is not used; both paths pass 97L on.
        /// </summary>
        internal static byte[] DecodeResource(long
            sectionCount, System.IO.Stream stream)
        {
            byte[] result;
            try
            {
                result = DecodeSynchronized(stream);
            }
            catch
            {
                result = DecodeStream(97L, stream);
            }
            return result;
        }

        internal static byte[] DecodeStream(long
            sectionCount, object source)
        {
            System.IO.Stream stream = source as System.IO.Stream;
            System.IO.Stream baseStream = stream;
            System.IO.MemoryStream memoryStream = null;
            // Reads and discards three header bytes (i = 1, 2, 3).
            for (int i = 1; i < 4; i++)
            {
                int headerByte = stream.ReadByte();
            }
            ushort flags = (ushort)stream.ReadByte();
            // The fourth byte is stored inverted; bit value 2 marks encryption and 8 marks
            // compression. A stored 0xF5 inverts to low byte 0x0A, so both steps run.
            flags = (ushort)(~flags);
            if ((flags & 2) != 0)
            {
                System.Security.Cryptography.DESCryptoServiceProvider
                    descriptionCryptoServiceProvider =
                        new System.Security.Cryptography.DESCryptoServiceProvider();
                // The IV and the key are each 8 bytes, as DES requires, read right after the flag
                // byte.
                byte[] iv = new byte[8];
                int ivRead = stream.Read(iv, 0, 8);
                descriptionCryptoServiceProvider.IV = iv;
                byte[] key = new byte[8];
                int keyRead = stream.Read(key, 0, 8);
                bool keyIsEmpty = true;
                byte[] keyBytes = key;
                for (int index = 0; index < keyBytes.Length; index++)
                {
                    byte keyByte = keyBytes[index];
                    if (keyByte != 0)
                    {
                        keyIsEmpty = false;
                        break;
                    }
                }
                // When all eight key bytes are zero, the key comes from the assembly's public-key
                // token instead.
                if (keyIsEmpty)
                {
                    key = GetPublicKeyToken(System.Reflection.Assembly.GetExecutingAssembly());
                }
                descriptionCryptoServiceProvider.Key = key;
                if (decryptBuffer == null)
                {
                    if (decryptCapacity == int.MaxValue)
                    {
                        decryptBuffer.Capacity = (int)stream.Length;
                    }
                    else
                    {
                        decryptBuffer.Capacity = decryptCapacity;
                    }
                }
                // Rewound so this call's output starts at the front of the shared buffer.
                decryptBuffer.Position = 0L;
                int finalRead;
                {
                    System.Security.Cryptography.ICryptoTransform cryptoTransform =
                        descriptionCryptoServiceProvider.CreateDecryptor();
                    int inputBlockSize = cryptoTransform.InputBlockSize;
                    _ = cryptoTransform.OutputBlockSize;
                    byte[] outputBlock = new byte[cryptoTransform.OutputBlockSize];
                    {
                        byte[] inputBlock = new byte[cryptoTransform.InputBlockSize];
                        int position = (int)stream.Position;
                        int count;
                        // Whole blocks are fed while more than one block remains, so
                        // TransformFinalBlock receives the last 1–8 bytes and strips the padding.
                        // With a 20-byte header and 16 ciphertext bytes (length 36), one block
                        // runs at position 20, then 28 + 8 < 36 fails and the final 8 bytes go to
                        // TransformFinalBlock.
                        while (position + inputBlockSize < stream.Length)
                        {
                            stream.Read(inputBlock, 0, inputBlockSize);
                            count = cryptoTransform.TransformBlock(inputBlock, 0, inputBlockSize, outputBlock, 0);
                            decryptBuffer.Write(outputBlock, 0, count);
                            position += inputBlockSize;
                        }
                        finalRead = stream.Read(inputBlock, 0, (int)(stream.Length - (long)position));
                        byte[] finalBlock = cryptoTransform.TransformFinalBlock(inputBlock, 0, (int)(stream.Length -
                            (long)position));
                        decryptBuffer.Write(finalBlock, 0, finalBlock.Length);
                        // The decrypted bytes become the input for inflation and the result if no
                        // compression follows.
                        baseStream = decryptBuffer;
                        baseStream.Position = 0L;
                        memoryStream = decryptBuffer;
                    }
                }
            }
            int remainingRead;
            if ((flags & 8) != 0)
            {
                if (inflateBuffer == null)
                {
                    if (inflateCapacity == int.MinValue)
                    {
                        inflateBuffer.Capacity = (int)baseStream.Length * 2;
                    }
                    else
                    {
                        inflateBuffer.Capacity =
                            inflateCapacity;
                    }
                }
                inflateBuffer.Position = 0L;
                System.IO.Compression.DeflateStream deflateStream = new
                    System.IO.Compression.DeflateStream(baseStream,
                    System.IO.Compression.CompressionMode.Decompress);
                int bufferSize = 1000;
                byte[] buffer = new byte[bufferSize];
                int read;
                // Reads 1000-byte chunks and stops after the first read that returns fewer bytes
                // than that.
                do
                {
                    read = deflateStream.Read(buffer, 0, bufferSize);
                    if (read > 0)
                    {
                        inflateBuffer.Write(buffer, 0, read);
                    }
                }
                while (read >= bufferSize);
                memoryStream = inflateBuffer;
            }
            // ToArray copies the buffer, so callers do not share it with later decodes.
            if (memoryStream != null)
            {
                return memoryStream.ToArray();
            }
            // With neither flag set, the bytes after the four header bytes are returned unchanged.
            byte[] remaining = new byte[stream.Length - stream.Position];
            remainingRead = stream.Read(remaining, 0, remaining.Length);
            return remaining;
        }
    }
}
