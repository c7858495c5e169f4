// Stand-in for the service's HTTPS API, which can't be had here. It serves the endpoints that
// ApiClient calls, with their request and response fields, from in-memory state seeded by
// data.json. It is also a billing stand-in: an order stays pending until a test's own call to
// POST /stub/orders/{id}/pay marks it paid.
// Start from the repository root, once built: dotnet stubs/api-server/bin/Debug/net10.0/api-server.dll <port> <cert.pem> <key.pem>
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

int port = args.Length > 0 ? int.Parse(args[0]) : 7443;
string certPem = args.Length > 1 ? args[1] : "stubs/api-server/certs/localhost.crt";
string keyPem = args.Length > 2 ? args[2] : "stubs/api-server/certs/localhost.key";
var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")))!;

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(k => k.ListenLocalhost(port, o => o.UseHttps(X509Certificate2.CreateFromPemFile(certPem, keyPem))));
var app = builder.Build();

var sync = new object();
var users = new List<User>();
var usedCodes = new HashSet<string>();
var orders = new Dictionary<string, Order>();
var nodes = data["nodes"]!.AsArray();

// The nodes point at this machine; a listener on each node's port lets a reachability check succeed.
foreach (var node in nodes)
{
    var listener = new TcpListener(IPAddress.Loopback, (int)node!["port"]!);
    listener.Start();
    _ = Task.Run(async () => { while (true) (await listener.AcceptTcpClientAsync()).Dispose(); });
}

IResult Detail(int status, string detail) => Results.Json(new JsonObject { ["detail"] = detail }, statusCode: status);

User ByToken(HttpRequest request)
{
    string auth = request.Headers.Authorization.ToString();
    string token = auth.StartsWith("Bearer ") ? auth.Substring(7).Trim() : "";
    return users.FirstOrDefault(u => u.Tokens.Contains(token));
}

JsonObject Tariff(int planId) => data["tariffs"]!.AsArray().Select(t => t!.AsObject()).FirstOrDefault(t => (int)t["id"]! == planId);

JsonObject Subscription(User user)
{
    var left = (user.ExpiresAt ?? DateTime.UtcNow) - DateTime.UtcNow;
    long seconds = Math.Max(0, (long)left.TotalSeconds);
    bool active = seconds > 0;
    string warning = !active ? "expired" : left.TotalDays < 1 ? "1d" : left.TotalDays <= 3 ? "3d" : left.TotalDays <= 7 ? "7d" : "none";
    var tariff = Tariff(user.PlanId);
    return new JsonObject
    {
        ["expires_at"] = user.ExpiresAt?.ToString("o") ?? "",
        ["is_active"] = active,
        ["seconds_remaining"] = seconds,
        ["days_remaining"] = seconds / 86400,
        ["hours_remaining"] = seconds % 86400 / 3600,
        ["warning_level"] = warning,
        ["plan_id"] = user.PlanId,
        ["plan_title"] = (string)tariff?["name"] ?? "",
        ["device_limit"] = (int?)tariff?["device_limit"] ?? 1,
        ["devices_used"] = user.Devices.Count,
        ["has_dedicated_ip"] = (bool?)tariff?["is_dedicated_ip"] ?? false,
        ["dedicated_ip"] = ""
    };
}

// The account fields that the sign-in and config replies share; the node only while active.
JsonObject Account(User user, JsonObject sub) => new JsonObject
{
    ["user_id"] = user.Id,
    ["subscription_expires_at"] = sub["expires_at"]!.DeepClone(),
    ["device_limit"] = sub["device_limit"]!.DeepClone(),
    ["subscription"] = sub,
    ["vless"] = (bool)sub["is_active"]! ? nodes[user.NodeIndex % nodes.Count]!.DeepClone() : null,
    ["api_mirrors"] = data["api_mirrors"]!.DeepClone()
};

IResult Auth(User user, JsonObject body)
{
    string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
    user.Tokens.Add(token);
    user.Devices.Add((string)body["hwid"] ?? "");
    var reply = Account(user, Subscription(user));
    reply["device_token"] = token;
    return Results.Json(reply);
}

app.MapPost("/api/v1/auth/activate-code", async (HttpRequest request) =>
{
    var body = (await JsonNode.ParseAsync(request.Body))!.AsObject();
    string code = (string)body["code"] ?? "";
    lock (sync)
    {
        var entry = data["activation_codes"]!.AsArray().FirstOrDefault(c => (string)c!["code"] == code);
        if (entry == null || !usedCodes.Add(code)) return Detail(400, "Код активации не найден или уже использован.");
        var user = new User { Id = users.Count + 1, PlanId = (int)entry["plan_id"]!, ExpiresAt = DateTime.UtcNow.AddDays((int)entry["days"]!) };
        users.Add(user);
        return Auth(user, body);
    }
});

app.MapPost("/api/v1/auth/register", async (HttpRequest request) =>
{
    var body = (await JsonNode.ParseAsync(request.Body))!.AsObject();
    string login = (string)body["login"] ?? "";
    lock (sync)
    {
        if (users.Any(u => u.Login == login)) return Detail(409, "Этот логин уже занят.");
        var user = new User { Id = users.Count + 1, Login = login, Password = (string)body["password"] };
        users.Add(user);
        return Auth(user, body);
    }
});

app.MapPost("/api/v1/auth/login", async (HttpRequest request) =>
{
    var body = (await JsonNode.ParseAsync(request.Body))!.AsObject();
    lock (sync)
    {
        var user = users.FirstOrDefault(u => u.Login != null && u.Login == (string)body["login"] && u.Password == (string)body["password"]);
        return user == null ? Detail(401, "Неверный логин или пароль.") : Auth(user, body);
    }
});

app.MapGet("/api/v1/client/config", (HttpRequest request, bool? force_rotate) =>
{
    lock (sync)
    {
        var user = ByToken(request);
        if (user == null) return Detail(401, "Устройство не найдено.");
        var sub = Subscription(user);
        if (!(bool)sub["is_active"]!) return Detail(402, "Подписка не активна.");
        if (force_rotate == true) user.NodeIndex++;
        var reply = Account(user, sub);
        reply["subscription_active"] = true;
        reply["has_dedicated_ip"] = sub["has_dedicated_ip"]!.DeepClone();
        return Results.Json(reply);
    }
});

JsonObject Tariffs(User user)
{
    var list = new JsonArray();
    foreach (var t in data["tariffs"]!.AsArray())
    {
        var tariff = t!.DeepClone().AsObject();
        var periods = new JsonObject();
        foreach (var (days, price) in t["period_prices"]!.AsObject())
            periods[days] = new JsonObject { ["price_formatted"] = $"${price!["usdt"]} / {price["rub"]} Р" };
        tariff["period_prices"] = periods;
        tariff["price_formatted"] = $"${t["base_price_usdt"]} / {t["base_price_rub"]} Р";
        list.Add(tariff);
    }
    var result = new JsonObject { ["tariffs"] = list, ["payment_methods"] = data["payment_methods"]!.DeepClone() };
    if (user != null) result["subscription"] = Subscription(user);
    return result;
}

app.MapGet("/api/v1/public/tariffs", () => Results.Json(Tariffs(null)));

app.MapGet("/api/v1/client/tariffs", (HttpRequest request) =>
{
    lock (sync)
    {
        var user = ByToken(request);
        return user == null ? Detail(401, "Устройство не найдено.") : Results.Json(Tariffs(user));
    }
});

app.MapPost("/api/v1/payments/create", async (HttpRequest request) =>
{
    var body = (await JsonNode.ParseAsync(request.Body))!.AsObject();
    lock (sync)
    {
        var user = ByToken(request) ?? users.FirstOrDefault(u => u.Id == (int?)body["user_id"]);
        if (user == null) return Detail(401, "Устройство не найдено.");
        int days = (int?)body["duration_days"] ?? 30;
        var price = Tariff((int?)body["plan_id"] ?? 0)?["period_prices"]?[days.ToString()];
        if (price == null) return Detail(400, "Тариф или период не найден.");
        var order = new Order { Id = "ord_" + (orders.Count + 1), UserId = user.Id, PlanId = (int)body["plan_id"]!, Days = days };
        orders[order.Id] = order;
        string payUrl = $"https://localhost:{port}/pay/{order.Id}?provider={Uri.EscapeDataString((string)body["provider"] ?? "")}";
        return Results.Json(new JsonObject
        {
            ["order_id"] = order.Id,
            ["payment_url"] = payUrl,
            ["direct_gateway_url"] = payUrl,
            ["amount_rub"] = price["rub"]!.DeepClone(),
            ["amount_usdt"] = price["usdt"]!.DeepClone()
        });
    }
});

app.MapGet("/api/v1/orders/{id}/status", (string id) =>
{
    lock (sync)
    {
        if (!orders.TryGetValue(id, out var order)) return Detail(404, "Заказ не найден.");
        var user = users.First(u => u.Id == order.UserId);
        var sub = Subscription(user);
        return Results.Json(new JsonObject
        {
            ["order_id"] = order.Id,
            ["status"] = order.Paid ? "paid" : "pending",
            ["subscription_expires_at"] = sub["expires_at"]!.DeepClone(),
            ["subscription"] = sub
        });
    }
});

// Stand-in only: what the payment provider's callback would do. Only tests call it.
app.MapPost("/stub/orders/{id}/pay", (string id) =>
{
    lock (sync)
    {
        if (!orders.TryGetValue(id, out var order)) return Detail(404, "Заказ не найден.");
        if (!order.Paid)
        {
            order.Paid = true;
            var user = users.First(u => u.Id == order.UserId);
            var from = user.ExpiresAt > DateTime.UtcNow ? user.ExpiresAt.Value : DateTime.UtcNow;
            user.ExpiresAt = from.AddDays(order.Days);
            user.PlanId = order.PlanId;
        }
        return Results.Ok();
    }
});

app.MapGet("/api/v1/updates/check", (string platform, int version_code) =>
{
    var release = data["release"];
    if (release == null || (string)release["platform"] != platform || (int)release["version_code"]! <= version_code)
        return Results.Json(new JsonObject { ["update_available"] = false });
    var result = release.DeepClone().AsObject();
    result["update_available"] = true;
    return Results.Json(result);
});

// The release's installer: its bytes match sha256_checksum in data.json.
app.MapGet("/downloads/setup.exe", () => Results.Bytes("test"u8.ToArray(), "application/octet-stream"));

app.Run();

class User
{
    public int Id;
    public string Login;
    public string Password;
    public int PlanId;
    public DateTime? ExpiresAt;
    public int NodeIndex;
    public HashSet<string> Tokens = new();
    public HashSet<string> Devices = new();
}

class Order
{
    public string Id;
    public int UserId;
    public int PlanId;
    public int Days;
    public bool Paid;
}
