using System.Security;

namespace Belnevex.MiriZo.Sentinel.ServiceSettings
{
   /// <summary>
   /// Static front end over one shared provider. Every property and method forwards to the same
   /// instance, so changes made here stay in memory until Save is called.
   /// </summary>
   public static class ApplicationSettings
   {
      /// <summary>
      /// Created when the class is first used. Its constructor reads the settings file at once, so
      /// a missing or unreadable file leaves every value at its default.
      /// </summary>
      private static readonly AppSettingsProvider SProvider = new AppSettingsProvider();

      public static string PortalUsername
      {
         get
         {
            return SProvider.PortalUsername;
         }
         set
         {
            SProvider.PortalUsername = value;
         }
      }
      /// <summary>
      /// The getter returns a new SecureString built from the stored value on each call. The setter
      /// stores an encrypted copy, so later changes to the passed instance are not picked up.
      /// </summary>
      public static SecureString PortalPassword
      {
         get
         {
            return SProvider.PortalPassword;
         }
         set
         {
            SProvider.PortalPassword = value;
         }
      }
      public static string ProxyUrl
      {
         get
         {
            return SProvider.ProxyUrl;
         }
         set
         {
            SProvider.ProxyUrl = value;
         }
      }
      public static string ProxyUsername
      {
         get
         {
            return SProvider.ProxyUsername;
         }
         set
         {
            SProvider.ProxyUsername = value;
         }
      }
      public static SecureString ProxyPassword
      {
         get
         {
            return SProvider.ProxyPassword;
         }
         set
         {
            SProvider.ProxyPassword = value;
         }
      }
      public static bool UseWebProxy
      {
         get
         {
            return SProvider.UseWebProxy;
         }
         set
         {
            SProvider.UseWebProxy = value;
         }
      }
      public static bool ProxyAuthenticationRequired
      {
         get
         {
            return SProvider.ProxyAuthenticationRequired;
         }
         set
         {
            SProvider.ProxyAuthenticationRequired = value;
         }
      }

      /// <summary>
      /// Discards unsaved changes and rereads the file. Any problems with the file only appear in
      /// log messages, which this path does not surface.
      /// </summary>
      public static void Reload()
      {
         SProvider.Reload();
      }
      /// <summary>
      /// Reset and Upgrade forward to provider methods whose bodies are empty.
      /// </summary>
      public static void Reset()
      {
         SProvider.Reset();
      }
      public static void Save()
      {
         SProvider.Save();
      }
      public static void Upgrade()
      {
         SProvider.Upgrade();
      }
   }
}
