using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Diagnostics;
using System.Threading;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Globalization;
using System.Security;

namespace Monitoring
{
    /// <summary>
    /// Turns the embedded resource stream into plain bytes, decrypting and inflating it as its flag
    /// byte requires.
    /// </summary>
    [DebuggerStepThrough]
    internal class ResourceDecryptor
    {
        private static readonly object syncRoot;

        private static readonly int decryptCapacity;

        private static readonly int inflateCapacity;

        private static readonly MemoryStream decryptBuffer;

        private static readonly MemoryStream inflateBuffer;

        private static readonly byte keyMarker;

        /// <summary>
        /// Both working buffers start empty and grow as data is written. The sentinel capacities
        /// mean "size from the input".
        /// </summary>
        static ResourceDecryptor()
        {
            decryptBuffer = null;
            inflateBuffer = null;
            decryptCapacity = int.MaxValue;
            inflateCapacity = int.MinValue;
            decryptBuffer = new MemoryStream(0);
            inflateBuffer = new MemoryStream(0);
            syncRoot = new object();
        }

        private static string GetAssemblySimpleName(Assembly assembly)
        {
            string result = assembly.FullName;
            int num = result.IndexOf(',');
            if (num >= 0)
            {
                result = result.Substring(0, num);
            }
            return result;
        }

        /// <summary>
        /// Parses the 16 hex digits after "PublicKeyToken=" into 8 bytes, most significant first.
        /// Returns null when the token is absent, is "null", or cannot be parsed.
        /// </summary>
        private static byte[] GetPublicKeyToken(Assembly assembly)
        {
            try
            {
                string fullName = assembly.FullName;
                int num = fullName.IndexOf("PublicKeyToken=");
                if (num < 0)
                {
                    num = fullName.IndexOf("publickeytoken=");
                }
                if (num < 0)
                {
                    return null;
                }
                num += 15;
                if (fullName[num] == 'n' || fullName[num] == 'N')
                {
                    return null;
                }
                string s = fullName.Substring(num, 16);
                long value = long.Parse(s, NumberStyles.HexNumber);
                byte[] bytes = BitConverter.GetBytes(value);
                // BitConverter writes in machine order, so reversing gives the byte order of the
                // hex text on little-endian hosts.
                Array.Reverse(bytes);
                return bytes;
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// The shared static buffers are reused on every call, so decoding is serialized on one
        /// lock.
        /// </summary>
        internal static byte[] ReadResourceLocked(Stream input)
        {
            object obj;
            Monitor.Enter(obj = syncRoot);
            byte[] result;
            try
            {
                result = DecodeResource(97L, input);
            }
            finally
            {
                Monitor.Exit(obj);
            }
            return result;
        }

        /// <summary>
        /// If the host forbids taking the lock, decoding goes ahead unlocked.
        /// </summary>
        internal static byte[] ReadResource(long resourceKey, Stream input)
        {
            try
            {
                return ReadResourceLocked(input);
            }
            catch (HostProtectionException)
            {
            }
            return DecodeResource(97L, input);
        }

        /// <summary>
        /// Layout: three skipped bytes, one flag byte, then for encrypted data an 8-byte IV, an
        /// 8-byte key and the ciphertext. The returned array holds only the decoded payload.
        /// </summary>
        internal static byte[] DecodeResource(long resourceKey, Stream input)
        {
            Stream stream = input;
            MemoryStream memoryStream = null;
            for (int i = 1; i < 4; i++)
            {
                input.ReadByte();
            }
            ushort flags = (ushort)input.ReadByte();
            // Flags are stored inverted: bit 2 means encrypted, bit 8 means deflated.
            flags = (ushort)(~(int)flags);
            if ((flags & 2) != 0)
            {
                DESCryptoServiceProvider desProvider = new DESCryptoServiceProvider();
                byte[] iv = new byte[8];
                input.Read(iv, 0, 8);
                desProvider.IV = iv;
                byte[] key = new byte[8];
                input.Read(key, 0, 8);
                bool keyIsEmpty = true;
                foreach (byte b in key)
                {
                    if (b != 0)
                    {
                        keyIsEmpty = false;
                        break;
                    }
                }
                // An all-zero stored key means the assembly's public key token is used as the key.
                if (keyIsEmpty)
                {
                    key = GetPublicKeyToken(Assembly.GetExecutingAssembly());
                }
                desProvider.Key = key;
                if (decryptBuffer == null)
                {
                    if (decryptCapacity == int.MaxValue)
                    {
                        decryptBuffer.Capacity = (int)input.Length;
                    }
                    else
                    {
                        decryptBuffer.Capacity = decryptCapacity;
                    }
                }
                decryptBuffer.Position = 0L;
                using (ICryptoTransform cryptoTransform = desProvider.CreateDecryptor())
                {
                    int inputBlockSize = cryptoTransform.InputBlockSize;
                    byte[] outputBlock = new byte[cryptoTransform.OutputBlockSize];
                    byte[] inputBlock = new byte[cryptoTransform.InputBlockSize];
                    int position = (int)input.Position;
                    // Full blocks are streamed while more than one block remains; the rest goes to
                    // the final block so padding is removed.
                    while ((long)(position + inputBlockSize) < input.Length)
                    {
                        input.Read(inputBlock, 0, inputBlockSize);
                        int written = cryptoTransform.TransformBlock(inputBlock, 0, inputBlockSize, outputBlock, 0);
                        decryptBuffer.Write(outputBlock, 0, written);
                        position += inputBlockSize;
                    }
                    input.Read(inputBlock, 0, (int)(input.Length - (long)position));
                    byte[] finalBlock = cryptoTransform.TransformFinalBlock(inputBlock, 0, (int)(input.Length - (long)position));
                    decryptBuffer.Write(finalBlock, 0, finalBlock.Length);
                    stream = decryptBuffer;
                    stream.Position = 0L;
                    memoryStream = decryptBuffer;
                }
            }
            // Inflation reads the decrypted buffer when both flags are set, otherwise the raw
            // input.
            if ((flags & 8) != 0)
            {
                if (inflateBuffer == null)
                {
                    if (inflateCapacity == int.MinValue)
                    {
                        inflateBuffer.Capacity = (int)stream.Length * 2;
                    }
                    else
                    {
                        inflateBuffer.Capacity = inflateCapacity;
                    }
                }
                inflateBuffer.Position = 0L;
                DeflateStream deflateStream = new DeflateStream(stream, CompressionMode.Decompress);
                int bufferSize = 1000;
                byte[] buffer = new byte[bufferSize];
                int read;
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
            if (memoryStream != null)
            {
                return memoryStream.ToArray();
            }
            // With neither flag set, the remaining input is returned unchanged.
            byte[] rawData = new byte[input.Length - input.Position];
            input.Read(rawData, 0, rawData.Length);
            return rawData;
        }
    }
}
