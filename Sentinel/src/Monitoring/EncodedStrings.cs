using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Diagnostics;

namespace Monitoring
{
    /// <summary>
    /// Texts are stored as length-prefixed UTF-16 runs in one decoded byte array and addressed by
    /// byte offset.
    /// </summary>
    [DebuggerStepThrough]
    internal class EncodedStrings
    {
        internal static readonly byte[] encodedData;

        /// <summary>
        /// Decodes the embedded resource once, on first use of any text.
        /// </summary>
        static EncodedStrings()
        {
            if (encodedData == null)
            {
                string text = Encoding.UTF8.GetString(Convert.FromBase64String("U2VudGluZWwuU2VydmljZSQ="), 0, Convert.FromBase64String("U2VudGluZWwuU2VydmljZSQ=").Length);
                Stream manifestResourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(text);
                encodedData = ResourceDecryptor.ReadResource(97L, manifestResourceStream);
            }
        }

        /// <summary>
        /// The first byte sets the prefix width: high bit clear means 1 byte (0 to 127); bits 10
        /// mean 2 bytes (e.g. 0x81 0x04 gives 260); bits 11 mean 4 bytes. Length counts bytes, not
        /// characters.
        /// </summary>
        internal static string GetEncodedString(int index)
        {
            int length;
            if ((encodedData[index] & 128) == 0)
            {
                length = (int)encodedData[index];
                index++;
            }
            else if ((encodedData[index] & 64) == 0)
            {
                length = ((int)encodedData[index] & -129) << 8;
                length |= (int)encodedData[index + 1];
                index += 2;
            }
            else
            {
                length = ((int)encodedData[index] & -193) << 24;
                length |= (int)encodedData[index + 1] << 16;
                length |= (int)encodedData[index + 2] << 8;
                length |= (int)encodedData[index + 3];
                index += 4;
            }

            // A zero length yields an empty string without reading past the prefix.
            if (length < 1)
            {
                return string.Empty;
            }

            string text = Encoding.Unicode.GetString(encodedData, index, length);
            // Interning makes repeated reads of the same offset return one shared instance.
            return string.Intern(text);
        }
    }
}
