using System;

namespace App.Logging
{
    /// <summary>
    /// Stands for the ping, TCP-scan and SNMP-scan jobs, which the source does not hold: it stays
    /// idle and logs each command it is handed.
    /// </summary>
    public class IdleJob : IThreadedJob, IScanThreadSettings, ISnmpScanJob
    {
        private readonly ILogWriter _logWriter;

        public IdleJob(ILogWriter logWriter)
        {
            _logWriter = logWriter;
            CurrentStatus = nameof(Status.Idle);
        }

        public string CurrentStatus { get; set; }
        public int CurrentJobId { get; set; }
        public int MaxThreads { get; set; }
        public Func<int> GetThreadsAmount { get; set; }
        public Func<int> GetTcpScanThreadsAmount { get; set; }
        public Func<int> GetPingThreadsAmount { get; set; }
        public Func<int> GetSnmpThreadsAmount { get; set; }

        public void Update(JobCommand command)
        {
            _logWriter.LogWarning("No job of type " + command.Type + " in this sentinel: job " + command.JobId + " is not run.");
        }
    }
}
