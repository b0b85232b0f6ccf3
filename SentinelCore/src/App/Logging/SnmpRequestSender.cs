/*
 * Sends single SNMP requests to agents on port 161, each waiting up to a timeout fixed at
 * construction. The community-based get and set build a fresh request-ID generator on every call.
 * For version 3, SendDiscovery returns a report message of the type that SendV3Request takes and
 * puts into its request. The security level chooses which authentication and privacy providers are
 * built from the protocol names and passphrases.
 */
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;

using Lextm.SharpSnmpLib.Security;
using System;
using System.Collections.Generic;
using System.Net;

namespace App.Logging
{
    public class SnmpRequestSender : ISnmpClient
    {
        #region Fields

        /// <summary>
        /// Milliseconds each GetResponse call waits before it fails.
        /// </summary>
        readonly int timeout;

        #endregion

        public SnmpRequestSender(int timeout)
        {
            this.timeout = timeout;
        }

        public ISnmpMessage GetVariables(VersionCode version, IPAddress endpoint, String community, List<Variable> variables)
        {
            var receiver = new IPEndPoint(endpoint, 161);

            // A new generator per call means request IDs are not coordinated across calls.
            var generator = new NumberGenerator(Int32.MinValue, Int32.MaxValue);

            return new GetRequestMessage(generator.NextId, version, new OctetString(community), variables).GetResponse(timeout, receiver);
        }

        public ISnmpMessage SetVariables(VersionCode version, IPAddress endpoint, String community, List<Variable> variables)
        {
            var receiver = new IPEndPoint(endpoint, 161);

            var generator = new NumberGenerator(Int32.MinValue, Int32.MaxValue);

            // This sends a set, so it writes the given values to the given
            // OIDs.
            return new SetRequestMessage(generator.NextId, version, new OctetString(community), variables).GetResponse(timeout, receiver);
        }

        public ReportMessage SendDiscovery(IPAddress endpoint)
        {
            var receiver = new IPEndPoint(endpoint, 161);

            // Builds the library's discovery message for a get request; the reply carries the
            // agent details that a version 3 request needs.
            return new Messenger().GetNextDiscovery(SnmpType.GetRequestPdu).GetResponse(timeout, receiver);
        }

        public ISnmpMessage SendV3Request(IPAddress endpoint, List<Variable> variables, ReportMessage report, String user, Levels level, String authenticationProtocolName, String authenticationPassphrase, String privacyProtocolName, String privacyPassphrase)
        {
            var receiver = new IPEndPoint(endpoint, 161);

            // Authentication is built first because the privacy provider wraps it.
            IAuthenticationProvider authentication = GetAuthenticationProvider(level, authenticationProtocolName, authenticationPassphrase);
            IPrivacyProvider privacy = GetPrivacyProvider(level, privacyProtocolName, privacyPassphrase, authentication);

            Messenger messenger = new Messenger();

            // The user name takes the place of a community string, and the discovery report is
            // passed into the message.
            return new GetRequestMessage(VersionCode.V3, messenger.NextMessageId, messenger.NextRequestId, new OctetString(user), variables, privacy, Messenger.MaxMessageSize, report).GetResponse(timeout, receiver);
        }

        private IAuthenticationProvider GetAuthenticationProvider(Levels level, String name, String passphrase)
        {
            // Without the Authentication flag the name and passphrase are never read, so they may
            // be null.
            if ((level & Levels.Authentication) != Levels.Authentication)
            {
                return DefaultAuthenticationProvider.Instance;
            }

            // Names compare case-insensitively, so "md5" works; "SHA" selects SHA-1, and any other
            // name reaches the ArgumentException.
            if (name.ToUpperInvariant() == "MD5")
            {
                return new MD5AuthenticationProvider(new OctetString(passphrase));
            }

            if (name.ToUpperInvariant() == "SHA")
            {
                return new SHA1AuthenticationProvider(new OctetString(passphrase));
            }

            throw new ArgumentException("Name must be MD5 or SHA", "name");
        }

        private IPrivacyProvider GetPrivacyProvider(Levels level, String name, String passphrase, IAuthenticationProvider auth)
        {
            // Without the Privacy flag the default provider still wraps the authentication
            // provider, so messages can be authenticated without being encrypted.
            if ((level & Levels.Privacy) != Levels.Privacy)
            {
                return new DefaultPrivacyProvider(auth);
            }

            if (name.ToUpperInvariant() == "DES")
            {
                return new DESPrivacyProvider(new OctetString(passphrase), auth);
            }

            if (name.ToUpperInvariant() == "AES")
            {
                return new AESPrivacyProvider(new OctetString(passphrase), auth);
            }

            throw new ArgumentException("Name must be DES or AES", "name");
        }
    }
}
