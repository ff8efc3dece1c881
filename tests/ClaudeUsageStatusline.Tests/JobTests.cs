/*
 * Runs the built ClaudeUsageStatusline and ClaudeUsageStatusline.ZaiRefresh executables end to end
 * inside a Sandbox, one test for each way they are used. The jobs covered are the status line for
 * each provider, the refresher launched from it or fed a token on stdin, --daemon, --debug, and
 * the lines printed when credentials are missing. Each test writes files under the sandbox HOME,
 * sets canned replies and runs the process. It then checks the printed line, the recorded requests
 * and the files left in the cache folder. The window test also needs timeout, xdotool, xterm and
 * an X display.
 */
using System.Diagnostics;
using Xunit;

namespace ClaudeUsageStatusline.Tests;

/// <summary>One test per job, each running the built executables as the host or a user does.</summary>
[System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
public class JobTests
{
    private const string StatusLine = "ClaudeUsageStatusline";
    private const string Refresher = "ClaudeUsageStatusline.ZaiRefresh";
    /// <summary>
    /// Shares its first segment with Sandbox.Jwt's tokens, and the refresher accepts it; a token
    /// with another first segment is rejected in the refresher test.
    /// </summary>
    private const string ValidToken = "eyJhbGciOiJIUzUxMiJ9.x.y";

    /// <summary>
    /// Round-trip ISO 8601 text for a moment offset from now, used for resets_at values.
    /// </summary>
    private static string In(TimeSpan offset) => DateTimeOffset.UtcNow.Add(offset).ToString("O");

    [Fact]
    public void ClaudeLineShowsEveryWindowExtraUsageAndContext()
    {
        using var sandbox = new Sandbox();
        sandbox.WriteClaudeCredentials("tok-1");
        // The windows reset in 2h05m30s, 50h30m and 30m30s. seven_day_opus has no resets_at, so
        // its part has no reset time.
        sandbox.Replies["/api/oauth/usage"] = new Reply(200, $$$"""
            {"five_hour":{"utilization":12.4,"resets_at":"{{{In(new TimeSpan(2, 5, 30))}}}"},
             "seven_day":{"utilization":55,"resets_at":"{{{In(new TimeSpan(50, 30, 0))}}}"},
             "seven_day_sonnet":{"utilization":80,"resets_at":"{{{In(new TimeSpan(0, 30, 30))}}}"},
             "seven_day_opus":{"utilization":3},
             "additional_usage":{"amount_spent":5,"monthly_limit":20,"current_balance":15.5,"enabled":true}}
            """);

        var line = sandbox.StatusLine("""{"model":"claude-sonnet-4-5-20250929","cwd":"/home/u/proj","contextPercentage":42}""");

        // Parts run in this order: folder, model, the four windows, the additional balance 15.5
        // shown as €15.50, then context. A utilization of 12.4 shows as 12%.
        Assert.Equal("proj | Sonnet-4.5 | ⧗ 12% ↻ 2h05 | Σ 55% ↻ 50h | s 80% ↻ 30min | o 3% | €15.50 | Ctx: 42%", line);
        var request = Assert.Single(sandbox.Requests);
        Assert.Equal("Bearer tok-1", request.Headers["Authorization"]);
        // The bearer token comes from the credentials file, and the beta header is sent with it.
        Assert.Equal("oauth-2025-04-20", request.Headers["anthropic-beta"]);
    }

    [Fact]
    public void ZaiLineShowsBalanceConvertedToDisplayCurrency()
    {
        using var sandbox = new Sandbox();
        var jwt = Sandbox.Jwt("""{"customer_id":"cust-42"}""");
        sandbox.Write(".claude/.zai-credentials.json", $$"""{"sessionToken":"{{jwt}}"}""");
        sandbox.Replies[sandbox.ZaiBalancePath] = new Reply(200, """{"code":200,"success":true,"data":{"totalBalance":10}}""");
        sandbox.Replies["/v6/latest/USD"] = new Reply(200, """{"result":"success","rates":{"USD":1,"EUR":0.9}}""");
        // A balance of 10 at a USD-to-EUR rate of 0.9 gives 9.00€ once the display currency is
        // EUR.
        sandbox.Env["Zai__DisplayCurrency"] = "EUR";

        var line = sandbox.StatusLine("""{"model":"glm-4.6","cwd":"/home/u/proj","contextPercentage":42,"provider":"zai"}""");

        Assert.Equal("proj | GLM-4.6 | Bal: 9.00€ | Ctx: 42%", line);
        var balance = sandbox.Requests.Single(r => r.Path == sandbox.ZaiBalancePath);
        Assert.Equal("Bearer " + jwt, balance.Headers["Authorization"]);
        // The customerId in the request body is the customer_id claim read from the JWT payload.
        Assert.Contains("\"customerId\":\"cust-42\"", balance.Body);
    }

    [Fact]
    public void ZaiWithoutSessionTokenLaunchesTheRefresherOnce()
    {
        using var sandbox = new Sandbox();
        sandbox.Env["ZAI_API_KEY"] = "key";
        const string context = """{"provider":"zai"}""";

        // With an API key but no session token, the line asks the user to act in a new window and
        // writes the refresher's lock.
        Assert.Equal("z.ai: token missing – follow instructions in the new window", sandbox.StatusLine(context));
        var lockPath = Path.Combine(sandbox.CacheDir, "zai-refresh.lock");
        var firstLock = File.ReadAllText(lockPath);

        sandbox.StatusLine(context);
        // A second run while the lock exists leaves its content as it was, so the first launch is
        // not repeated.
        Assert.Equal(firstLock, File.ReadAllText(lockPath));
    }

    [Fact]
    public void RefresherOpensInATerminalWindowAndSavesThePastedToken()
    {
        using var sandbox = new Sandbox();
        sandbox.Env["ZAI_API_KEY"] = "key";
        sandbox.Env["DISPLAY"] = Environment.GetEnvironmentVariable("DISPLAY"); // xvfb-run's, for the xterm window
        // Installed in a folder whose name has a space: the terminal must get the path as one argument.
        var installDir = Directory.CreateDirectory(Path.Combine(sandbox.Home, "My Tools")).FullName;
        // Copies the whole build output, including the refresher, so the status line finds the
        // refresher beside it in the spaced folder.
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory))
            File.Copy(file, Path.Combine(installDir, Path.GetFileName(file)));
        // The window's terminal holds the status line's output open until the refresher ends, so
        // the user's paste is typed into the window while the status line is read.
        using var paste = Process.Start("timeout", ["30", "xdotool", "search", "--sync", "--class", "xterm", "windowfocus", "--sync", "%1", "type", ValidToken + "\n"])!;

        // Run waits until stdout closes, so by the time it returns the refresher in the window has
        // finished.
        var (code, line, _) = sandbox.Run(Path.Combine(installDir, StatusLine), """{"provider":"zai"}""");
        Assert.Equal((0, "z.ai: token missing – follow instructions in the new window"), (code, line));
        paste.WaitForExit();
        // timeout exits non-zero if xdotool cannot find the window and type the token within 30
        // seconds.
        Assert.Equal(0, paste.ExitCode);
        Assert.Contains(ValidToken, File.ReadAllText(Path.Combine(sandbox.Home, ".claude", ".zai-credentials.json")));
        // The refresher removes its lock after saving the pasted token.
        Assert.False(File.Exists(Path.Combine(sandbox.CacheDir, "zai-refresh.lock")));
    }

    [Fact]
    public void DaemonFillsTheCacheAndStopsOnSigint()
    {
        using var sandbox = new Sandbox();
        sandbox.WriteClaudeCredentials();
        sandbox.Replies["/api/oauth/usage"] = new Reply(200, """{"five_hour":{"utilization":1}}""");
        var cacheFile = Path.Combine(sandbox.CacheDir, "usage-claude.json");

        using var daemon = sandbox.Start(StatusLine, "--daemon");
        var waited = Stopwatch.StartNew();
        while (!File.Exists(cacheFile) && waited.Elapsed < TimeSpan.FromSeconds(20)) Thread.Sleep(100);
        Assert.True(File.Exists(cacheFile));

        Process.Start("kill", ["-INT", daemon.Id.ToString()])!.WaitForExit();
        // SIGINT must end the daemon within 10 seconds with exit code 0.
        Assert.True(daemon.WaitForExit(10_000));
        Assert.Equal(0, daemon.ExitCode);
    }

    [Fact]
    public void DebugShowsMarkersForBlankModelAndFolder()
    {
        using var sandbox = new Sandbox();
        sandbox.WriteClaudeCredentials();
        // Written just now, so the cache is fresh and no fetch happens.
        File.WriteAllText(Path.Combine(sandbox.CacheDir, "usage-claude.json"), """{"five_hour":{"utilization":10}}""");

        var line = sandbox.StatusLine("""{"contextPercentage":42}""", "--debug");

        // In debug mode, blank model and cwd come back as [model?] and [cwd?].
        Assert.Equal("[cwd?] | [model?] | ⧗ 10% | Ctx: 42%", line);
        Assert.Empty(sandbox.Requests); // a cache under a minute old is shown without a request
    }

    [Fact]
    public void RefresherSavesAValidTokenAndRejectsOthers()
    {
        using var sandbox = new Sandbox();
        var lockPath = sandbox.Write(".cache/ClaudeUsageStatusline/cache/zai-refresh.lock", "");
        // Both files exist before the first run so the test can see which ones the refresher
        // removes and which it keeps.
        var backoffPath = sandbox.Write(".cache/ClaudeUsageStatusline/cache/zai-refresh-backoff", "");
        var credentials = Path.Combine(sandbox.Home, ".claude", ".zai-credentials.json");

        // A token with another first segment is rejected with exit 8. No credentials are written,
        // the lock is removed and the backoff file is kept.
        Assert.Equal(8, sandbox.Run(Refresher, "eyJhbGciOiJIUzI1NiJ9.x.y\n").Code);
        Assert.False(File.Exists(credentials));
        Assert.False(File.Exists(lockPath));
        Assert.True(File.Exists(backoffPath));

        // Empty stdin is rejected with exit 8 as well.
        Assert.Equal(8, sandbox.Run(Refresher, "").Code);

        File.WriteAllText(lockPath, "");
        // A Bearer prefix and quotes around the pasted token are stripped before it is saved.
        Assert.Equal(0, sandbox.Run(Refresher, $"Bearer \"{ValidToken}\"\n").Code);
        Assert.Contains($"\"sessionToken\": \"{ValidToken}\"", File.ReadAllText(credentials));
        // The saved credentials file can be read and written by its owner only.
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(credentials));
        Assert.False(File.Exists(lockPath));
        // A successful save removes both the lock and the backoff file.
        Assert.False(File.Exists(backoffPath));

        // --help prints usage to stdout with exit 0; an unknown option prints it to stderr with
        // exit 8.
        var help = sandbox.Run(Refresher, "", "--help");
        Assert.Equal(0, help.Code);
        Assert.Contains("Usage:", help.Out);
        var unknown = sandbox.Run(Refresher, "", "--bogus");
        Assert.Equal(8, unknown.Code);
        Assert.Contains("Usage:", unknown.Err);
    }

    [Fact]
    public void MissingCredentialsAreReportedAsTheLine()
    {
        using var sandbox = new Sandbox();

        // Missing credentials still give exit 0, with the reason printed as the line for each
        // provider.
        Assert.StartsWith("Usage: no Claude credentials", sandbox.StatusLine("""{"model":"opus"}"""));
        Assert.StartsWith("Usage: ZAI_SESSION_TOKEN not set", sandbox.StatusLine("""{"provider":"zai"}"""));
    }
}
