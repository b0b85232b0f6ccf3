using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace Embedded
{
    /// <summary>
    /// Reads length-prefixed UTF-16 strings from a decoded byte blob that is loaded once per
    /// AppDomain.
    /// </summary>
    internal class StringTable
    {
        internal static readonly byte[] StringData;

        static StringTable()
        {
            // The field is always null when the static constructor starts, so this branch always
            // runs.
            if (StringData == null)
            {
                string resourceName = "U2VudGluZWwuU2VydmljZVNldHRpbmdzJA==";
                byte[] resourceBytes = Convert.FromBase64String(resourceName);
                resourceName = UTF8Encoding.UTF8.GetString(resourceBytes, 0, resourceBytes.Length);
                Stream resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
                StringData = ResourceDecoder.Decode(97, resourceStream);
            }
        }
        /// <summary>
        /// Length prefix: if the top bit is clear, the length is one byte (0 to 127). The pattern
        /// 10 gives 14 bits across two bytes. The pattern 11 gives 30 bits across four bytes. For
        /// example, bytes 0x81 0x02 give a length of 258.
        /// </summary>
        internal static string ReadString(int offset)
        {
            int length_temp = 0;

            if ((StringData[offset] & 0x80) == 0)
            {
                length_temp = StringData[offset];
                offset += 1;
            }
            else if ((StringData[offset] & 0x40) == 0)
            {
                length_temp = ((StringData[offset] & ~0x80) << 8);
                length_temp |= StringData[offset + 1];
                offset += 2;
            }
            else
            {
                length_temp = ((StringData[offset] & ~0xc0) << 24);
                length_temp |= (StringData[offset + 1] << 16);
                length_temp |= (StringData[offset + 2] << 8);
                length_temp |= StringData[offset + 3];
                offset += 4;
            }
            // The length counts bytes, not characters. Zero yields an empty string.
            if (length_temp < 1)
            {
                return string.Empty;
            }

            string resultString = Encoding.Unicode.GetString(StringData, offset, length_temp);
            // Interning makes repeated reads of the same offset return a single shared instance.
            return string.Intern(resultString);
        }
    }
}
