using System;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using Embedded;

namespace Belnevex.MiriZo.Sentinel.ServiceSettings
{
   /// <summary>
   /// Holds the stored, encrypted form of each setting. It encrypts and decrypts only when a
   /// property is read or written, so reads reflect the last Reload plus any later sets.
   /// </summary>
   public class AppSettingsProvider : SettingsProviderBase
   {
      private readonly SettingsMaster _settingsMaster;
      private SettingRawSet _settings;

      public AppSettingsProvider()
      {
         // The base directory normally ends with a path separator. SettingsMaster appends its
         // subfolder name directly to this string.
         var homeDir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).FullName.Trim();
         _settingsMaster = new SettingsMaster(homeDir);
         // Loads the settings before any property can be read, so _settings is never null after
         // construction.
         Reload();
      }

      public string PortalUsername
      {
         get
         {
            // Blank or whitespace stored text reads as null rather than being passed to Unprotect.
            return string.IsNullOrWhiteSpace(_settings.RawPortalUsername)
               ? null
               : DataProtector.Unprotect(_settings.RawPortalUsername, null, DataProtectionScope.LocalMachine);
         }
         set
         {
            // Null, empty or whitespace input clears the stored value instead of encrypting it.
            _settings.RawPortalUsername = !string.IsNullOrWhiteSpace(value)
                                             ? DataProtector.Protect(value, null, DataProtectionScope.LocalMachine)
                                             : null;
         }
      }
      public SecureString PortalPassword
      {
         get
         {
            // When nothing is stored, the getter returns an empty SecureString rather than null,
            // so callers can read Length without a null check.
            return string.IsNullOrWhiteSpace(_settings.RawPortalPassword)
               ? new SecureString()
               : DataProtector.ToSecureString(DataProtector.Unprotect(_settings.RawPortalPassword, null, DataProtectionScope.LocalMachine));
         }
         set
         {
            // Only null clears the password. An empty SecureString is still encrypted and stored.
            _settings.RawPortalPassword = value != null
                                             ? DataProtector.Protect(DataProtector.ToUnEncryptedString(value), null, DataProtectionScope.LocalMachine)
                                             : null;
         }
      }
      public string ProxyUrl
      {
         // The proxy URL is kept and saved as plain text, with no encryption.
         get { return _settings.RawProxyUrl; }
         set { _settings.RawProxyUrl = value; }
      }
      public string ProxyUsername
      {
         get
         {
            return string.IsNullOrWhiteSpace(_settings.RawProxyUsername)
               ? null
               : DataProtector.Unprotect(_settings.RawProxyUsername, null, DataProtectionScope.LocalMachine);
         }
         set
         {
            _settings.RawProxyUsername = !string.IsNullOrWhiteSpace(value)
                                             ? DataProtector.Protect(value, null, DataProtectionScope.LocalMachine)
                                             : null;
         }
      }
      public SecureString ProxyPassword
      {
         get
         {
            return string.IsNullOrWhiteSpace(_settings.RawProxyPassword)
               ? new SecureString()
               : DataProtector.ToSecureString(DataProtector.Unprotect(_settings.RawProxyPassword, null, DataProtectionScope.LocalMachine));
         }
         set
         {
            _settings.RawProxyPassword = value != null
                                             ? DataProtector.Protect(DataProtector.ToUnEncryptedString(value), null, DataProtectionScope.LocalMachine)
                                             : null;
         }
      }
      public bool UseWebProxy
      {
         get { return _settings.UseWebProxy; }
         set { _settings.UseWebProxy = value; }
      }
      public bool ProxyAuthenticationRequired
      {
         get { return _settings.ProxyAuthenticationRequired; }
         set { _settings.ProxyAuthenticationRequired = value; }
      }

      /// <summary>
      /// The log message list from GetParameters is dropped here.
      /// </summary>
      public void Reload()
      {
         System.Collections.Generic.List<string> gotParameters;
         _settings = _settingsMaster.GetParameters(out gotParameters);
      }

      public void Reset()
      {
      }

      /// <summary>
      /// Messages returned by SaveParameters are ignored, so a failed write is not reported to the
      /// caller.
      /// </summary>
      public void Save()
      {
         _settingsMaster.SaveParameters(_settings);
      }

      public void Upgrade()
      {
      }
   }
}
