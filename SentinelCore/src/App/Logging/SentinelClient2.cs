using Belnevex.MiriZo.Sentinel.Shared;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;

namespace App.Logging
{
    /// <summary>
    /// Forwards coordinator events to its own events, routes incoming job commands to the five jobs
    /// by type, and builds the keepalive snapshot. It also holds the thread counts that the jobs
    /// read back through delegates.
    /// </summary>
    public class SentinelClient2 : IScanSession, IDisposable
    {
        #region Events
        public event ClearedHandler Connecting;
        public delegate void ClearedHandler();

        public event CompletedHandler Completed;
        public delegate void CompletedHandler();

        public event FailedHandler Failed;
        public delegate void FailedHandler(string message);

        public event StoppedHandler AccessDenied;
        public delegate void StoppedHandler();

        public event WarnedHandler Warned;
        public delegate void WarnedHandler(string message);

        public event LoggedHandler CredentialsMissing;
        public delegate void LoggedHandler(string message);
        #endregion

        #region Public fields
        public int MaxRetries;

        public JobRecord Options;
        #endregion

        #region Private fields
        private readonly IScanCoordinator mCore;

        private readonly IThreadedJob mTask;

        private readonly IScanThreadSettings _tcpScan;

        private readonly ISnmpScanJob _snmpWalk;

        private readonly IScanState mHost;

        private readonly IScanJob _pingReachability;

        private readonly IMessageSender _messageSender;

        private readonly ILogWriter _logWriter;

        private readonly JobStatus _taskState;

        private readonly JobStatus _tcpScanState;

        private readonly JobStatus _snmpScanState;

        private readonly JobStatus _hostState;

        private readonly JobStatus _pingReachabilityState;

        private readonly SentinelInfo _keepaliveMessage;

        /// <summary>
        /// Stays 0 until AdjustThreads stores a value. Jobs that read it earlier get 0.
        /// </summary>
        private int _pingThreadsAmount;

        private int _tcpScanThreadsAmount;

        private int _snmpScanThreadsAmount;
        #endregion

        #region Constructor
        /// <summary>
        /// Creates the client, subscribes to the coordinator events and prepares the keepalive message.
        /// </summary>
        /// <param name="core">Coordinator module which raises the scan events and asks for keepalive data and thread adjustment.</param>
        /// <param name="task">Task job.</param>
        /// <param name="tcpScan">TCP port scan job.</param>
        /// <param name="snmpWalk">SNMP scan job.</param>
        /// <param name="host">Host discovery job.</param>
        /// <param name="pingReachability">Ping reachability job.</param>
        /// <param name="messageSender">Sender used for reporting thread adjustment results.</param>
        /// <param name="logWriter">Log writer.</param>
        /// <param name="sentinelType">Type reported in the keepalive message.</param>
        public SentinelClient2(IScanCoordinator core, IThreadedJob task, IScanThreadSettings tcpScan, ISnmpScanJob snmpWalk, IScanState host, IScanJob pingReachability, IMessageSender messageSender, ILogWriter logWriter, string sentinelType)
        {
            // This sets the TLS versions for every connection in the process, not just for this
            // client.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            mCore = core;
            mCore.Disconnected += MCore_OnDisconnected;
            mCore.Connected += MCore_OnConnected;
            mCore.AccessDenied += MCore_OnAccessDenied;
            mCore.MessageReceived += MCore_OnMessageReceived;
            mCore.CredentialsMissing += MCore_OnCredentialsMissing;
            mCore.Rejected += MCore_OnRejected;
            mCore.CommandsReceived += DispatchMessages;
            // The coordinator pulls keepalive data and thread adjustment through these delegates,
            // so they must be set before it asks for them.
            mCore.GetKeepaliveMessage = GetKeepaliveMessage;
            mCore.AdjustThreads = AdjustThreads;

            mTask = task;
            // The task job and the ping part of the TCP scan job both read _pingThreadsAmount.
            mTask.GetThreadsAmount = GetThreadsAmount;
            _tcpScan = tcpScan;
            _tcpScan.GetTcpScanThreadsAmount = GetTcpScanThreadsAmount;
            _tcpScan.GetPingThreadsAmount = GetThreadsAmount;
            _snmpWalk = snmpWalk;
            _snmpWalk.GetSnmpThreadsAmount = GetSnmpThreadsAmount;
            mHost = host;
            _pingReachability = pingReachability;
            _messageSender = messageSender;
            _logWriter = logWriter;

            _taskState = new JobStatus
            {
                Type = nameof(SentinelStateType.Task)
            };
            _tcpScanState = new JobStatus
            {
                Type = nameof(SentinelStateType.TcpScan)
            };
            _snmpScanState = new JobStatus
            {
                Type = nameof(SentinelStateType.SnmpScan)
            };
            _hostState = new JobStatus
            {
                Type = nameof(SentinelStateType.Host)
            };
            _pingReachabilityState = new JobStatus
            {
                Type = nameof(SentinelStateType.PingReachability)
            };
            // The list holds the same JobStatus instances that GetKeepaliveMessage updates, so the
            // message never needs rebuilding. The list order is fixed at construction.
            _keepaliveMessage = new SentinelInfo
            {
                SentinelName = Methods.GetOwnDnsName(),
                SentinelVersion = Methods.GetAssemblyVersionNumber(),
                SentinelType = sentinelType,
                SentinelStates = new List<JobStatus>()
                {
                    _taskState,
                    _tcpScanState,
                    _snmpScanState,
                    _hostState,
                    _pingReachabilityState
                }
            };
        }
        #endregion

        public void Dispose()
        {
            // Disposing resumes the coordinator, the same as Close.
            Close();
        }

        #region Private functions
        /// <summary>
        /// Send <see cref="Connecting"/> event.
        /// </summary>
        private void OnConnecting()
        {
            // No subscribers is allowed; the null-conditional call then does nothing.
            Connecting?.Invoke();
        }

        /// <summary>
        /// Send <see cref="Completed"/> event.
        /// </summary>
        private void OnCompleted()
        {
            Completed?.Invoke();
        }

        /// <summary>
        /// Send <see cref="Failed"/> event.
        /// </summary>
        /// <param name="message">Status message.</param>
        private void OnFailed(string message)
        {
            Failed?.Invoke(message);
        }

        /// <summary>
        /// Send <see cref="AccessDenied"/> event.
        /// </summary>
        private void OnAccessDenied()
        {
            AccessDenied?.Invoke();
        }

        /// <summary>
        /// Send <see cref="Warned"/> event.
        /// </summary>
        /// <param name="message">Status message.</param>
        private void OnWarned(string message)
        {
            Warned?.Invoke(message);
        }

        /// <summary>
        /// Send <see cref="CredentialsMissing"/> event.
        /// </summary>
        /// <param name="message">Status message.</param>
        private void OnCredentialsMissing(string message)
        {
            CredentialsMissing?.Invoke(message);
        }
        #endregion

        #region Handle coordinator events
        private void MCore_OnDisconnected()
        {
            OnConnecting();
        }

        private void MCore_OnConnected()
        {
            OnCompleted();
        }

        private void MCore_OnRejected(string message)
        {
            OnFailed(message);
        }

        private void MCore_OnAccessDenied()
        {
            OnAccessDenied();
        }

        private void MCore_OnMessageReceived(string message)
        {
            OnWarned(message);
        }

        private void MCore_OnCredentialsMissing(string message)
        {
            OnCredentialsMissing(message);
        }
        #endregion

        #region Hadling keepalive
        private int GetThreadsAmount()
        {
            return _pingThreadsAmount;
        }

        private int GetTcpScanThreadsAmount()
        {
            return _tcpScanThreadsAmount;
        }

        private int GetSnmpThreadsAmount()
        {
            return _snmpScanThreadsAmount;
        }

        /// <summary>
        /// Check and set the minimum number of <see cref="ThreadPool"/> threads needed by the ping, TCP scan and SNMP scan jobs of this host.
        /// </summary>
        /// <param name="pingAmount">How many threads will be used for ping.</param>
        /// <param name="tcpScanAmount">How many threads will be used for TCP scan.</param>
        /// <param name="snmpScanAmount">How many threads will be used for SNMP scan.</param>
        /// <returns>True if the requested amounts were accepted.</returns>
        private bool AdjustThreads(int pingAmount, int tcpScanAmount, int snmpScanAmount)
        {
            // Thread counts are only changed while the task, TCP scan and SNMP jobs are all idle,
            // so a running job never sees its count change mid-run. The host and ping reachability
            // jobs are not checked. On refusal the stored amounts stay as they were.
            if (mTask.CurrentStatus != nameof(Status.Idle) ||
                _tcpScan.CurrentStatus != nameof(Status.Idle) ||
                _snmpWalk.CurrentStatus != nameof(Status.Idle))
            {
                return false;
            }

            // number of threads which will use ThreadPool
            var minWorkerThreads = tcpScanAmount + snmpScanAmount + 10;
            var minIoThreads = pingAmount + tcpScanAmount + 10;

            var updateThreads = false;
            var updateCompletionPortThreads = false;

            ThreadPool.GetMinThreads(out var currentMinWorkerThreads, out var currentMinCompletionPortThreads);
            ThreadPool.GetMaxThreads(out var currentMaxWorkerThreads, out var currentMaxCompletionPortThreads);

            var msg =
                $@"Adjusting threads amouth. Task ping threads amount: {pingAmount}. PortActivity threads amount: {tcpScanAmount}. SNMP threads amount: {snmpScanAmount}." +
                $@" Trying to set amount of Worker threads to {minWorkerThreads} and amount of Completion port threads to {minIoThreads}. Current Worker ThreadPool minimum value: {currentMinWorkerThreads}, maximum value: {currentMaxWorkerThreads}." +
                $@" Current Completion port ThreadPool minimum value: {currentMinCompletionPortThreads}, maximum value: {currentMaxCompletionPortThreads}.";

            // check whether required thredpool amount is not more than is available
            if (minIoThreads <= currentMinCompletionPortThreads && minWorkerThreads <= currentMinWorkerThreads)
            {
                _pingThreadsAmount = pingAmount;
                _tcpScanThreadsAmount = tcpScanAmount;
                _snmpScanThreadsAmount = snmpScanAmount;

                return true;
            }

            // check whether number of needed threads is more than max allowed
            if (minIoThreads > currentMaxCompletionPortThreads)
            {
                minIoThreads = currentMaxCompletionPortThreads;
                updateCompletionPortThreads = true;
            }

            if (minWorkerThreads > currentMaxWorkerThreads)
            {
                minWorkerThreads = currentMaxWorkerThreads;
                updateThreads = true;
            }

            msg +=
                $@" New amounds are more than allowed by current threadpool. Update Worker threadpool:  {updateThreads}. Update completion port threadpool: {updateCompletionPortThreads}.";

            // try to set new values
            if (ThreadPool.SetMinThreads(minWorkerThreads, minIoThreads))
            {
                _messageSender.SendMessageAsync(StringTable.GetString(3116), msg, StringTable.GetString(3163));
                _pingThreadsAmount = pingAmount;
                _tcpScanThreadsAmount = tcpScanAmount;
                _snmpScanThreadsAmount = snmpScanAmount;
                return true;
            }

            _messageSender.SendMessageAsync(StringTable.GetString(3172), msg, StringTable.GetString(129));
            // If the pool refuses the new minimums, every job falls back to 2 threads and false is
            // returned, even though the amounts have been overwritten.
            _pingThreadsAmount = 2;
            _tcpScanThreadsAmount = 2;
            _snmpScanThreadsAmount = 2;

            return false;
        }

        /// <summary>
        /// Refreshes the shared status objects in place and returns the same instance every time. A
        /// caller that keeps the result will see later updates.
        /// </summary>
        private SentinelInfo GetKeepaliveMessage()
        {
            _taskState.Status = mTask.CurrentStatus;
            _taskState.JobId = mTask.CurrentJobId;
            // Each job's MaxThreads value is reported in JobProgressPercent.
            _taskState.JobProgressPercent = mTask.MaxThreads;

            _tcpScanState.Status = _tcpScan.CurrentStatus;
            _tcpScanState.JobId = _tcpScan.CurrentJobId;
            _tcpScanState.JobProgressPercent = _tcpScan.MaxThreads;

            _snmpScanState.Status = _snmpWalk.CurrentStatus;
            _snmpScanState.JobId = _snmpWalk.CurrentJobId;
            _snmpScanState.JobProgressPercent = _snmpWalk.MaxThreads;

            _hostState.Status = mHost.CurrentStatus;
            _hostState.JobId = mHost.CurrentJobId;
            _hostState.JobProgressPercent = mHost.MaxThreads;

            _pingReachabilityState.Status = _pingReachability.CurrentStatus;
            _pingReachabilityState.JobId = _pingReachability.CurrentJobId;
            _pingReachabilityState.JobProgressPercent = _pingReachability.MaxThreads;

            return _keepaliveMessage;
        }
        #endregion

        public void Open()
        {
            // Only the task state is reset here. The other job states keep their last values until
            // the next keepalive refresh.
            _taskState.JobId = 0;
            _taskState.Status = nameof(Status.Idle);
            // Subscribers are cleared before the coordinator is paused.
            OnConnecting();
            mCore.Pause();
        }

        public void Close()
        {
            mCore.Resume();
        }

        #region Events handlers
        /// <summary>
        /// Commands with an unknown Type are ignored. Any exception, including one from a null
        /// sequence, is logged through the log writer; a command that throws does not stop
        /// the commands after it.
        /// </summary>
        public void DispatchMessages(IEnumerable<JobCommand> messages)
        {
            try
            {
                foreach (var message in messages)
                {
                    try
                    {
                        switch (message.Type)
                        {
                            case nameof(SentinelStateType.Task):
                                mTask.Update(message);
                                break;
                            case nameof(SentinelStateType.TcpScan):
                                _tcpScan.Update(message);
                                break;
                            case nameof(SentinelStateType.SnmpScan):
                                _snmpWalk.Update(message);
                                break;
                            case nameof(SentinelStateType.Host):
                                mHost.Update(message);
                                break;
                            case nameof(SentinelStateType.PingReachability):
                                _pingReachability.Update(message);
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logWriter.LogError(ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                _logWriter.LogError(ex.ToString());
            }
        }
        #endregion
    }
}
