using App.Logging;
using Belnevex.MiriZo.Sentinel.App.Helpers;
using Belnevex.MiriZo.Sentinel.App.Models.Core_Engines.Networking;
using Belnevex.MiriZo.Sentinel.Core.BAL.Interfaces.Logging;
using Belnevex.MiriZo.Sentinel.Settings;

// The app's names for the engine's parts (App.Logging), which do the work.

namespace Belnevex.MiriZo.Sentinel.App.Models.Core_Engines.Keepalive
{
    /// <summary>The engine: <see cref="Core.Sentinel"/>, logging through the app's logger.</summary>
    internal class SentinelCore : Core.Sentinel
    {
        public SentinelCore(IScanCoordinator keepalive, IThreadedJob ping, IScanThreadSettings tcpScan, ISnmpScanJob snmpScan, IScanState routing,
            IScanJob universal, IMessageSender logSender, ILogger logger, string sentinelType)
            : base(keepalive, ping, tcpScan, snmpScan, routing, universal, logSender, new LoggerLogWriter(logger), sentinelType)
        {
        }
    }

    /// <summary>The keepalive: <see cref="SentinelClient"/>.</summary>
    internal class KeepaliveDataContainer : SentinelClient
    {
        public KeepaliveDataContainer(string url, HttpSenderConfiguration configuration, DataForSendingConstructedSuccessively sending, ILogger logger)
            : base(url, configuration, configuration.Settings, sending.IntervalMs)
        {
        }
    }

    /// <summary>How often the keepalive is sent.</summary>
    internal class DataForSendingConstructedSuccessively
    {
        public DataForSendingConstructedSuccessively(int intervalMs)
        {
            IntervalMs = intervalMs;
        }

        public int IntervalMs { get; private set; }
    }
}

namespace Belnevex.MiriZo.Sentinel.App.Models.Core_Engines.Networking
{
    /// <summary>The portal requests: <see cref="WebWrapper"/> over the app's settings.</summary>
    internal class HttpSenderConfiguration : WebWrapper
    {
        public HttpSenderConfiguration(ISettingsProvider settings, int timeoutMs, ILogger logger) : base(settings, timeoutMs)
        {
            Settings = settings;
        }

        public ISettingsProvider Settings { get; private set; }
    }

    /// <summary>Fetches a job: <see cref="JobRetriever"/>.</summary>
    internal class HttpGetReceiverScan : JobRetriever
    {
        public HttpGetReceiverScan(string url, HttpSenderConfiguration configuration, int retryCount, int retryWaitMs)
            : base(url, configuration, retryCount, retryWaitMs)
        {
        }
    }

    /// <summary>Stores a job's status: <see cref="JobUpdater"/>.</summary>
    internal class HttpGetCancellationReceiverScan : JobUpdater
    {
        public HttpGetCancellationReceiverScan(string url, HttpSenderConfiguration configuration, int retryCount, int retryWaitMs)
            : base(url, configuration, retryCount, retryWaitMs)
        {
        }
    }

    /// <summary>Sends a job's result: <see cref="RetryUploader"/>.</summary>
    internal class HttpSenderPings : RetryUploader
    {
        public HttpSenderPings(string url, HttpSenderConfiguration configuration, int retryCount, int retryWaitMs)
            : base(url, configuration, retryCount, retryWaitMs)
        {
        }
    }

    /// <summary>Sends a diagnostic message: <see cref="RemoteLogSender"/>.</summary>
    internal class HttpLogSender : RemoteLogSender
    {
        public HttpLogSender(string url, HttpSenderConfiguration configuration) : base(url, configuration)
        {
        }
    }
}

namespace Belnevex.MiriZo.Sentinel.App.Models.Core_Engines.Networking.ICMP_Scan
{
    /// <summary>The ping scan, which the source does not hold.</summary>
    internal class ICMPPing
    {
    }

    /// <summary>The ping job: <see cref="IdleJob"/>, as the source holds none.</summary>
    internal class PingManagerDataContainer : IdleJob
    {
        public PingManagerDataContainer(HttpGetReceiverScan receiver, HttpGetCancellationReceiverScan updater, HttpSenderPings sender,
            ICMPPing scanner, HttpLogSender logSender, ILogger logger) : base(new LoggerLogWriter(logger))
        {
        }
    }
}

namespace Belnevex.MiriZo.Sentinel.App.Models.Core_Engines.Networking.SNMP_Scan
{
    /// <summary>The SNMP scan, which the source does not hold.</summary>
    internal class SNMPScan
    {
    }

    /// <summary>The SNMP scan job: <see cref="IdleJob"/>, as the source holds none.</summary>
    internal class SnmpScanManagerDataContainer : IdleJob
    {
        public SnmpScanManagerDataContainer(HttpGetReceiverScan receiver, HttpGetCancellationReceiverScan updater, HttpSenderPings sender,
            SNMPScan scanner, HttpLogSender logSender, ILogger logger) : base(new LoggerLogWriter(logger))
        {
        }
    }
}

namespace Belnevex.MiriZo.Sentinel.App.Models.Core_Engines.Networking.TCPIP_Scan_Manager.TCPIP
{
    /// <summary>The TCP port scan, which the source does not hold.</summary>
    internal class TCPIPPortScan
    {
    }

    /// <summary>The TCP port scan job: <see cref="IdleJob"/>, as the source holds none.</summary>
    internal class TcpipScanManagerDataContainer : IdleJob
    {
        public TcpipScanManagerDataContainer(HttpGetReceiverScan receiver, HttpGetCancellationReceiverScan updater, HttpSenderPings sender,
            TCPIPPortScan scanner, HttpLogSender logSender, ILogger logger) : base(new LoggerLogWriter(logger))
        {
        }
    }
}

namespace Belnevex.MiriZo.Sentinel.App.Models.Core_Engines.Networking.SNMP_Scan_Manager.SNMP
{
    /// <summary>The router probe: <see cref="RouterDiscovery"/>.</summary>
    internal class SNMPPollingRouting : RouterDiscovery
    {
    }
}

namespace Belnevex.MiriZo.Sentinel.App.Models.Core_Engines.Networking.SNMP_Scan_Manager
{
    /// <summary>The routing job: <see cref="DiscoveryJobHandler"/>.</summary>
    internal class SnmpRoutingManagerDataContainer : DiscoveryJobHandler
    {
        public SnmpRoutingManagerDataContainer(HttpGetReceiverScan receiver, HttpGetCancellationReceiverScan updater, HttpSenderPings sender,
            SNMP.SNMPPollingRouting scanner, HttpLogSender logSender, ILogger logger)
            : base(receiver, updater, sender, scanner, logSender, new LoggerLogWriter(logger))
        {
        }
    }
}

namespace Belnevex.MiriZo.Sentinel.App.Models.Core_Engines.Networking.SNMP_Universal_Manager.SNMP
{
    /// <summary>The SNMP walk: <see cref="SnmpScanner"/>.</summary>
    internal class SNMPUniversal : SnmpScanner
    {
    }
}

namespace Belnevex.MiriZo.Sentinel.App.Models.Core_Engines.Networking.SNMP_Universal_Manager
{
    /// <summary>The SNMP walk job: <see cref="JobController"/>.</summary>
    internal class SnmpUniversalManagerDataContainer : JobController
    {
        public SnmpUniversalManagerDataContainer(HttpGetReceiverScan receiver, HttpGetCancellationReceiverScan updater, HttpSenderPings sender,
            SNMP.SNMPUniversal scanner, HttpLogSender logSender, ILogger logger)
            : base(receiver, updater, sender, scanner, logSender, new LoggerLogWriter(logger))
        {
        }
    }
}
