namespace Belnevex.MiriZo.Sentinel.ServiceSettings
{
   /// <summary>
   /// Common base of the settings providers. It declares nothing: each provider keeps its own
   /// storage and its own Reload, Reset, Save and Upgrade.
   /// </summary>
   public abstract class SettingsProviderBase
   {
   }
}
