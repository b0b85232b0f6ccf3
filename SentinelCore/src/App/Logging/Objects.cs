/*
 * These classes only hold data, with auto-properties and no behaviour, for SNMP job and router
 * scan results. An SnmpJobResult groups one SnmpHostResult per host, and each host result lists
 * its SnmpVariable entries. A RouterScanResult holds an SnmpDeviceInfo, which extends
 * HostProbeResult, so a router record carries address, DNS name, ping reply and Rtt beside its
 * SNMP system fields. None of the lists is created here, so each stays null until a caller assigns
 * one.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Belnevex.MiriZo.Sentinel.Core.Models.ModelsSharedWithPortal.SnmpManagement;

namespace App.Logging
{
    [SuppressMessage("car", "cbc", Justification = "asoella")]
    public class SnmpJobResult
    {
        public int JobId { get; set; }

        public string SentinelName { get; set; }

        /// <summary>
        /// Null until assigned, so readers must handle a null list as well as an empty one.
        /// </summary>
        public List<SnmpHostResult> HostResults { get; set; }
    }

    [SuppressMessage("car", "cbc", Justification = "asoella")]
    public class SnmpHostResult
	{
        public string IpAddress { get; set; }

        public ErrorCode ResultCode { get; set; }

        /// <summary>
        /// Held as a byte, while SnmpCredentials.Version is an int, so copying a version from
        /// credentials into this field needs an explicit cast.
        /// </summary>
        public byte DetectedSnmpVersion { get; set; }

        public Priority DetectedSnmpV3Mode { get; set; }

        public SnmpCredentials Credentials { get; set; }

        public string ErrorMessage { get; set; }

        /// <summary>
        /// Can be used by the portal to display a textual
        /// description of the error.
        /// </summary>
        public int ErrorStatus { get; set; }

        /// <summary>
        /// Error index, meaning the index of the OID that
        /// the ErrorStatus is for.
        /// </summary>
        public int ErrorIndex { get; set; }

        /// <summary>
        /// Like HostResults, this is null until set.
        /// </summary>
        public List<SnmpVariable> Variables { get; set; }
    }


	[SuppressMessage("car", "cbc", Justification = "asoella")]
	public class SnmpVariable
	{
        public string Id { get; set; }

		public string Typecode { get; set; }

		/// <summary>
		/// Both Typecode and Data are strings, so each value keeps whatever text form its producer
		/// wrote, and nothing here checks one against the other.
		/// </summary>
		public string Data { get; set; }
    }

    [SuppressMessage("car", "cbc", Justification = "asoella")]
    public class RouterScanResult
    {
        public int JobId { get; set; }

        /// <summary>
        /// Through inheritance this exposes IpAddress, DnsName, RepliesToPing and Rtt as well as
        /// the Sys properties.
        /// </summary>
        public SnmpDeviceInfo Router { get; set; }

        public bool HasRoutingTable { get; set; }

        /// <summary>
        /// Nothing here ties this to HasRoutingTable, so the two can disagree unless the producer
        /// sets both.
        /// </summary>
        public string RoutingTableOid { get; set; }

        public List<NetworkInterface> Routes { get; set; }

        public List<NetworkInterface2> Interfaces { get; set; }
    }


    [SuppressMessage("car", "cbc", Justification = "asoella")]
    public class SnmpDeviceInfo : HostProbeResult
    {
        public bool RepliesToSnmp { get; set; }

        /// <summary>
        /// True for SNMPv2 or V3-authentication,
        /// since other credentials will work without
        /// authentication.
        /// False for V1 SNMP-discovery.
        /// 
        /// Cannot determine authentication correctness
        /// for V1.
        /// </summary>
        public bool AuthenticatesRequest { get; set; }


        public string SysDescr { get; set; }

        public string SysObjectId { get; set; }

        public string SysUpTime { get; set; }

        public string SysContact { get; set; }

        public string SysName { get; set; }

        public string SysLocation { get; set; }
    }

    [SuppressMessage("car", "cbc", Justification = "asoella")]
    public class HostProbeResult
    {
        public string IpAddress { get; set; }

        public string DnsName { get; set; }

        public bool RepliesToPing { get; set; }

        public long Rtt { get; set; }
    }


    /// <summary>
    /// Only an int and a string are held, with no link to the Routes list beside it.
    /// </summary>
    [SuppressMessage("car", "cbc", Justification = "asoella")]
    public class NetworkInterface2
    {
        public int IfI { get; set; }
        public string D { get; set; }
    }
}
