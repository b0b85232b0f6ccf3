using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using Belnevex.MiriZo.Sentinel;
using Newtonsoft.Json;

namespace App.Logging
{
    /// <summary>
    /// The keepalive client: every interval it posts the sentinel's snapshot to the portal and
    /// reads the reply (acceptance, a message, job commands, thread counts). A change of the
    /// connection state is raised once; commands are raised with every reply that holds some.
    /// </summary>
    public class SentinelClient : IScanCoordinator
    {
        public delegate void DisconnectedHandler();
        public delegate void ConnectedHandler();
        public delegate void StatusHandler(string message);
        public delegate void CommandsReceivedHandler(IEnumerable<JobCommand> commands);
        public delegate void AccessDeniedHandler();
        public delegate void ExpiredHandler(string message);
        public delegate void FailedHandler(string message);

        /// <summary>The portal cannot be reached; the client keeps trying.</summary>
        public event DisconnectedHandler Disconnected;

        /// <summary>The portal accepts the sentinel.</summary>
        public event ConnectedHandler Connected;

        /// <summary>The portal rejects the sentinel, with its message.</summary>
        public event StatusHandler Rejected;

        /// <summary>The job commands of a reply.</summary>
        public event CommandsReceivedHandler CommandsReceived;

        /// <summary>The portal refuses the login.</summary>
        public event AccessDeniedHandler AccessDenied;

        /// <summary>The message the portal adds to an acceptance.</summary>
        public event ExpiredHandler MessageReceived;

        /// <summary>No login is stored.</summary>
        public event FailedHandler CredentialsMissing;

        public Func<SentinelInfo> GetKeepaliveMessage { get; set; }

        public Func<int, int, int, bool> AdjustThreads { get; set; }

        private readonly string _keepaliveUrl;
        private readonly ITextTransformer _webWrapper;
        private readonly IConnectionSettings _settings;
        private readonly int _intervalMs;
        private volatile bool _paused;
        private string _state;
        private string _message;

        public SentinelClient(string keepaliveUrl, ITextTransformer webWrapper, IConnectionSettings settings, int intervalMs)
        {
            this._keepaliveUrl = keepaliveUrl;
            this._webWrapper = webWrapper;
            this._settings = settings;
            this._intervalMs = intervalMs;
        }

        /// <summary>
        /// Sends keepalives for as long as the process runs; while paused none is sent.
        /// </summary>
        public async Task<bool> ExecuteAsync()
        {
            while (true)
            {
                if (!_paused)
                {
                    await Task.Run(() => SendKeepalive());
                }
                await Task.Delay(_intervalMs);
            }
        }

        public void Pause()
        {
            _paused = true;
        }

        public void Resume()
        {
            _paused = false;
        }

        private void SendKeepalive()
        {
            if (string.IsNullOrWhiteSpace(_settings.PortalUsername))
            {
                SetState("credentials", () => CredentialsMissing?.Invoke(PortalConstants.MissingCredentialsMessage));
                return;
            }

            SentinelResponse response;
            try
            {
                string reply = _webWrapper.Transform("POST", _keepaliveUrl, JsonConvert.SerializeObject(GetKeepaliveMessage()));
                response = JsonConvert.DeserializeObject<SentinelResponse>(reply);
            }
            catch (WebException ex) when (IsLoginRefused(ex))
            {
                SetState("denied", () => AccessDenied?.Invoke());
                return;
            }
            catch (Exception)
            {
                SetState("disconnected", () => Disconnected?.Invoke());
                return;
            }

            if (response == null || !response.IsSentinelAccepted)
            {
                string message = response == null ? null : response.Message;
                SetState("rejected " + message, () => Rejected?.Invoke(message));
                return;
            }

            SetState("connected", () => Connected?.Invoke());
            if (response.Message != _message)
            {
                _message = response.Message;
                if (!string.IsNullOrEmpty(_message)) MessageReceived?.Invoke(_message);
            }
            if (response.DesiredThreads != null && AdjustThreads != null)
            {
                AdjustThreads(response.DesiredThreads.PingThreads, response.DesiredThreads.TcpScanThreads, response.DesiredThreads.SnmpThreads);
            }
            if (response.SentinelCommands != null)
            {
                CommandsReceived?.Invoke(response.SentinelCommands);
            }
        }

        private static bool IsLoginRefused(WebException ex)
        {
            var http = ex.Response as HttpWebResponse;
            return http != null && (http.StatusCode == HttpStatusCode.Unauthorized || http.StatusCode == HttpStatusCode.Forbidden);
        }

        private void SetState(string state, Action raise)
        {
            if (state == _state) return;
            _state = state;
            _message = null;
            raise();
        }
    }
}
