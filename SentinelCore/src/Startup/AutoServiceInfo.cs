using Microsoft.Win32;

namespace Sentinel.Core.Startup
{
    /// <summary>
    /// Décrit un service Windows à démarrage automatique.
    /// </summary>
    public sealed record AutoServiceInfo(
        string Key,
        string DisplayName,
        string ImagePath,
        bool DelayedStart);
}
