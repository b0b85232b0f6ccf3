using System.Configuration;

namespace Belnevex.MiriZo.Sentinel.Settings.Properties
{
    /// <summary>
    /// The stored user settings (user.config). Secrets are kept as DPAPI-protected text; Upgraded
    /// tells that the settings of an earlier version have been taken over.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string PortalUsername
        {
            get { return (string)this["PortalUsername"]; }
            set { this["PortalUsername"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string PortalPassword
        {
            get { return (string)this["PortalPassword"]; }
            set { this["PortalPassword"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string ProxyUrl
        {
            get { return (string)this["ProxyUrl"]; }
            set { this["ProxyUrl"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string ProxyUsername
        {
            get { return (string)this["ProxyUsername"]; }
            set { this["ProxyUsername"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string ProxyPassword
        {
            get { return (string)this["ProxyPassword"]; }
            set { this["ProxyPassword"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool UseWebProxy
        {
            get { return (bool)this["UseWebProxy"]; }
            set { this["UseWebProxy"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool ProxyAuthenticationRequired
        {
            get { return (bool)this["ProxyAuthenticationRequired"]; }
            set { this["ProxyAuthenticationRequired"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool Upgraded
        {
            get { return (bool)this["Upgraded"]; }
            set { this["Upgraded"] = value; }
        }
    }
}
