using System.Collections.Generic;
using System.Net.NetworkInformation;
using Belnevex.MiriZo.Sentinel.Shared;
using Belnevex.MiriZo.Sentinel.Core.Models.ModelsSharedWithPortal.SnmpManagement;

namespace App.Logging
{
    /// <summary>
    /// Utility class that classifies SNMP credentials.
    /// </summary>
    public class CredentialValidator
    {
        /// <summary>
        /// Classifies the single credential of the list by its authentication and privacy settings.
        /// </summary>
        /// <param name="credentials">
        /// The credentials list.
        /// </param>
        /// <returns>
        /// <see cref="PingStatus.Timeout"/> for authentication without privacy,
        /// <see cref="PingStatus.Unreachable"/> for authentication with privacy, otherwise
        /// <see cref="PingStatus.Success"/>.
        /// </returns>
        public PingStatus ValidateCredentials(List<SnmpCredentials> credentials)
        {
            // Empty lists and lists with more than one entry are not inspected and always yield
            // Success. A null list throws here.
            if (credentials.Count != 1)
            {
                return PingStatus.Success;
            }

            // Only the first entry is checked. Timeout requires a username, an authentication
            // protocol and an authentication password, with both encryption fields empty.
            if (!string.IsNullOrEmpty(credentials[0].Username))
            {
                if (!string.IsNullOrEmpty(credentials[0].AuthenticationProtocol))
                {
                    if (!string.IsNullOrEmpty(credentials[0].AuthenticationPassword))
                    {
                        if (string.IsNullOrEmpty(credentials[0].EncryptionProtocol))
                        {
                            if (string.IsNullOrEmpty(credentials[0].EncryptionPassword))
                            {
                                return PingStatus.Timeout;
                            }
                        }

                        // Unreachable requires both encryption fields to be set. Having only one
                        // of them falls through to Success.
                        if (!string.IsNullOrEmpty(credentials[0].EncryptionProtocol))
                        {
                            if (!string.IsNullOrEmpty(credentials[0].EncryptionPassword))
                            {
                                return PingStatus.Unreachable;
                            }
                        }
                    }
                }
            }

            return PingStatus.Success;
        }
    }
}
