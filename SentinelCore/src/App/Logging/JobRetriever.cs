/*
 * Fetches one job record from a server by id on a background thread, retrying only when the call
 * throws. RunAsync clears RetrievedJob, runs TryRetrieveJob through Task.Run, then raises Finished
 * with the outcome and whatever job was stored. TryRetrieveJob builds the URL from the server
 * base, a string table entry and the id, sends it through the injected transformer, and parses a
 * non-empty reply as JSON.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using log4net;
using Newtonsoft.Json;

namespace App.Logging
{
    public class JobRetriever : IAsyncScanner
    {
        /// <summary>
        /// Assigned only after a reply parses, and RunAsync resets it to null first, so a failed
        /// run leaves it null.
        /// </summary>
        public JobRecord RetrievedJob;

        private readonly string _serverUrl;
        private readonly ITextTransformer _webWrapper;
        private readonly int _retryCount;
        private readonly int _retryWaitMs;

        private const string logPrefix = "      JOB_RETRIEVER ";
        private const string logPrefixDetail = "      ...JOB_RETRIEVER ";

        public JobRetriever(string serverUrl, ITextTransformer webWrapper, int retryCount, int retryWaitMs)
        {
            this._serverUrl = serverUrl;
            this._webWrapper = webWrapper;
            this._retryCount = retryCount;
            this._retryWaitMs = retryWaitMs;
        }

        private static readonly ILog log = LogManager.GetLogger("");

        public async Task<bool> RunAsync(int jobId)
        {
            RetrievedJob = null;
            bool result = await Task.Run(() => TryRetrieveJob(jobId));
            OnFinished(result, RetrievedJob);
            return result;
        }
        public delegate void JobRetrievedHandler(bool result, JobRecord newJob);
        public event JobRetrievedHandler Finished;
        void OnFinished(bool result, JobRecord newJob)
        {
            // Copying the delegate first means a subscriber that unsubscribes between the null
            // check and the call cannot cause a null invocation.
            JobRetrievedHandler handler = Finished;
            if (handler != null) handler(result, newJob);
        }

        private bool TryRetrieveJob(int jobId)
        {
            string url = _serverUrl + StringTable.GetString(10534) + jobId.ToString();
            bool errorCaught = false;
            bool result = false;

            // Only an exception leads to another attempt; an empty reply ends the loop with false.
            // With a count of 3 and a wait of 500 ms, there are at most three calls and two
            // sleeps, about one second of waiting. A count of zero or less makes no call and
            // returns false.
            for (int attemptCount = 0; attemptCount < _retryCount; attemptCount++)
            {
                try
                {
                    string res = _webWrapper.Transform(StringTable.GetString(10912), url, "");
                    if (!string.IsNullOrEmpty(res))
                    {
                        JobRecord newJob = JsonConvert.DeserializeObject<JobRecord>(res);
                        RetrievedJob = newJob;

                        result = true;
                    }
                }
                catch (Exception)
                {
                    errorCaught = true;
                }
                if (!errorCaught) { break; }

                errorCaught = false;
                if (attemptCount == (_retryCount - 1)) { break; }

                System.Threading.Thread.Sleep(TimeSpan.FromMilliseconds(_retryWaitMs));
            }

            return result;
        }
    }
}
