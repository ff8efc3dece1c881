/*
 * Main sets UTF-8 console output and file logging, maps the first argument to a mode, and then
 * either prints help or runs the interactive token capture. The capture opens the billing page in
 * a browser and prints steps. It then reads one pasted line from stdin, strips a leading Bearer
 * prefix and surrounding quotes, checks a fixed prefix and three dot-separated parts, and passes
 * the token to ZaiCredentialsWriter.WriteJwt. Main's finally block runs on every exit path: it
 * deletes the statusline's refresh lock, also deletes the backoff marker when the shared outcome
 * is Success, and then shuts NLog down.
 */
using ClaudeUsageStatusline.ZaiRefresh.Models;
using ClaudeUsageStatusline.ZaiRefresh.Services;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace ClaudeUsageStatusline.ZaiRefresh;

/// <summary>
/// Console utility to refresh z.ai session token.
/// 
/// Usage:
///   ClaudeUsageStatusline.ZaiRefresh          - Refresh the token
///   ClaudeUsageStatusline.ZaiRefresh --help   - Show help
/// 
/// The utility opens z.ai in the browser and guides the user to paste the JWT token.
/// The token is saved to ~/.claude/.zai-credentials.json
/// </summary>
internal static class Program
{
    /// <summary>
    /// Created on first access, which in Main always comes after ConfigureNLog has installed the
    /// file target.
    /// </summary>
    private static Logger? _logger;
    private static Logger Logger => _logger ??= LogManager.GetCurrentClassLogger();

    private const string ZaiBillingUrl = "https://z.ai/manage-apikey/billing";

    /// <summary>
    /// Returns a RefreshResult value as the process exit code; the finally block still runs after
    /// each return inside the try, including the help paths.
    /// </summary>
    public static int Main(string[] args)
    {
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        ConfigureNLog();

        // Only the run branch overwrites this before returning, so help and unknown-argument paths
        // leave it at UnexpectedError: the finally block then deletes the lock but keeps the
        // backoff marker.
        RefreshResult outcome = RefreshResult.UnexpectedError;

        try
        {
            // An exception thrown anywhere below, including inside RunManual before it returns,
            // lands in the catch with outcome still UnexpectedError.
            var mode = ParseMode(args);

            switch (mode)
            {
                case "--help":
                    return PrintHelp();

                case "run":
                    outcome = RunManual();
                    return (int)outcome;

                // Unknown flags print help to stderr and exit with 8.
                default: // unknown
                    return PrintHelp(isError: true);
            }
        }
        catch (Exception ex)
        {
            // Fatal is within the Info–Fatal rule, so the exception and its stack trace reach the
            // daily log file.
            Logger.Fatal(ex, "Unhandled exception in ZaiRefresh");
            Console.Error.WriteLine($"Error: {ex.Message}");
            outcome = RefreshResult.UnexpectedError;
            return (int)outcome;
        }
        finally
        {
            // The guard files are updated before Shutdown so that NLog can still log and flush
            // while they are handled.
            UpdateParentGuardFiles(outcome);
            LogManager.Shutdown();
        }
    }

    /// <summary>
    /// Only args[0] is read and extra arguments are ignored. The value is trimmed and lower-cased,
    /// so " -S " becomes "-s" and maps to "run". All manual, silent and interactive aliases give
    /// the same "run" mode, and no arguments also means "run".
    /// </summary>
    private static string ParseMode(string[] args)
    {
        if (args.Length == 0)
            return "run";

        var flag = args[0].Trim().ToLowerInvariant();

        return flag switch
        {
            "--help" or "-h" or "/?" => "--help",
            "manual" or "-m" or "--manual" => "run",
            "silent" or "-s" or "--silent" => "run",
            "-i" or "--interactive" or "interactive" => "run",
            _ => "unknown"
        };
    }

    /// <summary>
    /// Opens browser and guides user through JWT extraction step by step.
    /// </summary>
    private static RefreshResult RunManual()
    {
        // Every failure path prints a red message and returns a code instead of throwing. The
        // browser is opened before the instructions are printed.
        Console.WriteLine();
        Console.WriteLine("  ╔═══════════════════════════════════════════════════════════════╗");
        Console.WriteLine("  ║           z.ai Session Token Refresh                          ║");
        Console.WriteLine("  ╚═══════════════════════════════════════════════════════════════╝");
        Console.WriteLine();
        Console.WriteLine("  Opening z.ai in your browser...");
        Console.WriteLine();

        // OpenBrowser catches its own errors and prints the URL, so the flow continues to the
        // instructions even without a browser.
        OpenBrowser(ZaiBillingUrl);

        Console.WriteLine("  ┌─────────────────────────────────────────────────────────────┐");
        Console.WriteLine("  │  INSTRUCTIONS                                               │");
        Console.WriteLine("  ├─────────────────────────────────────────────────────────────┤");
        Console.WriteLine("  │                                                             │");
        Console.WriteLine("  │  1. Log in to z.ai if needed (solve the captcha)            │");
        Console.WriteLine("  │                                                             │");
        Console.WriteLine("  │  2. Press F12 to open Developer Tools                       │");
        Console.WriteLine("  │                                                             │");
        Console.WriteLine("  │  3. Click on the 'Network' tab (not Console)                │");
        Console.WriteLine("  │                                                             │");
        Console.WriteLine("  │  4. Refresh the page (F5)                                   │");
        Console.WriteLine("  │                                                             │");
        Console.WriteLine("  │  5. In the list, click on 'accountBalance'                  │");
        Console.WriteLine("  │                                                             │");
        Console.WriteLine("  │  6. In 'Headers' tab, find 'Authorization: Bearer eyJ...'   │");
        Console.WriteLine("  │                                                             │");
        Console.WriteLine("  │  7. Copy the token AFTER 'Bearer ' (starts with eyJhbG...)  │");
        Console.WriteLine("  │                                                             │");
        Console.WriteLine("  └─────────────────────────────────────────────────────────────┘");
        Console.WriteLine();
        Console.Write("  Paste the JWT here: ");

        // ReadLine returns null when stdin is at end of input; the ?. turns that into null, which
        // the next check rejects like a blank line.
        string? input = Console.ReadLine()?.Trim();

        if (string.IsNullOrWhiteSpace(input))
        {
            Console.WriteLine();
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine("  Error: No token provided.");
            Console.ResetColor();
            // InvalidArguments is exit code 8.
            return RefreshResult.InvalidArguments;
        }

        // Handle if user copied the full header including "Bearer "
        if (input.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            // 7 is the length of "Bearer ". For example, "bearer  eyJ.a.b" matches because the
            // comparison ignores case, then becomes " eyJ.a.b", and Trim leaves "eyJ.a.b".
            input = input[7..].Trim();
        }

        // Handle if user copied with quotes
        if (input.StartsWith("\"") && input.EndsWith("\""))
        {
            // Runs after Bearer stripping, so a value pasted as Bearer "token" loses both the
            // prefix and the quotes.
            input = input[1..^1];
        }

        // Validate format - must start with the HS512 header
        if (!input.StartsWith("eyJhbGciOiJIUzUxMiJ9"))
        {
            Console.WriteLine();
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine("  Error: Invalid token format.");
            Console.WriteLine("  The token must start with 'eyJhbGciOiJIUzUxMiJ9'.");
            Console.WriteLine("  Make sure you ran the command in the Console tab and copied the result.");
            Console.ResetColor();
            return RefreshResult.InvalidArguments;
        }

        // Validate it's a proper 3-part JWT
        var parts = input.Split('.');
        if (parts.Length != 3)
        {
            Console.WriteLine();
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine("  Error: Invalid token format (must have 3 parts separated by dots).");
            Console.ResetColor();
            return RefreshResult.InvalidArguments;
        }

        // False covers both WriteJwt's own validation refusals and caught file-system exceptions;
        // only true yields Success.
        if (ZaiCredentialsWriter.WriteJwt(input))
        {
            Console.WriteLine();
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine("  Success! Token saved to ~/.claude/.zai-credentials.json");
            Console.WriteLine("  The statusline will now show your z.ai balance.");
            Console.ResetColor();
            Console.WriteLine();
            return RefreshResult.Success;
        }

        Console.WriteLine();
        Console.ForegroundColor = ConsoleColor.Red;
        Console.WriteLine("  Error: Failed to write credentials file.");
        Console.WriteLine("  Check filesystem permissions for ~/.claude/");
        Console.ResetColor();
        return RefreshResult.CredentialsWriteFailed;
    }

    /// <summary>
    /// Chooses the launcher by OS: cmd's start on Windows, open on macOS, and xdg-open elsewhere.
    /// Any exception, such as the launcher executable being absent, is logged as a warning and
    /// replaced by printed manual instructions.
    /// </summary>
    private static void OpenBrowser(string url)
    {
        try
        {
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            {
                // start treats its first quoted argument as a window title, so the empty "" keeps
                // the quoted URL from being taken as the title; CreateNoWindow hides the cmd
                // window.
                var psi = new System.Diagnostics.ProcessStartInfo("cmd", $"/c start \"\" \"{url}\"")
                {
                    CreateNoWindow = true
                };
                System.Diagnostics.Process.Start(psi);
            }
            else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
            {
                System.Diagnostics.Process.Start("open", url);
            }
            else
            {
                System.Diagnostics.Process.Start("xdg-open", url);
            }
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "Failed to open browser automatically");
            Console.WriteLine("  Could not open browser automatically. Please navigate to:");
            Console.WriteLine($"  {url}");
        }
    }

    /// <summary>
    /// With isError the text goes to stderr and the method returns 8; otherwise it goes to stdout
    /// and returns 0. The usage text lists only --help, although ParseMode accepts more aliases.
    /// </summary>
    private static int PrintHelp(bool isError = false)
    {
        var writer = isError ? Console.Error : Console.Out;
        writer.WriteLine();
        writer.WriteLine("ClaudeUsageStatusline.ZaiRefresh - Refresh z.ai session token");
        writer.WriteLine();
        writer.WriteLine("Usage:");
        writer.WriteLine("  ClaudeUsageStatusline.ZaiRefresh [--help]");
        writer.WriteLine();
        writer.WriteLine("This tool opens z.ai in your browser and guides you to copy your");
        writer.WriteLine("session token. The token is saved to ~/.claude/.zai-credentials.json");
        writer.WriteLine("and used by the statusline to display your z.ai balance.");
        writer.WriteLine();
        writer.WriteLine("Options:");
        writer.WriteLine("  --help, -h    Show this help message");
        writer.WriteLine();
        writer.WriteLine("Exit codes:");
        writer.WriteLine("  0 = Success");
        writer.WriteLine("  6 = Failed to write credentials file");
        writer.WriteLine("  8 = Invalid token format");
        writer.WriteLine(" 99 = Unexpected error");
        writer.WriteLine();
        return isError ? (int)RefreshResult.InvalidArguments : (int)RefreshResult.Success;
    }

    /// <summary>
    /// Every run, regardless of outcome, deletes the parent statusline's
    /// refresh lock (zai-refresh.lock) and, on success, also the backoff marker.
    /// </summary>
    private static void UpdateParentGuardFiles(RefreshResult outcome)
    {
        // The outer catch covers failures while resolving the cache directory. Each deletion has
        // its own try, so a failed lock delete does not stop the backoff delete.
        try
        {
            // Null means no base directory could be determined, so there is nothing to delete.
            var cacheDir = GetParentCacheDirectory();
            if (cacheDir is null)
                return;

            var lockPath = Path.Combine(cacheDir, "zai-refresh.lock");
            var backoffPath = Path.Combine(cacheDir, "zai-refresh-backoff");

            // The lock always goes.
            try { if (File.Exists(lockPath)) File.Delete(lockPath); }
            catch { /* best effort */ }

            // Clear the backoff marker once a valid token was written.
            if (outcome == RefreshResult.Success)
            {
                try { if (File.Exists(backoffPath)) File.Delete(backoffPath); }
                catch { /* best effort */ }
            }
        }
        catch (Exception ex)
        {
            // Debug is below the Info minimum set in ConfigureNLog, so this message does not reach
            // the log file.
            Logger.Debug(ex, "Failed to update parent guard files (non-critical)");
        }
    }

    /// <summary>
    /// Resolves the per-OS cache root and appends ClaudeUsageStatusline/cache. For example, on
    /// Linux with HOME=/home/u and no XDG_CACHE_HOME, the result is
    /// /home/u/.cache/ClaudeUsageStatusline/cache. The result is null whenever the base directory
    /// ends up null or empty.
    /// </summary>
    private static string? GetParentCacheDirectory()
    {
        string? baseDir;
        if (OperatingSystem.IsWindows())
        {
            // The environment variable takes precedence; the special-folder lookup is only a
            // fallback and may also return an empty string, which yields null.
            baseDir = Environment.GetEnvironmentVariable("LOCALAPPDATA");
            if (string.IsNullOrEmpty(baseDir))
                baseDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        }
        else if (OperatingSystem.IsMacOS())
        {
            var home = Environment.GetEnvironmentVariable("HOME");
            // macOS has no fallback beyond HOME, so an unset HOME yields null.
            baseDir = string.IsNullOrEmpty(home) ? null : Path.Combine(home, "Library", "Caches");
        }
        else
        {
            // XDG_CACHE_HOME wins when set and non-empty; otherwise $HOME/.cache is used.
            baseDir = Environment.GetEnvironmentVariable("XDG_CACHE_HOME");
            if (string.IsNullOrEmpty(baseDir))
            {
                var home = Environment.GetEnvironmentVariable("HOME");
                baseDir = string.IsNullOrEmpty(home) ? null : Path.Combine(home, ".cache");
            }
        }

        return string.IsNullOrEmpty(baseDir)
            ? null
            : Path.Combine(baseDir, "ClaudeUsageStatusline", "cache");
    }

    /// <summary>
    /// Replaces any existing NLog configuration with a single file target under logs beside the
    /// executable. The file name includes the short date, so there is one file per day; files are
    /// archived daily and at most 7 archives are kept.
    /// </summary>
    private static void ConfigureNLog()
    {
        var config = new LoggingConfiguration();

        var fileTarget = new FileTarget("logfile")
        {
            FileName = "${basedir}/logs/zai-refresh-${shortdate}.log",
            Layout = "${longdate} ${level:uppercase=true} | ${logger} | ${message} ${exception:format=tostring}",
            ArchiveEvery = FileArchivePeriod.Day,
            ArchiveNumbering = ArchiveNumberingMode.Date,
            MaxArchiveFiles = 7
        };

        config.AddTarget(fileTarget);
        // Trace and Debug messages are dropped by this rule, including the Debug calls in
        // UpdateParentGuardFiles.
        config.AddRule(LogLevel.Info, LogLevel.Fatal, fileTarget);

        LogManager.Configuration = config;
    }
}
