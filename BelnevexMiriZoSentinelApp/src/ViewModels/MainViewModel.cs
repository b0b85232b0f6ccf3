using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using Belnevex.MiriZo.Sentinel.App.DataTypes.Enums;
using Belnevex.MiriZo.Sentinel.App.Helpers;
using Belnevex.MiriZo.Sentinel.App.Models;
using Belnevex.MiriZo.Sentinel.App.Models.Core_Engines.Keepalive;
using Belnevex.MiriZo.Sentinel.App.Models.Core_Engines.Networking;
using Belnevex.MiriZo.Sentinel.App.Models.Core_Engines.Networking.ICMP_Scan;
using Belnevex.MiriZo.Sentinel.App.Models.Core_Engines.Networking.SNMP_Scan;
using Belnevex.MiriZo.Sentinel.App.Models.Core_Engines.Networking.SNMP_Scan_Manager;
using Belnevex.MiriZo.Sentinel.App.Models.Core_Engines.Networking.SNMP_Scan_Manager.SNMP;
using Belnevex.MiriZo.Sentinel.App.Models.Core_Engines.Networking.SNMP_Universal_Manager;
using Belnevex.MiriZo.Sentinel.App.Models.Core_Engines.Networking.SNMP_Universal_Manager.SNMP;
using Belnevex.MiriZo.Sentinel.App.Models.Core_Engines.Networking.TCPIP_Scan_Manager.TCPIP;
using Belnevex.MiriZo.Sentinel.App.Models.Interfaces;
using Belnevex.MiriZo.Sentinel.App.ViewModels.Commands;
using log4net;
using log4net.Config;

// This "View model" provides logic for Main view & Tray icon views.

namespace Belnevex.MiriZo.Sentinel.App.ViewModels
{
    internal class MainViewModel:INotifyPropertyChanged
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private IContext _context;

        public MainViewModel()
        {
            Initialize();
        }

        private KeepaliveSenderStatuses KeepaliveStatus
        {
            set
            {
                _context.Status = value;
                _context.Publish(new StatusUpdatedMessage());

                if (PropertyChanged != null) {
                    PropertyChanged(this, new PropertyChangedEventArgs("StatusIcon"));
                    PropertyChanged(this, new PropertyChangedEventArgs("StatusText"));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public IconStatuses StatusIcon
        {
            get { return _context.Icon; }
        }

        public string StatusText
        {
            get { return _context.StatusPrimaryMessage; }
        }

        public ICommand ShowMainWindowCommand
        {
            get
            {
                return new RelayCommand<object>(parameter =>
                {
                    if (Application.Current.MainWindow == null) {
                        Application.Current.MainWindow = new Views.ContentPlaceholderView() {
                            DataContext = new ContentPlaceholderViewModel(_context)
                        };
                    }

                    System.Windows.Application.Current.MainWindow.Show();
                    System.Windows.Application.Current.MainWindow.Activate();
                    Log.Debug("Main application window is open.");
                });
            }
        }

        public ICommand ExitApplicationCommand
        {
            get
            {
                Log.Debug("Main application is about to shut down.");
                return new RelayCommand<object>(parameter => System.Windows.Application.Current.Shutdown());
            }
        }

        public void OnSentinelIsConnecting()
        {
            KeepaliveStatus = KeepaliveSenderStatuses.Connecting;
        }

        public void OnSentinelSuccessfulLaunch()
        {
            KeepaliveStatus = KeepaliveSenderStatuses.Success;
        }

        public void OnSentinelWarning(string message)
        {
            _context.WarningMessage = message;
            KeepaliveStatus = KeepaliveSenderStatuses.Warning;
        }

        public void OnSentinelAuthenticationFailure()
        {
            KeepaliveStatus = KeepaliveSenderStatuses.AuthenticationFailure;
        }

        public void OnSentinelRejected(string message)
        {
            _context.WarningMessage = message;
            KeepaliveStatus = KeepaliveSenderStatuses.Rejected;
        }

        public void OnSentinelMissingCredentials(string message)
        {
            KeepaliveStatus = KeepaliveSenderStatuses.CredentialsMissing;
        }

        private void Initialize()
        {
            // Start Log4Net
            XmlConfigurator.Configure();

            var settingsProvider = new AppSettingsProvider();

            const string communicatorLogPrefix = "         COMMUNICATOR ";

            // Configure Keepalive engine.
            var communicatorLogger = new CustomLog4NetLogger(communicatorLogPrefix);

            var keepaliveDataContainer = new KeepaliveDataContainer(
                "https://portal.monitoring.example/api/sentinel/keepalive",
                new HttpSenderConfiguration(settingsProvider, 3000, communicatorLogger),
                new DataForSendingConstructedSuccessively(5000),
                new CustomLog4NetLogger("   KEEPALIVE ", "   ...KEEPALIVE "));

            // Configure ICMP Scan Manager.
            var pingManagerDataContainer = new PingManagerDataContainer(
                new HttpGetReceiverScan(
                    "https://portal.monitoring.example/api/sentinel/jobs",
                    new HttpSenderConfiguration(settingsProvider, 3000, communicatorLogger),
                    3,
                    5000),
                new HttpGetCancellationReceiverScan(
                    "https://portal.monitoring.example/api/sentinel/jobs",
                    new HttpSenderConfiguration(settingsProvider, 3000, communicatorLogger),
                    3,
                    5000),
                new HttpSenderPings("https://portal.monitoring.example/api/sentinel/ping", 
                    new HttpSenderConfiguration(settingsProvider, 20000, communicatorLogger), 
                    3, 
                    22000),
                new ICMPPing(),
                new HttpLogSender("https://portal.monitoring.example/api/sentinel/log", new HttpSenderConfiguration(settingsProvider, 20000, communicatorLogger)), 
                new CustomLog4NetLogger("   PING_MANAGER "));


            // Configure TCPIP Scan Manager.
            var tcpipScanManagerDataContainer = new TcpipScanManagerDataContainer(
                new HttpGetReceiverScan(
                    "https://portal.monitoring.example/api/sentinel/jobs",
                    new HttpSenderConfiguration(settingsProvider, 3000, communicatorLogger),
                    3,
                    5000),
                new HttpGetCancellationReceiverScan(
                    "https://portal.monitoring.example/api/sentinel/jobs",
                    new HttpSenderConfiguration(settingsProvider, 3000, communicatorLogger),
                    3,
                    5000),
                new HttpSenderPings("https://portal.monitoring.example/api/sentinel/tcpport",
                    new HttpSenderConfiguration(settingsProvider, 20000, communicatorLogger), 
                    3, 
                    22000),
                new TCPIPPortScan(),
                new HttpLogSender("https://portal.monitoring.example/api/sentinel/log", new HttpSenderConfiguration(settingsProvider, 20000, communicatorLogger)),
                new CustomLog4NetLogger("   TCPSCAN_MANAGER "));



            // Configure Snmp_Scan Manager.
            var snmpManagerDataContainer = new SnmpScanManagerDataContainer(
                new HttpGetReceiverScan(
                    "https://portal.monitoring.example/api/sentinel/jobs",
                    new HttpSenderConfiguration(settingsProvider, 3000, communicatorLogger),
                    3,
                    5000),
                new HttpGetCancellationReceiverScan(
                    "https://portal.monitoring.example/api/sentinel/jobs",
                    new HttpSenderConfiguration(settingsProvider, 3000, communicatorLogger),
                    3,
                    5000),
                new HttpSenderPings("https://portal.monitoring.example/api/sentinel/snmp",
                    new HttpSenderConfiguration(settingsProvider, 20000, communicatorLogger),
                    3,
                    22000),
                new SNMPScan(),
                new HttpLogSender("https://portal.monitoring.example/api/sentinel/log", new HttpSenderConfiguration(settingsProvider, 20000, communicatorLogger)),
                new CustomLog4NetLogger("   SNMP_SCAN_MANAGER "));


            // Configure Snmp_Routing Manager.
            var snmpRoutingDataContainer = new SnmpRoutingManagerDataContainer(
                new HttpGetReceiverScan(
                    "https://portal.monitoring.example/api/sentinel/jobs",
                    new HttpSenderConfiguration(settingsProvider, 3000, communicatorLogger),
                    3,
                    5000),
                new HttpGetCancellationReceiverScan(
                    "https://portal.monitoring.example/api/sentinel/jobs",
                    new HttpSenderConfiguration(settingsProvider, 3000, communicatorLogger),
                    3,
                    5000),
                new HttpSenderPings("https://portal.monitoring.example/api/sentinel/routing",
                    new HttpSenderConfiguration(settingsProvider, 20000, communicatorLogger),
                    3,
                    22000),
                new SNMPPollingRouting(),
                new HttpLogSender("https://portal.monitoring.example/api/sentinel/log", new HttpSenderConfiguration(settingsProvider, 20000, communicatorLogger)),
                new CustomLog4NetLogger("   SNMP_ROUTING_MANAGER "));


            // Configure Snmp_Universal Manager.
            var snmpUniversalDataContainer = new SnmpUniversalManagerDataContainer(
                new HttpGetReceiverScan(
                    "https://portal.monitoring.example/api/sentinel/jobs",
                    new HttpSenderConfiguration(settingsProvider, 3000, communicatorLogger),
                    3,
                    5000),
                new HttpGetCancellationReceiverScan(
                    "https://portal.monitoring.example/api/sentinel/jobs",
                    new HttpSenderConfiguration(settingsProvider, 3000, communicatorLogger),
                    3,
                    5000),
                new HttpSenderPings("https://portal.monitoring.example/api/sentinel/snmpuniversal",
                    new HttpSenderConfiguration(settingsProvider, 20000, communicatorLogger),
                    3,
                    22000),
                new SNMPUniversal(),
                new HttpLogSender("https://portal.monitoring.example/api/sentinel/log", new HttpSenderConfiguration(settingsProvider, 20000, communicatorLogger)),
                new CustomLog4NetLogger("   SNMP_UNIVERSAL_MANAGER "));


            // Configure Sentinel core engine.
            var core = new SentinelCore(keepaliveDataContainer, 
                pingManagerDataContainer, 
                tcpipScanManagerDataContainer, 
                snmpManagerDataContainer, 
                snmpRoutingDataContainer, 
                snmpUniversalDataContainer,
                new HttpLogSender("https://portal.monitoring.example/api/sentinel/log", 
                    new HttpSenderConfiguration(settingsProvider, 20000, communicatorLogger)), 
                new CustomLog4NetLogger("CORE "), "App");


            core.OnIsConnecting += OnSentinelIsConnecting;
            core.OnSuccessfulLaunch += OnSentinelSuccessfulLaunch;
            core.OnAuthenticationFailure += OnSentinelAuthenticationFailure;
            core.OnRejected += OnSentinelRejected;
            core.OnMissingCredentials += OnSentinelMissingCredentials;
            core.OnWarning += OnSentinelWarning;
            _context = new Models.AppContext { SentinelCoreEngine = core };
            core.StartEngine();
        }
    }
}
