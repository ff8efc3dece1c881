/*
 * Calls CurrencyService and ZaiCredentialsService in process. InProcess points HOME, CachePath and
 * the zai API base at a fresh Sandbox, so cache and credential files land in its temporary HOME.
 * The currency cases serve a USD-based rate table and count requests to check that rates are
 * reused and what happens when a fetch fails. The credential cases change variables through
 * SetEnv, which Dispose restores.
 */
using ClaudeUsageStatusline.Services;
using Xunit;

namespace ClaudeUsageStatusline.Tests;

/// <summary>CurrencyService and ZaiCredentialsService, in process.</summary>
public class ServiceTests
{
    /// <summary>
    /// Rates per USD: 1 USD is 0.5 EUR or 0.25 GBP.
    /// </summary>
    private const string Rates = """{"result":"success","rates":{"USD":1,"EUR":0.5,"GBP":0.25}}""";

    private static Sandbox InProcess()
    {
        var sandbox = new Sandbox();
        sandbox.UseInProcess();
        return sandbox;
    }

    private static string RatesUrl(Sandbox sandbox) => sandbox.BaseUrl + "/v6/latest/USD";

    [Fact]
    public async Task ConvertsThroughTheBaseAndReusesFreshRates()
    {
        using var sandbox = InProcess();
        sandbox.Replies["/v6/latest/USD"] = new Reply(200, Rates);

        // 10 EUR is 20 USD, which is 5 GBP. The second call, given in lower case, turns 10 USD
        // into 5 EUR using the rates fetched by the first call.
        Assert.Equal(5m, await CurrencyService.ConvertAsync(10m, "EUR", "GBP", RatesUrl(sandbox)));
        Assert.Equal(5m, await CurrencyService.ConvertAsync(10m, "usd", "eur", RatesUrl(sandbox)));
        // Only one request in total, so the rates fetched once were reused.
        Assert.Single(sandbox.Requests);
    }

    [Theory]
    [InlineData("XXX", "EUR", true)]
    [InlineData("USD", "XXX", true)]
    [InlineData("USD", "EUR", false)]
    public async Task MissingRateOrUnreachableApiKeepsTheAmount(string from, string to, bool apiUp)
    {
        using var sandbox = InProcess();
        sandbox.Replies["/v6/latest/USD"] = new Reply(200, Rates);
        // Port 1 on loopback stands for an API that cannot be reached.
        var url = apiUp ? RatesUrl(sandbox) : "http://127.0.0.1:1/v6/latest/USD";

        // An unknown code on either side, or no rates at all, returns the amount unchanged.
        Assert.Equal(10m, await CurrencyService.ConvertAsync(10m, from, to, url));
    }

    [Fact]
    public async Task StaleRatesAreUsedWhenTheRefetchFails()
    {
        using var sandbox = InProcess();
        var cache = Path.Combine(sandbox.CacheDir, "currency-rates.json");
        File.WriteAllText(cache, Rates);
        // Two days old, so a refetch is tried. Its 500 leaves the stale table in use, and 10 USD
        // still becomes 5 EUR.
        File.SetLastWriteTimeUtc(cache, DateTime.UtcNow.AddDays(-2));
        sandbox.Replies["/v6/latest/USD"] = new Reply(500, "");

        Assert.Equal(5m, await CurrencyService.ConvertAsync(10m, "USD", "EUR", RatesUrl(sandbox)));
        Assert.Single(sandbox.Requests);
    }

    [Theory]
    [InlineData("eur", "€")]
    [InlineData("SEK", "SEK")]
    [InlineData("", "$")]
    public void CurrencySymbols(string code, string symbol) => Assert.Equal(symbol, CurrencyService.GetSymbol(code));

    [Fact]
    public async Task SessionTokenComesFromEnvThenFileThenDotEnv()
    {
        using var sandbox = InProcess();
        sandbox.SetEnv("ZAI_API_KEY", null);
        sandbox.SetEnv("ZAI_SESSION_TOKEN", "from-env");
        var file = sandbox.Write(".claude/.zai-credentials.json", """{"sessionToken":"from-file"}""");
        sandbox.SetEnv("Zai__EnvFilePath", sandbox.Write(".env", "ZAI_SESSION_TOKEN=from-dotenv"));

        // The environment variable wins first; after it is cleared the credentials file is used,
        // and after the file is deleted the .env file is used.
        Assert.Equal("from-env", (await ZaiCredentialsService.GetCredentialsAsync()).SessionToken);
        sandbox.SetEnv("ZAI_SESSION_TOKEN", null);
        Assert.Equal("from-file", (await ZaiCredentialsService.GetCredentialsAsync()).SessionToken);
        File.Delete(file);
        Assert.Equal("from-dotenv", (await ZaiCredentialsService.GetCredentialsAsync()).SessionToken);
    }

    [Fact]
    public async Task DotEnvSkipsCommentsStripsQuotesIgnoresKeyCaseAndTakesTheFirstMatch()
    {
        using var sandbox = InProcess();
        sandbox.SetEnv("ZAI_API_KEY", null);
        sandbox.SetEnv("ZAI_SESSION_TOKEN", null);
        // The commented line and the line with no key are skipped. The spaced, lower-case key
        // matches first, so second is ignored, and single quotes are stripped.
        sandbox.SetEnv("Zai__EnvFilePath", sandbox.Write(".env", """
            # ZAI_API_KEY=commented
            =no-key
             zai_api_key = "first"
            ZAI_API_KEY=second
            ZAI_SESSION_TOKEN='quoted'
            """));

        var result = await ZaiCredentialsService.GetCredentialsAsync();

        Assert.Equal("first", result.ApiKey);
        Assert.Equal("quoted", result.SessionToken);
    }

    [Theory]
    [InlineData("""{"customer_id":"a"}""", "a")]
    [InlineData("""{"customer_id":"ab"}""", "ab")]
    [InlineData("""{"customer_id":"??>"}""", "??>")]
    [InlineData("""{"sub":"a"}""", null)]
    [InlineData("""{"customer_id":42}""", null)]
    public void CustomerIdFromJwtPayload(string payload, string? customerId) =>
        Assert.Equal(customerId, ZaiCredentialsService.ExtractCustomerIdFromJwt(Sandbox.Jwt(payload)));

    [Fact]
    public void CustomerIdNeedsTwoSegments() => Assert.Null(ZaiCredentialsService.ExtractCustomerIdFromJwt("eyDjrBxpAnDJRvZbVuA3"));
}
