// Local stand-in for the three web services that the status line calls: Anthropic's OAuth usage
// API, z.ai's account-balance API and the exchange-rate API. It is for local runs only and answers
// from the accounts in accounts.json beside it, or in the file given as --data <path>.
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var dataPath = builder.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "accounts.json");
var data = JsonNode.Parse(File.ReadAllText(dataPath))!;
var requestTimes = new ConcurrentDictionary<string, Queue<DateTimeOffset>>();
var app = builder.Build();

// Anthropic usage: the Bearer token picks the account; each window resets its minutes from now.
app.MapGet("/api/oauth/usage", (HttpContext http) =>
{
    var authorization = http.Request.Headers.Authorization.ToString();
    var account = data["claude"]!.AsArray()
        .FirstOrDefault(a => authorization == "Bearer " + (string?)a!["token"]);
    if (account is null)
        return Results.Json(new { error = "invalid bearer token" }, statusCode: 401);
    if (string.IsNullOrEmpty(http.Request.Headers["anthropic-beta"]))
        return Results.Json(new { error = "missing anthropic-beta header" }, statusCode: 400);

    var now = DateTimeOffset.UtcNow;
    var times = requestTimes.GetOrAdd(authorization, _ => new Queue<DateTimeOffset>());
    lock (times)
    {
        while (times.Count > 0 && now - times.Peek() >= TimeSpan.FromMinutes(1))
            times.Dequeue();
        if (times.Count >= (int)account["requestsPerMinute"]!)
        {
            var wait = times.Peek().AddMinutes(1) - now;
            http.Response.Headers.RetryAfter = ((int)Math.Ceiling(wait.TotalSeconds)).ToString();
            return Results.Json(new { error = "rate limited" }, statusCode: 429);
        }
        times.Enqueue(now);
    }

    var usage = new JsonObject();
    foreach (var (name, window) in account["windows"]!.AsObject())
    {
        usage[name] = new JsonObject
        {
            ["utilization"] = window!["utilization"]!.DeepClone(),
            ["resets_at"] = now.AddMinutes((double)window["minutesUntilReset"]!).ToString("O")
        };
    }
    usage["additional_usage"] = account["additional_usage"]?.DeepClone();
    return Results.Text(usage.ToJsonString(), "application/json");
});

// z.ai balance: the JWT's customer_id claim must name a customer and match the body's customerId.
app.MapPost("/api/platform-charge-zai/business/accountBalance", async (HttpRequest request) =>
{
    var claimed = CustomerIdFromBearer(request.Headers.Authorization.ToString());
    string? requested = null;
    try { requested = (string?)JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync())?["customerId"]; }
    catch (Exception) { /* an unreadable body matches no customer */ }

    var customer = data["zai"]!.AsArray()
        .FirstOrDefault(c => claimed != null && (string?)c!["customerId"] == claimed);
    if (customer is null || requested != claimed)
        return Results.Json(new { code = 401, msg = "token expired or invalid", success = false });

    var accounts = customer["accounts"]!.AsArray();
    return Results.Json(new
    {
        code = 200,
        msg = "success",
        success = true,
        data = new { accountList = accounts.DeepClone(), totalBalance = accounts.Sum(a => (decimal)a!["balance"]!) }
    });
});

// Exchange rates: the data's table is relative to USD and is rebased to the requested code.
app.MapGet("/v6/latest/{code}", (string code) =>
{
    code = code.ToUpperInvariant();
    var rates = data["ratesToUsd"]!.AsObject();
    if (rates[code] is not { } baseRate)
        return Results.Json(new { result = "error", error_type = "unsupported-code" });

    return Results.Json(new
    {
        result = "success",
        base_code = code,
        time_last_update_unix = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        rates = rates.ToDictionary(r => r.Key, r => Math.Round((decimal)r.Value! / (decimal)baseRate, 6))
    });
});

app.Run();

static string? CustomerIdFromBearer(string authorization)
{
    var parts = authorization.StartsWith("Bearer ") ? authorization[7..].Split('.') : [];
    if (parts.Length != 3)
        return null;
    try
    {
        var claim = JsonNode.Parse(Encoding.UTF8.GetString(Base64Url.DecodeFromChars(parts[1])))?["customer_id"];
        return claim?.ToString();
    }
    catch (Exception)
    {
        return null;
    }
}
