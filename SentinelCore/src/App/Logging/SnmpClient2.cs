using System;
using System.Linq;
using System.Net;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;

namespace App.Logging
{
    /// <summary>
    /// Reads a request's variables from one host, trying its credentials in turn: community
    /// versions with a get, version 3 after a discovery. The first answer gives the result; null
    /// means no credential got one.
    /// </summary>
    public class SnmpClient2
    {
        private readonly ISnmpClient _client;

        public SnmpClient2(ISnmpClient client)
        {
            this._client = client;
        }

        public SnmpHostResult Execute(IPAddress ipAddress, SnmpRequest request)
        {
            foreach (var credentials in request.Credentials)
            {
                try
                {
                    ISnmpMessage response;
                    if (credentials.Version == SnmpVersions.Version1 || credentials.Version == SnmpVersions.Version2)
                    {
                        VersionCode version = credentials.Version == SnmpVersions.Version1 ? VersionCode.V1 : VersionCode.V2;
                        response = _client.GetVariables(version, ipAddress, credentials.Community, request.OIDs);
                    }
                    else
                    {
                        Levels level = Levels.Reportable;
                        if (!string.IsNullOrEmpty(credentials.AuthenticationProtocol)) level |= Levels.Authentication;
                        if (!string.IsNullOrEmpty(credentials.EncryptionProtocol)) level |= Levels.Privacy;
                        ReportMessage report = _client.SendDiscovery(ipAddress);
                        response = _client.SendV3Request(ipAddress, request.OIDs, report, credentials.Username, level,
                            credentials.AuthenticationProtocol, credentials.AuthenticationPassword,
                            credentials.EncryptionProtocol, credentials.EncryptionPassword);
                    }

                    return new SnmpHostResult
                    {
                        IpAddress = ipAddress.ToString(),
                        ResultCode = ErrorCode.None,
                        DetectedSnmpVersion = (byte)credentials.Version,
                        Credentials = credentials,
                        Variables = response.Scope.Pdu.Variables
                            .Select(v => new SnmpVariable { Id = v.Id.ToString(), Data = v.Data.ToString() })
                            .ToList()
                    };
                }
                catch (Exception)
                {
                    // No answer with these credentials: the next ones are tried.
                }
            }
            return null;
        }

        public SnmpHostResult SendRequest(IPAddress ipAddress, SnmpRequest request)
        {
            return Execute(ipAddress, request);
        }
    }
}
