using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Xunit;

namespace MyVpnWindows.Tests
{
    /// <summary>
    /// CoreManager as MainWindow joins it: the real ConfigGenerator and SettingsManager, the
    /// stand-in core in the output's core/ folder and libwininet.so beside the program. A
    /// TcpListener on this machine plays the VLESS node.
    /// </summary>
    public class CoreManagerTests : IDisposable
    {
        private const string InternetSettings = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
        private readonly CoreManager _core = new CoreManager();
        /// <summary>
        /// Port 0 lets the system pick a free port. The field is not readonly, because a test
        /// replaces the listener and Dispose must stop the new one.
        /// </summary>
        private TcpListener _node = new TcpListener(IPAddress.Loopback, 0);

        public CoreManagerTests()
        {
            TestFolders.UseFreshAppData();
            // The proxy asserts rely on this disabled start, and recovery is expected to return to
            // it.
            using (var key = Registry.CurrentUser.CreateSubKey(InternetSettings))
            {
                key.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
                key.DeleteValue("ProxyServer", false);
            }
        }

        public void Dispose()
        {
            _core.Dispose();
            _node.Stop();
        }

        private VlessConfig Node(bool answering)
        {
            _node.Start();
            int port = ((IPEndPoint)_node.LocalEndpoint).Port;
            // Stopping right after reading the port leaves a port that refuses connections, which
            // a test later reopens to make the node answer.
            if (!answering) _node.Stop();
            return new VlessConfig { Address = "127.0.0.1", Port = port, Uuid = "u", Sni = "www.example.com", PublicKey = "PUB" };
        }

        private static object ProxyValue(string name)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(InternetSettings))
                return key.GetValue(name);
        }

        private static string BackupPath => Path.Combine(SettingsManager.AppDataFolder, "proxy-settings-backup.json");

        private static string RouteFinal()
        {
            var config = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(SettingsManager.ConfigFilePath));
            return (string)((Dictionary<string, object>)config["route"])["final"];
        }

        /// <summary>Process ids of running stand-in cores: Mono runs them as "mono … sing-box-win*.exe".</summary>
        private static List<int> CoreProcesses() =>
            Directory.GetDirectories("/proc")
                .Select(d => int.TryParse(Path.GetFileName(d), out int pid) ? pid : 0)
                .Where(pid => pid > 0 && ReadCommandLine(pid).Contains("sing-box-win"))
                .ToList();

        private static string ReadCommandLine(int pid)
        {
            // A process can exit between listing /proc and reading its command line, so a failed
            // read counts as no match.
            try { return File.ReadAllText($"/proc/{pid}/cmdline"); } catch { return string.Empty; }
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Core start and exit are asynchronous, so conditions are polled every 100 ms for up
            // to 30 seconds before failing with "timed out".
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out");
                Thread.Sleep(100);
            }
        }

        [Fact]
        public async Task TunFailureFallsBackToSystemProxyAndDisconnectRestoresIt()
        {
            await _core.ConnectAsync(Node(answering: true), new AppSettings());
            WaitFor(() => _core.CurrentState == VpnConnectionState.ConnectedProxy && CoreProcesses().Count == 1);

            Assert.False(_core.IsUsingTun);
            Assert.Equal(1, ProxyValue("ProxyEnable"));
            Assert.Equal("127.0.0.1:10808", ProxyValue("ProxyServer"));
            Assert.True(File.Exists(BackupPath));
            // With an answering node the route ends at "proxy", and with a silent one at "direct".
            Assert.Equal("proxy", RouteFinal());

            _core.Disconnect();
            // State, registry and backup are checked at once after Disconnect, but the core's exit
            // is awaited.
            Assert.Equal(VpnConnectionState.Disconnected, _core.CurrentState);
            Assert.Equal(0, ProxyValue("ProxyEnable"));
            Assert.Null(ProxyValue("ProxyServer"));
            Assert.False(File.Exists(BackupPath));
            WaitFor(() => CoreProcesses().Count == 0);
        }

        [Fact]
        public async Task NodeThatDoesNotAnswerGoesDirectUntilCheckNowFindsIt()
        {
            var node = Node(answering: false);
            await _core.ConnectAsync(node, new AppSettings());
            WaitFor(() => _core.CurrentState == VpnConnectionState.FailoverDirect && !_core.IsUsingTun && CoreProcesses().Count == 1);
            Assert.True(_core.IsConnectedOrFailover);
            Assert.Equal("direct", RouteFinal());

            // A listener on the same port makes the node answer again without reconnecting.
            _node = new TcpListener(IPAddress.Loopback, node.Port);
            _node.Start();
            await _core.CheckNowAsync();
            // CheckNowAsync is expected to notice the node and switch to proxy, rewriting the
            // route to match.
            WaitFor(() => _core.CurrentState == VpnConnectionState.ConnectedProxy);
            Assert.Equal("proxy", RouteFinal());
        }

        [Fact]
        public async Task ChangedCoreFileStopsTheConnect()
        {
            string wintun = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "core", "wintun.dll");
            byte[] original = File.ReadAllBytes(wintun);
            try
            {
                // Appending bytes changes the file's contents. The connect must then fail and name
                // the file.
                File.AppendAllText(wintun, "changed");
                var error = await Assert.ThrowsAsync<InvalidOperationException>(() => _core.ConnectAsync(Node(answering: true), new AppSettings()));
                Assert.Contains("wintun.dll", error.Message);
                Assert.False(_core.IsConnectedOrFailover);
            }
            finally
            {
                // The original bytes are put back even on failure, so later tests find an
                // unchanged file.
                File.WriteAllBytes(wintun, original);
            }
        }

        [Fact]
        public void ProxyLeftByAnEarlierRunIsRestoredAtStart()
        {
            CoreManager.SetSystemProxy(isEnabled: true);
            Assert.Equal(1, ProxyValue("ProxyEnable"));

            // This stands in for a start after a run that left the proxy on, and it must return to
            // the disabled state set in the constructor.
            CoreManager.RecoverSystemProxyIfNeeded();
            Assert.Equal(0, ProxyValue("ProxyEnable"));
            Assert.Null(ProxyValue("ProxyServer"));
            Assert.False(File.Exists(BackupPath));
        }
    }
}
