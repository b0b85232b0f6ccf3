/*
 * Keeps the portal login and proxy server settings in the application's per-user settings store
 * and exposes each one as a static property with display, description and category attributes.
 * Usernames and passwords are passed through Protect with the current-user scope on write and
 * through Unprotect on read, so the stored strings are never the plain values. The URL and the two
 * flags are passed through unchanged. Property setters change only the in-memory settings until
 * Save is called, and Upgrade uses a stored flag so that carrying settings over from an earlier
 * version happens once.
 */
using System;
using System.ComponentModel;
using System.Security;
using System.Security.Cryptography;
using Belnevex.MiriZo.Sentinel.Settings.Properties;
using Belnevex.MiriZo.Sentinel.Shared;

namespace Belnevex.MiriZo.Sentinel.Settings
{
    public static class ApplicationSettings
    {
        #region PortalLogon

        [DisplayName("Username")]
        [Description("Username used to authenticate to web portal.")]
        [Category("Portal Login")]
        public static string PortalUsername
        {
            get
            {
                Properties.Settings settings = Properties.Settings.Default;

                // A blank stored value means the username was never set, so null is returned and
                // Unprotect is never called on it.
                if (String.IsNullOrWhiteSpace(settings.PortalUsername))
                    return null;

                return settings.PortalUsername.Unprotect(null, DataProtectionScope.CurrentUser);
            }
            set
            {
                // Empty or whitespace input is stored as null, which the getter's blank check
                // turns back into null.
                Properties.Settings.Default.PortalUsername = String.IsNullOrWhiteSpace(value) ? null : value.Protect(null, DataProtectionScope.CurrentUser);
            }
        }

        [DisplayName("Password")]
        [Description("Password used to authenticate to web portal.")]
        [Category("Portal Login")]
        public static SecureString PortalPassword
        {
            get
            {
                Properties.Settings settings = Properties.Settings.Default;

                // An unset password comes back as an empty SecureString rather than null, so
                // callers can read Length without a null check.
                if (String.IsNullOrWhiteSpace(settings.PortalPassword))
                    return new SecureString();

                return settings.PortalPassword.Unprotect(null, DataProtectionScope.CurrentUser).ToSecureString();
            }
            set
            {
                // Only null clears the stored password; any other SecureString, including an empty
                // one, is turned into a plain string and passed to Protect.
                Properties.Settings.Default.PortalPassword = value == null ? null : value.ToInsecureString().Protect(null, DataProtectionScope.CurrentUser);
            }
        }

        #endregion // PortalLogon

        #region Proxy

        [DisplayName("Proxy Url")]
        [Description("Url to proxy server all web requests will be routed through.")]
        [Category("Proxy Server")]
        public static string ProxyUrl
        {
            get
            {
                // The proxy URL is stored and returned exactly as given, with no protection and no
                // blank-to-null mapping.
                return Properties.Settings.Default.ProxyUrl;
            }
            set
            {
                Properties.Settings.Default.ProxyUrl = value;
            }
        }

        [DisplayName("Proxy Username")]
        [Description("Proxy server username (if authentication required).")]
        [Category("Proxy Server")]
        public static string ProxyUsername
        {
            get
            {
                Properties.Settings settings = Properties.Settings.Default;

                // Same blank-means-unset rule as the portal username.
                if (String.IsNullOrWhiteSpace(settings.ProxyUsername))
                    return null;

                return settings.ProxyUsername.Unprotect(null, DataProtectionScope.CurrentUser);
            }
            set
            {
                Properties.Settings.Default.ProxyUsername = String.IsNullOrWhiteSpace(value) ? null : value.Protect(null, DataProtectionScope.CurrentUser);
            }
        }

        [DisplayName("Proxy Password")]
        [Description("Proxy server password (if authentication required).")]
        [Category("Proxy Server")]
        public static SecureString ProxyPassword
        {
            get
            {
                Properties.Settings settings = Properties.Settings.Default;

                // Same empty-SecureString result as the portal password when nothing is stored.
                if (String.IsNullOrWhiteSpace(settings.ProxyPassword))
                    return new SecureString();

                return settings.ProxyPassword.Unprotect(null, DataProtectionScope.CurrentUser).ToSecureString();
            }
            set
            {
                Properties.Settings.Default.ProxyPassword = value == null ? null : value.ToInsecureString().Protect(null, DataProtectionScope.CurrentUser);
            }
        }

        [DisplayName("Use Web Proxy")]
        [Description("Indicates whether web proxy is used.")]
        [Category("Proxy Server")]
        public static bool UseWebProxy
        {
            get
            {
                // The two proxy flags are plain values; nothing here checks them against whether a
                // URL or credentials are actually set.
                return Properties.Settings.Default.UseWebProxy;
            }
            set
            {
                Properties.Settings.Default.UseWebProxy = value;
            }
        }

        [DisplayName("Proxy authentication required")]
        [Description("Indicates whether proxy server authentication is required.")]
        [Category("Proxy Server")]
        public static bool ProxyAuthenticationRequired
        {
            get
            {
                return Properties.Settings.Default.ProxyAuthenticationRequired;
            }
            set
            {
                Properties.Settings.Default.ProxyAuthenticationRequired = value;
            }
        }

        #endregion // Proxy

        #region Methods

        public static void Reload()
        {
            // Rereads the persisted values, discarding any property changes made since the last
            // Save.
            Properties.Settings.Default.Reload();
        }

        public static void Reset()
        {
            // Restores default values in the persisted store.
            Properties.Settings.Default.Reset();
        }

        public static void Save()
        {
            // Writes every in-memory change, including protected credentials, to the user's
            // settings store.
            Properties.Settings.Default.Save();
        }

        public static void Upgrade()
        {
            // The stored Upgraded flag makes later calls return at once.
            if (Properties.Settings.Default.Upgraded)
                return;

            // Upgrade copies values from the previous version's settings, possibly including an
            // older Upgraded value, so the flag must be set after it and then saved to make the
            // copy happen once.
            Properties.Settings.Default.Upgrade();
            Properties.Settings.Default.Upgraded = true;
            Save();
        }

        #endregion // Methods
    }
}
