using System;
using App.Logging;
using Belnevex.MiriZo.Sentinel;
using Belnevex.MiriZo.Sentinel.ServiceSettings;

namespace Monitoring
{
    /// <summary>
    /// The service side of the engine. On start it reads the settings, builds the keepalive client,
    /// the job dispatcher and its jobs once, and sends keepalives; on stop it pauses them. Each
    /// change of the portal connection goes to the event log, where the configurator reads it. If
    /// the engine cannot be built, StopRequested asks the service to stop.
    /// </summary>
    public class MonitorService
    {
        private const string SentinelType = "Service";

        public Func<string, string, ILogger> GetLogger { get; set; }

        public event Action StopRequested;

        private ILogger _log;
        private AppSettingsProvider _settings;
        private SentinelClient _keepalive;
        private SentinelClient2 _client;

        public void Initialize()
        {
            _log = GetLogger("MONITOR ", "   ...MONITOR ");
        }

        public void ReloadConfiguration()
        {
            try
            {
                if (_client == null)
                {
                    Build();
                    _keepalive.ExecuteAsync();
                }
                else
                {
                    _settings.Reload();
                    _keepalive.Resume();
                }
            }
            catch (Exception ex)
            {
                _log.Fatal("The engine cannot start: " + ex.Message, false, true);
                StopRequested?.Invoke();
            }
        }

        public void RunChecks()
        {
            if (_keepalive != null)
            {
                _keepalive.Pause();
            }
        }

        private void Build()
        {
            _settings = new AppSettingsProvider();
            var web = new WebWrapper(_settings, PortalConstants.DefaultTimeoutMs);
            var uploadWeb = new WebWrapper(_settings, PortalConstants.SnmpTimeoutMs);
            var messageSender = new RemoteLogSender(PortalConstants.LogUrl, uploadWeb);

            var routing = new DiscoveryJobHandler(
                new JobRetriever(PortalConstants.JobsUrl, web, PortalConstants.MaxRetries, PortalConstants.DefaultTimeoutMs),
                new JobUpdater(PortalConstants.JobsUrlSecondary, web, PortalConstants.MaxRetries, PortalConstants.DefaultTimeoutMs),
                new RetryUploader(PortalConstants.RoutingUrl, uploadWeb, PortalConstants.MaxRetries, PortalConstants.PortScanTimeoutMs),
                new RouterDiscovery(), messageSender, _log);
            var universal = new JobController(
                new JobRetriever(PortalConstants.JobsUrl, web, PortalConstants.MaxRetries, PortalConstants.DefaultTimeoutMs),
                new JobUpdater(PortalConstants.JobsUrlSecondary, web, PortalConstants.MaxRetries, PortalConstants.DefaultTimeoutMs),
                new RetryUploader(PortalConstants.SnmpUniversalUrl, uploadWeb, PortalConstants.MaxRetries, PortalConstants.PortScanTimeoutMs),
                new SnmpScanner(), messageSender, _log);
            var idle = new IdleJob(_log);

            _keepalive = new SentinelClient(PortalConstants.KeepAliveUrl, web, _settings, PortalConstants.KeepAliveIntervalMs);
            _client = new SentinelClient2(_keepalive, idle, idle, idle, routing, universal, messageSender, _log, SentinelType);
            _client.Connecting += () => _log.Log(PortalConstants.ConnectingMessage, false, true);
            _client.Completed += () => _log.Log(PortalConstants.ConnectedMessage, false, true);
            _client.AccessDenied += () => _log.LogError(PortalConstants.AuthenticationFailureMessage, false, true);
            _client.Failed += message => _log.LogError(PortalConstants.RejectedMessage + " " + message, false, true);
            _client.Warned += message => _log.LogWarning(PortalConstants.WarningPrefix + " " + message, false);
            _client.CredentialsMissing += message => _log.LogError(message, false, true);
        }
    }
}
