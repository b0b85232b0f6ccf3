using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using App.Logging;
using Belnevex.MiriZo.Sentinel;
using Belnevex.MiriZo.Sentinel.ServiceSettings;
using Monitoring;
using Newtonsoft.Json;
using Xunit;

// The test classes share one settings file, and Mono makes its machine DPAPI key on the first
// Protect without a lock: one class at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Belnevex.Tests
{
    public class EngineTests
    {
        /// <summary>
        /// The portal login and no proxy, whatever another test class left in the shared settings file.
        /// </summary>
        private static AppSettingsProvider Login(string username)
        {
            return new AppSettingsProvider
            {
                PortalUsername = username, PortalPassword = "pw".ToSecureString(),
                UseWebProxy = false, ProxyUrl = null, ProxyAuthenticationRequired = false, ProxyUsername = null, ProxyPassword = null
            };
        }

        [Fact]
        public async Task RetryUploaderPostsTheResultAndRetriesOnlyFailedAttempts()
        {
            using (var portal = new LocalPortal())
            {
                var results = new List<bool>();
                var uploader = new RetryUploader(portal.Url + "api/sentinel/routing", new WebWrapper(Login("sentinel"), 5000), 3, 10);
                uploader.ResultReceived += results.Add;

                Assert.True(await uploader.UploadAsync("\"{}\""));
                var basic = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("sentinel:pw"));
                Assert.Equal(new[] { "POST", "/api/sentinel/routing", basic, "\"{}\"" }, portal.Requests[0]);

                portal.Status = HttpStatusCode.InternalServerError;
                Assert.False(await uploader.UploadAsync("\"{}\""));
                Assert.Equal(4, portal.Requests.Count);

                portal.Status = HttpStatusCode.OK;
                portal.Reply = "false";
                Assert.False(await uploader.UploadAsync("\"{}\""));
                Assert.Equal(5, portal.Requests.Count);
                Assert.Equal(new[] { true, false, false }, results);
            }
        }

        [Fact]
        public async Task RemoteLogSenderPostsTheMessageWithLongDetailsClipped()
        {
            using (var portal = new LocalPortal())
            {
                var sender = new RemoteLogSender(portal.Url + "api/sentinel/log", new WebWrapper(Login("sentinel"), 5000));

                Assert.True(await sender.SendMessageAsync("Title", new string('x', 5000), "Warning"));
                var sent = JsonConvert.DeserializeObject<DiagnosticMessage>(portal.Requests[0][3]);
                Assert.Equal(3990, sent.Details.Length);
                Assert.Equal("Warning", sent.Level);

                portal.Reply = "not a boolean";
                Assert.False(await sender.SendMessageAsync("Title"));
            }
        }

        [Fact]
        public void KeepaliveSendsTheSnapshotAndDispatchesThePortalsCommands()
        {
            using (var portal = new LocalPortal())
            {
                portal.Reply = JsonConvert.SerializeObject(new SentinelResponse
                {
                    IsSentinelAccepted = true,
                    SentinelCommands = new List<JobCommand> { new JobCommand { Type = "Host", JobId = 7 } }
                });
                var settings = Login("sentinel");
                var web = new WebWrapper(settings, 5000);
                var keepalive = new SentinelClient(portal.Url + "api/sentinel/keepalive", web, settings, 50);
                var job = new RecordingJob();
                var host = new RecordingJob();
                var client = new SentinelClient2(keepalive, job, job, job, host, job, new RemoteLogSender(portal.Url, web), new ConsoleLogger("", "", ""), "Service");
                var events = new List<string>();
                client.Completed += () => events.Add("connected");
                client.AccessDenied += () => events.Add("refused");

                keepalive.ExecuteAsync();
                Assert.True(SpinWait.SpinUntil(() => host.Updates.Count > 0, 5000));
                Assert.Equal(7, host.Updates[0].JobId);
                Assert.Empty(job.Updates);
                var snapshot = JsonConvert.DeserializeObject<SentinelInfo>(portal.Requests[0][3]);
                Assert.Equal("Service", snapshot.SentinelType);
                Assert.Equal(new[] { "Task", "TcpScan", "SnmpScan", "Host", "PingReachability" }, snapshot.SentinelStates.Select(s => s.Type));

                portal.Status = HttpStatusCode.Unauthorized;
                Assert.True(SpinWait.SpinUntil(() => events.Contains("refused"), 5000));
                keepalive.Pause();
                Assert.Equal(new[] { "connected", "refused" }, events);
            }
        }

        [Fact]
        public void DispatchGoesOnPastACommandThatThrows()
        {
            var settings = Login("sentinel");
            var web = new WebWrapper(settings, 5000);
            var keepalive = new SentinelClient("http://127.0.0.1:9/", web, settings, 50);
            var job = new RecordingJob();
            var host = new RecordingJob();
            var client = new SentinelClient2(keepalive, job, job, job, host, job, new RemoteLogSender("http://127.0.0.1:9/", web), new ConsoleLogger("", "", ""), "Service");

            client.DispatchMessages(new List<JobCommand> { null, new JobCommand { Type = "Host", JobId = 7 } });

            Assert.Equal(7, Assert.Single(host.Updates).JobId);
        }

        [Fact]
        public void KeepaliveWithoutLoginReportsMissingCredentials()
        {
            var settings = Login(null);
            var keepalive = new SentinelClient("http://127.0.0.1:9/", new WebWrapper(settings, 5000), settings, 50);
            var messages = new List<string>();
            keepalive.CredentialsMissing += messages.Add;

            keepalive.ExecuteAsync();
            Assert.True(SpinWait.SpinUntil(() => messages.Count > 0, 5000));
            keepalive.Pause();
            Assert.Equal(PortalConstants.MissingCredentialsMessage, messages[0]);
        }

        [Fact]
        public void ServiceAsksToStopWhenTheEngineCannotBeBuilt()
        {
            // The jobs read their texts from the hidden string table, which the source does not ship.
            var monitor = new MonitorService { GetLogger = (name, shortName) => new EventLogger("MonitoringTests", name, shortName) };
            var stops = 0;
            monitor.StopRequested += () => stops++;
            monitor.Initialize();

            monitor.ReloadConfiguration();
            monitor.RunChecks();
            Assert.Equal(1, stops);
        }

        [Fact]
        public void PrefixLengthReadsLengthsAndDottedMasks()
        {
            Assert.Equal(16, new PrefixLength("/16").MaskLength);
            var dotted = new PrefixLength("255.255.255.0");
            Assert.True(dotted.IsValid);
            Assert.Equal(24, dotted.MaskLength);
            Assert.False(new PrefixLength("255.0.255.0").IsValid);
            Assert.False(new PrefixLength("129").IsValid);
        }

        private sealed class RecordingJob : IThreadedJob, IScanThreadSettings, ISnmpScanJob, IScanState, IScanJob
        {
            public readonly List<JobCommand> Updates = new List<JobCommand>();
            public string CurrentStatus { get; set; }
            public int CurrentJobId { get; set; }
            public int MaxThreads { get; set; }
            public Func<int> GetThreadsAmount { get; set; }
            public Func<int> GetTcpScanThreadsAmount { get; set; }
            public Func<int> GetPingThreadsAmount { get; set; }
            public Func<int> GetSnmpThreadsAmount { get; set; }

            public void Update(JobCommand command)
            {
                lock (Updates) Updates.Add(command);
            }
        }
    }
}
