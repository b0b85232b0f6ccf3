using System;
using App.Logging;

namespace Belnevex.MiriZo.Sentinel.Core
{
    /// <summary>
    /// The app's name for the engine, <see cref="SentinelClient2"/>, with the app's names for its
    /// connection events; StartEngine starts the keepalive.
    /// </summary>
    public class Sentinel : SentinelClient2
    {
        private readonly IScanCoordinator _keepalive;

        public event Action OnIsConnecting;
        public event Action OnSuccessfulLaunch;
        public event Action OnAuthenticationFailure;
        public event Action<string> OnRejected;
        public event Action<string> OnMissingCredentials;
        public event Action<string> OnWarning;

        public Sentinel(IScanCoordinator keepalive, IThreadedJob ping, IScanThreadSettings tcpScan, ISnmpScanJob snmpScan, IScanState routing,
            IScanJob universal, IMessageSender logSender, ILogWriter logWriter, string sentinelType)
            : base(keepalive, ping, tcpScan, snmpScan, routing, universal, logSender, logWriter, sentinelType)
        {
            _keepalive = keepalive;
            Connecting += () => OnIsConnecting?.Invoke();
            Completed += () => OnSuccessfulLaunch?.Invoke();
            AccessDenied += () => OnAuthenticationFailure?.Invoke();
            Failed += message => OnRejected?.Invoke(message);
            CredentialsMissing += message => OnMissingCredentials?.Invoke(message);
            Warned += message => OnWarning?.Invoke(message);
        }

        public void StartEngine()
        {
            _keepalive.ExecuteAsync();
        }
    }
}
