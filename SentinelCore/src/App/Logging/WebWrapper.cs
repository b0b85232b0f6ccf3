using System;
using System.IO;
using System.Net;
using System.Text;
using Belnevex.MiriZo.Sentinel;
using Belnevex.MiriZo.Sentinel.Shared;

namespace App.Logging
{
    /// <summary>
    /// Sends one HTTP request to the portal with the stored login (basic authentication) through
    /// the stored proxy, and returns the reply's body. An HTTP error or a timeout throws.
    /// </summary>
    public class WebWrapper : ITextTransformer
    {
        private readonly IConnectionSettings _settings;
        private readonly int _timeoutMs;

        public WebWrapper(IConnectionSettings settings, int timeoutMs)
        {
            this._settings = settings;
            this._timeoutMs = timeoutMs;
        }

        /// <summary>
        /// The first argument is the HTTP method when it names one; any other text (a route
        /// label) sends a POST when there is a body and a GET otherwise.
        /// </summary>
        public string Transform(string verb, string url, string body)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = verb == "GET" || verb == "POST" || verb == "PUT" || verb == "DELETE"
                ? verb
                : (string.IsNullOrEmpty(body) ? "GET" : "POST");
            request.Timeout = _timeoutMs;
            request.Accept = "application/json";
            request.Proxy = Methods.GetCurrentProxy(_settings.UseWebProxy, _settings.ProxyUrl, _settings.ProxyAuthenticationRequired,
                _settings.ProxyUsername, _settings.ProxyPassword);
            if (!string.IsNullOrWhiteSpace(_settings.PortalUsername))
            {
                string password = _settings.PortalPassword == null ? "" : _settings.PortalPassword.ToInsecureString();
                request.Headers[HttpRequestHeader.Authorization] = "Basic " +
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(_settings.PortalUsername + ":" + password));
            }
            if (!string.IsNullOrEmpty(body))
            {
                byte[] content = Encoding.UTF8.GetBytes(body);
                request.ContentType = "application/json";
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(content, 0, content.Length);
                }
            }
            using (WebResponse response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
