/*
 * Holds fixed strings for the service configurator: two vendor web addresses, five service state
 * labels and six portal connection state labels.
 */
namespace Belnevex.MiriZo.Sentinel.ServiceConfigurator.Local
{
    public static class Constants
    {
        public const string BelnevexRootUrl = "http://www.vendor.example";

        public const string BelnevexSentinelSetupUrl = "http://www.vendor.example/Help/Sentinel-Setup-Guide";

        /// <summary>
        /// Being const, these values are compiled into any assembly that references them, so an
        /// edit reaches that assembly only after it is rebuilt.
        /// </summary>
        public const string ServiceStatusNotInstalled = "Not installed";

        public const string ServiceStatusRunning = "Running";

        public const string ServiceStatusPaused = "Paused";

        public const string ServiceStatusStopped = "Stopped";

        public const string ServiceStatusInTransition = "In transition";

        /// <summary>
        /// Portal connection labels, kept apart from the service state labels above, so
        /// Disconnected is a different state from Stopped.
        /// </summary>
        public const string SentinelStatusConnecting = "Trying to connect to the portal...";

        public const string SentinelStatusConnected = "Connected";

        public const string SentinelStatusAuthFailure = "Authentication failure";

        public const string SentinelStatusRejected = "Rejected by the portal";

        public const string SentinelStatusMissingCredentials = "Missing login credentials";

        public const string SentinelStatusDisconnected = "Disconnected";
    }
}
