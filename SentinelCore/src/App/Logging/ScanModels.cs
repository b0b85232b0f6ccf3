/*
 * Defines plain data holders for SNMP routing lookups, probes, port scan options, job records and
 * scan results, plus classes that hold only constant values. Each data class has an empty public
 * constructor and get/set properties over private fields, with no validation. Values stay exactly
 * as assigned, and reference-typed members such as strings, lists, dictionaries and credentials
 * start as null. ScanJobResult groups HostPortReport entries under one job id. JobRecord carries a
 * job's identifiers, time, status, type, free-form parameters and progress.
 */
namespace App.Logging
{
    /// <summary>
    /// Holds five OID strings as separate text values and never joins them, so whoever reads them
    /// builds any full identifier. All five are null after construction because the constructor
    /// sets nothing.
    /// </summary>
    public class RoutingOidSet
    {
        public RoutingOidSet()
        {
        }

        private string tableBase;

        public string TableBase
        {
            get
            {
                return this.tableBase;
            }
            set
            {
                this.tableBase = value;
            }
        }

        /// <summary>
        /// The prefix values are stored verbatim. No dot is added or trimmed, so producers and
        /// consumers must agree on the text format.
        /// </summary>
        private string prefixDestination;

        public string PrefixDestination
        {
            get
            {
                return this.prefixDestination;
            }
            set
            {
                this.prefixDestination = value;
            }
        }

        private string prefixMask;

        public string PrefixMask
        {
            get
            {
                return this.prefixMask;
            }
            set
            {
                this.prefixMask = value;
            }
        }

        private string prefixNextHop;

        public string PrefixNextHop
        {
            get
            {
                return this.prefixNextHop;
            }
            set
            {
                this.prefixNextHop = value;
            }
        }

        private string prefixInterfaceIndex;

        public string PrefixInterfaceIndex
        {
            get
            {
                return this.prefixInterfaceIndex;
            }
            set
            {
                this.prefixInterfaceIndex = value;
            }
        }
    }

    /// <summary>
    /// Holds only integer constants, so an instance carries no state and the values are read as
    /// SnmpVersions.Version1 and SnmpVersions.Version2. Because they are const, their values are
    /// copied into calling code at compile time, so changing them means rebuilding every caller.
    /// </summary>
    public class SnmpVersions
    {
        public SnmpVersions()
        {
        }

        public const int Version1 = 1;

        public const int Version2 = 2;
    }

    /// <summary>
    /// Bundles an Outcome with the Credentials and HostResult of one probe. None of the three is
    /// required: Credentials and HostResult may be null, and Outcome holds default(ScanPhase) if
    /// never set.
    /// </summary>
    public class ProbeResult
    {
        public ProbeResult()
        {
        }

        private ScanPhase outcome;

        public ScanPhase Outcome
        {
            get
            {
                return this.outcome;
            }
            set
            {
                this.outcome = value;
            }
        }

        private Belnevex.MiriZo.Sentinel.Core.Models.ModelsSharedWithPortal.SnmpManagement.SnmpCredentials credentials;

        public Belnevex.MiriZo.Sentinel.Core.Models.ModelsSharedWithPortal.SnmpManagement.SnmpCredentials Credentials
        {
            get
            {
                return this.credentials;
            }
            set
            {
                this.credentials = value;
            }
        }

        private SnmpHostResult hostResult;

        public SnmpHostResult HostResult
        {
            get
            {
                return this.hostResult;
            }
            set
            {
                this.hostResult = value;
            }
        }
    }

    /// <summary>
    /// Carries an OperationType, a credentials list, a save flag and a list of SharpSnmpLib
    /// variables. Both lists are null until assigned, so readers must check before iterating, and
    /// SaveCredentials defaults to false.
    /// </summary>
    public class SnmpRequest
    {
        public SnmpRequest()
        {
        }

        private AuthMode operationType;

        public AuthMode OperationType
        {
            get
            {
                return this.operationType;
            }
            set
            {
                this.operationType = value;
            }
        }

        private System.Collections.Generic.List<Belnevex.MiriZo.Sentinel.Core.Models.ModelsSharedWithPortal.SnmpManagement.SnmpCredentials> credentials;

        public System.Collections.Generic.List<Belnevex.MiriZo.Sentinel.Core.Models.ModelsSharedWithPortal.SnmpManagement.SnmpCredentials> Credentials
        {
            get
            {
                return this.credentials;
            }
            set
            {
                this.credentials = value;
            }
        }

        private bool saveCredentials;

        public bool SaveCredentials
        {
            get
            {
                return this.saveCredentials;
            }
            set
            {
                this.saveCredentials = value;
            }
        }

        /// <summary>
        /// Each SharpSnmpLib Variable pairs an object identifier with a data value. Although the
        /// property is named OIDs, it holds those full pairs, so a request can carry values as well
        /// as identifiers.
        /// </summary>
        private System.Collections.Generic.List<Lextm.SharpSnmpLib.Variable> oids;

        public System.Collections.Generic.List<Lextm.SharpSnmpLib.Variable> OIDs
        {
            get
            {
                return this.oids;
            }
            set
            {
                this.oids = value;
            }
        }
    }

    /// <summary>
    /// Selects ports through independent flags, and nothing here makes them exclusive, so several
    /// may be true at once and the consumer decides how they combine. Every flag defaults to false,
    /// PortList to null, and both range bounds to 0.
    /// </summary>
    public class ScanOptions
    {
        public ScanOptions()
        {
        }

        private bool scanAllHosts;

        public bool ScanAllHosts
        {
            get
            {
                return this.scanAllHosts;
            }
            set
            {
                this.scanAllHosts = value;
            }
        }

        private bool scanPortList;

        public bool ScanPortList
        {
            get
            {
                return this.scanPortList;
            }
            set
            {
                this.scanPortList = value;
            }
        }

        /// <summary>
        /// Only an int list: out-of-range numbers and repeated entries are stored as given, so a
        /// list of 80, 80 and 70000 stays three items.
        /// </summary>
        private System.Collections.Generic.List<int> portList;

        public System.Collections.Generic.List<int> PortList
        {
            get
            {
                return this.portList;
            }
            set
            {
                this.portList = value;
            }
        }

        private bool scanWellKnownPorts;

        public bool ScanWellKnownPorts
        {
            get
            {
                return this.scanWellKnownPorts;
            }
            set
            {
                this.scanWellKnownPorts = value;
            }
        }

        private bool scanRegisteredPorts;

        public bool ScanRegisteredPorts
        {
            get
            {
                return this.scanRegisteredPorts;
            }
            set
            {
                this.scanRegisteredPorts = value;
            }
        }

        private bool scanPortRange;

        public bool ScanPortRange
        {
            get
            {
                return this.scanPortRange;
            }
            set
            {
                this.scanPortRange = value;
            }
        }

        /// <summary>
        /// To this class, PortRangeStart and PortRangeEnd are unrelated ints. For example, a start
        /// of 1000 with an end of 10 is stored unchanged.
        /// </summary>
        private int portRangeStart;

        public int PortRangeStart
        {
            get
            {
                return this.portRangeStart;
            }
            set
            {
                this.portRangeStart = value;
            }
        }

        private int portRangeEnd;

        public int PortRangeEnd
        {
            get
            {
                return this.portRangeEnd;
            }
            set
            {
                this.portRangeEnd = value;
            }
        }
    }

    /// <summary>
    /// Level is a free-form string rather than a fixed set of values. Any text is accepted, and
    /// comparisons against it are plain string comparisons.
    /// </summary>
    public class DiagnosticMessage
    {
        public DiagnosticMessage()
        {
        }

        private string level;

        public string Level
        {
            get
            {
                return this.level;
            }
            set
            {
                this.level = value;
            }
        }

        private string title;

        public string Title
        {
            get
            {
                return this.title;
            }
            set
            {
                this.title = value;
            }
        }

        private string details;

        public string Details
        {
            get
            {
                return this.details;
            }
            set
            {
                this.details = value;
            }
        }
    }

    /// <summary>
    /// Describes one job by its identifiers, creation time, status, type, requestor, parameters and
    /// progress. Every member is independent, and the class keeps no consistency between them.
    /// </summary>
    public class JobRecord
    {
        public JobRecord()
        {
        }

        private int jobId;

        public int JobId
        {
            get
            {
                return this.jobId;
            }
            set
            {
                this.jobId = value;
            }
        }

        private int customerId;

        public int CustomerId
        {
            get
            {
                return this.customerId;
            }
            set
            {
                this.customerId = value;
            }
        }

        /// <summary>
        /// SpaceId is a long while the other identifiers are int. It can therefore hold values
        /// above int.MaxValue (2,147,483,647), and copying it into an int would need a checked
        /// conversion to avoid silent wraparound.
        /// </summary>
        private long spaceId;

        public long SpaceId
        {
            get
            {
                return this.spaceId;
            }
            set
            {
                this.spaceId = value;
            }
        }

        private int userId;

        public int UserId
        {
            get
            {
                return this.userId;
            }
            set
            {
                this.userId = value;
            }
        }

        /// <summary>
        /// The setter stores the DateTime as given and does not convert it, so the Utc in the name
        /// is not enforced through DateTime.Kind. An unset value is DateTime.MinValue.
        /// </summary>
        private System.DateTime timeCreatedUtc;

        public System.DateTime TimeCreatedUtc
        {
            get
            {
                return this.timeCreatedUtc;
            }
            set
            {
                this.timeCreatedUtc = value;
            }
        }

        /// <summary>
        /// Status and Type are plain strings. The JobStatuses and ScanTypes constants can be stored
        /// here, but any other text is accepted too.
        /// </summary>
        private string status;

        public string Status
        {
            get
            {
                return this.status;
            }
            set
            {
                this.status = value;
            }
        }

        private string type;

        public string Type
        {
            get
            {
                return this.type;
            }
            set
            {
                this.type = value;
            }
        }

        private string requestor;

        public string Requestor
        {
            get
            {
                return this.requestor;
            }
            set
            {
                this.requestor = value;
            }
        }

        /// <summary>
        /// Parameters starts null. Once assigned, key lookups follow the dictionary's own comparer,
        /// which is ordinal and case-sensitive unless the caller supplied another, and
        /// Dictionary.Add throws on a duplicate key.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, string> parameters;

        public System.Collections.Generic.Dictionary<string, string> Parameters
        {
            get
            {
                return this.parameters;
            }
            set
            {
                this.parameters = value;
            }
        }

        /// <summary>
        /// ProgressPercent accepts any int, so values below 0 or above 100 are not clamped here.
        /// </summary>
        private int progressPercent;

        public int ProgressPercent
        {
            get
            {
                return this.progressPercent;
            }
            set
            {
                this.progressPercent = value;
            }
        }
    }

    /// <summary>
    /// Each constant's value equals its name, so the text survives storage or serialization
    /// unchanged. Matching with == is ordinal and case-sensitive, so "completed" does not equal
    /// Completed.
    /// </summary>
    public class JobStatuses
    {
        public JobStatuses()
        {
        }

        public const string Pending = "Pending";

        public const string Executing = "Executing";

        public const string Completed = "Completed";

        public const string FailureResultUpload = "FailureResultUpload";

        public const string Failure = "Failure";
    }

    /// <summary>
    /// Only two string constants, Free and Busy. As with the other constant classes, an instance
    /// holds no state.
    /// </summary>
    public class AvailabilityStates
    {
        public AvailabilityStates()
        {
        }

        public const string Free = "Free";

        public const string Busy = "Busy";
    }

    /// <summary>
    /// Snmp and SnmpUniversal are distinct strings, so an equality check for Snmp does not match
    /// SnmpUniversal.
    /// </summary>
    public class ScanTypes
    {
        public ScanTypes()
        {
        }

        public const string Ping = "Ping";

        public const string TcpPortScan = "TcpPortScan";

        public const string Snmp = "Snmp";

        public const string Routing = "Routing";

        public const string SnmpUniversal = "SnmpUniversal";
    }

    /// <summary>
    /// Pairs one address string with a list of ports. The address is never parsed, so any text
    /// fits, and OpenPorts is null until set.
    /// </summary>
    public class HostPortReport
    {
        public HostPortReport()
        {
        }

        private string address;

        public string Address
        {
            get
            {
                return this.address;
            }
            set
            {
                this.address = value;
            }
        }

        private System.Collections.Generic.List<int> openPorts;

        public System.Collections.Generic.List<int> OpenPorts
        {
            get
            {
                return this.openPorts;
            }
            set
            {
                this.openPorts = value;
            }
        }
    }

    /// <summary>
    /// Collects HostPortReport entries under a JobId and a SentinelName. HostResults stays null
    /// until assigned, and a null list is a different state from an empty one, so readers must
    /// handle both.
    /// </summary>
    public class ScanJobResult
    {
        public ScanJobResult()
        {
        }

        private int jobId;

        public int JobId
        {
            get
            {
                return this.jobId;
            }
            set
            {
                this.jobId = value;
            }
        }

        private string sentinelName;

        public string SentinelName
        {
            get
            {
                return this.sentinelName;
            }
            set
            {
                this.sentinelName = value;
            }
        }

        private System.Collections.Generic.List<HostPortReport> hostResults;

        public System.Collections.Generic.List<HostPortReport> HostResults
        {
            get
            {
                return this.hostResults;
            }
            set
            {
                this.hostResults = value;
            }
        }
    }
}
