/*
 * Gives the program its gateway, facility, local database and pull settings as read-only strings
 * of one shared settings object, Config.Default; each property reads the setting of its own name,
 * and one missing from the config file reads as an empty string.
 */
using System.Configuration;

namespace RxSolutionSyncApp
{
    /// <summary>
    /// Application-scoped settings, read from the applicationSettings section of App.config.
    /// </summary>
    internal sealed class Config : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the one instance so that reads from several threads are serialized;
        /// every caller goes through Default rather than a new Config.
        /// </summary>
        private static Config defaultInstance = (Config)Synchronized(new Config());

        public static Config Default
        {
            get { return defaultInstance; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("")]
        public string GATEWAY_URL
        {
            get { return (string)this["GATEWAY_URL"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("")]
        public string FACILITY_CODE
        {
            get { return (string)this["FACILITY_CODE"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("")]
        public string LOCAL_DATABASE
        {
            get { return (string)this["LOCAL_DATABASE"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("")]
        public string DATABASE_SOURCE
        {
            get { return (string)this["DATABASE_SOURCE"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("")]
        public string DATABASE_USER_NAME
        {
            get { return (string)this["DATABASE_USER_NAME"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("")]
        public string DATABASE_PASSWORD
        {
            // Read as plain text and placed as is into the connection string that
            // DatabaseConnection builds.
            get { return (string)this["DATABASE_PASSWORD"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("")]
        public string LEVELOFCARE
        {
            get { return (string)this["LEVELOFCARE"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("")]
        public string PULL_DATE
        {
            get { return (string)this["PULL_DATE"]; }
        }
    }
}
