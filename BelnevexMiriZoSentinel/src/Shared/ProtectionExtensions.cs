using System.Security.Cryptography;

namespace Belnevex.MiriZo.Sentinel.Shared
{
    /// <summary>
    /// The settings' names for the DPAPI string protection of <see cref="DpapiStringExtensions"/>,
    /// which does the work.
    /// </summary>
    public static class ProtectionExtensions
    {
        public static string Protect(this string source, string optionalEntropy, DataProtectionScope scope)
        {
            return source.ProtectString(optionalEntropy, scope);
        }

        public static string Unprotect(this string source, string optionalEntropy, DataProtectionScope scope)
        {
            return source.UnprotectString(optionalEntropy, scope);
        }
    }
}
