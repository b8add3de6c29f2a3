/*
 * Gives one shared, synchronized Settings instance. Its PowerboostClusterHeadNodePort is read from
 * the exe.config and falls back to 8080 when no value is configured there.
 */
using System.Configuration;

namespace Daldarix.Cloud.Common.Properties
{
    /// <summary>
    /// Application settings, read from the applicationSettings section of the exe.config.
    /// </summary>
    public sealed class Settings : ApplicationSettingsBase
    {
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// Application-scoped, so the property has no setter and is read-only at run time.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("8080")]
        public int PowerboostClusterHeadNodePort
        {
            get { return (int)this["PowerboostClusterHeadNodePort"]; }
        }
    }
}
