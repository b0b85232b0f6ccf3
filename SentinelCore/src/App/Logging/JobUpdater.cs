/*
 * Sends a job record to the server on a background thread and reports whether the server accepted
 * it, retrying only when a call throws. SubmitAsync runs TryUpdateJob through Task.Run, then
 * raises StatusChanged with the result and the same job it was given. The URL is built the same
 * way as for retrieval, from the server base, the same string table entry and the job's id.
 */
using log4net;
using Newtonsoft.Json;
using System;
using System.Text;
using System.Threading.Tasks;

namespace App.Logging
{
    public class JobUpdater : IResultSubmitter
    {
        private readonly string _serverUrl;
        private readonly ITextTransformer _webWrapper;
        private readonly int _retryCount;
        private readonly int _retryWaitMs;

        private const string logPrefix = "      JOB_UPDATER ";
        private const string logPrefixDetail = "      ...JOB_UPDATER ";

        public JobUpdater(string serverUrl, ITextTransformer webWrapper, int retryCount, int retryWaitMs)
        {
            this._serverUrl = serverUrl;
            this._webWrapper = webWrapper;
            this._retryCount = retryCount;
            this._retryWaitMs = retryWaitMs;
        }

        private static readonly ILog log = LogManager.GetLogger("");

        public async Task<bool> SubmitAsync(JobRecord jobToUpdate)
        {
            bool result = await Task.Run(() => TryUpdateJob(jobToUpdate));
            OnStatusChanged(result, jobToUpdate);
            return result;
        }
        public delegate void JobUpdatedHandler(bool updateSucceeded, JobRecord job);
        public event JobUpdatedHandler StatusChanged;
        void OnStatusChanged(bool updateSucceeded, JobRecord job)
        {
            JobUpdatedHandler handler = StatusChanged;
            if (handler != null) handler(updateSucceeded, job);
        }

        private bool TryUpdateJob(JobRecord job)
        {
            // A null job throws here, outside the try block, so the exception reaches
            // SubmitAsync's await and StatusChanged is not raised.
            string url = _serverUrl + StringTable.GetString(10534) + job.JobId.ToString();
            bool errorCaught = false;
            bool result = false;
            // Serialized once before the loop, so every attempt sends the same body.
            string content = JsonConvert.SerializeObject(job);

            for (int attemptCount = 0; attemptCount < _retryCount; attemptCount++)
            {
                try
                {
                    string res = _webWrapper.Transform(StringTable.GetString(10919), url, content);
                    if (!string.IsNullOrEmpty(res))
                    {
                        // The reply must parse as a JSON boolean. A reply of "false" ends the loop
                        // with false and no retry, while text that is not a boolean throws and
                        // counts as a failed attempt.
                        bool isOk = JsonConvert.DeserializeObject<bool>(res);
                        if (isOk)
                        {
                            result = true;
                        }
                    }
                }
                catch (Exception)
                {
                    errorCaught = true;
                }
                if (!errorCaught) { break; }

                errorCaught = false;
                if (attemptCount == (_retryCount - 1)) { break; }

                // This blocks the pool thread for the whole wait. It is skipped after the last
                // attempt, so a final failure returns at once.
                System.Threading.Thread.Sleep(TimeSpan.FromMilliseconds(_retryWaitMs));
            }

            return result;
        }
    }
}
