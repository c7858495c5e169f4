/*
 * Checks the JSON config that ConfigGenerator.GenerateAndSave builds from one fixed node and
 * different AppSettings, with and without TUN and failover. Each test goes through Generate, which
 * also checks that the returned text is exactly what was written to
 * SettingsManager.ConfigFilePath. Generate then parses that text into nested dictionaries, which
 * the Route, Rules and InboundTypes helpers pick apart. xUnit builds a new instance for each test,
 * so the constructor's TestFolders.UseFreshAppData call runs before every test.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

namespace MyVpnWindows.Tests
{
    public class ConfigGeneratorTests
    {
        private static readonly VlessConfig Node = new VlessConfig
        {
            Address = "127.0.0.1", Port = 8443, Uuid = "u", Sni = "www.example.com", PublicKey = "PUB", ShortId = "ab"
        };

        public ConfigGeneratorTests() => TestFolders.UseFreshAppData();

        private static Dictionary<string, object> Generate(AppSettings settings, bool useTun, bool failover)
        {
            string json = ConfigGenerator.GenerateAndSave(Node, settings, useTun, failover, SettingsManager.ConfigFilePath);
            Assert.Equal(json, File.ReadAllText(SettingsManager.ConfigFilePath));
            // JavaScriptSerializer returns objects as Dictionary<string, object> and arrays as
            // untyped collections, which is why the helpers below cast through IEnumerable.
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
        }

        private static Dictionary<string, object> Route(Dictionary<string, object> config) => (Dictionary<string, object>)config["route"];

        private static List<Dictionary<string, object>> Rules(Dictionary<string, object> config) =>
            ((IEnumerable)Route(config)["rules"]).Cast<Dictionary<string, object>>().ToList();

        private static List<string> InboundTypes(Dictionary<string, object> config) =>
            ((IEnumerable)config["inbounds"]).Cast<Dictionary<string, object>>().Select(i => (string)i["type"]).ToList();

        [Fact]
        public void TunWithSelectedAppsSendsOnlyThoseAppsThroughProxy()
        {
            // The list holds a name without .exe, a case-only duplicate of it and a blank entry.
            // The expected result shows the generator adding .exe, keeping the first spelling of a
            // duplicate and dropping the blank.
            var config = Generate(new AppSettings
            {
                OnlySelectedApps = true,
                SelectedApps = new List<string> { "game.exe", "Browser", "browser.EXE", " " }
            }, useTun: true, failover: false);

            Assert.Equal(new[] { "tun", "mixed" }, InboundTypes(config));
            Assert.Equal("direct", Route(config)["final"]);
            // Single also asserts that exactly one rule sends traffic to proxy, while final stays
            // direct for everything else.
            var appRule = Rules(config).Single(r => r.TryGetValue("outbound", out var o) && (string)o == "proxy");
            Assert.Equal(new[] { "game.exe", "Browser.exe" }, ((IEnumerable)appRule["process_name"]).Cast<string>());
            var outbound = ((IEnumerable)config["outbounds"]).Cast<Dictionary<string, object>>().First();
            Assert.Equal("xtls-rprx-vision", outbound["flow"]);
        }

        [Fact]
        public void DnsIsSniffedBeforeTheHijackRuleMatchesOnIt()
        {
            var actions = Rules(Generate(new AppSettings(), useTun: true, failover: false)).Select(r => (string)r["action"]).ToList();

            // Only the order of the first two rules is fixed here: sniff must come before
            // hijack-dns. Later rules are not checked.
            Assert.Equal(new[] { "sniff", "hijack-dns" }, actions.Take(2));
        }

        [Fact]
        public void ProxyModeWithDomainsRoutesOnlyThoseDomains()
        {
            // ".example.org" and "example.org" become one entry, so a leading dot is stripped
            // before duplicates are removed.
            var config = Generate(new AppSettings
            {
                Domains = new List<string> { ".example.org", "example.org", "video.test" }
            }, useTun: false, failover: false);

            // Without TUN only the mixed inbound is expected.
            Assert.Equal(new[] { "mixed" }, InboundTypes(config));
            Assert.Equal("direct", Route(config)["final"]);
            var domainRule = Rules(config).Single(r => r.ContainsKey("domain_suffix"));
            Assert.Equal(new[] { "example.org", "video.test" }, ((IEnumerable)domainRule["domain_suffix"]).Cast<string>());
            Assert.Equal("proxy", domainRule["outbound"]);
        }

        [Fact]
        public void FailoverSendsEverythingDirect()
        {
            var config = Generate(new AppSettings { Domains = new List<string> { "example.org" } }, useTun: true, failover: true);

            Assert.Equal("direct", Route(config)["final"]);
            // Domains are set, yet no domain rule may appear, and every DNS server must detour
            // direct as well.
            Assert.DoesNotContain(Rules(config), r => r.ContainsKey("domain_suffix"));
            var dnsServers = ((IEnumerable)((Dictionary<string, object>)config["dns"])["servers"]).Cast<Dictionary<string, object>>();
            Assert.All(dnsServers, s => Assert.Equal("direct", s["detour"]));
        }
    }
}
