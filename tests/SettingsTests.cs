/*
 * Checks SettingsManager.Load and Save against a new, empty application data folder, which the
 * constructor sets up through TestFolders before each test method runs. One test covers the
 * defaults for a missing or unreadable settings file, the other a save followed by a load of the
 * same values.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace MyVpnWindows.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder.
        /// </summary>
        public SettingsTests() => TestFolders.UseFreshAppData();

        [Fact]
        public void MissingOrBrokenFileGivesDefaults()
        {
            var fresh = SettingsManager.Load();
            Assert.Equal("", fresh.Language);
            Assert.Equal("https://api.vpn-service.example", fresh.ApiBaseUrl);
            Assert.Empty(fresh.Domains);

            // Broken JSON must not throw; Load is expected to fall back to defaults, with a
            // non-null SelectedApps list.
            File.WriteAllText(Path.Combine(SettingsManager.AppDataFolder, "settings.json"), "{ not json");
            Assert.NotNull(SettingsManager.Load().SelectedApps);
        }

        [Fact]
        public void SavedSettingsLoadAgain()
        {
            Assert.True(VlessParser.TryParse("vless://id-1@node.test:8443?type=tcp&sni=a.test#Home", out var vless, out _));
            // ParseDomainsText is expected to trim each line and drop blank ones, so " a.test
            // \r\n\r\nb.test\n" gives a.test and b.test; the parsed link supplies a cached config
            // whose port 8443 and summary must survive the round trip.
            var settings = new AppSettings
            {
                DeviceToken = "tok",
                Language = "fa",
                OnlySelectedApps = true,
                SelectedApps = new List<string> { "game.exe" },
                Domains = SettingsManager.ParseDomainsText(" a.test \r\n\r\nb.test\n"),
                CachedVless = vless
            };
            SettingsManager.Save(settings);

            var loaded = SettingsManager.Load();
            Assert.Equal("tok", loaded.DeviceToken);
            Assert.True(loaded.OnlySelectedApps);
            Assert.Equal(new[] { "a.test", "b.test" }, loaded.Domains);
            Assert.Equal(new[] { "game.exe" }, loaded.SelectedApps);
            Assert.Equal(8443, loaded.CachedVless.Port);
            Assert.Equal(vless.DisplaySummary, loaded.CachedVless.DisplaySummary);
        }
    }
}
