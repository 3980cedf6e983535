/*
 * Keeps one process-wide AppConfig, loaded lazily from config.json under the user's roaming
 * application data folder the first time Instance is read. Callers change properties on Config and
 * then call SaveConfig, which writes the whole object back as indented JSON. Read and write
 * failures are logged, not thrown, so a missing, unreadable or malformed file leaves the defaults
 * in place.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using WinMouse.Core.Logging;

namespace WinMouse.Core.Configuration
{
    /// <summary>
    /// 程序设置，默认值是第一个主题、不指定语言（保持系统语言）
    /// </summary>
    public class AppConfig
    {
        public string Language { get; set; }
        public string ThemeBackground { get; set; } = "#FFFFFF";
        public string ThemeForeground { get; set; } = "#000000";
    }

    /// <summary>
    /// config.json 与日志在同一个 BelbeLix Driver 目录下，第一次使用时读取一次
    /// </summary>
    public class ConfigManager
    {
        /// <summary>
        /// Lazy&lt;T&gt; in its default mode builds the instance once, even when several threads
        /// read Instance at the same moment.
        /// </summary>
        private static readonly Lazy<ConfigManager> _instance = new Lazy<ConfigManager>(() => new ConfigManager());
        private static readonly string ConfigFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "BelbeLix Driver",
            "config.json");

        public static ConfigManager Instance => _instance.Value;

        public AppConfig Config { get; }

        private ConfigManager()
        {
            try
            {
                if (File.Exists(ConfigFile))
                {
                    Config = JsonConvert.DeserializeObject<AppConfig>(File.ReadAllText(ConfigFile));
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogLevel.Warning, "读取配置文件失败，使用默认配置", ex);
            }
            // Also covers JSON that deserializes to null; properties absent from the file keep
            // their initializer defaults.
            Config ??= new AppConfig();
        }

        public void SaveConfig()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
                File.WriteAllText(ConfigFile, JsonConvert.SerializeObject(Config, Formatting.Indented));
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogLevel.Error, "保存配置文件失败", ex);
            }
        }
    }
}
