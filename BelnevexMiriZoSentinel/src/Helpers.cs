/*
 * Converts strings to and from Windows DPAPI-protected Base64 text, and to and from SecureString.
 * ProtectString encodes the text as UTF-8, encrypts it with ProtectedData and Base64-encodes the
 * result. UnprotectString undoes those steps in reverse order and succeeds only with the same
 * entropy and scope that were used to protect. The attribute class accepts a string but stores
 * nothing.
 */
using System;
using System.Security;

namespace Belnevex.MiriZo.Sentinel
{
    /// <summary>
    /// Class AssemblyInfoAttribute.
    /// Implements the <see cref="System.Attribute" />
    /// </summary>
    /// <seealso cref="System.Attribute" />
    class AssemblyInfoAttribute : Attribute
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AssemblyInfoAttribute"/> class.
        /// </summary>
        /// <param name="str">The string.</param>
        public AssemblyInfoAttribute(string str)
        {

        }
    }

    public static class DpapiStringExtensions
    {
        public static string ProtectString(this string source, string optionalEntropy = null, System.Security.Cryptography.DataProtectionScope scope = System.Security.Cryptography.DataProtectionScope.CurrentUser)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
            byte[] rgbData = System.Text.Encoding.UTF8.GetBytes(source);
            // Null and empty entropy both become null, so the two are interchangeable here;
            // UnprotectString applies the same rule, so a string protected with one can be
            // unprotected with the other.
            byte[] rgbOptionalEntropy = string.IsNullOrEmpty(optionalEntropy) ? null : System.Text.Encoding.UTF8.GetBytes(optionalEntropy);

            return Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(rgbData, rgbOptionalEntropy, scope));
        }

        public static string UnprotectString(this string source, string optionalEntropy = null, System.Security.Cryptography.DataProtectionScope scope = System.Security.Cryptography.DataProtectionScope.CurrentUser)
        {
            if (source == null)
            {
                throw new System.ArgumentNullException("source");
            }
            // Input that is not valid Base64 throws FormatException here. Data protected with a
            // different entropy, scope or user makes Unprotect throw CryptographicException.
            byte[] rgbData = Convert.FromBase64String(source);
            byte[] rgbOptionalEntropy = string.IsNullOrEmpty(optionalEntropy) ? null : System.Text.Encoding.UTF8.GetBytes(optionalEntropy);
            byte[] roundtripData = System.Security.Cryptography.ProtectedData.Unprotect(rgbData, rgbOptionalEntropy, scope);

            return System.Text.Encoding.UTF8.GetString(roundtripData);
        }

        public static SecureString ToSecureString(this string source)
        {
            var secureString = new SecureString();
            // Appends each character in order, so an empty string yields an empty SecureString.
            foreach (char c in source)
            {
                secureString.AppendChar(c);
            }

            return secureString;
        }

        public static string ToInsecureString(this SecureString source)
        {
            IntPtr ptr = System.Runtime.InteropServices.Marshal.SecureStringToBSTR(source);
            try
            {
                return System.Runtime.InteropServices.Marshal.PtrToStringBSTR(ptr);
            }
            finally
            {
                // Zeroes the unmanaged BSTR before freeing it, and does so even if the copy
                // throws; the returned managed string is a separate copy and is unaffected.
                System.Runtime.InteropServices.Marshal.ZeroFreeBSTR(ptr);
            }
        }
    }
}
