/*
 * Drives one discovery job through a chain of event callbacks. Update asks the retriever for the
 * job, HandleJobRequest marks it in progress through the updater, OnJobUpdated starts the SNMP
 * scan, OnScanCompleted uploads the scan result, and OnResultWritten submits the final status,
 * whose confirmation comes back to OnJobUpdated. The shared processStage field lets OnJobUpdated
 * tell the first submission from the last. CurrentRequest holds the job between callbacks, and
 * CurrentStatus with CurrentJobId report whether a job is running.
 */
using System;
using System.Threading.Tasks;
using System.Net;
using Newtonsoft.Json;
using Belnevex.MiriZo.Sentinel.Core.Models.ModelsSharedWithPortal.SnmpManagement;

namespace App.Logging
{
    /// <summary>
    /// Runs router discovery jobs: marks the job as in progress, starts the SNMP scan,
    /// uploads its result and reports the final job status.
    /// </summary>
    public class DiscoveryJobHandler : IScanState
    {
        /// <summary>
        /// Holds 0 before any job, 1 after the in-progress submission and 2 after the final
        /// submission; OnJobUpdated branches on it.
        /// </summary>
        public int processStage;
        public JobRecord CurrentRequest;

        private IAsyncScanner jobRetriever;
        private IResultSubmitter jobUpdater;
        private IResultUploader resultUploader;
        private ISnmpScanner routerDiscovery;
        private IMessageSender messageSender;
        private ILogWriter logWriter;

        /// <summary>
        /// Subscribes to the retriever, updater, uploader and scanner events here, so the callbacks
        /// below only run once an instance exists; it starts in the idle state.
        /// </summary>
        public DiscoveryJobHandler(IAsyncScanner jobRetriever, IResultSubmitter jobUpdater, IResultUploader resultUploader, ISnmpScanner routerDiscovery, IMessageSender messageSender, ILogWriter logWriter)
        {
            this.jobRetriever = jobRetriever;
            this.jobRetriever.Finished += new JobRetriever.JobRetrievedHandler(HandleJobRequest);
            this.jobUpdater = jobUpdater;
            this.jobUpdater.StatusChanged += new JobUpdater.JobUpdatedHandler(OnJobUpdated);
            this.resultUploader = resultUploader;
            this.resultUploader.ResultReceived += new RetryUploader.ResultHandler(OnResultWritten);
            this.routerDiscovery = routerDiscovery;
            this.routerDiscovery.ResultReceived += new RouterDiscovery.DiscoveryFinishedHandler(OnScanCompleted);
            this.messageSender = messageSender;
            this.logWriter = logWriter;
            CurrentStatus = StringTable.GetString(1);
            CurrentJobId = 0;
        }

        public string CurrentStatus { get; set; }
        public int CurrentJobId { get; set; }

        #region Public Methods
        /// <summary>
        /// Reports the scanner's pending count; assigned values are discarded.
        /// </summary>
        public int MaxThreads
        {
            get
            {
                return routerDiscovery.GetPendingCount();
            }
            set { }
        }

        /// <summary>
        /// True selects the busy text (entry 10), false the idle text (entry 1, as in the
        /// constructor); the job id defaults to 0 so that idling clears it.
        /// </summary>
        public void SetStatus(bool Status, int jobId = 0)
        {
            CurrentStatus = Status ? StringTable.GetString(10) : StringTable.GetString(1);
               CurrentJobId = jobId;
        }


        /// <summary>
        /// The task is not awaited, so Update returns at once and the job arrives through the
        /// retriever's Finished event in HandleJobRequest.
        /// </summary>
        public void Update(JobCommand jobDetail)
        {
            SetStatus(true, jobDetail.JobId);
            Task<bool> task = jobRetriever.RunAsync(jobDetail.JobId);
        }

        public void HandleJobRequest(bool status, JobRecord job)
        {

            // A null job means retrieval gave nothing; the handler reports it and returns to idle
            // without touching CurrentRequest.
            if (job == null)
            {
                Task<bool> res = messageSender.SendMessageAsync(StringTable.GetString(5328), StringTable.GetString(126), StringTable.GetString(129));
                SetStatus(false, 0);
                return;
            }
            CurrentRequest = job;
            if (CurrentRequest.Type == StringTable.GetString(3238))
            {
                // Stage 1 tells OnJobUpdated that this submission marks the job as in
                // progress, so the scan should start next.
                processStage = 1;
                CurrentRequest.Status = StringTable.GetString(163);
                Task<bool> x = jobUpdater.SubmitAsync(CurrentRequest);
                return;
            }
            else
            {
                Task<bool> task = messageSender.SendMessageAsync(StringTable.GetString(5445), StringTable.GetString(4289) + CurrentRequest.Type, StringTable.GetString(129));
                SetStatus(false, 0);
            }

        }

        public void OnJobUpdated(bool status, JobRecord jobDetail)
        {
            if (!status)
            {
                Task<bool> res = messageSender.SendMessageAsync(StringTable.GetString(5572), StringTable.GetString(126), StringTable.GetString(129));
                SetStatus(false, 0);
                return;
            }
            if (processStage == 1)
            {
                if (jobDetail.Type == StringTable.GetString(3238))
                {
                    if (StartDiscovery(jobDetail))
                    {
                        //do nothing, the discovery will do the next call.
                        return;
                    }
                    else
                    {
                        messageSender.SendMessageAsync(StringTable.GetString(5691), StringTable.GetString(126), StringTable.GetString(129));
                        SetStatus(false, 0);
                    }
                }
                else
                {
                    Task<bool> task = messageSender.SendMessageAsync(StringTable.GetString(5885), StringTable.GetString(4289) + jobDetail.Type, StringTable.GetString(129));
                    SetStatus(false, 0);
                }
            }
            else
            {
                // Any stage other than 1, including the final stage 2, ends the job here.
                SetStatus(false, 0);
                routerDiscovery.Reset();
            }
        }

        /// <summary>
        /// The result is serialized twice, so the upload carries a JSON string literal holding the
        /// JSON text; a result that serializes to {"a":1} is sent as "{\"a\":1}". The completed
        /// flag is not checked.
        /// </summary>
        public void OnScanCompleted(bool completed)
        {
            string result = JsonConvert.SerializeObject(JsonConvert.SerializeObject(routerDiscovery.Result));
            resultUploader.UploadAsync(result);
        }

        /// <summary>
        /// CurrentRequest must have been set by HandleJobRequest before the upload finishes.
        /// </summary>
        public void OnResultWritten(bool status)
        {
            if (CurrentRequest.Type == StringTable.GetString(3238))
            {
                // Stage 2 makes the next OnJobUpdated call finish the job instead of
                // starting another scan.
                processStage = 2;
                if (status)
                {
                    CurrentRequest.Status = StringTable.GetString(1303);
                }
                else
                {
                    Task<bool> res = messageSender.SendMessageAsync(StringTable.GetString(6027), StringTable.GetString(2309), StringTable.GetString(129));
                    CurrentRequest.Status = StringTable.GetString(1437);
                }
                // The updater's StatusChanged event then calls OnJobUpdated, which sees stage 2,
                // goes idle and resets the scanner.
                jobUpdater.SubmitAsync(CurrentRequest);
                return;
            }
            Task<bool> task = messageSender.SendMessageAsync(StringTable.GetString(6152), StringTable.GetString(4289) + CurrentRequest.Type, StringTable.GetString(129));
            SetStatus(false, 0);
        }

        #endregion

        /// <summary>
        /// Returns false instead of throwing, so OnJobUpdated can report the failure and go idle.
        /// </summary>
        private bool StartDiscovery(JobRecord jobDetail)
        {
            try
            {
                string address;
                bool hasAddress = jobDetail.Parameters.TryGetValue(StringTable.GetString(6275), out address);
                string credentialsJson;
                bool hasCredentials = jobDetail.Parameters.TryGetValue(StringTable.GetString(4704), out credentialsJson);
                string threads;
                bool hasThreads = jobDetail.Parameters.TryGetValue(StringTable.GetString(817), out threads);
                // Any exception in the steps below is caught and reported. A missing address key
                // leaves address null, so IPAddress.Parse throws. A missing thread count converts
                // to 0, because Convert.ToInt32 returns 0 for a null string.
                SnmpCredentials credentials = JsonConvert.DeserializeObject<SnmpCredentials>(credentialsJson);
                int threadCount = Convert.ToInt32(threads);
                IPAddress ipAddress = IPAddress.Parse(address);
                routerDiscovery.Start(ipAddress, credentials, jobDetail.JobId, threadCount);
                return true;
            }
            catch (Exception ex)
            {
                Task<bool> res = messageSender.SendMessageAsync(StringTable.GetString(6302), StringTable.GetString(4879) + ex.Message, StringTable.GetString(129));
                return false;
            }
        }
    }
}
