using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net;
using System.Threading.Tasks;
using System.Threading;
using Belnevex.MiriZo.Sentinel.Shared;
using Lextm.SharpSnmpLib;
using Belnevex.MiriZo.Sentinel.Core.Models;
using Belnevex.MiriZo.Sentinel.Core.Models.ModelsSharedWithPortal.SnmpManagement;
using log4net;

namespace App.Logging
{
    /// <summary>
    /// Class that provide Router SNMP probe.
    /// </summary>
    public class RouterDiscovery : ISnmpScanner
    {
        #region "Private SNMP Sys Subtree Identifiers Constants"

        /// <summary>
        /// sysDescr Identifier.
        /// </summary>
        private const string SYSDESCR_ID = "1.3.6.1.2.1.1.1.0";

        /// <summary>
        /// sysObjectID Identifier.
        /// </summary>
        private const string SYSOBJECTID_ID = "1.3.6.1.2.1.1.2.0";

        /// <summary>
        /// sysUpTime Identifier.
        /// </summary>
        private const string SYSUPTIME_ID = "1.3.6.1.2.1.1.3.0";

        /// <summary>
        /// sysContact Identifier.
        /// </summary>
        private const string SYSCONTACT_ID = "1.3.6.1.2.1.1.4.0";

        /// <summary>
        /// sysName Identifier.
        /// </summary>
        private const string SYSNAME_ID = "1.3.6.1.2.1.1.5.0";

        /// <summary>
        /// sysLocation Identifier.
        /// </summary>
        private const string SYSLOCATION_ID = "1.3.6.1.2.1.1.6.0";

        #endregion

        /// <summary>
        /// Prefix for routing execution messages.
        /// </summary>
        private const string RoutingLogPrefix = "      SNMP_ROUTING_EXECUTIONER ";

        /// <summary>
        /// Prefix for routing execution sub messages.
        /// </summary>
        private const string RoutingLogSubPrefix = "      ...SNMP_ROUTING_EXECUTIONER ";

        /// <summary>
        /// Prefix for routing execution detail messages.
        /// </summary>
        private const string RoutingLogDetailPrefix = "         ...SNMP_ROUTING_EXECUTIONER ";

        /// <summary>
        /// The logger of the class.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger("");

        /// <summary>
        /// Defualt Cancellation Token Source.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;

        /// <summary>
        /// Defualt Cancellation Token.
        /// </summary>
        private CancellationToken cancellationToken;

        /// <summary>
        /// An event thats indicate that the execution is done.
        /// </summary>
        private CountdownEvent countEvent;

        /// <summary>
        /// The delegate called when the probe is finished.
        /// </summary>
        /// <param name="isCancelled">
        /// An indication if the execution process was cancelled by a manual reason.
        /// </param>
        public delegate void DiscoveryFinishedHandler(bool isCancelled);

        /// <summary>
        /// The event that to be called when the probe is completed.
        /// </summary>
        public event DiscoveryFinishedHandler ResultReceived;

        /// <summary>
        /// The default DNS name for the scaner.
        /// </summary>
        private readonly string scannerDnsName = Methods.GetOwnDnsName();

        /// <summary>
        /// Gets the result of the SNMP scan.
        /// </summary>
        /// <value>
        /// The <see cref="RouterScanResult"/> value of the scan.
        /// </value>
        public RouterScanResult Result { get; private set; }

        /// <summary>
        /// Gets or sets the retry count used by the SNMP request sender.
        /// </summary>
        /// <value>
        /// The retry count of the probe.
        /// </value>
        private int RetryCount { get; set; }

        /// <summary>
        /// Gets or sets the IP address to the SNMP scan is directed.
        /// </summary>
        /// <value>
        /// The <see cref="IPAddress"/> to the SNMP scan is directed.
        /// </value>
        private IPAddress IpAddress { get; set; }

        /// <summary>
        /// Gets or sets the credentials to use on the SNMP scan.
        /// </summary>
        /// <value>
        /// The <see cref="SnmpCredentials"/> values.
        /// </value>
        private SnmpCredentials Credentials { get; set; }

        /// <summary>
        /// Gets or sets the total routers number that will be scanned.
        /// </summary>
        /// <value>
        /// The total number of routers that will be scanned.
        /// </value>
        private int TotalRoutersNumber { get; set; }

        /// <summary>
        /// Gets or sets the number of processed routers.
        /// </summary>
        /// <value>
        /// The number of processed routers.
        /// </value>
        private int ProcessedRoutersNumber { get; set; }

        /// <summary>
        /// Gets a value indicating whether this instance has scan that running is at the moment.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is running; otherwise, <c>false</c>.
        /// </value>
        /// <remarks>
        /// A high level property for checking if one ore more scans are running. Since the batch is
        /// run in parallel the method uses a <see cref="CountdownEvent"/> that indicates if the
        /// batch is running. If  the <see cref="countEvent"/> is 0, then no instances are running,
        /// if the <see cref="countEvent"/> is different from 0, then instances are running.
        /// </remarks>
        public bool IsRunning
        {
            get
            {
                if (this.countEvent == null)
                {
                    return false;
                }

                return this.countEvent.CurrentCount > 0;
            }
        }

        /// <summary>
        /// Gets a percentage value of the batch.
        /// </summary>
        /// <returns>
        /// A value that indicates the percentage of the evaluated routers.
        /// </returns>
        /// <remarks>
        /// A high level property for percentage of the evaluated routers. Since the batch is run in
        /// parallel the method uses two values <see cref="ProcessedRoutersNumber"/> and
        /// <see cref="TotalRoutersNumber"/> to calculate the percentage.
        /// </remarks>
        public int GetPendingCount()
        {
            // Guards the division below; before Start sets the total, or after Reset, the result
            // is 0 instead of a DivideByZeroException.
            if (this.TotalRoutersNumber == 0)
            {
                return 0;
            }

            // Integer percentage, rounded down: with 1 processed out of 1 the result is 100, with
            // 0 out of 1 it is 0. ProcessedRoutersNumber is never raised in the code shown.
            return (this.ProcessedRoutersNumber * 100) / this.TotalRoutersNumber;
        }

        /// <summary>
        /// Clears the batch data.
        /// </summary>
        /// <remarks>
        /// A high level method for clearing the batch data. Since the batch is run in parallel the
        /// method resets all counters.
        /// </remarks>
        public void Reset()
        {
            // Only the counters are cleared; Result, the credentials and the cancellation source
            // keep their last values until the next Start.
            this.TotalRoutersNumber = 0;
            this.ProcessedRoutersNumber = 0;
        }

        /// <summary>
        /// Raises the <see cref="ResultReceived"/> event with the cancellation state of the probe.
        /// </summary>
        protected virtual void OnCompleted()
        {
            // Copying the delegate first means a handler removed on another thread between the
            // check and the call cannot cause a NullReferenceException.
            var handler = ResultReceived;
            // The flag comes from the token of the latest Start, so a Stop after the work finished
            // but before this line still reports the run as cancelled.
            if (handler != null) handler(this.cancellationToken.IsCancellationRequested);
        }

        /// <summary>
        /// Probes the router with the specific ipAddress.
        /// </summary>
        /// <param name="address">A ipAddress of the router to probe.</param>
        /// <param name="credentials">A credentials of the router to probe.</param>
        /// <param name="jobId">A jobId of the probe process.</param>
        /// <param name="retryCount">A retry count of the probe.</param>
        public async void Start(IPAddress address, SnmpCredentials credentials, int jobId, int retryCount)
        {
            // A call made while a probe is still counting down is ignored.
            if (IsRunning)
            {
                return;
            }

            this.countEvent = new CountdownEvent(1);
            this.IpAddress = address;
            this.Credentials = credentials;
            // A single router is probed per Start, which makes GetPendingCount compute against a
            // total of 1.
            this.TotalRoutersNumber = 1;
            this.RetryCount = retryCount;

            // Must come before the task is started so that DoWork and OnCompleted read the new
            // token rather than the one a previous Stop cancelled.
            this.CreateCancellationToken();

            // A fresh result is built on every Start; only the address is filled here, and every
            // other field is set by the probe steps in DoWork.
            this.Result = new RouterScanResult()
            {
                JobId = jobId, 
                Router =
                    new SnmpDeviceInfo()
                    {
                        IpAddress = address.ToString(), 
                    }
            };

            // Calls the Probe
            try
            {
                // LongRunning gives the probe its own thread because ping, DNS and SNMP calls all
                // block. If the token is already cancelled, the task never runs and the await
                // throws OperationCanceledException.
                await Task.Factory.StartNew(this.DoWork, this.cancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                this.countEvent.Signal();
            }

            // Raised after both normal completion and cancellation. Any other exception from
            // DoWork escapes this async void method before this line, and the event is never
            // raised.
            this.OnCompleted();
        }

        /// <summary>
        /// Cancels the SNMP scan.
        /// </summary>
        /// <remarks>
        /// Calls the <see cref="CancellationTokenSource" /> Cancel method when the instance
        /// <see cref="cancellationTokenSource"/> is not <c>null</c>.
        /// </remarks>
        public void Stop()
        {
            if (this.cancellationTokenSource != null)
            {
                // Only signals the token; the running step is not interrupted. DoWork sees the
                // cancellation only before its first step and after its last one.
                this.cancellationTokenSource.Cancel();
            }
        }

        #region "Private Methods"

        /// <summary>
        /// Creates the cancellation tokens used by the threads.
        /// </summary>
        /// <remarks>
        /// The first tests if the instance cancellationTokenSource is not <c>null</c>. if so, then
        /// deposes it. At the end creates a new instance from the <see cref="CancellationTokenSource"/>
        /// and sets the <see cref="cancellationToken"/> from it.
        /// </remarks>
        private void CreateCancellationToken()
        {
            if (this.cancellationTokenSource != null)
            {
                // Disposing the previous source makes its token unusable for later registrations;
                // the token stored in the field is replaced straight after.
                this.cancellationTokenSource.Dispose();
            }

            this.cancellationTokenSource = new CancellationTokenSource();
            this.cancellationToken = this.cancellationTokenSource.Token;
        }

        /// <summary>
        /// Executes the scan.
        /// </summary>
        /// <remarks>
        /// Checks if the cancellation was canceled by a manual operation. Then collect all the data
        /// by startin a set of methods.
        /// </remarks>
        private void DoWork()
        {
            // Checks before any network work, so a Stop that arrives before the thread starts
            // skips every step.
            if (this.cancellationToken.IsCancellationRequested)
            {
                this.cancellationToken.ThrowIfCancellationRequested();
            }

            // The order matters: RetrieveSnmpRoutingData reads RepliesToSnmp, which is set by
            // RetrieveSnmpMibData, so those two must stay in this sequence.
            this.PingIpAddress();
            this.ResoveDNSName();
            this.RetrieveSnmpMibData();
            this.RetrieveSnmpRoutingData();

            // Throwing here marks the task as cancelled even though every step has already run, so
            // a late Stop still reports as cancelled.
            this.cancellationToken.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Pings the IP address to test that the device respond.
        /// </summary>
        /// <remarks>
        /// Tries to ping the device with the <see cref="IpAddress"/>. If the router replies to the
        /// ping, then RepliesToPing is set to true. To set RepliesToPing to true the
        /// <see cref="PingReply"/> satatus must be <see cref="IPStatus.Success"/>. If the ping
        /// throws a exception, then the replies to ping value stays as false. The ping uses a time
        /// out of 3000 milliseconds.
        /// </remarks>
        /// <seealso cref="System.Net.NetworkInformation.IPStatus"/>
        /// <seealso cref="System.Net.NetworkInformation.Ping"/>
        /// <seealso cref="System.Net.NetworkInformation.PingReply"/>
        private void PingIpAddress()
        {
            // Defaults are written first, so a timeout, a failed reply or an exception leaves
            // RepliesToPing false and Rtt at -1.
            this.Result.Router.RepliesToPing = false;
            this.Result.Router.Rtt = -1;

            try
            {
                Ping pingSender = new Ping();

                // A timeout of 3000 ms. A timeout returns a reply whose status is not Success
                // rather than throwing.
                PingReply reply = pingSender.Send(this.IpAddress, 3000);

                if (reply != null)
                {
                    if (reply.Status == IPStatus.Success)
                    {
                        this.Result.Router.RepliesToPing = true;
                        this.Result.Router.Rtt = reply.RoundtripTime;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Resolves the DNS name for the specific ip address.
        /// </summary>
        /// <remarks>
        /// Using the <see cref="IpAddress"/> the method <see cref="Dns.GetHostEntry(System.Net.IPAddress)"/>
        /// is called. The result is added to the result object.
        /// </remarks>
        private void ResoveDNSName()
        {
            try
            {
                // DNS name resolution
                var hostEntry = Dns.GetHostEntry(this.IpAddress);

                // If the lookup fails, DnsName keeps whatever value it already had, which is unset
                // for a new result.
                this.Result.Router.DnsName = hostEntry.HostName;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Retrieves the snmp mib 2 system subtree data.
        /// </summary>
        /// <remarks>
        /// Crate a <see cref="SnmpClient2"/> object and uses it to execute a
        /// <see cref="SnmpRequest"/>. When the request is succeful, the process start executing the
        /// response data. It iterates all the <see cref="SnmpVariable"/> results that hold data and
        /// fills the result data.
        /// </remarks>
        /// <seealso cref="SnmpClient2"/>
        /// <seealso cref="SnmpRequest"/>
        /// <seealso cref="Variable"/>
        private void RetrieveSnmpMibData()
        {
            try
            {
                // Create the agent object
                SnmpClient2 snmpAgent = new SnmpClient2(new SnmpRequestSender(this.RetryCount));
                List<Variable> mib2SysSubtree = new List<Variable>
                {
                    new Variable(new ObjectIdentifier(SYSDESCR_ID)),
                    new Variable(new ObjectIdentifier(SYSOBJECTID_ID)),
                    new Variable(new ObjectIdentifier(SYSUPTIME_ID)),
                    new Variable(new ObjectIdentifier(SYSCONTACT_ID)),
                    new Variable(new ObjectIdentifier(SYSNAME_ID)),
                    new Variable(new ObjectIdentifier(SYSLOCATION_ID))
                };

                SnmpRequest arguments = new SnmpRequest()
                {
                    OperationType = AuthMode.None, 
                    Credentials = new List<SnmpCredentials>{ this.Credentials },
                    SaveCredentials = false,
                    OIDs = mib2SysSubtree
                };


                // A null response is treated as no SNMP reply. Any exception is handled by the
                // catch below, which also clears AuthenticatesRequest.
                SnmpHostResult response = snmpAgent.Execute(this.IpAddress, arguments);

                if (response == null)
                {
                    Result.Router.RepliesToSnmp = false;
                    return;
                }
                else
                {
                    this.Result.Router.RepliesToSnmp = true;
                    // Any non-null response counts as both a reply and a successful authentication
                    // with the single credential set that was sent.
                    this.Result.Router.AuthenticatesRequest = true;
                }

                // Empty or whitespace values are skipped, so the matching fields keep their
                // previous values rather than being overwritten with blanks.
                foreach (var variable in response.Variables.Where(c => !string.IsNullOrWhiteSpace(c.Data)))
                {
                    // Matching uses exact string equality with the constants, so the ids must come
                    // back without a leading dot to match.
                    switch (variable.Id)
                    {
                        case SYSDESCR_ID:
                            this.Result.Router.SysDescr = variable.Data;
                            break;

                        case SYSOBJECTID_ID:
                            this.Result.Router.SysObjectId = variable.Data.Trim('.');
                            break;

                        case SYSUPTIME_ID:
                            this.Result.Router.SysUpTime = variable.Data;
                            break;

                        case SYSCONTACT_ID:
                            this.Result.Router.SysContact = variable.Data;
                            break;

                        case SYSNAME_ID:
                            this.Result.Router.SysName = variable.Data;
                            break;

                        case SYSLOCATION_ID:
                            this.Result.Router.SysLocation = variable.Data;
                            break;
                    }
                }
            }
            catch
            {
                this.Result.Router.RepliesToSnmp = false;
                this.Result.Router.AuthenticatesRequest = false;
            }
        }

        /// <summary>
        /// Retrieves the snmp routing table connection detail information.
        /// </summary>
        /// <remarks>
        /// Crate a <see cref="SnmpClient"/> object and uses it to read the routing table with the
        /// first <see cref="RoutingOidSet"/>. When that fails, the second set is tried. On success
        /// the routes and interfaces are added to the result data.
        /// </remarks>
        /// <seealso cref="SnmpClient"/>
        /// <seealso cref="RoutingOidSet"/>
        private void RetrieveSnmpRoutingData()
        {
            // Cannot procceed connection detail information if router
            // is not replaing SNMP.
            if (!this.Result.Router.RepliesToSnmp)
            {
                // Without an SNMP reply the routing fields stay at their defaults, including
                // HasRoutingTable.
                return;
            }

            List<NetworkInterface> ipRoutes;
            List<NetworkInterface2> ifInfo;

            SnmpClient scanner =
                new SnmpClient(this.IpAddress.ToString(), this.Credentials);

            // The first set is tried first. If it succeeds, the second set is never queried, and
            // RoutingTableOid records which set was used.
            if (scanner.TryReadRouteTable(OidConstantsCfg, out ipRoutes, out ifInfo))
            {
                this.Result.HasRoutingTable = true;
                this.Result.RoutingTableOid = OidConstantsCfg.TableBase;

                this.Result.Routes = ipRoutes;
                this.Result.Interfaces = ifInfo;

                return;
            }
            
            // On failure of both sets, no routing fields are written.
            if (scanner.TryReadRouteTable(OidConstantsMib, out ipRoutes, out ifInfo))
            {
                this.Result.HasRoutingTable = true;
                this.Result.RoutingTableOid = OidConstantsMib.TableBase;

                this.Result.Routes = ipRoutes;
                this.Result.Interfaces = ifInfo;
            }
        }

        /// <summary>
        /// The routing table identifiers that are tried first.
        /// </summary>
        private readonly RoutingOidSet OidConstantsCfg = new RoutingOidSet()
            {
                TableBase = StringTable.GetString(6660),
                PrefixDestination = StringTable.GetString(6699),
                PrefixMask = StringTable.GetString(6704),
                PrefixNextHop = StringTable.GetString(6711),
                PrefixInterfaceIndex = StringTable.GetString(6716)
            };

        /// <summary>
        /// The routing table identifiers that are tried second.
        /// </summary>
        private readonly RoutingOidSet OidConstantsMib = new RoutingOidSet()
            {
                TableBase = StringTable.GetString(6721),
                PrefixDestination = StringTable.GetString(6699),
                PrefixMask = StringTable.GetString(6716),
                PrefixNextHop = StringTable.GetString(6764),
                PrefixInterfaceIndex = StringTable.GetString(6769)
            };

        /// <summary>
        /// Assists the object in thread safe operations.
        /// </summary>        
        private readonly object SyncLock = new object();

        #endregion Private Methods
    }
}
