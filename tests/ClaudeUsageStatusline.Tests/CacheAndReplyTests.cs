/*
 * Runs the built status line against Sandbox's fake web services to check what happens when a
 * fetch fails. A 429 reply writes backoff.json in the cache folder, and later runs honour it
 * without calling again. An old cache file is still shown, marked with a leading ~, when the fetch
 * fails. zai auth failures start the refresher, which shows up as zai-refresh.lock. Each test
 * builds a fresh Sandbox, so cache files and recorded requests never carry over between tests.
 */
using System.Text.Json;
using Xunit;

namespace ClaudeUsageStatusline.Tests;

/// <summary>The cache, the backoff and the handling of z.ai replies, through the status line.</summary>
public class CacheAndReplyTests
{
    private const string ClaudeContext = """{"cwd":"/p"}""";
    private const string ZaiContext = """{"cwd":"/p","provider":"zai"}""";

    /// <summary>
    /// Sets the write time ten minutes back so the cache counts as old. This forces a fetch while
    /// still leaving data to fall back on, since a cache under a minute old is shown without any
    /// request.
    /// </summary>
    private static void WriteOldCache(Sandbox sandbox, string provider, string json)
    {
        var path = Path.Combine(sandbox.CacheDir, $"usage-{provider}.json");
        File.WriteAllText(path, json);
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(-10));
    }

    /// <summary>
    /// Time left until the retryAfter stored in backoff.json; it is positive while the backoff
    /// still holds.
    /// </summary>
    private static TimeSpan BackoffLeft(Sandbox sandbox)
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(sandbox.CacheDir, "backoff.json")));
        return doc.RootElement.GetProperty("retryAfter").GetDateTimeOffset() - DateTimeOffset.UtcNow;
    }

    [Fact]
    public void RateLimitWithoutCacheBacksOffForRetryAfter()
    {
        using var sandbox = new Sandbox();
        sandbox.WriteClaudeCredentials();
        sandbox.Replies["/api/oauth/usage"] = new Reply(429, "", RetryAfter: "120");

        Assert.Equal("Usage: rate-limited", sandbox.StatusLine(ClaudeContext));
        // A Retry-After of 120 seconds is kept as given; the range allows for the time the run
        // itself takes.
        Assert.InRange(BackoffLeft(sandbox).TotalSeconds, 100, 120);

        Assert.Equal("Usage: rate-limited", sandbox.StatusLine(ClaudeContext));
        // The second run sees the backoff and makes no request, so only the first run's request is
        // recorded.
        Assert.Single(sandbox.Requests);
    }

    [Fact]
    public void ShortRetryAfterFallsBackToFiveMinutesAndOldCacheIsMarked()
    {
        using var sandbox = new Sandbox();
        sandbox.WriteClaudeCredentials();
        WriteOldCache(sandbox, "claude", """{"five_hour":{"utilization":10}}""");
        sandbox.Replies["/api/oauth/usage"] = new Reply(429, "", RetryAfter: "10");

        Assert.Equal("p | ⧗ ~10%", sandbox.StatusLine(ClaudeContext));
        // A Retry-After of 10 seconds is below the floor, so the backoff becomes about five
        // minutes, and the old cached 10% is shown with ~.
        Assert.InRange(BackoffLeft(sandbox).TotalMinutes, 4.5, 5);
    }

    [Fact]
    public void OtherFailureWithoutCacheIsUnavailable()
    {
        using var sandbox = new Sandbox();
        sandbox.WriteClaudeCredentials();
        sandbox.Replies["/api/oauth/usage"] = new Reply(500, "");

        Assert.Equal("Usage: unavailable", sandbox.StatusLine(ClaudeContext));
        Assert.False(File.Exists(Path.Combine(sandbox.CacheDir, "backoff.json")));
    }

    [Theory]
    [InlineData(401, "", true)]
    [InlineData(200, """{"code":401,"success":false,"msg":"expired"}""", true)]
    [InlineData(200, """{"code":500,"success":false,"msg":"busy"}""", false)]
    public void ZaiAuthFailuresLaunchTheRefresherAndShowOldData(int status, string body, bool unauthorized)
    {
        using var sandbox = new Sandbox();
        sandbox.Write(".claude/.zai-credentials.json", $$"""{"sessionToken":"{{Sandbox.Jwt("""{"customer_id":"c1"}""")}}"}""");
        WriteOldCache(sandbox, "zai", """{"additional_usage":{"current_balance":7,"enabled":true}}""");
        sandbox.Replies[sandbox.ZaiBalancePath] = new Reply(status, body);

        Assert.Equal("p | Bal: ~7.00$", sandbox.StatusLine(ZaiContext));
        // Only the two auth failures, HTTP 401 or a 200 whose body code is 401, leave the
        // refresher's lock; a body code of 500 shows the old data without it.
        Assert.Equal(unauthorized, File.Exists(Path.Combine(sandbox.CacheDir, "zai-refresh.lock")));
    }
}
