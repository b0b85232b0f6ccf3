using System;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace App.Logging
{
    /// <summary>
    /// Posts a job's result to the portal, retrying after a failed attempt, and reports whether
    /// the portal answered true.
    /// </summary>
    public class RetryUploader : IResultUploader
    {
        private readonly string _serverUrl;
        private readonly ITextTransformer _webWrapper;
        private readonly int _retryCount;
        private readonly int _retryWaitMs;

        public RetryUploader(string serverUrl, ITextTransformer webWrapper, int retryCount, int retryWaitMs)
        {
            this._serverUrl = serverUrl;
            this._webWrapper = webWrapper;
            this._retryCount = retryCount;
            this._retryWaitMs = retryWaitMs;
        }

        public delegate void ResultHandler(bool success);
        public event ResultHandler ResultReceived;

        public async Task<bool> UploadAsync(string json)
        {
            bool result = await Task.Run(() => TryUpload(json));
            ResultHandler handler = ResultReceived;
            if (handler != null) handler(result);
            return result;
        }

        /// <summary>
        /// Only an exception leads to another attempt; a reply of false ends the attempts.
        /// </summary>
        private bool TryUpload(string json)
        {
            for (int attemptCount = 0; attemptCount < _retryCount; attemptCount++)
            {
                try
                {
                    string res = _webWrapper.Transform("POST", _serverUrl, json);
                    return !string.IsNullOrEmpty(res) && JsonConvert.DeserializeObject<bool>(res);
                }
                catch (Exception)
                {
                }
                if (attemptCount < _retryCount - 1)
                {
                    System.Threading.Thread.Sleep(TimeSpan.FromMilliseconds(_retryWaitMs));
                }
            }
            return false;
        }
    }
}
