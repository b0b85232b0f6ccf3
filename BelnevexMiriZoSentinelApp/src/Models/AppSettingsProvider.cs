/*
 * Exposes the portal credentials and web proxy options through the ISettingsProvider interface by
 * forwarding every property get and set to the ApplicationSettings member of the same name. The
 * class keeps no state of its own, so all instances read and write the same shared values.
 */
using Belnevex.MiriZo.Sentinel.Settings;

namespace Belnevex.MiriZo.Sentinel.App.Models
{
   class AppSettingsProvider : Settings.ISettingsProvider
   {

      /// <summary>
      /// Nothing to initialise, because every value lives in ApplicationSettings.
      /// </summary>
      public AppSettingsProvider()
      {
      }


      #region Properties Implementation ***
      public string PortalUsername {
         get { return ApplicationSettings.PortalUsername;  }
         set { ApplicationSettings.PortalUsername = value; }
      }      

      public System.Security.SecureString PortalPassword {
         get { return ApplicationSettings.PortalPassword;  }
         set { ApplicationSettings.PortalPassword = value; }
      }


      public string ProxyUrl
      {
         get { return ApplicationSettings.ProxyUrl; }
         set { ApplicationSettings.ProxyUrl = value; }
      }

      public string ProxyUsername
      {
         get { return ApplicationSettings.ProxyUsername;  }
         set { ApplicationSettings.ProxyUsername = value; }
      }

      public System.Security.SecureString ProxyPassword {
         get { return ApplicationSettings.ProxyPassword;  }
         set { ApplicationSettings.ProxyPassword = value; }
      }

      /// <summary>
      /// Setting this flag here changes it for every other reader of ApplicationSettings as well.
      /// </summary>
      public bool UseWebProxy
      {
         get { return ApplicationSettings.UseWebProxy; }
         set { ApplicationSettings.UseWebProxy = value; }
      }

      public bool ProxyAuthenticationRequired
      {
         get { return ApplicationSettings.ProxyAuthenticationRequired;  }
         set { ApplicationSettings.ProxyAuthenticationRequired = value; }
      }
      #endregion
   }
}
