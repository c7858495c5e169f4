using System.Web.Script.Serialization;

namespace MyVpnWindows
{
    /// <summary>
    /// One VLESS node. TransportType is "reality_sni" or "cdn_proxy"; it is stored inside the
    /// settings, so every field is a plain settable property.
    /// </summary>
    public class VlessConfig
    {
        public string Address { get; set; } = string.Empty;
        public int Port { get; set; } = 443;
        public string Uuid { get; set; } = string.Empty;
        public string Flow { get; set; } = string.Empty;
        public string PublicKey { get; set; } = string.Empty;
        public string ShortId { get; set; } = string.Empty;
        public string Sni { get; set; } = string.Empty;
        public string Fingerprint { get; set; } = "chrome";
        public string Security { get; set; } = "reality";
        public string TransportType { get; set; } = "reality_sni";
        public string WsPath { get; set; } = "/ws-stream";
        public string Remark { get; set; } = string.Empty;

        /// <summary>
        /// The one line shown for the server. Derived, so it is left out of the saved settings.
        /// </summary>
        [ScriptIgnore]
        public string DisplaySummary =>
            $"{Remark} — {Address}:{Port} ({(TransportType == "cdn_proxy" ? "CDN" : "Reality")}, SNI: {Sni})";
    }
}
