using System.Reflection;

[assembly: AssemblyVersion("20.0.0.0")]
[assembly: AssemblyFileVersion("20.0.0.0")]
namespace Belnevex.MiriZo.Sentinel
{
	public static class PortalConstants
	{
		/// <summary>
		/// Root address of the portal. The endpoint constants below repeat this host in full rather
		/// than building on this value, so changing the host means editing each of them.
		/// </summary>
		public const string PortalBaseUrl = "https://www.sentinel-portal.example";

		public const string KeepAliveUrl = "https://www.sentinel-portal.example/api/sentinel/keepalive";

		public const string JobsUrl = "https://www.sentinel-portal.example/api/sentinel/jobs";

		public const string JobsUrlSecondary = "https://www.sentinel-portal.example/api/sentinel/jobs";

		public const string PingUrl = "https://www.sentinel-portal.example/api/sentinel/ping";

		public const string TcpPortUrl = "https://www.sentinel-portal.example/api/sentinel/tcpport";

		public const string SnmpUrl = "https://www.sentinel-portal.example/api/sentinel/snmp";

		public const string RoutingUrl = "https://www.sentinel-portal.example/api/sentinel/routing";

		public const string SnmpUniversalUrl = "https://www.sentinel-portal.example/api/sentinel/snmpuniversal";

		public const string HelpUrl = "https://www.sentinel-portal.example/Help";

		public const string SetupGuideUrl = "https://www.sentinel-portal.example/Help/Sentinel-Setup-Guide";

		public const string LogUrl = "https://www.sentinel-portal.example/api/sentinel/log";

		public const int MaxRetries = 3;

		/// <summary>
		/// Every value whose name ends in Ms is in milliseconds, so 5000 is five seconds and 22000
		/// is twenty-two seconds.
		/// </summary>
		public const int DefaultTimeoutMs = 5000;

		public const int RetryDelayMs = 3000;

		public const int PortScanTimeoutMs = 22000;

		public const int SnmpTimeoutMs = 20000;

		public const int KeepAliveIntervalMs = 5000;

		public const int ReconnectDelayMs = 1500;

		public const int CommandTimeoutMs = 10000;

		public const int JobTimeoutMs = 30000;

		public const string ConnectingMessage = "Sentinel is establishing the connection to the portal";

		public const string ConnectedMessage = "Sentinel has established the connection to the portal";

		public const string WarningPrefix = "Warning:";

		public const string AuthenticationFailureMessage = "Authentication failure. Use the GUI interface to correct the sentinel login username and password.";

		public const string RejectedMessage = "Sentinel has been rejected by the portal:";

		public const string MissingCredentialsMessage = "Missing login credentials. Use the GUI interface to configure them.";
	}
}
