using System.Security;
using System.Security.Cryptography;

namespace Belnevex.MiriZo.Sentinel.ServiceSettings
{
   /// <summary>
   /// The settings' name for the DPAPI helpers of <see cref="DpapiStringExtensions"/>, which do
   /// the work.
   /// </summary>
   public static class DataProtector
   {
      public static string Protect(string source, string optionalEntropy, DataProtectionScope scope)
      {
         return source.ProtectString(optionalEntropy, scope);
      }

      public static string Unprotect(string source, string optionalEntropy, DataProtectionScope scope)
      {
         return source.UnprotectString(optionalEntropy, scope);
      }

      public static SecureString ToSecureString(string source)
      {
         return source.ToSecureString();
      }

      public static string ToUnEncryptedString(SecureString source)
      {
         return source.ToInsecureString();
      }
   }
}
