/*
 * Declares the contracts and enumerations for SNMP querying, network scanning, job tracking,
 * logging, portal messaging and task scheduling, with no implementations. The SNMP client
 * interface works on SharpSnmpLib messages and variables. Three scanner interfaces share one
 * lifecycle: Start, Stop, GetPendingCount, Reset, a Result property and a ResultReceived event.
 * Five job or state interfaces repeat CurrentStatus, CurrentJobId, MaxThreads and
 * Update(JobCommand), and some of them add thread-count delegates.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Security;
using System.Threading.Tasks;
using Belnevex.MiriZo.Sentinel.Core.Models.ModelsSharedWithPortal.SnmpManagement;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;


namespace App.Logging
{
    public interface ISnmpClient
    {
        /// <summary>
        /// GetVariables and SetVariables take a protocol version and a community string, while
        /// SendV3Request takes a user name, security level, protocol names and passwords instead.
        /// </summary>
        ISnmpMessage GetVariables(VersionCode version, IPAddress ipAddress, string v1Community, List<Variable> snmpVariableValues);
        ISnmpMessage SetVariables(VersionCode version, IPAddress ipAddress, string v1Community, List<Variable> snmpVariableValues);
        /// <summary>
        /// The ReportMessage parameter has the same type that SendDiscovery returns, so a discovery
        /// reply can be passed straight into a v3 request.
        /// </summary>
        ISnmpMessage SendV3Request(IPAddress ipAddress, List<Variable> snmpVariableValues, ReportMessage reportMessage, string v3Username, Levels
            v3SecurityLevel, string v3AuthProtoc, string v3AuthPassword, string v3PrivProtoc, string v3PrivPassword);
        ReportMessage SendDiscovery(IPAddress ipAddress);
    }

    public enum DeviceState
    {
        Idle = 0,
        Running = 1,
        Stopped = 2
    }

    public enum ScanPhase
    {
        Initial = 0,
        Discovery = 1,
        Probing = 2,
        Completed = 3
    }

    public enum AuthMode
    {
        None = 0,
        Basic = 1,
        Token = 2
    }

    public interface ITextTransformer
    {
        string Transform(string input, string pattern, string replacement);
    }

    /// <summary>
    /// The values are not in declaration order, and 3 is unused, so Critical casts to 4 while Low
    /// casts to 2, which is larger than Normal at 1.
    /// </summary>
    public enum Priority
    {
        Critical = 4,
        Normal = 1,
        Low = 2
    }

    public interface ISnmpScanJob
    {
        string CurrentStatus { get; set; }
        int CurrentJobId { get; set; }
        int MaxThreads { get; set; }
        void Update(JobCommand command);
        /// <summary>
        /// Thread counts come from a settable delegate, so whoever assigns it controls the number
        /// that each call returns.
        /// </summary>
        Func<int> GetSnmpThreadsAmount { get; set; }
    }

    public interface IAsyncScanner
    {
        event JobRetriever.JobRetrievedHandler Finished;
        Task<bool> RunAsync(int timeout);
    }

    public enum PingStatus
    {
        Success = 0,
        Timeout = 1,
        Unreachable = 2
    }

    public enum PortState
    {
        Open = 0,
        Closed = 1,
        Filtered = 2,
        Error = 3
    }

    public interface IScanJob
    {
        string CurrentStatus { get; set; }
        int CurrentJobId { get; set; }
        int MaxThreads { get; set; }
        void Update(JobCommand command);
    }

    public interface IScanThreadSettings
    {
        string CurrentStatus { get; set; }
        int CurrentJobId { get; set; }
        int MaxThreads { get; set; }
        void Update(JobCommand command);
        /// <summary>
        /// Separate delegates supply the TCP scan and ping thread counts, so the two can differ.
        /// </summary>
        Func<int> GetTcpScanThreadsAmount { get; set; }
        Func<int> GetPingThreadsAmount { get; set; }
    }

    public interface IThreadedJob
    {
        string CurrentStatus { get; set; }
        int CurrentJobId { get; set; }
        int MaxThreads { get; set; }
        void Update(JobCommand command);
        Func<int> GetThreadsAmount { get; set; }
    }

    public interface ISnmpScanner
    {
        event RouterDiscovery.DiscoveryFinishedHandler ResultReceived;
        /// <summary>
        /// This scanner takes a single address, unlike the walk and ping scanners, which take
        /// collections of targets.
        /// </summary>
        void Start(IPAddress ipAddress, SnmpCredentials snmpCredentials, int pingTimeOut, int retries);
        void Stop();
        int GetPendingCount();
        void Reset();
        RouterScanResult Result { get; }
    }

    public interface ISnmpWalkScanner
    {
        event SnmpScanner.CompletedHandler ResultReceived;
        /// <summary>
        /// Targets come as lists of address and port strings plus a nested list for TCP, alongside
        /// the credentials, the timeout and the retry count.
        /// </summary>
        void Start(List<string> ipsToScan, List<string> portsToScan, List<List<string>> tcpToScan, SnmpCredentials snmpCredentials,
            int pingTimeOut, int retries);

        void Stop();

        int GetPendingCount();
        
        void Reset();
        SnmpJobResult2 Result { get; }
    }

    public interface ILogWriter
    {
        /// <summary>
        /// Log and LogError let callers turn off the timestamp, but LogWarning and LogDebug only
        /// take the silent flag.
        /// </summary>
        void Log(string message, bool silent = false, bool addTimestamp = true);
        void LogWarning(string message, bool silent = false);
        void LogError(string message, bool silent = false, bool addTimestamp = true);
        void LogDebug(string message, bool silent = false);
    }

    public interface IMessageSender
    {
        /// <summary>
        /// By default the message is a single space and the notification type is "Error".
        /// </summary>
        Task<bool> SendMessageAsync(string ipAddress, string message = " ", string notifType = "Error");
    }

    public interface IPingScanner
    {
        event PingScanner.PingCompletedHandler ResultReceived;
        /// <summary>
        /// Unlike the walk scanner, this one takes its thread count directly in Start rather than
        /// through a delegate.
        /// </summary>
        void Start(IByteChunkSequence addresses, SnmpRequest request, int pingTimeOut, int threadCount, int retries);
        void Stop();
        int GetPendingCount();
        void Reset();
        SnmpJobResult Result { get; }
    }

    public interface IConnectionSettings
    {
        string PortalUsername { get; set; }
        /// <summary>
        /// Both passwords are SecureString, while the user names and the proxy URL are plain
        /// strings.
        /// </summary>
        SecureString PortalPassword { get; set; }
        string ProxyUrl { get; set; }
        string ProxyUsername { get; set; }
        SecureString ProxyPassword { get; set; }
        bool UseWebProxy { get; set; }
        bool ProxyAuthenticationRequired { get; set; }
    }

    /// <summary>
    /// Extending IDisposable lets a session sit in a using block as well as being opened and closed
    /// explicitly.
    /// </summary>
    public interface IScanSession : IDisposable
    {
        void Open();
        void Close();
    }

    public interface IScanState
    {
        string CurrentStatus { get; set; }
        int CurrentJobId { get; set; }
        int MaxThreads { get; set; }
        void Update(JobCommand command);
    }

    public interface IScanCoordinator
    {
        event SentinelClient.DisconnectedHandler Disconnected;
        event SentinelClient.ConnectedHandler Connected;
        event SentinelClient.StatusHandler Rejected;
        event SentinelClient.CommandsReceivedHandler CommandsReceived;
        event SentinelClient.AccessDeniedHandler AccessDenied;
        event SentinelClient.ExpiredHandler MessageReceived;
        event SentinelClient.FailedHandler CredentialsMissing;
        Func<SentinelInfo> GetKeepaliveMessage { get; set; }
        /// <summary>
        /// The coordinator gets its keepalive content and thread adjustment as assignable delegates
        /// rather than implementing them itself.
        /// </summary>
        Func<int, int, int, bool> AdjustThreads { get; set; }
        Task<bool> ExecuteAsync();
        void Pause();
        void Resume();
    }

    public interface ITaskScheduler
    {
        /// <summary>
        /// Concurrency is write-only, so callers cannot read back the current value through this
        /// interface.
        /// </summary>
        int Concurrency { set; }
        void Schedule(Action action);
        void Cancel();
        void Start();
    }

    public enum ErrorCode
    {
        None = 0,
        Timeout = 1,
        Refused = 2,
        Unreachable = 3,
        /// <summary>
        /// Unknown is set to 99, which leaves a gap after Unreachable at 3.
        /// </summary>
        Unknown = 99
    }
}
