/*
 * Sends a title, details and level to a remote logging endpoint as JSON and reports whether the
 * endpoint answered true. The HTTP exchange is handed to the injected transformer and run on the
 * thread pool, so the caller can await it.
 */
using System;
using System.Threading.Tasks;
using log4net;
using Newtonsoft.Json;

namespace App.Logging
{
    public class RemoteLogSender : IMessageSender
    {
        #region Fields

        private readonly string _logUrl;
        private readonly ITextTransformer _WebRequest;

        private const string LOG_SENDER = "   LOG_SENDER ";
        private const string classPreamble = "   ...LOG_SENDER ";

        private static readonly ILog _Logger = LogManager.GetLogger("");

        #endregion

        #region Constructors

        public RemoteLogSender(string logUrl, ITextTransformer WebRequest) : base()
        {
            this._logUrl = logUrl;
            this._WebRequest = WebRequest;
        }

        #endregion

        #region Methods

        public async Task<bool> SendMessageAsync(string Title, string Details = " ", string Level = "Error")
        {
            //Large SQL statements with stack dumps may be included in the "Details" parameter.
            //These would exceed the capacity of the "Details" field, so this code clips them
            if (Details.Length > 4000)
            {
                // A 5000-character Details becomes its first 3990 characters, while one of exactly
                // 4000 is kept whole. A null Details throws here, before any request is made.
                Details = Details.Substring(0, 3990);
            }

            return await Task.Run(() =>
            {
                string serializedItem = JsonConvert.SerializeObject(new DiagnosticMessage
                {
                    Title = Title,
                    Details = Details,
                    Level = Level
                });

                //Return value from Web API
                bool retVal = false;

                try
                {
                    // The call receives the route, the base URL and the serialized payload. A null
                    // or empty reply leaves the result false.
                    string webResult = _WebRequest.Transform("api/v1/log", _logUrl, serializedItem);
                    if (!string.IsNullOrEmpty(webResult))
                    {
                        // Any exception from the request or from reading the reply as a JSON
                        // boolean is swallowed, so the task resolves to false instead of faulting.
                        retVal = JsonConvert.DeserializeObject<bool>(webResult);
                    }
                }
                catch (Exception)
                {
                }

                return retVal;
            });
        }

        #endregion
    }
}
