using System.Collections.Specialized;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;

// Tests set environment variables and share the process, so they never run in parallel.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ClaudeUsageStatusline.Tests;

/// <summary>One recorded request to the fake web services.</summary>
public sealed record SeenRequest(string Path, NameValueCollection Headers, string Body);

/// <summary>One canned reply of a test, by path.</summary>
public sealed record Reply(int Status, string Body, string? RetryAfter = null);

/// <summary>
/// A fresh HOME with its cache folder, a fake of the three web services on 127.0.0.1 that answers
/// what the test puts in <see cref="Replies"/> and records what it saw, and a way to run the built
/// executables against them as the host would.
/// </summary>
public sealed class Sandbox : IDisposable
{
    private static readonly string[] ClearedPrefixes = ["XDG_CACHE_HOME", "ZAI_", "Zai__", "CachePath", "Currency", "UsageUrl", "NO_COLOR", "DISPLAY"];
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, string?> _savedEnv = new();

    public string Home { get; } = Directory.CreateTempSubdirectory("statusline-test-").FullName;
    public string CacheDir => Path.Combine(Home, ".cache", "ClaudeUsageStatusline", "cache");
    public string BaseUrl { get; }
    public Dictionary<string, Reply> Replies { get; } = new();
    public List<SeenRequest> Requests { get; } = new();
    public Dictionary<string, string?> Env { get; } = new();

    [ModuleInitializer]
    internal static void EnableColors() => Environment.SetEnvironmentVariable("NO_COLOR", null);

    public Sandbox()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        BaseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
        Directory.CreateDirectory(CacheDir);
    }

    public string UsageUrl => BaseUrl + "/api/oauth/usage";
    public string ZaiBalancePath => "/api/platform-charge-zai/business/accountBalance";

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            var path = ctx.Request.Url!.AbsolutePath;
            var body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
            lock (Requests) Requests.Add(new SeenRequest(path, ctx.Request.Headers, body));
            var reply = Replies.GetValueOrDefault(path, new Reply(404, ""));
            ctx.Response.StatusCode = reply.Status;
            if (reply.RetryAfter != null) ctx.Response.AddHeader("Retry-After", reply.RetryAfter);
            var bytes = Encoding.UTF8.GetBytes(reply.Body);
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }
    }

    public string Write(string relativePath, string content)
    {
        var path = Path.Combine(Home, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    public void WriteClaudeCredentials(string token = "tok-1") =>
        Write(".claude/.credentials.json", $$$"""{"claudeAiOauth":{"accessToken":"{{{token}}}"}}""");

    /// <summary>An HS512-headed JWT whose payload is the given JSON.</summary>
    public static string Jwt(string payloadJson) =>
        "eyJhbGciOiJIUzUxMiJ9." + Convert.ToBase64String(Encoding.UTF8.GetBytes(payloadJson))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".sig";

    /// <summary>Sets a variable in this process until the sandbox is disposed.</summary>
    public void SetEnv(string name, string? value)
    {
        _savedEnv.TryAdd(name, Environment.GetEnvironmentVariable(name));
        Environment.SetEnvironmentVariable(name, value);
    }

    /// <summary>Points the in-process services at this sandbox.</summary>
    public void UseInProcess()
    {
        SetEnv("HOME", Home);
        SetEnv("CachePath", CacheDir);
        SetEnv("Zai__ApiBaseUrl", BaseUrl + "/api");
    }

    public Process Start(string exe, params string[] args)
    {
        var psi = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, exe))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        foreach (var key in psi.Environment.Keys.Where(k => ClearedPrefixes.Any(k.StartsWith)).ToList())
            psi.Environment.Remove(key);
        psi.Environment["HOME"] = Home;
        psi.Environment["NO_COLOR"] = "1";
        psi.Environment["UsageUrl"] = UsageUrl;
        psi.Environment["Zai__ApiBaseUrl"] = BaseUrl + "/api";
        psi.Environment["Zai__ExchangeRateApi"] = BaseUrl + "/v6/latest/USD";
        foreach (var (key, value) in Env) psi.Environment[key] = value;
        return Process.Start(psi)!;
    }

    /// <summary>Runs an executable to its end with the given stdin.</summary>
    public (int Code, string Out, string Err) Run(string exe, string stdin, params string[] args)
    {
        using var process = Start(exe, args);
        process.StandardInput.Write(stdin);
        process.StandardInput.Close();
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        Xunit.Assert.True(process.WaitForExit(30_000) && stdout.Wait(30_000), exe + " did not exit or close its output");
        return (process.ExitCode, stdout.Result, stderr.Result);
    }

    /// <summary>Runs the status line with a context on stdin and returns the printed line.</summary>
    public string StatusLine(string context, params string[] args)
    {
        var (code, stdout, _) = Run("ClaudeUsageStatusline", context, args);
        Xunit.Assert.Equal(0, code);
        return stdout;
    }

    public void Dispose()
    {
        _listener.Close();
        foreach (var (name, value) in _savedEnv) Environment.SetEnvironmentVariable(name, value);
        try { Directory.Delete(Home, true); } catch (IOException) { }
    }
}
