using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;

namespace Embedded
{
    /// <summary>
    /// Turns a resource stream into bytes, decrypting and inflating it as its header flags require.
    /// The output buffers are static and shared, which is why the main path holds a lock.
    /// </summary>
    internal class ResourceDecoder
    {
        private static readonly object SyncRoot;
        private static readonly MemoryStream DecryptedStream;
        private static readonly MemoryStream InflatedStream;


        static ResourceDecoder()
        {
            DecryptedStream = new MemoryStream(0);
            InflatedStream = new MemoryStream(0);

            SyncRoot = new Object();
        }
        /// <summary>
        /// Parses the 16 hex digits after "PublicKeyToken=" into 8 bytes, in the order they appear
        /// in the text. It returns null if the assembly is unsigned, the token is "null", or
        /// parsing fails.
        /// </summary>
        private static byte[] GetPublicKeyToken(Assembly assembly)
        {
            try
            {
                string name = assembly.FullName;
                int i = name.IndexOf("PublicKeyToken=");
                if (i < 0)
                {
                    i = name.IndexOf("publickeytoken=");
                }

                if (i < 0) return null;
                i = i + 15;
                if (name[i] == 'n' || name[i] == 'N') return null;
                string publicKey = name.Substring(i, 16);
                long b = long.Parse(publicKey, System.Globalization.NumberStyles.HexNumber);
                byte[] bytes = BitConverter.GetBytes(b);
                // BitConverter produces little-endian bytes on the usual platforms. Reversing them
                // restores the order of the hex digits.
                Array.Reverse(bytes);
                return bytes;
            }
            catch
            {
            }

            return null;
        }
        internal static byte[] DecodeSynchronized(Stream input)
        {

            byte[] ret = null;
            lock (SyncRoot)
            {
                ret = DecodeCore(97, input);
                
            }
            return ret;
        }
        /// <summary>
        /// The seed parameter is not used. Both paths pass the same constant to DecodeCore.
        /// </summary>
        internal static byte[] Decode(long seed,
            Stream input)
        {
            try
            {
                return ResourceDecoder.DecodeSynchronized(input);
            }
            catch (HostProtectionException)
            {
                return ResourceDecoder.DecodeCore(97, input);
            }
        }
        internal static byte[] DecodeCore(long seed,
            Stream input)
        {
            
            Stream stream = input;
            MemoryStream mstream = null;
            // Skips three header bytes. The fourth byte, inverted, holds the transform flags.
            for (int i = 1; i < 4; i++)
            {
                input.ReadByte();
            }
            ushort transformFlags = (ushort)input.ReadByte();
            transformFlags = (ushort)~transformFlags;
            // Bit 0x02 means DES follows, preceded by an 8-byte IV and an 8-byte key in the
            // stream.
            if ((transformFlags & 0x0002) != 0)
            {
                DESCryptoServiceProvider des = new DESCryptoServiceProvider();
                byte[] iv = new byte[8];
                input.Read(iv, 0, 8);
                des.IV = iv;
                byte[] key = new byte[8];
                input.Read(key, 0, 8);
                bool keyIsEmpty = true;
                foreach (byte keyByte in key)
                {
                    if (keyByte != 0)
                    {
                        keyIsEmpty = false;
                        break;
                    }
                }

                // An all-zero key in the stream is replaced by this assembly's public key token.
                if (keyIsEmpty)
                {
                    key =
                        GetPublicKeyToken(Assembly.GetExecutingAssembly());
                }
                des.Key = key;
                DecryptedStream.Position = 0;
                DecryptedStream.SetLength(0);
                {
                    ICryptoTransform decryptor = des.CreateDecryptor();
                    int inputBlockSize = decryptor.InputBlockSize;
                    byte[] outputBlock = new byte[(decryptor.
                        OutputBlockSize)];
                    byte[] inputBlock = new byte[(decryptor.
                        InputBlockSize)];
                    {
                        // Position is taken from the stream, so the stream must be seekable and
                        // report its Length.
                        int position = ((int)(input.Position));
                        {
                            // Decrypts whole blocks while more than one block remains, then passes
                            // the tail of one block or less to TransformFinalBlock so padding is
                            // removed.
                            for (; position + inputBlockSize <
                                   input.Length;
                                   position += inputBlockSize)
                            {
                                input.Read(inputBlock, 0,
                                    inputBlockSize);
                                int transformed =
                                    decryptor.TransformBlock(inputBlock,
                                        0, inputBlockSize, outputBlock, 0);
                                DecryptedStream.Write(outputBlock, 0,
                                    transformed);
                            }
                            input.Read(inputBlock, 0,
                                (int)(input.Length) - position);
                            byte[] finalBlock = decryptor.TransformFinalBlock(inputBlock, 0, ((int)(input.
                                Length) - position));
                            DecryptedStream.Write(finalBlock, 0,
                                finalBlock.Length);
                            stream = DecryptedStream;
                            stream.Position = 0;
                            mstream = DecryptedStream;
                        }
                    }
                }
            }
            // Bit 0x08 means deflate. It inflates the decrypted stream if there is one, otherwise
            // the raw input.
            if ((transformFlags & 0x0008) != 0)
            {
                InflatedStream.Position = 0;
                InflatedStream.SetLength(0);
                DeflateStream inflater = new DeflateStream(stream, CompressionMode.Decompress);
                int bufferSize = 1000;
                byte[] buffer = new byte[(bufferSize)];
                int bytesRead = 0;
                do
                {
                    bytesRead = inflater.Read(buffer, 0, bufferSize);
                    if (bytesRead > 0)
                    {
                        InflatedStream.Write(buffer, 0, bytesRead);
                    }
                }
                while (bytesRead > 0);
                mstream = InflatedStream;
            }
            // The result is always a new array, even though the work buffers are shared and
            // reused. With neither flag set, the rest of the input is returned as is.
            if (mstream != null)
            {
                return mstream.ToArray();
            }
            else
            {
                byte[] temp = new byte[(input.Length - input.Position)];
                input.Read(temp, 0, temp.Length);
                return temp;
            }
        }
    }
}
