/*
 * Checks that settings survive a save and reload, and that a missing or truncated config.json
 * yields the defaults. Each fresh ConfigManager is built through its private constructor, which
 * reads the real file under application data.
 */
using System;
using System.IO;
using WinMouse.Core.Configuration;
using Xunit;

namespace WinMouse.Tests
{
    public class ConfigManagerTests
    {
        private static readonly string ConfigFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BelbeLix Driver", "config.json");

        // A new instance reads the file as the next start of the program does.
        private static ConfigManager NextStart() => (ConfigManager)Activator.CreateInstance(typeof(ConfigManager), true);

        [Fact]
        public void SavedThemeAndLanguage_AreReadAtNextStart()
        {
            // This changes the shared singleton's Config, which stays changed for the rest of the
            // run.
            var config = ConfigManager.Instance.Config;
            config.ThemeBackground = "#1E1E1E";
            config.ThemeForeground = "#FFFFFF";
            config.Language = "en";
            ConfigManager.Instance.SaveConfig();

            var next = NextStart().Config;

            Assert.Equal(("#1E1E1E", "#FFFFFF", "en"), (next.ThemeBackground, next.ThemeForeground, next.Language));
        }

        [Fact]
        public void MissingOrBrokenFile_GivesTheDefaults()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
            File.Delete(ConfigFile);
            var missing = NextStart().Config;
            // Cut-off JSON makes deserialization throw; the constructor logs it and falls back to
            // the defaults.
            File.WriteAllText(ConfigFile, "{ \"ThemeBackground\": ");
            var broken = NextStart().Config;

            Assert.All(new[] { missing, broken }, config =>
                Assert.Equal(("#FFFFFF", "#000000", (string)null), (config.ThemeBackground, config.ThemeForeground, config.Language)));
        }
    }
}
