using System.Collections.Generic;

namespace MyVpnWindows
{
    /// <summary>
    /// Saved per user by SettingsManager. An empty Language means the first start, when the
    /// language picker is shown.
    /// </summary>
    public class AppSettings
    {
        public string ApiBaseUrl { get; set; } = "https://api.vpn-service.example";
        public List<string> ApiMirrors { get; set; } = new List<string>();
        public string DeviceToken { get; set; } = string.Empty;
        public int UserId { get; set; }
        public string SubscriptionExpiresAt { get; set; } = string.Empty;
        public int DeviceLimit { get; set; } = 1;
        public VlessConfig CachedVless { get; set; }
        public string VlessUrl { get; set; } = string.Empty;
        public string Language { get; set; } = string.Empty;
        public bool OnlySelectedApps { get; set; }
        public List<string> SelectedApps { get; set; } = new List<string>();
        public List<string> CustomAppPaths { get; set; } = new List<string>();
        public List<string> Domains { get; set; } = new List<string>();
    }
}
