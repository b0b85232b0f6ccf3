/*
 * Reads data from one SNMP agent on UDP port 161, using the community string from the given
 * credentials. TryReadRouteTable walks a routing table with repeated get-next requests and sorts
 * each returned OID into route objects by its column prefix. It then sends one get per distinct
 * interface index to fetch that interface's description. WalkToJson walks any subtree and
 * serialises the OID-to-value pairs as JSON. Both methods share the instance's request-ID
 * generator, endpoint and version, and both log failures rather than throw, returning false or
 * null instead.
 */
using Belnevex.MiriZo.Sentinel.Core.Models.ModelsSharedWithPortal.SnmpManagement;
using log4net;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace App.Logging
{
    public class SnmpClient
    {
        #region Fields

        private readonly SnmpCredentials credentials;
        private readonly VersionCode version;
        private readonly IPEndPoint endpoint;
        /// <summary>
        /// Shared by every request from this instance, so successive messages draw their IDs from
        /// one generator.
        /// </summary>
        private readonly NumberGenerator numberGenerator;

        /// <summary>
        /// Per-request wait in milliseconds passed to GetResponse; a walk of n rows can take up to
        /// n times this before it fails.
        /// </summary>
        private const int Timeout = 5000;
        /// <summary>
        /// The interface index is appended to this prefix to form the OID fetched for each
        /// interface description.
        /// </summary>
        private const string IfDescrOidPrefix = ".1.3.6.1.2.1.2.2.1.2.";

        #endregion

        public SnmpClient(string source, SnmpCredentials credentials)
        {
            this.credentials = credentials;

            // Only Version1 and Version2 map to V1 and V2; every other value falls through to V3.
            switch (credentials.Version)
            {
                case SnmpVersions.Version1:
                    version = VersionCode.V1;
                    break;
                case SnmpVersions.Version2:
                    version = VersionCode.V2;
                    break;
                default:
                    version = VersionCode.V3;
                    break;
            }

            // IPAddress.Parse throws FormatException for a malformed source, so a bad address
            // fails here at construction.
            var ip = new IPAddress(IPAddress.Parse(source).GetAddressBytes());

            // 161 is the standard SNMP agent port.
            endpoint = new IPEndPoint(ip, 161);

            numberGenerator = new NumberGenerator(int.MinValue, int.MaxValue);
        }

        private static readonly ILog Log = LogManager.GetLogger(typeof(SnmpClient));

        /// <summary>
        /// Returns true with both lists filled only when at least one destination row was read; on
        /// any exception, or when the walk finds no destination rows, both out values are null and
        /// the result is false.
        /// </summary>
        public bool TryReadRouteTable(RoutingOidSet oidSet, out List<NetworkInterface> interfaces, out List<NetworkInterface2> interfaceDescriptions)
        {
            // Holds the single varbind reused for every request; each get-next asks for the OID
            // that follows the one stored here.
            List<Variable> variables = new List<Variable>
            {
                new Variable(new ObjectIdentifier(oidSet.TableBase))
            };

            interfaces = new List<NetworkInterface>();
            interfaceDescriptions = new List<NetworkInterface2>();

            var currentOid = oidSet.TableBase;

            var count = 0;

            try
            {
                // Starts true because currentOid equals TableBase; the walk actually ends at the
                // break below, once the agent returns an OID outside the table.
                while (currentOid.StartsWith(oidSet.TableBase))
                {

                    string oid;

                    var request = new GetNextRequestMessage(numberGenerator.NextId, version, new OctetString(credentials.Community), variables);
                    var resp = request.GetResponse(Timeout, endpoint);
                    // Counts responses so the error log shows how far the walk got.
                    count++;
                    var variable = resp.Scope.Pdu.Variables[0];

                    oid = variable.Id.ToString();

                    var Data = variable.Data.ToString();

                    if (!oid.StartsWith(oidSet.TableBase))
                    {
                        break;
                    }
                    else
                    {
                        // Strips the base and the dot after it: with TableBase "1.2.3",
                        // "1.2.3.1.5.10.0.0.0" becomes "1.5.10.0.0.0", and the column prefixes
                        // below are tested against that.
                        oid = oid.Remove(0, oidSet.TableBase.Length + 1);
                    }

                    // A destination row creates the route, and the remaining OID suffix becomes
                    // its Id; the mask, next-hop and index rows use that Id to find the route.
                    if (oid.StartsWith(oidSet.PrefixDestination))
                    {
                        oid = oid.Remove(0, oidSet.PrefixDestination.Length);

                        // The value is wrapped in a CidrNetwork with 128 as its length argument
                        // and kept only as a string in Description; the mask row later rebuilds it
                        // with the received prefix length.
                        var network = new CidrNetwork(Data, 128);

                        interfaces.Add(new NetworkInterface
                        {
                            Id = oid,
                            Description = network.ToString()
                        });
                    }
                    else if (oid.StartsWith(oidSet.PrefixMask))
                    {
                        oid = oid.Remove(0, oidSet.PrefixMask.Length);

                        // Rows here only update routes that already exist, so a mask row seen
                        // before its destination row changes nothing; Where is lazy and runs
                        // inside the foreach.
                        var matchingRoutes = interfaces.Where(cc => cc.Id == oid);

                        var prefixLength = new PrefixLength(Data);

                        foreach (var route in matchingRoutes)
                        {
                            route.PrefixLength = prefixLength.MaskLength;
                            var network = new CidrNetwork(route.Description, route.PrefixLength);

                            // An address length of 4 bytes marks IPv4, and IsEnabled follows
                            // whether the address is the network address for that prefix.
                            route.IsIPv4 = network.AddressLength == 4;
                            route.IsEnabled = network.IsNetworkAddress;
                        }
                    }
                    else if (oid.StartsWith(oidSet.PrefixNextHop))
                    {
                        oid = oid.Remove(0, oidSet.PrefixNextHop.Length);

                        var matchingRoutes = interfaces.Where(cc => cc.Id == oid);

                        foreach (var route in matchingRoutes)
                        {
                            route.HardwareAddress = Data;
                        }
                    }
                    else if (oid.StartsWith(oidSet.PrefixInterfaceIndex))
                    {
                        oid = oid.Remove(0, oidSet.PrefixInterfaceIndex.Length);

                        var matchingRoutes = interfaces.Where(cc => cc.Id == oid);

                        foreach (var route in matchingRoutes)
                        {
                            // int.Parse throws on a non-numeric value, which ends the whole read
                            // through the catch below.
                            route.InterfaceIndex = int.Parse(Data);
                        }
                    }

                    // Advancing to the returned OID makes the next get-next continue after it.
                    currentOid = variable.Id.ToString();
                    variables[0] = new Variable(variable.Id);
                }

                // Distinct fetches a shared interface only once; routes that never received an
                // index row keep 0 and are skipped below.
                var interfaceIndexes = interfaces.Select(ca => ca.InterfaceIndex).Distinct().ToList();

                foreach (var interfaceIndex in interfaceIndexes)
                {
                    if (interfaceIndex == 0)
                    {
                        continue;
                    }

                    variables[0] = new Variable(new ObjectIdentifier(IfDescrOidPrefix + interfaceIndex));

                    var request = new GetRequestMessage(numberGenerator.NextId, version, new OctetString(credentials.Community), variables);
                    var resp = request.GetResponse(Timeout, endpoint);

                    var descriptionVariable = resp.Scope.Pdu.Variables[0];

                    // Trim removes NUL characters from both ends of the value before it is stored.
                    interfaceDescriptions.Add(new NetworkInterface2
                    {
                        IfI = interfaceIndex,
                        D = descriptionVariable.Data.ToString().Trim('\0')
                    });
                };


            }
            catch (Exception ex)
            {
                // Any failure, including a timeout on a single request, discards all partial
                // results.
                interfaces = null;
                interfaceDescriptions = null;
                Log.Error(string.Format("{0} objs, {1}, {2} [1907]", count, oidSet.TableBase, endpoint.Address), ex);

                return false;
            }


            #region shame
            // Id served only to match rows during the walk and is cleared on every returned route.
            if (interfaces.Any())
            {
                foreach (var route in interfaces)
                {
                    //Setting Id to null not in use
                    route.Id = null;
                }

                return true;
            }
            else
            {
                // A walk with no destination rows is reported the same way as an error.
                interfaces = null;
                interfaceDescriptions = null;
                return false;
            }
            #endregion
        }

        /// <summary>
        /// Returns the subtree under rootOid as a JSON object that maps each OID string to its
        /// value string, or null when the walk fails or yields nothing.
        /// </summary>
        public string WalkToJson(string rootOid)
        {
            var values = new Dictionary<string, string>();

            var variables = new List<Variable>
            {
                new Variable(new ObjectIdentifier(rootOid))
            };

            string id = rootOid;
            var count = 0;

            try
            {
                while (id.StartsWith(rootOid))
                {
                    var resp = new GetNextRequestMessage(numberGenerator.NextId, version, new OctetString(credentials.Community), variables).GetResponse(Timeout, endpoint);
                    var variable = resp.Scope.Pdu.Variables[0];

                    var oid = variable.Id.ToString();
                    var data = variable.Data.ToString();

                    // The first OID that no longer starts with rootOid marks the end of the
                    // subtree and is not kept.
                    if (!oid.StartsWith(rootOid))
                    {
                        break;
                    }

                    // Add throws on a repeated OID, and the catch turns that into a null result.
                    values.Add(oid, data);
                    id = variable.Id.ToString();
                    variables[0] = new Variable(variable.Id);

                    count++;
                }
            }
            catch (Exception ex)
            {
                // Partial values are discarded; count reports how many rows were read.
                Log.Error(string.Format("{0} objs, {1}, {2} [1907]", count, rootOid, endpoint.Address), ex);
                return null;
            }

            if (!values.Any())
            {
                return null;
            }

            return JsonConvert.SerializeObject(values);
        }
    }
}
