using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security;

namespace Belnevex.MiriZo.Sentinel.Shared
{
    /// <summary>
    /// Class Methods.
    /// </summary>
    public static class Methods
    {
        /// <summary>
        /// Gets the own DNS name.
        /// </summary>
        /// <returns>System.String.</returns>
        public static string GetOwnDnsName()
        {
            // Name resolution failure gives null, so callers must handle a null host name.
            try
            {
                var hostEntry = Dns.GetHostEntry(Dns.GetHostName());
                return hostEntry.HostName;
            }
            catch
            {
                // Exceptions ignored
            }

            return null;
        }

        /// <summary>
        /// Gets the current proxy.
        /// </summary>
        /// <param name="useWebProxy">if set to <c>true</c> [use web proxy].</param>
        /// <param name="proxyUrl">The proxy URL.</param>
        /// <param name="authRequired">if set to <c>true</c> [authentication required].</param>
        /// <param name="username">The username.</param>
        /// <param name="password">The password.</param>
        /// <returns>IWebProxy.</returns>
        public static IWebProxy GetCurrentProxy(bool useWebProxy, string proxyUrl, bool authRequired, string username, SecureString password)
        {
            var wpr = new WebProxy();
            // Without a flag or with a malformed URL, the system default proxy is returned and the
            // credentials are ignored.
            if (useWebProxy && Uri.IsWellFormedUriString(proxyUrl, UriKind.Absolute))
            {
                wpr.Address = new System.Uri(proxyUrl);
                // The logged-on user's credentials are the default, and they are replaced only
                // when auth is required and a username is given.
                wpr.Credentials = CredentialCache.DefaultNetworkCredentials;

                if (authRequired && !string.IsNullOrWhiteSpace(username))
                {
                    wpr.Credentials = new NetworkCredential(username, password);
                }

                return wpr;
            }

            return WebRequest.DefaultWebProxy;
        }

        /// <summary>
        /// Gets the assembly version string.
        /// </summary>
        /// <returns>System.String.</returns>
        public static string GetAssemblyVersionString()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        /// <summary>
        /// Gets the assembly version number.
        /// </summary>
        /// <returns>System.Int64.</returns>
        public static long GetAssemblyVersionNumber()
        {
            try
            {
                var fullVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();

                var number = fullVersion.Split('.').Aggregate("", (current, part) => current + part.PadLeft(4, '0'));
                return Convert.ToInt64(number);
            }
            catch
            {
                // Exceptions ignored
            }

            // A parse failure or overflow returns 0.
            return 0;
        }
    }
}
