/*
 * Checks VlessParser.TryParse on link strings: how query parameters fill the config, which
 * defaults it supplies, and that a refused link gives false, a null config and a non-empty error
 * message.
 */
using Xunit;

namespace MyVpnWindows.Tests
{
    public class VlessParserTests
    {
        [Fact]
        public void RealityLinkFillsConfigWithDefaults()
        {
            // With type=tcp and security=reality the transport becomes reality_sni; flow defaults
            // to xtls-rprx-vision and, with no fp given, the fingerprint to chrome; the remark
            // after # is URL-decoded, %20 becoming a space.
            Assert.True(VlessParser.TryParse(
                "vless://3f1c@1.2.3.4:443?type=tcp&security=reality&sni=www.example.com&pbk=PUB&sid=ab12#My%20node",
                out var config, out var error));
            Assert.Null(error);
            Assert.Equal("1.2.3.4", config.Address);
            Assert.Equal("3f1c", config.Uuid);
            Assert.Equal("reality_sni", config.TransportType);
            Assert.Equal("reality", config.Security);
            Assert.Equal("xtls-rprx-vision", config.Flow);
            Assert.Equal("chrome", config.Fingerprint);
            Assert.Equal("PUB", config.PublicKey);
            Assert.Equal("ab12", config.ShortId);
            Assert.Equal("My node", config.Remark);
        }

        [Fact]
        public void CdnLinkUsesTlsWithoutFlow()
        {
            // This ws link with tls has no port, so the port defaults to 443, the transport is
            // cdn_proxy, the given flow is dropped to empty and path %2Fup decodes to /up.
            Assert.True(VlessParser.TryParse(
                "vless://u@cdn.example.com?type=ws&security=tls&sni=cdn.example.com&fp=firefox&path=%2Fup&flow=xtls-rprx-vision",
                out var config, out _));
            Assert.Equal("cdn_proxy", config.TransportType);
            Assert.Equal("tls", config.Security);
            Assert.Equal("", config.Flow);
            Assert.Equal(443, config.Port);
            Assert.Equal("/up", config.WsPath);
            Assert.Equal("firefox", config.Fingerprint);
        }

        [Theory]
        [InlineData("vmess://u@host:443")]
        [InlineData("vless://host:443")]
        public void BrokenLinkIsRefused(string link)
        {
            Assert.False(VlessParser.TryParse(link, out var config, out var error));
            Assert.Null(config);
            Assert.False(string.IsNullOrEmpty(error));
        }
    }
}
