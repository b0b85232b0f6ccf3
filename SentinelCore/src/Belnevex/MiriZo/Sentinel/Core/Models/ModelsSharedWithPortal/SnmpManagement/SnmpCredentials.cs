/*
 * Holds SNMP login settings as plain properties: an int Version, a community string, and a
 * username with authentication and encryption protocol names and passwords, all kept as strings.
 */
namespace Belnevex.MiriZo.Sentinel.Core.Models.ModelsSharedWithPortal.SnmpManagement
{
    public class SnmpCredentials
    {
        public int Version { get; set; }

        public string Community { get; set; }

        public string Username { get; set; }

        public string AuthenticationProtocol { get; set; }

        public string AuthenticationPassword { get; set; }

        public string EncryptionProtocol { get; set; }

        public string EncryptionPassword { get; set; }
    }
}
