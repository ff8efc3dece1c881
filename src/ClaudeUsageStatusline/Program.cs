/*
 * Prints a one-line usage summary for Claude or z.ai. With a first argument of --daemon, it
 * instead keeps the Claude usage cache filled. Print mode reads context from stdin and picks a
 * provider from it. It then serves usage from a per-provider cache file, calling the provider API
 * only when that cache is missing or over a minute old and no rate-limit backoff is active. Both
 * modes share the cache and backoff files through CacheService, so a running daemon lets print
 * runs answer from cache. Problems are written to stdout as short text rather than thrown, and
 * z.ai token problems start a separate refresh program in a new terminal window.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Microsoft.Extensions.Configuration;
using ClaudeUsageStatusline.Helpers;
using ClaudeUsageStatusline.Models;
using ClaudeUsageStatusline.Services;
using ClaudeUsageStatusline.Formatters;

namespace ClaudeUsageStatusline;

internal static class Program
{
    private static NLog.Logger? _logger;
    /// <summary>
    /// Resolved on first access and reused; every method logs through this property rather than the
    /// field.
    /// </summary>
    private static NLog.Logger Logger => _logger ??= LogManager.GetCurrentClassLogger();

    public static async Task<int> Main(string[] args)
    {
        // UTF-8 output keeps non-ASCII text intact, such as the en dashes in the error messages.
        Console.OutputEncoding = System.Text.Encoding.UTF8;

        // Diagnostic: record startup info to a file for debugging statusline issues
        try
        {
            // Appends one line per start, beside the executable, with the arguments and whether
            // stdin is redirected; any failure is swallowed so the status line is still written.
            var diagPath = Path.Combine(AppContext.BaseDirectory, "startup-diagnostic.log");
            File.AppendAllText(diagPath,
                $"{DateTime.Now:O} | Started | Args: {string.Join(" ", args)} | Stdin redirected: {Console.IsInputRedirected}\n");
        }
        catch { /* never break the statusline */ }

        var config = ConfigurationService.BuildConfiguration();
        // After this call only Warn through Fatal reach the log file, so the Debug and Info calls
        // elsewhere produce nothing.
        ConfigureNLog(config);

        try
        {
            // Only the first argument selects the mode. No arguments, or anything other than
            // --daemon (case and surrounding spaces ignored), means print mode, so "--debug" alone
            // also prints.
            var mode = args.FirstOrDefault()?.Trim().ToLowerInvariant() ?? "--print";
            if (mode == "--daemon")
            {
                // The daemon gets one Claude token at startup and reuses it for every poll; it
                // never polls z.ai.
                var tokenResult = await ClaudeCredentialsService.GetTokenResultAsync();
                if (!tokenResult.IsSuccess)
                {
                    Logger.Error("Token retrieval failed: {Error}", tokenResult.ErrorMessage);
                    Console.Write(tokenResult.ErrorMessage);
                    return 1;
                }
                return await RunDaemonAsync(tokenResult.Token!);
            }
            return await RunPrintAsync(args);
        }
        catch (Exception ex)
        {
            // Any exception escaping either mode prints a fixed message and returns exit code 1.
            Logger.Fatal(ex, "Unhandled exception in Main");
            Console.Write("Usage: error");
            return 1;
        }
        finally
        {
            // Flushes and closes the NLog targets on every exit path, including the early returns
            // above.
            LogManager.Shutdown();
        }
    }

    /// <summary>
    /// A fetch error is printed as the whole line with exit code 0, while an unexpected exception
    /// prints a fixed message with exit code 1.
    /// </summary>
    private static async Task<int> RunPrintAsync(string[] args)
    {
        try
        {
            // Determine whether to show debug blank-field indicators
            bool debugMode = IsDebugMode(args);

            // Read context information from stdin
            ContextInfo? contextInfo = null;
            try
            {
                // debugMode goes only to the context reader; a failed read leaves contextInfo
                // null, and every later use reads it through ?. so missing context means defaults.
                contextInfo = await ContextService.ReadContextAsync(debugMode);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to read context (non-fatal, usage data will still display)");
                // Continue with null contextInfo - will use default directory
            }

            // Detect provider from context (default to "claude" if unknown)
            var provider = contextInfo?.Provider ?? "claude";
            Logger.Debug("Detected provider: " + provider);

            // Provider-based usage data fetching
            FetchResult result;
            // Any provider other than exactly "zai", including a missing one, takes the Claude
            // path.
            if (provider == "zai")
            {
                result = await FetchZaiUsageAsync(contextInfo);
            }
            else
            {
                result = await FetchClaudeUsageAsync(contextInfo);
            }

            if (result.ErrorMessage != null)
            {
                Console.Write(result.ErrorMessage);
                return 0;
            }

            // Data is non-null here because FetchResult.Ok is the only factory that sets Data and
            // Error the only one that sets ErrorMessage.
            var data = result.Data!;
            // Falls back to the process working directory when stdin gave no context or no
            // directory, then passes the path through GetDisplayDirectory.
            var rawDirPath = contextInfo?.CurrentDirectory
                          ?? PlatformHelper.GetCurrentDirectory();
            data.CurrentDirectory = PlatformHelper.GetDisplayDirectory(rawDirPath);
            // Model, context percentage and provider come from stdin, not from the fetch methods,
            // so they are filled in after the fetch.
            data.Model = contextInfo?.Model;
            data.ContextPercentage = contextInfo?.ContextPercentage;
            data.Provider = provider;

            Console.Write(StatusLineFormatter.Format(data));
            return 0;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Error in RunPrintAsync");
            Console.Write("Usage: error");
            return 1;
        }
    }

    /// <summary>
    /// Fetch z.ai usage quota with session token management.
    /// </summary>
    private static async Task<FetchResult> FetchZaiUsageAsync(ContextInfo? contextInfo)
    {
        // Get z.ai credentials (session token + optional API key)
        var credResult = await ZaiCredentialsService.GetCredentialsAsync();
        // A credentials failure returns its message before any cache or API access.
        if (!credResult.IsSuccess)
        {
            Logger.Error("z.ai credentials retrieval failed: {Error}", credResult.ErrorMessage);
            return FetchResult.Error(credResult.ErrorMessage!);
        }

        // If no session token yet, prompt interactive setup
        if (string.IsNullOrEmpty(credResult.SessionToken))
        {
            // A missing token starts the refresh program and returns at once; the message points
            // the user at the window it opens.
            Logger.Warn("z.ai session token not found – launching ZaiRefresh to guide user");
            TryLaunchZaiRefresh();
            return FetchResult.Error("z.ai: token missing – follow instructions in the new window");
        }

        // Extract customer ID from session token
        var customerId = ZaiCredentialsService.ExtractCustomerIdFromJwt(credResult.SessionToken);
        // The customer ID taken from the session token is a required argument of the usage call,
        // so a token without one ends here.
        if (string.IsNullOrEmpty(customerId))
        {
            Logger.Warn("Could not extract customer_id from z.ai session token");
            return FetchResult.Error("Usage: invalid ZAI_SESSION_TOKEN – cannot extract customer ID");
        }

        // Check cache first
        var cachedUsage = await CacheService.ReadFromCacheAsync("zai");
        // dataIsStale marks cached usage shown after a refresh was skipped or failed; it stays
        // false when the cache is fresh or the call succeeds.
        var dataIsStale = false;
        UsageResponse? usage = cachedUsage;

        // The API is only called when the z.ai cache file is missing or its write time is older
        // than the one-minute TTL.
        if (cachedUsage == null || CacheService.CacheIsStale("zai"))
        {
            // The backoff file is shared with the Claude path, so a 429 from either provider
            // pauses API calls for both until it expires.
            if (CacheService.IsInBackoff())
            {
                dataIsStale = cachedUsage != null;
                Logger.Debug("Skipping z.ai API call due to active backoff");
            }
            else
            {
                var apiResult = await ZaiApiService.FetchUsageAsync(
                    credResult.SessionToken!, customerId);

                // Each failure branch keeps any cached usage, so usage stays null only when there
                // was no cache at all.
                if (apiResult.Usage != null)
                {
                    usage = apiResult.Usage;
                    await CacheService.WriteToCacheAsync(apiResult.Usage, "zai");
                }
                else if (apiResult.IsUnauthorized)
                {
                    // 401: kick off background refresh, serve stale data
                    Logger.Warn("z.ai 401 – launching ZaiRefresh in background");
                    // A 401 starts a refresh, which its own lock and backoff files may skip, and
                    // still shows the old cache marked stale.
                    TryLaunchZaiRefresh();
                    dataIsStale = cachedUsage != null;
                }
                else if (apiResult.IsRateLimited)
                {
                    // With no usable Retry-After, the backoff defaults to five minutes.
                    CacheService.RecordBackoff(apiResult.RetryAfter ?? TimeSpan.FromMinutes(5));
                    dataIsStale = cachedUsage != null;
                }
                else
                {
                    dataIsStale = cachedUsage != null;
                }
            }
        }

        // Reached when there was no cache and no successful fetch, whether from backoff, 401, 429
        // or another failure.
        if (usage == null)
            return FetchResult.Error("Usage: z.ai session expired – refreshing in background, or run ClaudeUsageStatusline.ZaiRefresh --interactive");

        // Convert z.ai balance to display currency
        // Balance is in the configured native currency (e.g. "USD")
        decimal? displayBalance = usage.AdditionalUsage?.CurrentBalance;
        // Missing keys fall back to USD for both currencies, so by default no conversion runs.
        var config = ConfigurationService.BuildConfiguration();
        var nativeCurrency = config["Zai:NativeCurrency"] ?? "USD";
        var displayCurrency = config["Zai:DisplayCurrency"] ?? "USD";
        var exchangeRateApi = config["Zai:ExchangeRateApi"] ?? "https://open.er-api.com/v6/latest/USD";
        // A missing or non-numeric ExchangeRateCacheHours gives 24.
        var exchangeRateCacheHours = int.TryParse(config["Zai:ExchangeRateCacheHours"], out var h) ? h : 24;

        // Conversion runs only when there is a balance and the two codes differ ignoring case;
        // native USD with display usd skips it.
        if (displayBalance.HasValue && !string.Equals(nativeCurrency, displayCurrency, StringComparison.OrdinalIgnoreCase))
        {
            displayBalance = await CurrencyService.ConvertAsync(
                displayBalance.Value, nativeCurrency, displayCurrency,
                exchangeRateApi, exchangeRateCacheHours);
        }

        // The symbol follows the display currency even when there is no balance.
        var zaiCurrencySymbol = CurrencyService.GetSymbol(displayCurrency);

        // Unlike the Claude path, no five-hour session window is filled for z.ai.
        return FetchResult.Ok(new StatusLineData
        {
            SevenDay = usage.SevenDay,
            AdditionalUsage = usage.AdditionalUsage,
            Subscription = usage.Subscription,
            ZaiBalance = displayBalance,
            ZaiCurrency = zaiCurrencySymbol,
            IsStale = dataIsStale
        });
    }

    /// <summary>
    /// Fire-and-forget launch of ZaiRefresh in a new terminal window.
    /// Checks backoff and lock files to avoid stampede.
    /// </summary>
    private static void TryLaunchZaiRefresh()
    {
        // A backoff marker suppresses launches for five minutes after it is written. A lock file
        // created with CreateNew lets only one caller proceed. Every failure, including a missing
        // binary, is logged as a warning and never reaches the status line.
        try
        {
            var cacheDir = CacheService.GetCacheDirectory();
            Directory.CreateDirectory(cacheDir);

            var lockPath = Path.Combine(cacheDir, "zai-refresh.lock");

            var backoffPath = Path.Combine(cacheDir, "zai-refresh-backoff");
            if (File.Exists(backoffPath))
            {
                // Age comes from the marker's write time, not its contents; at five minutes or
                // older the marker is deleted and the launch goes ahead.
                var age = DateTimeOffset.UtcNow - new FileInfo(backoffPath).LastWriteTimeUtc;
                if (age < TimeSpan.FromMinutes(5))
                {
                    Logger.Debug($"ZaiRefresh in backoff ({age.TotalSeconds:F0}s ago), skipping");
                    return;
                }
                try { File.Delete(backoffPath); } catch { }
            }

            if (File.Exists(lockPath))
            {
                var lockAge = DateTimeOffset.UtcNow - new FileInfo(lockPath).LastWriteTimeUtc;
                // A lock two minutes or older is treated as abandoned and removed so CreateNew can
                // succeed. This method leaves the lock in place after a launch, so its next launch
                // waits for the lock to age two minutes.
                if (lockAge >= TimeSpan.FromMinutes(2))
                {
                    Logger.Debug($"Reclaiming stale lock (age {lockAge.TotalSeconds:F0}s)");
                    try { File.Delete(lockPath); } catch { }
                }
            }

            FileStream? lockStream;
            try
            {
                // CreateNew throws IOException when the file already exists, which makes creation
                // the test-and-set: of two racing processes only one gets the stream.
                lockStream = new FileStream(lockPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            }
            catch (IOException)
            {
                Logger.Debug("ZaiRefresh lock held by another process, skipping");
                return;
            }

            // Write a timestamp into the lock file
            try
            {
                // Disposing the writer also closes lockStream, so the second Dispose in the
                // finally has no further effect.
                using var writer = new StreamWriter(lockStream);
                writer.Write(DateTimeOffset.UtcNow.ToString("O"));
            }
            finally
            {
                lockStream?.Dispose();
            }

            var exeName = OperatingSystem.IsWindows()
                ? "ClaudeUsageStatusline.ZaiRefresh.exe"
                : "ClaudeUsageStatusline.ZaiRefresh";
            // The refresh binary is looked for beside the running executable, or in the app base
            // directory when ProcessPath is null.
            var exeDir = Path.GetDirectoryName(Environment.ProcessPath)
                      ?? AppContext.BaseDirectory;
            var exePath = Path.Combine(exeDir, exeName);

            if (!File.Exists(exePath))
            {
                Logger.Warn($"ZaiRefresh binary not found at {exePath} – cannot auto-refresh");
                // A missing binary writes the backoff marker, so the next five minutes of calls
                // return early. The lock is removed so it does not also block attempts after that.
                try { File.WriteAllText(backoffPath, DateTimeOffset.UtcNow.ToString("O")); } catch { }
                try { File.Delete(lockPath); } catch { }
                return;
            }

            // Starts the process without waiting; the lock is not released here.
            LaunchInNewWindow(exePath, exeDir);
            Logger.Info("ZaiRefresh launched in new terminal window");
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "Failed to launch ZaiRefresh in background");
        }
    }

    /// <summary>
    /// Starts the binary in a new terminal for the current OS and returns without waiting;
    /// disposing the returned Process only releases the handle and does not stop the child.
    /// </summary>
    private static void LaunchInNewWindow(string exePath, string workingDir)
    {
        if (OperatingSystem.IsWindows())
        {
            var startInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = $"/c start \"z.ai Token Refresh\" \"{exePath}\"",
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = workingDir
            };
            using var _ = System.Diagnostics.Process.Start(startInfo);
        }
        else if (OperatingSystem.IsMacOS())
        {
            // Use "open" to launch the binary in a new Terminal window; no shell parses the
            // arguments, so the path is passed as one argument without quotes.
            var startInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "open",
                ArgumentList = { "-a", "Terminal", exePath },
                UseShellExecute = false,
                WorkingDirectory = workingDir
            };
            using var _ = System.Diagnostics.Process.Start(startInfo);
        }
        else
        {
            // Linux: try common terminal emulators, each given its flag and the path as separate
            // arguments, since no shell parses them.
            var terminals = new[]
            {
                ("gnome-terminal", "--"),
                ("konsole", "-e"),
                ("xfce4-terminal", "-e"),
                ("xterm", "-e"),
            };
            // Tries each terminal in order, and Process.Start throwing for a missing program moves
            // on to the next. The first terminal that starts ends the loop, even if it then fails
            // to run the binary.
            foreach (var (term, flag) in terminals)
            {
                try
                {
                    var startInfo = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = term,
                        ArgumentList = { flag, exePath },
                        UseShellExecute = false,
                        WorkingDirectory = workingDir
                    };
                    using var proc = System.Diagnostics.Process.Start(startInfo);
                    if (proc != null) return;
                }
                catch { }
            }
            // Reached only when none of the listed terminals could be started.
            Logger.Warn("Could not find a terminal emulator to launch ZaiRefresh");
        }
    }

    /// <summary>
    /// Fetch Claude usage quota.
    /// </summary>
    private static async Task<FetchResult> FetchClaudeUsageAsync(ContextInfo? contextInfo)
    {
        // Token resolution and usage fetch
        var tokenResult = await ClaudeCredentialsService.GetTokenResultAsync();
        // A token failure returns its message before any cache or API access.
        if (!tokenResult.IsSuccess)
        {
            Logger.Error("Token retrieval failed: {Error}", tokenResult.ErrorMessage);
            return FetchResult.Error(tokenResult.ErrorMessage!);
        }
        var token = tokenResult.Token!;

        var dataIsStale = false;
        // isRateLimited is set only when there is no cached data, and selects "rate-limited" over
        // the generic "unavailable" message.
        var isRateLimited = false;
        UsageResponse? usage = await CacheService.ReadFromCacheAsync("claude");

        // Same gate as the z.ai path, using the claude cache file: the call is skipped while that
        // cache is under a minute old.
        if (usage == null || CacheService.CacheIsStale("claude"))
        {
            // The shared backoff file also blocks Claude calls after a z.ai 429.
            if (CacheService.IsInBackoff())
            {
                dataIsStale = usage != null;
                isRateLimited = usage == null;
                Logger.Debug("Skipping API call due to active backoff");
            }
            else
            {
                // No cancellation token is passed here; the HttpClient's five-second timeout
                // bounds the wait.
                var apiResult = await ApiService.FetchUsageAsync(token);
                if (apiResult.Usage != null)
                {
                    usage = apiResult.Usage;
                    await CacheService.WriteToCacheAsync(apiResult.Usage, "claude");
                }
                else if (apiResult.IsRateLimited)
                {
                    CacheService.RecordBackoff(apiResult.RetryAfter ?? TimeSpan.FromMinutes(5));
                    dataIsStale = usage != null;
                    isRateLimited = usage == null;
                }
                else
                {
                    dataIsStale = usage != null;
                }
            }
        }

        // For example, no cache and an active backoff give "Usage: rate-limited", while no cache
        // and a 500 response give "Usage: unavailable".
        if (usage == null)
            return FetchResult.Error(isRateLimited ? "Usage: rate-limited" : "Usage: unavailable");

        // Session is taken from the five-hour window.
        return FetchResult.Ok(new StatusLineData
        {
            Session = usage.FiveHour,
            SevenDay = usage.SevenDay,
            SevenDaySonnet = usage.SevenDaySonnet,
            SevenDayOpus = usage.SevenDayOpus,
            AdditionalUsage = usage.AdditionalUsage,
            Subscription = usage.Subscription,
            IsStale = dataIsStale
        });
    }

    /// <summary>
    /// Polls the Claude API once a minute until Ctrl+C. Successes go to the claude cache and 429s
    /// to the shared backoff file, which print runs read; the loop itself does not check
    /// IsInBackoff. Other failures just wait for the next poll.
    /// </summary>
    private static async Task<int> RunDaemonAsync(string token)
    {
        try
        {
            Logger.Debug("Starting daemon mode");

            using var cts = new CancellationTokenSource();
            // Setting e.Cancel stops Ctrl+C from ending the process, so the loop can exit normally
            // and the finally can remove the handler.
            ConsoleCancelEventHandler cancelHandler = (_, e) => { e.Cancel = true; cts.Cancel(); };
            Console.CancelKeyPress += cancelHandler;
            try
            {
                while (!cts.IsCancellationRequested)
                {
                    try
                    {
                        // Cancellation during the request is caught inside FetchUsageAsync and
                        // comes back as Failed; the while condition then ends the loop.
                        var apiResult = await ApiService.FetchUsageAsync(token, cts.Token);
                        if (apiResult.Usage != null)
                        {
                            await CacheService.WriteToCacheAsync(apiResult.Usage, "claude");
                        }
                        else if (apiResult.IsRateLimited)
                        {
                            CacheService.RecordBackoff(apiResult.RetryAfter ?? TimeSpan.FromMinutes(5));
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn(ex, "Error in daemon loop (will retry)");
                    }

                    try
                    {
                        // The one-minute delay matches the cache TTL. Cancelling it throws, and
                        // the empty catch absorbs that so the loop condition is checked again.
                        await Task.Delay(TimeSpan.FromMinutes(1), cts.Token);
                    }
                    catch
                    {
                        // Cancellation or other expected
                    }
                }

                Logger.Debug("Daemon stopped");
                return 0;
            }
            finally
            {
                // Detached so the handler does not keep referring to the disposed
                // CancellationTokenSource.
                Console.CancelKeyPress -= cancelHandler;
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Error in RunDaemonAsync");
            return 1;
        }
    }

    private static bool IsDebugMode(string[] args)
    {
        // Debug indicators are on when a debugger is attached or when any argument, not only the
        // first, is --debug in any case.
        return System.Diagnostics.Debugger.IsAttached ||
               args.Any(a => a.Equals("--debug", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Replaces any existing NLog setup with one daily file under logs beside the executable,
    /// keeping seven date-numbered archives.
    /// </summary>
    private static void ConfigureNLog(IConfiguration config)
    {
        var nlogConfig = new NLog.Config.LoggingConfiguration();

        var fileTarget = new NLog.Targets.FileTarget("logfile")
        {
            FileName = "${basedir}/logs/statusline-${shortdate}.log",
            Layout = "${longdate} ${level:uppercase=true} | ${logger} | ${message} ${exception:format=tostring}",
            ArchiveEvery = NLog.Targets.FileArchivePeriod.Day,
            ArchiveNumbering = NLog.Targets.ArchiveNumberingMode.Date,
            MaxArchiveFiles = 7
        };

        nlogConfig.AddTarget(fileTarget);
        nlogConfig.AddRule(LogLevel.Warn, LogLevel.Fatal, fileTarget);

        NLog.LogManager.Configuration = nlogConfig;
    }

    /// <summary>
    /// Each instance holds either Data or ErrorMessage, depending on which factory built it;
    /// RunPrintAsync checks ErrorMessage first.
    /// </summary>
    private sealed class FetchResult
    {
        public StatusLineData? Data { get; init; }
        public string? ErrorMessage { get; init; }
        public static FetchResult Ok(StatusLineData data) => new() { Data = data };
        public static FetchResult Error(string message) => new() { ErrorMessage = message };
    }
}
