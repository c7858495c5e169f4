/*
 * Wraps every call the Windows client makes to its HTTP API: activation, password login and
 * registration, the VPN config, tariffs, payments, order status and update checks. Each request
 * goes through one mirror-failover loop that tries a list of HTTPS base URLs built from saved
 * settings, the caller's URL and a built-in host. Auth and config responses can carry a new mirror
 * list, which is written back to settings so later calls try it first. Replies are read with
 * JavaScriptSerializer into dictionaries and mapped to result objects by null-tolerant Get*
 * helpers. The update check downloads an installer, checks its signature and hash, and starts it
 * silently.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace MyVpnWindows
{
    /// <summary>
    /// Static and stateless apart from the shared HttpClient and the settings store that the mirror
    /// methods read and write, so every public method can be called on its own in any order.
    /// </summary>
    public static class ApiClient
    {
        // Current EXE application version name.
        // CurrentVersionCode increments on each release to allow server version comparisons.
        public const string CurrentVersionName = "1.1.1";
        public const int CurrentVersionCode = 111;

        /// <summary>
        /// One client for all API calls; its timeout is infinite because each attempt gets its own
        /// 4-second cancellation token in SendWithMirrorFallbackAsync, and a fixed client timeout
        /// would cut across that.
        /// </summary>
        private static readonly HttpClient _httpClient;

        /// <summary>
        /// Upper bound for a downloaded installer: 300 × 1024 × 1024 bytes. It is checked once
        /// against Content-Length and again while streaming, because the header may be missing or
        /// wrong.
        /// </summary>
        private const long MaxInstallerBytes = 314572800L;

        /// <summary>
        /// Runs once, before first use of any member, so the TLS setting is in place before
        /// _httpClient opens a connection.
        /// </summary>
        static ApiClient()
        {
            ConfigureTls();
            _httpClient = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        }

        // Enable TLS 1.2/1.3 explicitly for modern API routers.
        private static void ConfigureTls()
        {
            // ServicePointManager.SecurityProtocol is process-wide, so this also affects any other
            // HTTP code in the same process.
            try
            {
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            }
            catch (NotSupportedException)
            {
                // The runtime or OS rejected the combined TLS 1.2 | 1.3 value; fall back to TLS
                // 1.2 alone rather than leave the default protocol set.
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            }
            catch (ArgumentException)
            {
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            }
        }

        private static List<string> GetCandidateBaseUrls(string primaryBaseUrl)
        {
            var result = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            void AddCandidate(string raw)
            {
                if (string.IsNullOrWhiteSpace(raw)) return;
                string candidate = raw.Trim().TrimEnd('/');
                // HTTPS-only: refuse http:// mirrors to prevent API credential interception on public networks.
                if (!candidate.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return;
                if (!string.IsNullOrEmpty(candidate) && seen.Add(candidate))
                {
                    result.Add(candidate);
                }
            }

            // A failure to read settings is swallowed; the list then holds only primaryBaseUrl (if
            // it is HTTPS) and the built-in host.
            try
            {
                var s = SettingsManager.Load();
                if (s?.ApiMirrors != null)
                {
                    foreach (var m in s.ApiMirrors)
                    {
                        AddCandidate(m);
                    }
                }
                // Added after the saved mirrors, so it is only tried first when no mirrors are
                // saved or it is itself the first saved mirror.
                AddCandidate(s?.ApiBaseUrl);
            }
            catch { }

            AddCandidate(primaryBaseUrl);
            // Last resort, always present, so requests can still reach the built-in host when
            // settings are empty and the caller passes a non-HTTPS or empty URL.
            AddCandidate("https://api.vpn-service.example");
            return result;
        }

        /// <summary>
        /// Changes the caller's list in place: the built-in host may be inserted at index 0 and
        /// non-HTTPS entries removed. ParseAuthResponse and GetClientConfigAsync store this same
        /// list as ApiMirrors, so their results hold the filtered list.
        /// </summary>
        private static void PersistMirrorsIfAny(List<string> mirrors)
        {
            // An empty or missing api_mirrors field leaves the saved mirrors as they are, so a
            // reply without the field never wipes the list.
            if (mirrors == null || mirrors.Count == 0) return;
            try
            {
                var s = SettingsManager.Load();
                if (s != null)
                {
                    // Make sure the built-in primary API host is always among the stored mirrors.
                    if (!mirrors.Contains("https://api.vpn-service.example")) mirrors.Insert(0, "https://api.vpn-service.example");
                    mirrors.RemoveAll(m => m == null || !m.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
                    s.ApiMirrors = mirrors;
                    if (!string.IsNullOrWhiteSpace(mirrors[0])) s.ApiBaseUrl = mirrors[0];
                    SettingsManager.Save(s);
                }
            }
            catch { }
        }

        // 4-second per-mirror timeout; gateway errors (502 and above) fail over to the next mirror.
        private static async Task<(HttpResponseMessage Response, string ResponseText, string UsedBaseUrl)> SendWithMirrorFallbackAsync(
            string primaryBaseUrl,
            Func<string, HttpRequestMessage> requestFactory)
        {
            // Computed once per call, so a mirror list saved during this request takes effect only
            // from the next call.
            var candidates = GetCandidateBaseUrls(primaryBaseUrl);
            // Holds the error from the most recent failed attempt; it is the inner exception if no
            // mirror answers usably.
            Exception lastException = null;

            foreach (var baseUrl in candidates)
            {
                // SendAsync with the default completion option buffers the whole body, so this
                // 4-second limit covers headers and body together; the ReadAsStringAsync that
                // follows reads from memory.
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(4)))
                {
                    // A new request per mirror is required because an HttpRequestMessage cannot be
                    // sent twice; this is why callers pass a factory rather than a request.
                    using (var request = requestFactory(baseUrl))
                    {
                        try
                        {
                            var response = await _httpClient.SendAsync(request, cts.Token).ConfigureAwait(false);
                            // The body is read before the status check so error replies still
                            // carry their JSON "detail" to the caller.
                            var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                            // If backend reports 502 or above, fail over to the next available server mirror.
                            if ((int)response.StatusCode >= 502 && candidates.Count > 1)
                            {
                                // Skipped responses are disposed here because only the returned
                                // one is disposed by the caller. With two or more candidates this
                                // also applies to the last mirror, so a 502+ from it ends in the
                                // exception below rather than a response.
                                response.Dispose();
                                continue;
                            }

                            // The caller owns and must dispose the response. UsedBaseUrl lets
                            // follow-up requests start from a host that answered.
                            return (response, text, baseUrl);
                        }
                        catch (Exception ex)
                        {
                            // Timeouts, DNS and TLS failures all land here and move on to the next
                            // mirror; only the last one is kept.
                            lastException = ex;
                            continue;
                        }
                    }
                }
            }

            // Reached when every mirror threw or returned 502+. The inner exception is the last
            // network error, or null if the last attempts were 502+ responses.
            throw new InvalidOperationException("Не удалось связаться ни с одним зеркалом сервера API. Проверьте подключение к интернету.", lastException);
        }

        /// <summary>
        /// Shared by activation, login and registration, since all three answer in the same format.
        /// It saves any new mirrors as a side effect before building the result.
        /// </summary>
        private static ActivateCodeResult ParseAuthResponse(string responseText)
        {
            var js = new JavaScriptSerializer();
            // Any JSON that does not map to an object ends as null or an exception; both stop the
            // method before any settings are changed.
            var root = js.Deserialize<Dictionary<string, object>>(responseText);
            if (root == null)
            {
                throw new InvalidOperationException("Пустой ответ от сервера при авторизации.");
            }

            var mirrors = GetStringList(root, "api_mirrors");
            // Runs before the other fields are read, so mirrors are saved even if a later step
            // throws.
            PersistMirrorsIfAny(mirrors);

            var subDict = GetDict(root, "subscription");
            var subInfo = ParseSubscriptionFromDict(subDict);

            // DeviceLimit comes from the top-level device_limit, then from the subscription block,
            // then 1. A missing vless block leaves Vless null.
            var result = new ActivateCodeResult
            {
                UserId = GetInt(root, "user_id"),
                DeviceToken = GetString(root, "device_token"),
                SubscriptionExpiresAt = GetString(root, "subscription_expires_at"),
                DeviceLimit = GetInt(root, "device_limit", subInfo != null ? subInfo.DeviceLimit : 1),
                Subscription = subInfo,
                ApiMirrors = mirrors,
                Vless = ParseVlessFromDict(GetDict(root, "vless"))
            };
            return result;
        }

        /// <summary>
        /// Sends the trimmed code with this machine's hardware id and model; on success returns the
        /// parsed session. Non-2xx statuses throw InvalidOperationException with the server's
        /// "detail" text when present, and unreachable mirrors throw from
        /// SendWithMirrorFallbackAsync.
        /// </summary>
        public static async Task<ActivateCodeResult> ActivateCodeAsync(string apiBaseUrl, string code)
        {
            if (string.IsNullOrWhiteSpace(code))
            {
                throw new ArgumentException("Введите 6-значный код активации.", nameof(code));
            }

            // Only emptiness is checked on the client; length and format of the code are left to
            // the server.
            var devicePayload = new Dictionary<string, object>
            {
                ["code"] = code.Trim(),
                ["hwid"] = HardwareId.GetHardwareId(),
                ["platform"] = "windows",
                ["device_name"] = HardwareId.GetDeviceModel(),
                ["app_version"] = CurrentVersionName
            };

            // Serialized once outside the factory, so every mirror attempt sends an identical
            // body.
            var js = new JavaScriptSerializer();
            string jsonBody = js.Serialize(devicePayload);

            var fallback = await SendWithMirrorFallbackAsync(apiBaseUrl, (baseUrl) =>
            {
                var request = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/api/v1/auth/activate-code")
                {
                    Content = new StringContent(jsonBody, Encoding.UTF8, "application/json")
                };
                return request;
            }).ConfigureAwait(false);

            // Disposes the response on every path, including when the status check or parsing
            // throws.
            using (fallback.Response)
            {
                if (!fallback.Response.IsSuccessStatusCode)
                {
                    // Falls back to a message with the numeric status when the body has no
                    // "detail", e.g. a 404 HTML page gives the status-code text.
                    var errDetail = TryExtractErrorDetail(fallback.ResponseText);
                    throw new InvalidOperationException(errDetail ?? $"Ошибка сервера ({(int)fallback.Response.StatusCode})");
                }
                return ParseAuthResponse(fallback.ResponseText);
            }
        }

        /// <summary>
        /// Same flow as ActivateCodeAsync but against the login endpoint with the user's
        /// credentials.
        /// </summary>
        public static async Task<ActivateCodeResult> LoginWithPasswordAsync(string apiBaseUrl, string loginOrEmail, string password)
        {
            if (string.IsNullOrWhiteSpace(loginOrEmail) || string.IsNullOrWhiteSpace(password))
            {
                throw new ArgumentException("Введите логин (или E-mail) и пароль.");
            }

            // The one input is sent as both "login" and "email" so the server can match it against
            // either field.
            var payload = new Dictionary<string, object>
            {
                ["login"] = loginOrEmail.Trim(),
                ["email"] = loginOrEmail.Trim(),
                ["password"] = password,
                ["hwid"] = HardwareId.GetHardwareId(),
                ["platform"] = "windows",
                ["device_name"] = HardwareId.GetDeviceModel(),
                ["app_version"] = CurrentVersionName
            };

            var js = new JavaScriptSerializer();
            string jsonBody = js.Serialize(payload);

            var fallback = await SendWithMirrorFallbackAsync(apiBaseUrl, (baseUrl) =>
            {
                var request = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/api/v1/auth/login")
                {
                    Content = new StringContent(jsonBody, Encoding.UTF8, "application/json")
                };
                return request;
            }).ConfigureAwait(false);

            using (fallback.Response)
            {
                if (!fallback.Response.IsSuccessStatusCode)
                {
                    var errDetail = TryExtractErrorDetail(fallback.ResponseText);
                    throw new InvalidOperationException(errDetail ?? $"Ошибка входа ({(int)fallback.Response.StatusCode})");
                }
                return ParseAuthResponse(fallback.ResponseText);
            }
        }

        /// <summary>
        /// Same request shape as LoginWithPasswordAsync, sent to the register endpoint; a
        /// successful registration returns a full session just as a login does.
        /// </summary>
        public static async Task<ActivateCodeResult> RegisterWithPasswordAsync(string apiBaseUrl, string loginOrEmail, string password)
        {
            if (string.IsNullOrWhiteSpace(loginOrEmail) || string.IsNullOrWhiteSpace(password))
            {
                throw new ArgumentException("Введите логин (или E-mail) и пароль для регистрации.");
            }

            var payload = new Dictionary<string, object>
            {
                ["login"] = loginOrEmail.Trim(),
                ["email"] = loginOrEmail.Trim(),
                ["password"] = password,
                ["hwid"] = HardwareId.GetHardwareId(),
                ["platform"] = "windows",
                ["device_name"] = HardwareId.GetDeviceModel(),
                ["app_version"] = CurrentVersionName
            };

            var js = new JavaScriptSerializer();
            string jsonBody = js.Serialize(payload);

            var fallback = await SendWithMirrorFallbackAsync(apiBaseUrl, (baseUrl) =>
            {
                var request = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/api/v1/auth/register")
                {
                    Content = new StringContent(jsonBody, Encoding.UTF8, "application/json")
                };
                return request;
            }).ConfigureAwait(false);

            using (fallback.Response)
            {
                if (!fallback.Response.IsSuccessStatusCode)
                {
                    var errDetail = TryExtractErrorDetail(fallback.ResponseText);
                    throw new InvalidOperationException(errDetail ?? $"Ошибка регистрации ({(int)fallback.Response.StatusCode})");
                }
                return ParseAuthResponse(fallback.ResponseText);
            }
        }

        /// <summary>
        /// Fetches the device's VPN configuration and subscription state using the device token as
        /// a bearer credential. A 402 gives an inactive result instead of an error, 401 or 403
        /// throw UnauthorizedAccessException, and other failures throw InvalidOperationException,
        /// so callers can tell an expired subscription from a revoked device.
        /// </summary>
        public static async Task<ClientConfigResult> GetClientConfigAsync(string apiBaseUrl, string deviceToken, bool forceRotate = false)
        {
            if (string.IsNullOrWhiteSpace(deviceToken))
            {
                throw new ArgumentException("DeviceToken не задан.", nameof(deviceToken));
            }

            // Sent as a lowercase literal in the query string, e.g. force_rotate=true.
            string rotateParam = forceRotate ? "true" : "false";
            var fallback = await SendWithMirrorFallbackAsync(apiBaseUrl, (baseUrl) =>
            {
                var request = new HttpRequestMessage(HttpMethod.Get, baseUrl + "/api/v1/client/config?force_rotate=" + rotateParam)
                {
                    Headers = { Authorization = new AuthenticationHeaderValue("Bearer", deviceToken.Trim()) }
                };
                return request;
            }).ConfigureAwait(false);

            using (fallback.Response)
            {
                // Payment required: the reply body is not parsed, and the result has a null Vless
                // and an "expired" warning so the client can show renewal rather than connect.
                if (fallback.Response.StatusCode == HttpStatusCode.PaymentRequired)
                {
                    return new ClientConfigResult
                    {
                        SubscriptionActive = false,
                        SubscriptionExpiresAt = string.Empty,
                        Subscription = new SubscriptionInfo { IsActive = false, WarningLevel = "expired" },
                        Vless = null
                    };
                }

                // Mapped to a distinct exception type so callers can treat these as a lost session
                // rather than a network problem.
                if (fallback.Response.StatusCode == HttpStatusCode.Unauthorized || fallback.Response.StatusCode == HttpStatusCode.Forbidden)
                {
                    var errDetail = TryExtractErrorDetail(fallback.ResponseText);
                    throw new UnauthorizedAccessException(errDetail ?? "Устройство отвязано или заблокировано.");
                }

                if (!fallback.Response.IsSuccessStatusCode)
                {
                    var errDetail = TryExtractErrorDetail(fallback.ResponseText);
                    throw new InvalidOperationException(errDetail ?? $"Ошибка получения конфигурации ({(int)fallback.Response.StatusCode})");
                }

                var js = new JavaScriptSerializer();
                var root = js.Deserialize<Dictionary<string, object>>(fallback.ResponseText);
                if (root == null)
                {
                    throw new InvalidOperationException("Пустой ответ от сервера конфигурации.");
                }

                var mirrors = GetStringList(root, "api_mirrors");
                PersistMirrorsIfAny(mirrors);

                var subDict = GetDict(root, "subscription");
                var subInfo = ParseSubscriptionFromDict(subDict);

                // Top-level fields win over the subscription block: subscription_active falls back
                // to subInfo.IsActive, then true; has_dedicated_ip falls back to subInfo's flag,
                // then false.
                var result = new ClientConfigResult
                {
                    UserId = GetInt(root, "user_id"),
                    SubscriptionActive = GetBool(root, "subscription_active", subInfo != null ? subInfo.IsActive : true),
                    SubscriptionExpiresAt = GetString(root, "subscription_expires_at"),
                    DeviceLimit = GetInt(root, "device_limit", subInfo != null ? subInfo.DeviceLimit : 1),
                    HasDedicatedIp = GetBool(root, "has_dedicated_ip", subInfo != null && subInfo.HasDedicatedIp),
                    Subscription = subInfo,
                    ApiMirrors = mirrors,
                    Vless = ParseVlessFromDict(GetDict(root, "vless"))
                };
                return result;
            }
        }

        /// <summary>
        /// Never throws. Any network or parse failure, or an empty list, yields the fallback
        /// tariffs, so the purchase screen always has plans.
        /// </summary>
        public static async Task<ClientTariffsResult> GetTariffsAsync(string apiBaseUrl, string deviceToken)
        {
            var result = new ClientTariffsResult();
            var serializer = new JavaScriptSerializer();
            try
            {
                var fallback = await SendWithMirrorFallbackAsync(apiBaseUrl, (baseUrl) =>
                {
                    // With a token it asks the client endpoint, which can also return the current
                    // subscription; without one it uses the public tariff list.
                    if (!string.IsNullOrWhiteSpace(deviceToken))
                    {
                        return new HttpRequestMessage(HttpMethod.Get, baseUrl + "/api/v1/client/tariffs")
                        {
                            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", deviceToken.Trim()) }
                        };
                    }
                    else
                    {
                        return new HttpRequestMessage(HttpMethod.Get, baseUrl + "/api/v1/public/tariffs");
                    }
                }).ConfigureAwait(false);

                using (fallback.Response)
                {
                    if (fallback.Response.IsSuccessStatusCode)
                    {
                        // DeserializeObject accepts either shape the server may send: an object
                        // with "tariffs" (plus optional subscription and payment methods) or a
                        // bare array of tariff objects.
                        var root = serializer.DeserializeObject(fallback.ResponseText);
                        var dict = root as Dictionary<string, object>;
                        if (dict != null)
                        {
                            result.Subscription = ParseSubscriptionFromDict(GetDict(dict, "subscription"));
                            var pm = GetStringList(dict, "payment_methods");
                            // Replaced only when the server lists at least one method, so an empty
                            // array keeps whatever the result already held.
                            if (pm.Count > 0)
                            {
                                result.PaymentMethods = pm;
                            }

                            object tariffsObj;
                            // Entries that are not JSON objects are skipped rather than failing
                            // the whole list.
                            if (dict.TryGetValue("tariffs", out tariffsObj))
                            {
                                var tariffsList = tariffsObj as IEnumerable;
                                if (tariffsList != null)
                                {
                                    foreach (var t in tariffsList)
                                    {
                                        var tDict = t as Dictionary<string, object>;
                                        if (tDict != null)
                                        {
                                            result.Tariffs.Add(ParseTariffOption(tDict));
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Bare-array reply: each object element is parsed as a tariff.
                            var list = root as IEnumerable;
                            if (list != null)
                            {
                                foreach (var t in list)
                                {
                                    var tDict = t as Dictionary<string, object>;
                                    if (tDict != null)
                                    {
                                        result.Tariffs.Add(ParseTariffOption(tDict));
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception) { }

            // Also covers a reply that parsed but held no usable tariffs. The Subscription set
            // above is kept even then.
            if (result.Tariffs.Count == 0)
            {
                result.Tariffs = GetFallbackTariffs();
            }
            return result;
        }

        /// <summary>
        /// Missing fields take defaults: id 1, device_limit 3, not dedicated. Prices are read from
        /// the base_price_* keys first and from price_* only if those are blank.
        /// </summary>
        private static TariffPlanOption ParseTariffOption(Dictionary<string, object> tDict)
        {
            var opt = new TariffPlanOption
            {
                Id = GetInt(tDict, "id", 1),
                Code = GetString(tDict, "code"),
                Name = GetString(tDict, "name"),
                DeviceLimit = GetInt(tDict, "device_limit", 3),
                IsDedicatedIp = GetBool(tDict, "is_dedicated_ip", false),
                BasePriceRub = GetString(tDict, "base_price_rub"),
                BasePriceUsdt = GetString(tDict, "base_price_usdt"),
                PriceFormatted = GetString(tDict, "price_formatted")
            };
            if (string.IsNullOrWhiteSpace(opt.BasePriceRub))
            {
                opt.BasePriceRub = GetString(tDict, "price_rub");
            }
            if (string.IsNullOrWhiteSpace(opt.BasePriceUsdt))
            {
                opt.BasePriceUsdt = GetString(tDict, "price_usdt");
            }

            // Keys are day counts as strings. Example: {"30": {"price_formatted": "X"}} stores "X"
            // under 30; a key like "month" fails int.TryParse and is skipped.
            var periodPrices = GetDict(tDict, "period_prices");
            if (periodPrices != null)
            {
                foreach (var kvp in periodPrices)
                {
                    int days;
                    if (int.TryParse(kvp.Key, out days))
                    {
                        var pDict = kvp.Value as Dictionary<string, object>;
                        if (pDict != null)
                        {
                            // The indexer overwrites, so keys such as "30" and "030" that parse to
                            // the same number leave only the last one read.
                            opt.PeriodFormattedPrices[days] = GetString(pDict, "price_formatted");
                        }
                    }
                }
            }
            return opt;
        }

        /// <summary>
        /// Hard-coded plans shown when the server cannot be reached or returns none; IDs 1–5 are
        /// sent back as plan_id by CreatePaymentAsync.
        /// </summary>
        private static List<TariffPlanOption> GetFallbackTariffs()
        {
            return new List<TariffPlanOption>
            {
                new TariffPlanOption { Id=1, Code="1m_1dev", Name="1 устройство", DeviceLimit=1, IsDedicatedIp=false, PriceFormatted="$2.20 / 199 Р" },
                new TariffPlanOption { Id=2, Code="1m_3dev", Name="3 устройства", DeviceLimit=3, IsDedicatedIp=false, PriceFormatted="$3.30 / 299 Р" },
                new TariffPlanOption { Id=3, Code="1m_5dev", Name="5 устройств", DeviceLimit=5, IsDedicatedIp=false, PriceFormatted="$4.90 / 449 Р" },
                new TariffPlanOption { Id=4, Code="1m_10dev", Name="10 устройств", DeviceLimit=10, IsDedicatedIp=false, PriceFormatted="$7.90 / 749 Р" },
                new TariffPlanOption { Id=5, Code="1m_3dev_dedic", Name="3 устройства + Выделенный канал (IP)", DeviceLimit=3, IsDedicatedIp=true, PriceFormatted="$8.90 / 799 Р" }
            };
        }

        /// <summary>
        /// Creates an invoice for a plan and duration and returns its order id and payment URL. A
        /// 404 with a device token retries once on the client checkout endpoint; any other non-2xx
        /// status throws InvalidOperationException.
        /// </summary>
        public static async Task<CreatePaymentResult> CreatePaymentAsync(string apiBaseUrl, string deviceToken, int userId, int planId, int durationDays, string provider)
        {
            var serializer = new JavaScriptSerializer();
            // The provider is sent under both "provider" and "payment_method" so either key the
            // server reads finds it.
            var payload = new Dictionary<string, object>
            {
                ["user_id"] = userId,
                ["plan_id"] = planId,
                ["duration_days"] = durationDays,
                ["provider"] = provider,
                ["payment_method"] = provider,
                ["source"] = "windows"
            };
            string jsonCreate = serializer.Serialize(payload);

            // The token is optional here: without it the request goes unauthenticated and the 404
            // retry below is skipped.
            var fallback = await SendWithMirrorFallbackAsync(apiBaseUrl, (baseUrl) =>
            {
                var request = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/api/v1/payments/create");
                if (!string.IsNullOrWhiteSpace(deviceToken))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", deviceToken.Trim());
                }
                request.Content = new StringContent(jsonCreate, Encoding.UTF8, "application/json");
                return request;
            }).ConfigureAwait(false);

            using (fallback.Response)
            {
                // 404 from payments/create with a token means the checkout route is tried with the
                // same JSON body.
                if (fallback.Response.StatusCode == HttpStatusCode.NotFound && !string.IsNullOrWhiteSpace(deviceToken))
                {
                    // UsedBaseUrl is passed as the primary URL, which only adds it to the
                    // candidate list; saved mirrors are still tried ahead of it.
                    var fallback2 = await SendWithMirrorFallbackAsync(fallback.UsedBaseUrl, (baseUrl) =>
                    {
                        var request = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/api/v1/client/checkout")
                        {
                            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", deviceToken.Trim()) },
                            Content = new StringContent(jsonCreate, Encoding.UTF8, "application/json")
                        };
                        return request;
                    }).ConfigureAwait(false);

                    using (fallback2.Response)
                    {
                        if (!fallback2.Response.IsSuccessStatusCode)
                        {
                            var errDetail = TryExtractErrorDetail(fallback2.ResponseText);
                            throw new InvalidOperationException(errDetail ?? $"Ошибка создания счета ({(int)fallback2.Response.StatusCode})");
                        }
                        return ParsePaymentCreateResponse(fallback2.ResponseText);
                    }
                }

                // Also reached for a 404 without a token, which ends up here as an error with
                // status 404.
                if (!fallback.Response.IsSuccessStatusCode)
                {
                    var errDetail = TryExtractErrorDetail(fallback.ResponseText);
                    throw new InvalidOperationException(errDetail ?? $"Ошибка создания счета ({(int)fallback.Response.StatusCode})");
                }
                return ParsePaymentCreateResponse(fallback.ResponseText);
            }
        }

        /// <summary>
        /// Parses an invoice reply. If payment_url is blank, direct_gateway_url is used in its
        /// place, so PaymentUrl is blank only when both are.
        /// </summary>
        private static CreatePaymentResult ParsePaymentCreateResponse(string jsonText)
        {
            var js = new JavaScriptSerializer();
            var root = js.Deserialize<Dictionary<string, object>>(jsonText);
            if (root == null)
            {
                throw new InvalidOperationException("Пустой ответ от сервера при создании платежа.");
            }
            string pUrl = GetString(root, "payment_url");
            string dGwUrl = GetString(root, "direct_gateway_url");
            if (string.IsNullOrWhiteSpace(pUrl))
            {
                pUrl = dGwUrl;
            }
            var result = new CreatePaymentResult
            {
                OrderId = GetString(root, "order_id"),
                PaymentUrl = pUrl,
                DirectGatewayUrl = dGwUrl,
                AmountRub = GetString(root, "amount_rub"),
                AmountUsdt = GetString(root, "amount_usdt")
            };
            return result;
        }

        /// <summary>
        /// Polls one order. Unlike the other calls, an error status never throws: it gives Status
        /// "pending", so a polling loop just keeps waiting. Only an unreachable API (all mirrors
        /// failing) throws.
        /// </summary>
        public static async Task<OrderStatusResult> GetOrderStatusAsync(string apiBaseUrl, string deviceToken, string orderId)
        {
            if (string.IsNullOrWhiteSpace(orderId))
            {
                throw new ArgumentException("OrderId пуст.", nameof(orderId));
            }

            // The order id is trimmed and inserted as a path segment, e.g. "abc" gives
            // /api/v1/orders/abc/status.
            var fallback = await SendWithMirrorFallbackAsync(apiBaseUrl, (baseUrl) =>
            {
                var request = new HttpRequestMessage(HttpMethod.Get, baseUrl + "/api/v1/orders/" + orderId.Trim() + "/status");
                if (!string.IsNullOrWhiteSpace(deviceToken))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", deviceToken.Trim());
                }
                return request;
            }).ConfigureAwait(false);

            using (fallback.Response)
            {
                // As in CreatePaymentAsync, a 404 with a token falls back to the client payments
                // route.
                if (fallback.Response.StatusCode == HttpStatusCode.NotFound && !string.IsNullOrWhiteSpace(deviceToken))
                {
                    var fallback2 = await SendWithMirrorFallbackAsync(fallback.UsedBaseUrl, (baseUrl) =>
                    {
                        return new HttpRequestMessage(HttpMethod.Get, baseUrl + "/api/v1/client/payments/" + orderId.Trim() + "/status")
                        {
                            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", deviceToken.Trim()) }
                        };
                    }).ConfigureAwait(false);

                    using (fallback2.Response)
                    {
                        // Any failure on the fallback route is also reported as pending.
                        if (!fallback2.Response.IsSuccessStatusCode)
                        {
                            return new OrderStatusResult { OrderId = orderId, Status = "pending" };
                        }
                        return ParseOrderStatusResponse(fallback2.ResponseText, orderId);
                    }
                }

                if (!fallback.Response.IsSuccessStatusCode)
                {
                    return new OrderStatusResult { OrderId = orderId, Status = "pending" };
                }

                return ParseOrderStatusResponse(fallback.ResponseText, orderId);
            }
        }

        /// <summary>
        /// fallbackOrderId is used only when the body is not a JSON object; a parsed body without
        /// order_id gives an empty OrderId.
        /// </summary>
        private static OrderStatusResult ParseOrderStatusResponse(string jsonText, string fallbackOrderId)
        {
            var js = new JavaScriptSerializer();
            var root = js.Deserialize<Dictionary<string, object>>(jsonText);
            if (root == null)
            {
                return new OrderStatusResult { OrderId = fallbackOrderId, Status = "pending" };
            }

            // Status is lowercased so callers compare against lowercase values; a missing status
            // gives an empty string, which ToLowerInvariant handles without error.
            var result = new OrderStatusResult
            {
                OrderId = GetString(root, "order_id"),
                Status = GetString(root, "status").ToLowerInvariant(),
                SubscriptionExpiresAt = GetString(root, "subscription_expires_at"),
                Subscription = ParseSubscriptionFromDict(GetDict(root, "subscription"))
            };
            return result;
        }

        /// <summary>
        /// Maps the subscription block shared by auth, config, tariffs and order replies. Missing
        /// fields default to active, device limit 1, one device in use and no dedicated IP; the
        /// remaining counters default to 0.
        /// </summary>
        private static SubscriptionInfo ParseSubscriptionFromDict(Dictionary<string, object> dict)
        {
            // Returning null rather than an empty object lets callers fall back to their own
            // top-level fields.
            if (dict == null) return null;
            return new SubscriptionInfo
            {
                ExpiresAt = GetString(dict, "expires_at"),
                IsActive = GetBool(dict, "is_active", true),
                SecondsRemaining = GetInt(dict, "seconds_remaining"),
                DaysRemaining = GetInt(dict, "days_remaining"),
                HoursRemaining = GetInt(dict, "hours_remaining"),
                WarningLevel = GetString(dict, "warning_level"),
                PlanId = GetInt(dict, "plan_id"),
                PlanTitle = GetString(dict, "plan_title"),
                DeviceLimit = GetInt(dict, "device_limit", 1),
                DevicesUsed = GetInt(dict, "devices_used", 1),
                HasDedicatedIp = GetBool(dict, "has_dedicated_ip", false),
                DedicatedIp = GetString(dict, "dedicated_ip")
            };
        }
        /// <summary>
        /// Runs the whole update path: ask the server, check the signed metadata, download from the
        /// listed URLs, check the file's hash and signature again, check Authenticode, and start
        /// the installer silently. Every failure returns or is swallowed, so callers never see an
        /// exception and cannot tell "no update" from "check failed".
        /// </summary>
        public static async Task CheckForUpdatesAsync(string apiBaseUrl)
        {
            try
            {
                // Do not auto-download anything if the release public key is not configured:
                // without a signature check we could be tricked into running a malicious installer.
                if (!ReleaseVerifier.IsPublicKeyConfigured)
                {
                    // Returns before any network traffic, so an unconfigured key also means no
                    // update request at all.
                    return;
                }

                // The current version code is sent so the server can decide whether anything newer
                // exists.
                var fallback = await SendWithMirrorFallbackAsync(apiBaseUrl, (baseUrl) =>
                    new HttpRequestMessage(HttpMethod.Get, $"{baseUrl}/api/v1/updates/check?platform=windows&version_code={CurrentVersionCode}")
                ).ConfigureAwait(false);
                using (fallback.Response)
                {
                    if (!fallback.Response.IsSuccessStatusCode) return;

                    var js = new JavaScriptSerializer();
                    var upd = js.Deserialize<Dictionary<string, object>>(fallback.ResponseText);
                    if (upd == null) return;

                    // A missing or non-boolean update_available counts as false.
                    bool updateAvailable = GetBool(upd, "update_available");
                    if (!updateAvailable) return;

                    var platform = GetString(upd, "platform");
                    if (string.IsNullOrWhiteSpace(platform)) platform = "windows";

                    // A missing or unparsable version code becomes 0, which the check below
                    // rejects as not newer.
                    int releaseVersionCode = GetInt(upd, "version_code");
                    var claimedSha256 = GetString(upd, "sha256_checksum").Trim().ToLowerInvariant();
                    // Blank values become empty strings after Trim, so the empty checks below
                    // catch missing fields without null handling.
                    var signature = GetString(upd, "signature").Trim();

                    // No claimed hash or signature -> cannot verify, never install / start it silently.
                    if (releaseVersionCode <= CurrentVersionCode || string.IsNullOrEmpty(signature) ||
                        string.IsNullOrEmpty(claimedSha256))
                    {
                        return;
                    }

                    // 1) The metadata itself must be signed by our release key and not tampered.
                    if (!ReleaseVerifier.VerifySignature(platform, releaseVersionCode, claimedSha256, signature))
                    {
                        return;
                    }

                    // download_urls is the mirror list; download_url, if set and not already in
                    // the list, is tried first.
                    var urls = GetStringList(upd, "download_urls");
                    var primary = GetString(upd, "download_url");
                    if (!string.IsNullOrWhiteSpace(primary) && !urls.Contains(primary))
                    {
                        urls.Insert(0, primary);
                    }
                    // A valid signed update with no URLs ends here without any file work.
                    if (urls.Count == 0) return;

                    // Unique installer file name so a concurrent update check cannot overwrite our file.
                    var updDir = Path.Combine(SettingsManager.AppDataFolder, "updates");
                    // Created on every run; CreateDirectory does nothing if the folder already
                    // exists.
                    Directory.CreateDirectory(updDir);
                    // Deletes leftovers from earlier runs before writing a new file, so the folder
                    // does not grow with each update.
                    CleanupOldInstallers(updDir);
                    // The GUID gives each run its own path; the name keeps the GaltetraSetup_*.exe
                    // pattern that CleanupOldInstallers matches.
                    string installerPath = Path.Combine(updDir, "GaltetraSetup_" + Guid.NewGuid().ToString("N") + ".exe");
                    // Non-null only while a downloaded file has passed the hash and signature
                    // checks; the code after the loop relies on this to tell success from failure.
                    FileStream lockedInstaller = null;

                    try
                    {
                        // Download timeout 5 minutes; one attempt per mirror URL.
                        using (var downloadClient = new HttpClient { Timeout = TimeSpan.FromMinutes(5) })
                        {
                            // URLs are tried in order and the loop stops at the first file that
                            // passes verification. Every attempt writes to the same path, and
                            // FileMode.Create truncates what a failed attempt left.
                            foreach (var fileUrl in urls)
                            {
                                if (string.IsNullOrWhiteSpace(fileUrl)) continue;

                                string resolvedUrl = fileUrl.Trim();
                                // A server-relative path such as "/files/setup.exe" is resolved
                                // against the mirror that answered the update check.
                                if (resolvedUrl.StartsWith("/"))
                                {
                                    resolvedUrl = fallback.UsedBaseUrl + resolvedUrl;
                                }

                                if (!resolvedUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) continue;

                                try
                                {
                                    // Stream to disk with a hard size cap.
                                    using (var fileResp = await downloadClient.GetAsync(resolvedUrl, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                                    {
                                        if (!fileResp.IsSuccessStatusCode) continue;

                                        // ResponseHeadersRead keeps the body unbuffered, so the
                                        // declared length can reject an oversize file before any
                                        // bytes are read.
                                        long? contentLength = fileResp.Content.Headers.ContentLength;
                                        // Declared too large: move to the next URL without
                                        // creating the file.
                                        if (contentLength.HasValue && contentLength.Value > MaxInstallerBytes) continue;

                                        using (var netStream = await fileResp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                                        using (var fs = new FileStream(installerPath, FileMode.Create, FileAccess.Write, FileShare.None))
                                        {
                                            // Throwing here routes to the catch below, which
                                            // deletes the partly written file before the next URL.
                                            if (!await CopyLimitedAsync(netStream, fs, MaxInstallerBytes).ConfigureAwait(false))
                                            {
                                                throw new InvalidDataException("installer too large");
                                            }
                                        }
                                    }

                                    // 2) EXE checksum must match the hash covered by the release signature.
                                    // The lock is held continuously from verification to process start, so the installer
                                    // cannot be modified by another local process between "Verify" and "Execute".
                                    lockedInstaller = new FileStream(installerPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                                    // Hashes the file through the same locked handle that stays
                                    // open until the installer starts, so the bytes checked are
                                    // the bytes later run.
                                    string downloadedHash = ComputeStreamSha256(lockedInstaller);
                                    // Two checks: the computed hash must equal the hash the signed
                                    // metadata claimed, and the signature is verified again over
                                    // the computed hash.
                                    if (!string.Equals(downloadedHash, claimedSha256, StringComparison.OrdinalIgnoreCase) ||
                                        !ReleaseVerifier.VerifySignature(platform, releaseVersionCode, downloadedHash, signature))
                                    {
                                        // The lock is released before deleting, because the open
                                        // handle would otherwise block File.Delete.
                                        lockedInstaller.Dispose();
                                        lockedInstaller = null;
                                        try { File.Delete(installerPath); } catch { }
                                        continue; // Tampered or corrupt, try the next mirror.
                                    }
                                    // Leaves the loop with lockedInstaller still open; that open
                                    // handle is what marks success below.
                                    break; // Verified.
                                }
                                catch
                                {
                                    // Covers network errors, the size abort and file errors; any
                                    // lock taken in this attempt is released before the file is
                                    // deleted.
                                    if (lockedInstaller != null)
                                    {
                                        try { lockedInstaller.Dispose(); } catch { }
                                        lockedInstaller = null;
                                    }
                                    // Deletion may fail, e.g. if no file was created; the error is
                                    // ignored and the next URL is tried.
                                    try { File.Delete(installerPath); } catch { }
                                    continue;
                                }
                            }
                        }

                        // No URL produced a verified file.
                        if (lockedInstaller == null) return;

                        // 3) Authenticode check: a broken signature is rejected, unsigned builds are allowed.
                        var signResult = AuthenticodeVerifier.Verify(installerPath, out _);
                        // Only Invalid is rejected; any other result from AuthenticodeVerifier
                        // lets the installer run.
                        if (signResult == AuthenticodeResult.Invalid)
                        {
                            lockedInstaller.Dispose();
                            lockedInstaller = null;
                            try { File.Delete(installerPath); } catch { }
                            // The rejected file is deleted after its lock is released, as in the
                            // loop above.
                            return;
                        }

                        // 4) Start the installer while the verified file is still locked against writes.
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = installerPath,
                            Arguments = "/SILENT /CLOSEAPPLICATIONS /RESTARTAPPLICATIONS",
                            UseShellExecute = true
                        });
                    }
                    finally
                    {
                        // Runs after Process.Start returns or throws, so the lock is held from
                        // verification until the start request and then released on every path.
                        if (lockedInstaller != null) lockedInstaller.Dispose();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>Copies the stream to the destination, aborting if it exceeds <paramref name="maxBytes"/>.</summary>
        private static async Task<bool> CopyLimitedAsync(Stream source, Stream destination, long maxBytes)
        {
            // 81920 bytes per read; each chunk is counted before it is written, so at most
            // maxBytes bytes reach the destination.
            byte[] buffer = new byte[81920];
            long total = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
            {
                total += read;
                // Example with maxBytes 100: reads of 60 and 60 give 120 after the second read, so
                // it returns false having written 60 bytes. A file of exactly maxBytes passes.
                if (total > maxBytes) return false;
                await destination.WriteAsync(buffer, 0, read).ConfigureAwait(false);
            }
            return true;
        }

        /// <summary>
        /// Best effort: a file that cannot be deleted, e.g. an installer still running, is skipped,
        /// and a failure to list the folder is ignored.
        /// </summary>
        private static void CleanupOldInstallers(string updatesDir)
        {
            try
            {
                foreach (var f in Directory.GetFiles(updatesDir, "GaltetraSetup_*.exe"))
                {
                    try { File.Delete(f); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the SHA-256 as hex via ReleaseVerifier.ToHex; the caller's comparison ignores
        /// case, so either casing matches the claimed hash.
        /// </summary>
        private static string ComputeStreamSha256(Stream stream)
        {
            // Rewinds so the whole file is hashed no matter where the stream was; this requires a
            // seekable stream such as the FileStream passed in.
            stream.Position = 0;
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(stream);
                return ReleaseVerifier.ToHex(hash);
            }
        }

        /// <summary>
        /// Turns the server's "vless" block into a connection profile of one of two kinds: a CDN
        /// profile (TLS with a WebSocket path) or a Reality profile with XTLS flow. Internal, so
        /// code elsewhere in the assembly can parse the same block.
        /// </summary>
        internal static VlessConfig ParseVlessFromDict(Dictionary<string, object> dict)
        {
            if (dict == null) return null;

            // Returns an empty string when missing, so the Equals calls below cannot see null.
            string transportType = GetString(dict, "transport_type");
            var wsPath = GetString(dict, "ws_path");
            if (string.IsNullOrWhiteSpace(wsPath)) wsPath = "/ws-stream";

            // "ws", "httpupgrade" and "cdn_proxy" all count as CDN; any other value, including
            // empty or unknown, gives a Reality profile.
            bool isCdn = transportType.Equals("cdn_proxy", StringComparison.OrdinalIgnoreCase) ||
                         transportType.Equals("httpupgrade", StringComparison.OrdinalIgnoreCase) ||
                         transportType.Equals("ws", StringComparison.OrdinalIgnoreCase);

            // The result stores only the two normalized names, so "ws" from the server becomes
            // "cdn_proxy".
            var resolvedType = isCdn ? "cdn_proxy" : "reality_sni";

            var fingerprint = GetString(dict, "fingerprint");
            if (string.IsNullOrWhiteSpace(fingerprint)) fingerprint = "chrome";

            var flow = GetString(dict, "flow");
            // Only Reality profiles get a default flow; a CDN profile's flow is always cleared
            // below, even if the server sent one.
            if (!isCdn && string.IsNullOrWhiteSpace(flow)) flow = "xtls-rprx-vision";

            // The default covers a missing or unparsable port; the check below also turns 0 or
            // negative values into 443, e.g. "-1" gives 443.
            var port = GetInt(dict, "port", 443);

            // WsPath is always filled, with "/ws-stream" when blank, even for Reality profiles.
            return new VlessConfig
            {
                Address = GetString(dict, "address"),
                Port = port > 0 ? port : 443,
                Uuid = GetString(dict, "uuid"),
                Flow = isCdn ? string.Empty : flow,
                PublicKey = GetString(dict, "public_key"),
                ShortId = GetString(dict, "short_id"),
                Sni = GetString(dict, "sni"),
                Fingerprint = fingerprint,
                Security = isCdn ? "tls" : "reality",
                TransportType = resolvedType,
                WsPath = wsPath,
                Remark = "Ускоритель соединений"
            };
        }

        /// <summary>
        /// Returns the reply's "detail" field as text, or null when the body is blank, not a JSON
        /// object, or has no non-null detail; callers then use their own status-code message.
        /// </summary>
        private static string TryExtractErrorDetail(string jsonText)
        {
            if (string.IsNullOrWhiteSpace(jsonText)) return null;
            try
            {
                var js = new JavaScriptSerializer();
                var dict = js.Deserialize<Dictionary<string, object>>(jsonText);
                object detail;
                // ToString is used because detail may be any JSON type; a number such as 404
                // becomes "404".
                if (dict != null && dict.TryGetValue("detail", out detail) && detail != null)
                {
                    return detail.ToString();
                }
            }
            catch { }
            return null;
        }

        // === Type-Safe Helpers ===
        private static Dictionary<string, object> GetDict(Dictionary<string, object> parent, string key)
        {
            // Returns null when the key is missing or its value is not a JSON object, e.g. a
            // string or an array.
            object val;
            if (parent != null && parent.TryGetValue(key, out val))
            {
                var dict = val as Dictionary<string, object>;
                if (dict != null) return dict;
            }
            return null;
        }

        /// <summary>
        /// Never returns null: a missing key, a non-list value or an empty array all give an empty
        /// list, which PersistMirrorsIfAny treats as no update.
        /// </summary>
        private static List<string> GetStringList(Dictionary<string, object> dict, string key)
        {
            var result = new List<string>();
            object val;
            if (dict != null && dict.TryGetValue(key, out val))
            {
                var list = val as IEnumerable;
                // A string would otherwise count as IEnumerable and be split into characters, so a
                // lone string value gives an empty list.
                if (list != null && !(val is string))
                {
                    foreach (var item in list)
                    {
                        // Entries are trimmed and empty ones dropped; duplicates are removed
                        // case-sensitively, so ["a", " a", "A"] gives ["a", "A"].
                        var str = item?.ToString()?.Trim();
                        if (!string.IsNullOrEmpty(str) && !result.Contains(str))
                        {
                            result.Add(str);
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Never returns null: missing or null values give an empty string, so callers can chain
        /// Trim or ToLowerInvariant without checks.
        /// </summary>
        private static string GetString(Dictionary<string, object> dict, string key)
        {
            object val;
            if (dict != null && dict.TryGetValue(key, out val) && val != null)
            {
                // Non-string values are converted with ToString, e.g. a JSON number 199 gives
                // "199" and true gives "True".
                return val.ToString();
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns defaultValue for a missing or null key and for values that are not whole numbers
        /// within int range.
        /// </summary>
        private static int GetInt(Dictionary<string, object> dict, string key, int defaultValue = 0)
        {
            object val;
            if (dict != null && dict.TryGetValue(key, out val) && val != null)
            {
                // JavaScriptSerializer yields int for small JSON integers, so this path avoids a
                // string round trip.
                if (val is int) return (int)val;
                int parsed;
                // Also accepts numeric strings such as "42"; a value like 3.5 fails to parse and
                // falls back to the default.
                if (int.TryParse(val.ToString(), out parsed)) return parsed;
            }
            return defaultValue;
        }

        /// <summary>
        /// Returns defaultValue unless the value is a JSON boolean or a "true"/"false" string in
        /// any letter case.
        /// </summary>
        private static bool GetBool(Dictionary<string, object> dict, string key, bool defaultValue = false)
        {
            object val;
            if (dict != null && dict.TryGetValue(key, out val) && val != null)
            {
                // Numbers such as 1 or 0 are not treated as booleans; they fail bool.TryParse and
                // give the default.
                if (val is bool) return (bool)val;
                bool parsed;
                if (bool.TryParse(val.ToString(), out parsed)) return parsed;
            }
            return defaultValue;
        }
    }
}
