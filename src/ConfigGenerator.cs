using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;

namespace MyVpnWindows
{
    public static class ConfigGenerator
    {
        /// <summary>
        /// Returns exactly the text it wrote. A missing parent directory is created first, and I/O
        /// exceptions from directory creation or writing propagate to the caller.
        /// </summary>
        public static string GenerateAndSave(VlessConfig vless, AppSettings settings, bool useTun, bool directFailoverMode, string outputPath)
        {
            string json = GenerateJson(vless, settings, useTun, directFailoverMode);
            string dir = Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            // UTF8 без BOM.
            File.WriteAllText(outputPath, json, new UTF8Encoding(false));
            return json;
        }

        public static string GenerateJson(VlessConfig vless, AppSettings settings, bool useTun, bool directFailoverMode)
        {
            if (vless == null) throw new ArgumentNullException(nameof(vless));
            // A null settings acts like a freshly constructed AppSettings, so the app and domain
            // lists come from its defaults; a null vless is rejected above.
            if (settings == null) settings = new AppSettings();

            var inbounds = new List<Dictionary<string, object>>();

            // Both modes expose the mixed listener on the same port. TUN mode additionally adds
            // tun-in with a /30 interface address, which is a block of four addresses, with
            // auto_route and strict_route so system traffic is steered into it.
            if (useTun)
            {
                inbounds.Add(new Dictionary<string, object>
                {
                    ["type"] = "tun",
                    ["tag"] = "tun-in",
                    ["address"] = new[] { "172.19.0.1/30" },
                    ["auto_route"] = true,
                    ["strict_route"] = true,
                    ["stack"] = "gvisor"
                });
                inbounds.Add(new Dictionary<string, object>
                {
                    ["type"] = "mixed",
                    ["tag"] = "mixed-in",
                    ["listen"] = "127.0.0.1",
                    ["listen_port"] = 10808
                });
            }
            else
            {
                inbounds.Add(new Dictionary<string, object>
                {
                    ["type"] = "mixed",
                    ["tag"] = "mixed-in",
                    ["listen"] = "127.0.0.1",
                    ["listen_port"] = 10808
                });
            }

            // Blank or whitespace-only values fall back to defaults; for example, Flow "  "
            // becomes "xtls-rprx-vision". The flow value is used only in the Reality branch.
            var fp = string.IsNullOrWhiteSpace(vless.Fingerprint) ? "chrome" : vless.Fingerprint;
            var flow = string.IsNullOrWhiteSpace(vless.Flow) ? "xtls-rprx-vision" : vless.Flow;
            Dictionary<string, object> proxyOutbound;
            // TransportType "cdn_proxy" or "httpupgrade", in any letter case, selects HTTPUpgrade.
            // Any other value, including null, falls through to the Reality outbound.
            if (string.Equals(vless.TransportType, "cdn_proxy", StringComparison.OrdinalIgnoreCase)
                || string.Equals(vless.TransportType, "httpupgrade", StringComparison.OrdinalIgnoreCase))
            {
                // CDN-транспорт: HTTPUpgrade.
                var wsPath = string.IsNullOrWhiteSpace(vless.WsPath) ? "/ws-stream" : vless.WsPath;
                // Через CDN — без Vision/Reality.
                proxyOutbound = new Dictionary<string, object>
                {
                    ["type"] = "vless",
                    ["tag"] = "proxy",
                    ["server"] = vless.Address,
                    ["server_port"] = vless.Port,
                    ["uuid"] = vless.Uuid,
                    ["tls"] = new Dictionary<string, object>
                    {
                        ["enabled"] = true,
                        ["server_name"] = vless.Sni ?? string.Empty,
                        ["utls"] = new Dictionary<string, object> { ["enabled"] = true, ["fingerprint"] = fp }
                    },
                    ["transport"] = new Dictionary<string, object> { ["type"] = "httpupgrade", ["path"] = wsPath }
                };
            }
            else
            {
                // Null PublicKey or ShortId are emitted as empty strings rather than being
                // omitted, so the reality block always carries both keys.
                proxyOutbound = new Dictionary<string, object>
                {
                    ["type"] = "vless",
                    ["tag"] = "proxy",
                    ["server"] = vless.Address,
                    ["server_port"] = vless.Port,
                    ["uuid"] = vless.Uuid,
                    ["flow"] = flow,
                    ["tls"] = new Dictionary<string, object>
                    {
                        ["enabled"] = true,
                        ["server_name"] = vless.Sni ?? string.Empty,
                        ["utls"] = new Dictionary<string, object>
                        {
                            ["enabled"] = true,
                            ["fingerprint"] = fp
                        },
                        ["reality"] = new Dictionary<string, object>
                        {
                            ["enabled"] = true,
                            ["public_key"] = vless.PublicKey ?? string.Empty,
                            ["short_id"] = vless.ShortId ?? string.Empty
                        }
                    }
                };
            }

            // The tags "proxy" and "direct" are referenced by the route rules, route.final and the
            // DNS detours, so renaming either tag requires changing every reference.
            var outbounds = new List<Dictionary<string, object>>
            {
                proxyOutbound,
                new Dictionary<string, object>
                {
                    ["type"] = "direct",
                    ["tag"] = "direct"
                }
            };

            // Rules match in order, so the sequence matters: sniff, then DNS hijack, then the UDP
            // 443 reject, then the server and core bypasses, then the user rules.
            var routeRules = new List<Dictionary<string, object>>();

            // Sniffing runs first so that the DNS hijack can match on the sniffed protocol and the
            // user domain rules, via domain_suffix, on the sniffed hostname.
            routeRules.Add(new Dictionary<string, object> { ["action"] = "sniff" });
            // Traffic sniffed as DNS is answered by the core's own dns section instead of being
            // routed to an outbound.
            routeRules.Add(new Dictionary<string, object>
            {
                ["protocol"] = new[] { "dns" },
                ["action"] = "hijack-dns"
            });
            // Rejects all UDP to port 443 (the QUIC port) before any route rule can send it to
            // proxy or direct.
            routeRules.Add(new Dictionary<string, object>
            {
                ["network"] = new[] { "udp" },
                ["port"] = new[] { 443 },
                ["action"] = "reject"
            });

            // Traffic from processes with these executable names always leaves directly, so it
            // never re-enters the tunnel.
            routeRules.Add(new Dictionary<string, object>
            {
                ["process_name"] = new[] { "sing-box-win10.exe", "sing-box-win7.exe" },
                ["action"] = "route",
                ["outbound"] = "direct"
            });

            // Resolution happens once, at generation time. Addresses the hostname later resolves
            // to are not covered until the config is regenerated, and a failed lookup simply omits
            // this rule.
            var serverIpCidrs = ResolveServerIpCidrs(vless.Address);
            if (serverIpCidrs.Count > 0)
            {
                routeRules.Add(new Dictionary<string, object>
                {
                    ["ip_cidr"] = serverIpCidrs.ToArray(),
                    ["action"] = "route",
                    ["outbound"] = "direct"
                });
            }

            // For a hostname server, a domain rule complements the IP rule so connections the core
            // sees by name also bypass the proxy.
            if (!IPAddress.TryParse(vless.Address, out _) && !string.IsNullOrWhiteSpace(vless.Address))
            {
                // Доменное имя сервера — напрямую.
                routeRules.Add(new Dictionary<string, object>
                {
                    ["domain"] = new[] { vless.Address.Trim() },
                    ["action"] = "route",
                    ["outbound"] = "direct"
                });
            }

            // For example, "C:/Tools/app" becomes "app.exe". Duplicates are compared ignoring
            // case, so "App.EXE" after "app.exe" is dropped.
            var selectedProcessRules = (settings.SelectedApps ?? new List<string>())
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(NormalizeProcessName)
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // For example, " .Example.com" becomes "Example.com". A leading dot is removed because
            // domain_suffix already matches subdomains, and case-insensitive Distinct drops
            // repeated entries.
            var domainRules = (settings.Domains ?? new List<string>())
                .Where(d => !string.IsNullOrWhiteSpace(d))
                .Select(d => d.Trim().TrimStart('.'))
                .Where(d => !string.IsNullOrWhiteSpace(d))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Failover sends everything direct and adds no user rules. In every other mode, a
            // non-empty domain list means only those domains use the proxy and the rest go direct,
            // while an empty list sends everything through the proxy, except in TUN mode with
            // OnlySelectedApps.
            string finalOutbound;
            if (directFailoverMode)
            {
                // Аварийный режим: весь трафик уходит direct.
                finalOutbound = "direct";
            }
            else if (!useTun)
            {
                // Outside TUN mode the selected apps are not consulted at all; only the domain
                // list shapes routing.
                if (domainRules.Count > 0)
                {
                    // Выбранные домены — через VPN, остальное напрямую.
                    routeRules.Add(new Dictionary<string, object>
                    {
                        ["domain_suffix"] = domainRules.ToArray(),
                        ["action"] = "route",
                        ["outbound"] = "proxy"
                    });
                    finalOutbound = "direct";
                }
                else
                {
                    finalOutbound = "proxy";
                }
            }
            else if (settings.OnlySelectedApps)
            {
                // In this mode the final outbound is always direct. With apps ["telegram"] and no
                // domains, only telegram.exe uses the proxy; with both lists empty, nothing does.
                if (selectedProcessRules.Count > 0)
                {
                    routeRules.Add(new Dictionary<string, object>
                    {
                        ["process_name"] = selectedProcessRules.ToArray(),
                        ["action"] = "route",
                        ["outbound"] = "proxy"
                    });
                }
                if (domainRules.Count > 0)
                {
                    routeRules.Add(new Dictionary<string, object>
                    {
                        ["domain_suffix"] = domainRules.ToArray(),
                        ["action"] = "route",
                        ["outbound"] = "proxy"
                    });
                }
                finalOutbound = "direct";
            }
            else
            {
                // TUN without OnlySelectedApps behaves like the non-TUN branch, so the app list is
                // ignored here too.
                if (domainRules.Count > 0)
                {
                    // Выбранные домены — через VPN, остальное напрямую.
                    routeRules.Add(new Dictionary<string, object>
                    {
                        ["domain_suffix"] = domainRules.ToArray(),
                        ["action"] = "route",
                        ["outbound"] = "proxy"
                    });
                    finalOutbound = "direct";
                }
                else
                {
                    finalOutbound = "proxy";
                }
            }

            var dns = new Dictionary<string, object>
            {
                ["servers"] = new List<Dictionary<string, object>>
                {
                    new Dictionary<string, object>
                    {
                        ["type"] = "local",
                        ["tag"] = "dns-local",
                        ["detour"] = "direct"
                    },
                    new Dictionary<string, object>
                    {
                        ["type"] = "https",
                        ["tag"] = "dns-remote",
                        ["server"] = "1.1.1.1",
                        ["server_port"] = 443,
                        ["path"] = "/dns-query",
                        ["tls"] = new Dictionary<string, object>
                        {
                            ["enabled"] = true,
                            ["server_name"] = "cloudflare-dns.com"
                        },
                        // В аварийном режиме DNS идёт напрямую, иначе через proxy.
                        ["detour"] = directFailoverMode ? "direct" : "proxy"
                    }
                },
                ["final"] = "dns-remote"
            };

            // default_domain_resolver points at dns-local, so outbound hostnames such as the
            // server's own name are resolved without first going through the proxy.
            var route = new Dictionary<string, object>
            {
                ["auto_detect_interface"] = true,
                ["default_domain_resolver"] = "dns-local",
                ["rules"] = routeRules,
                ["final"] = finalOutbound
            };

            var config = new Dictionary<string, object>
            {
                ["log"] = new Dictionary<string, object>
                {
                    ["level"] = "info",
                    ["timestamp"] = true
                },
                ["dns"] = dns,
                ["inbounds"] = inbounds,
                ["outbounds"] = outbounds,
                ["route"] = route
            };

            // JavaScriptSerializer turns dictionaries into JSON objects and lists or arrays into
            // JSON arrays; its output is passed through SettingsManager.FormatJson before it is
            // returned.
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            return SettingsManager.FormatJson(serializer.Serialize(config));
        }

        private static string NormalizeProcessName(string value)
        {
            // Forward slashes are converted first so Path.GetFileName strips directories written
            // in either style; the ".exe" check ignores case, so "Foo.EXE" is kept as is.
            var name = Path.GetFileName(value.Trim().Replace('/', '\\'));
            if (!name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                name += ".exe";
            return name;
        }

        private static List<string> ResolveServerIpCidrs(string address)
        {
            var result = new List<string>();
            if (string.IsNullOrWhiteSpace(address)) return result;
            var host = address.Trim();

            if (IPAddress.TryParse(host, out var directIp))
            {
                // Адрес уже может быть IPv6-литералом: /32 валидно только для IPv4.
                var suffix = directIp.AddressFamily == AddressFamily.InterNetworkV6 ? "/128" : "/32";
                result.Add(directIp + suffix);
                return result;
            }

            try
            {
                // The lookup blocks the caller. Addresses of other families are skipped, repeats
                // are not added twice, and any lookup exception leaves the list empty.
                foreach (var ip in Dns.GetHostAddresses(host))
                {
                    if (ip.AddressFamily == AddressFamily.InterNetwork)
                    {
                        var cidr = ip + "/32";
                        if (!result.Contains(cidr)) result.Add(cidr);
                    }
                    else if (ip.AddressFamily == AddressFamily.InterNetworkV6)
                    {
                        var cidr = ip + "/128";
                        if (!result.Contains(cidr)) result.Add(cidr);
                    }
                }
            }
            catch
            {
            }
            return result;
        }
    }
}
