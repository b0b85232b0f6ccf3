using System.Security;
using Belnevex.MiriZo.Sentinel;

namespace EmbeddedResources
{
    /// <summary>
    /// The configurator's name for the secure string conversions of
    /// <see cref="DpapiStringExtensions"/>, which do the work.
    /// </summary>
    public static class PasswordProtector
    {
        public static string ConvertToUnsecureString(SecureString source)
        {
            return source.ToInsecureString();
        }

        public static SecureString ConvertToSecureString(string source)
        {
            return source.ToSecureString();
        }
    }
}
