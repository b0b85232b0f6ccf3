/*
 * Runs a Windows service that records its lifecycle in the event log under one source name and
 * hands its work to a MonitorService helper. The constructor builds the logger, hooks unhandled
 * exceptions, registers the event source if needed, and then sets up and initialises the helper.
 * Starting the service reloads the helper's configuration, while stopping it or disposing it runs
 * the helper's checks.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;

// ReSharper disable once CheckNamespace
namespace Monitoring
{
    public class LoggingService : ServiceBase
    {
        #region Constants 

        private const string Initializing = "Service is initialising...";
        private const string Initialized = "Service initialised";
        private const string Starting = "Service is starting...";
        private const string Started = "Service started";
        private const string Stopping = "Service is stopping...";
        private const string Stopped = "Service stopped";
        #endregion Constants

        #region Member Variables

        private readonly ILogger _log;
        private readonly MonitorService _serviceHelper;
        private readonly System.ComponentModel.IContainer _components;

        #endregion Member Variables

        #region Contructors/Dispose

        public LoggingService()
        {
            // The logger is built first so that every later step in the constructor can write to
            // it.
            _log = CreateLogger(null, null);
            AppDomain.CurrentDomain.UnhandledException += HandleUnhandledException;
            // The existence check is needed because CreateEventSource throws if the source is
            // already registered.
            if (!EventLog.SourceExists("RepoAnalysisService"))
            {
                EventLog.CreateEventSource("RepoAnalysisService", "Application");
            }
            _log.Info("RepoAnalysisService constructing...", false, false);
            this._components = new System.ComponentModel.Container();
            this.ServiceName = "RepoAnalysisService";
            // The helper gets CreateLogger as its factory, so its loggers write under the same
            // event source.
            this._serviceHelper = new MonitorService
            {
                GetLogger = CreateLogger
            };
            // Subscribed before Initialize so a StopRequested raised during initialisation still reaches
            // ServiceHelperStopping.
            this._serviceHelper.StopRequested += ServiceHelperStopping;
            this._serviceHelper.Initialize();

            _log.Info("RepoAnalysis Service constructed", false, false);
        }

        private void HandleUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // If the thrown object is not an Exception, the cast yields null and nothing is
            // logged.
            var ex = e.ExceptionObject as Exception;
            if (ex != null)
            {
                _log.Fatal("RepoAnalysisService.HandleUnhandledException(), Exception =" + Environment.NewLine + ex.Message, false, true);
            }
        }

        private ILogger CreateLogger(string formattedName, string shortName)
        {
            return new EventLogger("RepoAnalysisService", formattedName, shortName);
        }

        protected override void Dispose(bool disposing)
        {
            // The helper's checks run and the container is disposed only on explicit disposal, not
            // from the finalizer.
            if (disposing)
            {
                _serviceHelper.RunChecks();
                _components?.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion Constructors/Dispose

        #region Ontrol Events

        protected override void OnStart(string[] args)
        {
            _log.Info("Service starting...", false, false);
            // Initialize already ran in the constructor, so starting only reloads the
            // configuration.
            _serviceHelper.ReloadConfiguration();
        }

        protected override void OnStop()
        {
            _log.Info("Service stopping...", false, false);
            _serviceHelper.RunChecks();
        }

        #endregion Control Events

        #region Event Handlers

        /// <summary>
        /// Runs whenever MonitorService raises StopRequested and asks the service controller to stop,
        /// which in turn calls OnStop.
        /// </summary>
        private void ServiceHelperStopping()
        {
            // ServiceBase.Stop leads to OnStop, which runs the helper's checks.
            Stop();
        }

        #endregion Event Handlers
    }
}
