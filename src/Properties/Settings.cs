/*
 * Holds the user-scoped interface language setting, read and written through one shared
 * synchronized instance and saved by the application settings infrastructure.
 */
using System.Configuration;

namespace app_pc.Properties
{
    /// <summary>
    /// 用户设置（保存在用户配置文件中）
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance so that access from several threads is serialized.
        /// </summary>
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// 界面语言："zh-CN" 或 "en-US"
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("zh-CN")]
        public string Language
        {
            get { return (string)this["Language"]; }
            set { this["Language"] = value; }
        }
    }
}
