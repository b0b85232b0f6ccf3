using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using Belnevex.MiriZo.Sentinel.ServiceConfigurator.Local;
using Belnevex.MiriZo.Sentinel.ServiceConfigurator.Logging.Abstract;
using Belnevex.MiriZo.Sentinel.ServiceConfigurator.Models;

namespace Belnevex.MiriZo.Sentinel.ServiceConfigurator.Helpers
{
    /// <summary>
    /// Starts and stops the service and watches it: its run state from the service manager, and
    /// the portal connection state and event list from what it writes to the Application event
    /// log. Each change is raised once, on the thread that created the helper.
    /// </summary>
    public class ConfigHelper
    {
        /// <summary>
        /// The service's name (Monitoring.ServiceConstants.ServiceId) and the source its log lines
        /// are written under (Monitoring.LoggingService).
        /// </summary>
        private const string ServiceName = "BelnevexSentinel";
        private const string ServiceEventSource = "RepoAnalysisService";
        private const int RefreshIntervalMs = 3000;
        private const int MaxEvents = 100;
        private static readonly TimeSpan ServiceTimeout = TimeSpan.FromSeconds(30);

        private readonly ILogger _logger;
        private readonly SynchronizationContext _context;
        private Timer _timer;
        private bool _logRefresh = true;
        private string _serviceStatus;
        private string _connectionStatus;
        private string _newestEvent;

        public event Action<string> OnServiceStatusChanged;
        public event Action<string> OnSentinelConnectionStatusChanged;
        public event Action<List<EventEntry>> OnLogListChanged;

        public ConfigHelper(ILogger logger)
        {
            _logger = logger;
            _context = SynchronizationContext.Current;
        }

        /// <summary>
        /// Refreshes at once, then every few seconds until StopPeriodicRefresh.
        /// </summary>
        public void StartPeriodicRefresh()
        {
            Refresh();
            _timer = new Timer(state => Post(Refresh), null, RefreshIntervalMs, RefreshIntervalMs);
        }

        public void StopPeriodicRefresh()
        {
            if (_timer != null)
            {
                _timer.Dispose();
                _timer = null;
            }
        }

        /// <summary>
        /// With the log refresh off, the event list keeps its rows; switching it on sends the
        /// list again.
        /// </summary>
        public void ChangeLogRefreshStatus(bool enabled)
        {
            _logRefresh = enabled;
            _newestEvent = null;
        }

        public void StartBelnevexService()
        {
            ChangeService(controller =>
            {
                if (controller.Status != ServiceControllerStatus.Running)
                {
                    controller.Start();
                    controller.WaitForStatus(ServiceControllerStatus.Running, ServiceTimeout);
                }
            });
        }

        public void StopBelnevexService()
        {
            ChangeService(controller =>
            {
                if (controller.Status != ServiceControllerStatus.Stopped)
                {
                    controller.Stop();
                    controller.WaitForStatus(ServiceControllerStatus.Stopped, ServiceTimeout);
                }
            });
        }

        /// <summary>
        /// A failure of the service manager (no such service, no rights, no service manager at
        /// all) is shown as the service status.
        /// </summary>
        private void ChangeService(Action<ServiceController> change)
        {
            try
            {
                using (var controller = new ServiceController(ServiceName))
                {
                    change(controller);
                }
                Refresh();
            }
            catch (Exception ex)
            {
                SetStatus(ref _serviceStatus, ex.Message, OnServiceStatusChanged);
                LogError(ex.Message);
            }
        }

        private void Refresh()
        {
            SetStatus(ref _serviceStatus, ReadServiceStatus(), OnServiceStatusChanged);

            var events = ReadServiceEvents();
            var connection = Constants.SentinelStatusDisconnected;
            if (_serviceStatus != Constants.ServiceStatusStopped && _serviceStatus != Constants.ServiceStatusNotInstalled && events != null)
            {
                connection = GetConnectionStatus(events);
            }
            SetStatus(ref _connectionStatus, connection, OnSentinelConnectionStatusChanged);

            if (_logRefresh && events != null)
            {
                var newest = events.Count + (events.Count > 0 ? events[0].Time + events[0].Event : "");
                if (newest != _newestEvent)
                {
                    _newestEvent = newest;
                    var handler = OnLogListChanged;
                    if (handler != null) handler(events);
                }
            }
        }

        private static string ReadServiceStatus()
        {
            try
            {
                using (var controller = new ServiceController(ServiceName))
                {
                    switch (controller.Status)
                    {
                        case ServiceControllerStatus.Running:
                            return Constants.ServiceStatusRunning;
                        case ServiceControllerStatus.Paused:
                            return Constants.ServiceStatusPaused;
                        case ServiceControllerStatus.Stopped:
                            return Constants.ServiceStatusStopped;
                        default:
                            return Constants.ServiceStatusInTransition;
                    }
                }
            }
            catch (InvalidOperationException)
            {
                // The service manager knows no service of that name.
                return Constants.ServiceStatusNotInstalled;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// The service's latest lines, newest first, or null when the log cannot be read.
        /// </summary>
        private List<EventEntry> ReadServiceEvents()
        {
            try
            {
                using (var eventLog = new EventLog("Application"))
                {
                    var events = new List<EventEntry>();
                    var entries = eventLog.Entries;
                    for (var i = entries.Count - 1; i >= 0 && events.Count < MaxEvents; i--)
                    {
                        var entry = entries[i];
                        if (entry.Source == ServiceEventSource)
                        {
                            events.Add(new EventEntry { Time = entry.TimeGenerated.ToString(), Event = entry.Message });
                        }
                    }
                    return events;
                }
            }
            catch (Exception ex)
            {
                LogError(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// The newest line that tells of the portal connection decides; a warning shows its own
        /// text.
        /// </summary>
        private static string GetConnectionStatus(List<EventEntry> events)
        {
            foreach (var entry in events)
            {
                var text = entry.Event ?? "";
                if (text.Contains(PortalConstants.ConnectingMessage)) return Constants.SentinelStatusConnecting;
                if (text.Contains(PortalConstants.ConnectedMessage)) return Constants.SentinelStatusConnected;
                if (text.Contains(PortalConstants.AuthenticationFailureMessage)) return Constants.SentinelStatusAuthFailure;
                if (text.Contains(PortalConstants.RejectedMessage)) return Constants.SentinelStatusRejected;
                if (text.Contains(PortalConstants.MissingCredentialsMessage)) return Constants.SentinelStatusMissingCredentials;
                var warning = text.IndexOf(PortalConstants.WarningPrefix, StringComparison.Ordinal);
                if (warning >= 0) return text.Substring(warning);
            }
            return Constants.SentinelStatusDisconnected;
        }

        private static void SetStatus(ref string current, string status, Action<string> handler)
        {
            if (current == status) return;
            current = status;
            if (handler != null) handler(status);
        }

        private void Post(Action action)
        {
            if (_context == null) action();
            else _context.Post(state => action(), null);
        }

        /// <summary>
        /// A configurator that may not write to the event log still shows its status.
        /// </summary>
        private void LogError(string message)
        {
            try
            {
                _logger.Error(message);
            }
            catch (Exception)
            {
            }
        }
    }
}
