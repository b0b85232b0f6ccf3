using App.Logging;

namespace Belnevex.MiriZo.Sentinel.Settings
{
    /// <summary>
    /// The app's name for the engine's connection settings: the portal login and the proxy.
    /// </summary>
    public interface ISettingsProvider : IConnectionSettings
    {
    }
}
