using App.Logging;

namespace Belnevex.MiriZo.Sentinel.ServiceSettings
{
   /// <summary>
   /// The settings' name for the engine's connection settings: a provider holds the portal login
   /// and the proxy the engine's requests go out with.
   /// </summary>
   public interface SettingsProviderBase : IConnectionSettings
   {
   }
}
