using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace MyVpnWindows.Tests
{
    /// <summary>
    /// Runs ApiClient against the stand-in API (stubs/api-server), whose address .ci/run hands
    /// over in MYVPN_TEST_API. The settings point at it, as after a sign-in.
    /// </summary>
    public class ApiClientTests
    {
        private readonly string _api = Environment.GetEnvironmentVariable("MYVPN_TEST_API")
            ?? throw new InvalidOperationException("MYVPN_TEST_API is not set: start stubs/api-server first (see README).");

        public ApiClientTests()
        {
            // xUnit builds a new instance for each test, so every test starts from empty app data
            // and these settings.
            TestFolders.UseFreshAppData();
            // Tests that need other addresses tried save new settings first, as the built-in
            // tariff and mirror cases do.
            SettingsManager.Save(new AppSettings { ApiBaseUrl = _api });
        }

        private Task<ActivateCodeResult> RegisterAsync() =>
            ApiClient.RegisterWithPasswordAsync(_api, "user-" + Guid.NewGuid().ToString("N"), "secret");

        [Fact]
        public async Task ActivateCodeBindsDeviceAndWrongCodeShowsDetail()
        {
            var result = await ApiClient.ActivateCodeAsync(_api, " 111111 ");
            Assert.False(string.IsNullOrEmpty(result.DeviceToken));
            Assert.True(result.Subscription.IsActive);
            // Days remaining are whole days of the seconds left, and seconds pass after the expiry
            // is set. For example, 30 days less 2 seconds gives 29.
            Assert.InRange(result.Subscription.DaysRemaining, 29, 30);
            Assert.Equal(17001, result.Vless.Port);

            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => ApiClient.ActivateCodeAsync(_api, "000000"));
            Assert.Contains("не найден", error.Message);
        }

        [Fact]
        public async Task RegisterThenLoginAndWrongPasswordIsRefused()
        {
            string login = "user-" + Guid.NewGuid().ToString("N");
            var registered = await ApiClient.RegisterWithPasswordAsync(_api, login, "secret");
            // A registered account has no expiry, so no time is left: it is inactive and gets no
            // node.
            Assert.False(registered.Subscription.IsActive);
            Assert.Null(registered.Vless);

            var loggedIn = await ApiClient.LoginWithPasswordAsync(_api, login, "secret");
            Assert.Equal(registered.UserId, loggedIn.UserId);
            // Every sign-in adds a new random token for the same account.
            Assert.NotEqual(registered.DeviceToken, loggedIn.DeviceToken);

            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => ApiClient.LoginWithPasswordAsync(_api, login, "wrong"));
            Assert.Contains("Неверный", error.Message);
        }

        [Fact]
        public async Task ConfigIsFetchedRotatedAndRefusedWhenInactiveOrUnknown()
        {
            var device = await ApiClient.ActivateCodeAsync(_api, "222222");
            var config = await ApiClient.GetClientConfigAsync(_api, device.DeviceToken);
            Assert.True(config.SubscriptionActive);
            Assert.Equal("reality_sni", config.Vless.TransportType);

            var rotated = await ApiClient.GetClientConfigAsync(_api, device.DeviceToken, forceRotate: true);
            Assert.NotEqual(config.Vless.Port, rotated.Vless.Port);
            Assert.Equal("cdn_proxy", rotated.Vless.TransportType);

            var expired = await ApiClient.GetClientConfigAsync(_api, (await RegisterAsync()).DeviceToken);
            Assert.False(expired.SubscriptionActive);
            Assert.Null(expired.Vless);

            // Unlike the sign-in failures, an unknown token must surface as
            // UnauthorizedAccessException.
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => ApiClient.GetClientConfigAsync(_api, "unknown-token"));
        }

        [Fact]
        public async Task TariffsComeWithAndWithoutTokenAndBuiltInWhenNoServerAnswers()
        {
            var device = await ApiClient.ActivateCodeAsync(_api, "333333");
            var client = await ApiClient.GetTariffsAsync(_api, device.DeviceToken);
            Assert.Equal(3, client.Subscription.PlanId);
            Assert.Equal(new[] { "FREEKASSA", "USDT", "BTC" }, client.PaymentMethods);
            // The 90-day period key from the reply is read as an integer key.
            Assert.Equal("$8.80 / 799.00 Р", client.Tariffs.Single(t => t.Id == 2).PeriodFormattedPrices[90]);

            // An empty token is expected to use the public tariff list, which carries no
            // subscription.
            var pub = await ApiClient.GetTariffsAsync(_api, "");
            Assert.Null(pub.Subscription);
            Assert.Equal(3, pub.Tariffs.Count);

            // Nothing listens on port 1, and the saved settings hold no mirror, so no server
            // answers and the built-in list must be used.
            SettingsManager.Save(new AppSettings { ApiBaseUrl = "https://localhost:1" });
            var builtIn = await ApiClient.GetTariffsAsync("https://localhost:1", "");
            Assert.Equal(5, builtIn.Tariffs.Count);
            Assert.Equal(6, builtIn.PaymentMethods.Count);
        }

        [Fact]
        public async Task PaymentStaysPendingUntilPaidThenExtendsSubscription()
        {
            var device = await ApiClient.ActivateCodeAsync(_api, "444444");
            Assert.Equal(1, device.Subscription.DaysRemaining);

            var payment = await ApiClient.CreatePaymentAsync(_api, device.DeviceToken, device.UserId, 2, 30, "USDT");
            Assert.Equal("3.30", payment.AmountUsdt);
            Assert.StartsWith(_api, payment.PaymentUrl);
            Assert.Equal("pending", (await ApiClient.GetOrderStatusAsync(_api, device.DeviceToken, payment.OrderId)).Status);

            using (var http = new HttpClient())
                (await http.PostAsync(_api + "/stub/orders/" + payment.OrderId + "/pay", null)).EnsureSuccessStatusCode();

            var paid = await ApiClient.GetOrderStatusAsync(_api, device.DeviceToken, payment.OrderId);
            Assert.Equal("paid", paid.Status);
            // Paying adds the order's 30 days to the unexpired end, not to now, so the days grow
            // from 1 to 31.
            Assert.Equal(31, paid.Subscription.DaysRemaining);
            Assert.Equal(2, paid.Subscription.PlanId);
        }

        [Fact]
        public async Task UpdateSignedByAnotherKeyLeavesNothingInUpdates()
        {
            await ApiClient.CheckForUpdatesAsync(_api);
            string updates = Path.Combine(SettingsManager.AppDataFolder, "updates");
            // Either no updates folder or an empty one passes.
            Assert.True(!Directory.Exists(updates) || Directory.GetFiles(updates).Length == 0);
        }

        [Fact]
        public async Task MirrorThatDoesNotAnswerFallsThroughToTheNext()
        {
            SettingsManager.Save(new AppSettings { ApiBaseUrl = _api, ApiMirrors = { "https://localhost:1" } });
            var tariffs = await ApiClient.GetTariffsAsync("https://localhost:1", "");
            Assert.Equal(3, tariffs.Tariffs.Count);
        }
    }
}
