/*
 * Scans a list of hosts over SNMP on a background task and collects the results into one job
 * result. Start stores the inputs, then runs ScanAll, which calls ScanHost for each address.
 * ScanHost sends a single request for the configured OIDs. For hosts that answer, ScanAll then
 * walks the table OIDs of each group through WalkTableOid. A CountdownEvent marks the scan as
 * running, Stop cancels through a shared token, and ResultReceived fires when the scan ends,
 * reporting whether cancellation was requested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Belnevex.MiriZo.Sentinel.Core.Models.ModelsSharedWithPortal.SnmpManagement;
using Lextm.SharpSnmpLib;

namespace App.Logging
{
    public class SnmpScanner : ISnmpWalkScanner
    {
        private SnmpJobResult2 result;
        private const string SysObjectIdOid = 
"1.3.6.1.2.1.1.2.0";
        private CancellationTokenSource cancellationTokenSource;
        private CancellationToken cancellationToken;
        /// <summary>
        /// Created with a count of 1 by each Start and signalled once when the scan task ends, so
        /// IsRunning is true only between those two points.
        /// </summary>
        private CountdownEvent countdownEvent;
        private int timeout;
        private List<string> ipAddresses;
        private List<string> oids;
        private List<List<string>> oidGroups;
        private SnmpCredentials credentials;
        private int totalCount;
        private int processedCount;
        private const string LogPrefix = 
      "      SNMP_UNIVERSAL_EXECUTIONER ";
        private const string LogPrefixNested = 
      "      ...SNMP_UNIVERSAL_EXECUTIONER ";
        private const string LogPrefixDeep = 
         "         ...SNMP_UNIVERSAL_EXECUTIONER ";

        public SnmpScanner()
        {
        }

        private static readonly ILogWriter Log =
            new ConsoleLogger(
                StringTable.GetString(3283),
                StringTable.GetString(3350),
                StringTable.GetString(3423));

        /// <summary>
        /// Result of the SNMP Management
        /// </summary>
        public SnmpJobResult2 Result
        {
            get
            {
                return this.result;
            }
            private set
            {
                this.result = value;
            }
        }

        public bool IsRunning
        {
            get
            {
                return
                    this.countdownEvent != null &&
                    this.countdownEvent.CurrentCount > 0;
            }
        }

        public event SnmpScanner.CompletedHandler ResultReceived;

        /// <summary>
        /// Returns the percentage of hosts already processed, using integer division: with 3 of 4
        /// hosts done, 300 / 4 gives 75. Returns 0 before any Start or after Reset.
        /// </summary>
        public int GetPendingCount()
        {
            if (this.totalCount == 0)
            {
                return 0;
            }
            return this.processedCount * 100 / 
this.totalCount;
        }

        public void Reset()
        {
            this.totalCount = 0;
            this.processedCount = 0;
        }

        /// <summary>
        /// Passes the handler whether cancellation had been requested on the current token by the
        /// time the scan finished.
        /// </summary>
        protected virtual void RaiseCompleted()
        {
            SnmpScanner.CompletedHandler handler = 
this.ResultReceived;
            if (handler != null)
            {
                handler(this.cancellationToken.
IsCancellationRequested);
            }
        }

        public async void Start(List<string> 
ipAddresses, List<string> 
oids, List<List<string>> 
oidGroups, SnmpCredentials 
credentials, int jobId, int 
timeout)
        {
            // A call made while a scan is still running does nothing, so the inputs and Result of
            // the running scan are left as they are.
            if (!this.IsRunning)
            {
                this.countdownEvent = new CountdownEvent(1);
                this.ipAddresses = ipAddresses;
                this.oids = 
oids;
                this.oidGroups = oidGroups;
                // An empty OID list would make ScanHost send a request with no variables, so a
                // default OID is added to the same list object the caller passed in.
                if (!this.oids.Any<string>())
                {
                    this.oids.Add("1.3.6.1.2.1.1");
                }
                this.credentials = credentials;
                this.totalCount = this.ipAddresses.
Count;
                this.processedCount = 0;
                this.timeout = timeout;
                this.ResetCancellation();
                this.Result = new SnmpJobResult2
                {
                    JobId = jobId,
                    Results = new List<SnmpHostResult2>()
                };
                try
                {
                    // An OperationCanceledException thrown by ScanAll, or by a token cancelled
                    // before the task starts, is caught here, so the finally block and
                    // RaiseCompleted still run.
                    await Task.Factory.StartNew(new Action(this.ScanAll), 
this.cancellationToken, TaskCreationOptions.LongRunning, 
TaskScheduler.Default);
                }
                catch (OperationCanceledException)
                {
                }
                finally
                {
                    // Brings the countdown to zero, so IsRunning is false before handlers run and
                    // a handler may call Start again.
                    this.countdownEvent.Signal();
                }
                this.RaiseCompleted();
            }
        }

        public void Stop()
        {
            if (this.cancellationTokenSource != null)
            {
                this.cancellationTokenSource.Cancel();
            }
        }

        /// <summary>
        /// Gives each scan a fresh token, so a Stop aimed at an earlier scan does not cancel the
        /// next one.
        /// </summary>
        private void ResetCancellation()
        {
            if (this.cancellationTokenSource != null)
            {
                this.cancellationTokenSource.Dispose();
            }
            this.cancellationTokenSource = new CancellationTokenSource();
            this.cancellationToken = this.cancellationTokenSource.
Token;
        }

        /// <summary>
        /// Cancellation is checked before the first host and again after the last. A cancel seen at
        /// either point ends the task with OperationCanceledException.
        /// </summary>
        private void ScanAll()
        {
            if (this.cancellationToken.IsCancellationRequested)
            {
                this.cancellationToken.ThrowIfCancellationRequested();
            }
            foreach (string ipAddress in this.ipAddresses)
            {
                SnmpHostResult2 hostResult = 
this.ScanHost(ipAddress);
                if (hostResult.RespondsToSnmp)
                {
                    hostResult.TargetOidTableResultList = new 
Dictionary<string, string>();
                    // Each group lists alternative OIDs. They are tried in order and the group
                    // stops at the first non-null walk. For a group [a, b] where a yields null and
                    // b yields text, the result holds a = null and b = that text.
                    foreach (List<string> group in this.oidGroups)
                    {
                        foreach (string oid in group)
                        {
                            string value = this.WalkTableOid(ipAddress, 
oid);
                            // A null only fills an OID that has no entry yet, so it never
                            // overwrites a value found earlier. Keys are the OIDs as given,
                            // without the prefix WalkTableOid may add.
                            if (!hostResult.TargetOidTableResultList.ContainsKey(oid) || value != null)
                            {
                                hostResult.TargetOidTableResultList[oid] = value;
                            }
                            if (value != null)
                            {
                                break;
                            }
                        }
                    }
                }
                this.Result.Results.Add(hostResult);
                this.processedCount++;
            }
            this.cancellationToken.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Marks the host as responding only when the request returns a non-null result. Any
        /// exception, including a duplicate variable Id passed to Dictionary.Add, sets
        /// RespondsToSnmp to false even if some values were already stored.
        /// </summary>
        private SnmpHostResult2 ScanHost(string 
ipAddress)
        {
            SnmpHostResult2 hostResult = new 
SnmpHostResult2
{
IpAddress = ipAddress
};
            try
            {
                SnmpClient2 client = new 
SnmpClient2(new 
SnmpRequestSender(this.timeout));
                List<Variable> list = new List<Variable>();
                foreach (string oid in this.oids)
                {
                    list.Add(new Variable(new ObjectIdentifier(oid)));
                }
                var request = 
new SnmpRequest
{
OperationType = 
AuthMode.None,
Credentials = new List<SnmpCredentials>
{
this.credentials
},
SaveCredentials = false,
OIDs = list
};
                // IPAddress.Parse throws on a malformed address, which is handled by the catch
                // below as a non-responding host.
                SnmpHostResult response = 
client.SendRequest(IPAddress.Parse(
ipAddress), request);
                if (response == null)
                {
                    return hostResult;
                }
                hostResult.RespondsToSnmp = true;
                hostResult.AuthenticatesRequest = true;
                hostResult.TargetOidResultList = new 
Dictionary<string, string>();
                foreach (SnmpVariable variable in response.Variables)
                {
                    hostResult.TargetOidResultList.Add(
variable.Id, variable.Data);
                }
                return hostResult;
            }
            catch (Exception)
            {
                hostResult.RespondsToSnmp = false;
            }
            return hostResult;
        }

        /// <summary>
        /// Walks one table OID and returns the walk as the JSON string from WalkToJson, or null
        /// when the walk throws.
        /// </summary>
        private string WalkTableOid(string 
ipAddress, string oid)
        {
            string json = null;
            try
            {
                // Adds the fixed prefix only when it is missing. The change applies to the local
                // parameter, not to the caller's key.
                if (!oid.StartsWith(
"1.3.6.1.4.1.117.1.7.2.1.15."))
                {
                    oid = 
"1.3.6.1.4.1.117.1.7.2.1.15." + oid;
                }
                SnmpClient client = new 
SnmpClient(ipAddress, 
this.credentials);
                json = 
client.WalkToJson(
oid);
            }
            catch (Exception)
            {
            }
            return json;
        }

        /// <summary>
        /// The flag is true when cancellation was requested on the scan's token.
        /// </summary>
        public delegate void CompletedHandler(bool isCancelled);
    }
}
