using System;
using System.Collections.Generic;
using System.Web;

namespace MyVpnWindows
{
    /// <summary>
    /// Reads a vless://uuid@host:port?type=…&amp;security=…&amp;sni=…&amp;fp=…&amp;pbk=…&amp;sid=…&amp;flow=…&amp;path=…#remark
    /// link into a VlessConfig with the same transport mapping and defaults as the service's
    /// config.
    /// </summary>
    public static class VlessParser
    {
        public static bool TryParse(string url, out VlessConfig config, out string error)
        {
            config = null;
            error = null;
            // A null link becomes empty, so it fails the prefix check below.
            string text = url?.Trim() ?? string.Empty;
            if (!text.StartsWith("vless://", StringComparison.OrdinalIgnoreCase) ||
                !Uri.TryCreate(text, UriKind.Absolute, out Uri uri))
            {
                error = "Ссылка должна начинаться с vless://.";
                return false;
            }

            string uuid = Uri.UnescapeDataString(uri.UserInfo);
            if (string.IsNullOrWhiteSpace(uuid) || string.IsNullOrWhiteSpace(uri.Host))
            {
                error = "В ссылке нет UUID или адреса сервера.";
                return false;
            }

            // Keys missing from the query give null entries.
            var query = HttpUtility.ParseQueryString(uri.Query);
            var dict = new Dictionary<string, object>
            {
                ["address"] = uri.Host.Trim('[', ']'),
                ["port"] = uri.Port > 0 ? uri.Port : 443,
                ["uuid"] = uuid,
                ["transport_type"] = query["type"],
                ["ws_path"] = query["path"],
                ["fingerprint"] = query["fp"],
                ["flow"] = query["flow"],
                ["public_key"] = query["pbk"],
                ["short_id"] = query["sid"],
                ["sni"] = query["sni"]
            };
            config = ApiClient.ParseVlessFromDict(dict);
            string remark = Uri.UnescapeDataString(uri.Fragment.TrimStart('#'));
            if (!string.IsNullOrWhiteSpace(remark)) config.Remark = remark;
            return true;
        }
    }
}
