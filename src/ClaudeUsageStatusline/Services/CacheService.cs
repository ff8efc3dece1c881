/*
 * Keeps per-provider usage snapshots, plus one rate-limit backoff deadline, as files in a cache
 * directory that every run of the program shares. Freshness is judged by the cache file's write
 * time against a one-minute TTL, never by the JSON content. Writes go to a temporary file that is
 * then moved into place. Each method catches its own exceptions and returns the answer that leads
 * callers to refetch or proceed: null, stale, or no backoff.
 */
using System;
using System.Threading.Tasks;
using System.IO;
using System.Text.Json;
using ClaudeUsageStatusline.Models;
using ClaudeUsageStatusline.Helpers;
using NLog;

namespace ClaudeUsageStatusline.Services;

public static class CacheService
{
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Example: a cache written 90 seconds ago is older than this and stale; at 45 seconds it is
    /// fresh.
    /// </summary>
    private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Reads usage data from cache file if it exists and is valid.
    /// </summary>
    public static async Task<UsageResponse?> ReadFromCacheAsync(string provider = "claude")
    {
        try
        {
            var cachePath = GetCachePath(provider);
            // A missing file, a read error or JSON that fails to parse all give null, which
            // callers treat as no cache.
            if (!File.Exists(cachePath)) return null;
            var json = await File.ReadAllTextAsync(cachePath);
            return JsonSerializer.Deserialize(json, AppJsonContext.Default.UsageResponse);
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "Failed to read cache file for provider {0}", provider);
            return null;
        }
    }

    /// <summary>
    /// Writes usage data to cache file with timestamp.
    /// </summary>
    public static async Task WriteToCacheAsync(UsageResponse usage, string provider = "claude")
    {
        try
        {
            var cachePath = GetCachePath(provider);
            // Creates the cache directory on first write, since nothing else creates it before a
            // cache is saved.
            Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);
            var json = JsonSerializer.Serialize(usage, AppJsonContext.Default.UsageResponse);
            // The JSON is written to a .tmp file and then moved over the real file, so a reader
            // finds the previous or the new complete file instead of a partial one.
            var tempPath = cachePath + ".tmp";
            await File.WriteAllTextAsync(tempPath, json);
            File.Move(tempPath, cachePath, overwrite: true);
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "Failed to write cache file for provider {0}", provider);
        }
    }

    /// <summary>
    /// Checks if cache is fresh (within 1-minute TTL).
    /// </summary>
    public static bool CacheIsStale(string provider = "claude")
    {
        try
        {
            var cachePath = GetCachePath(provider);
            // A missing file counts as stale, and so does any error below, which leads callers to
            // try the API.
            if (!File.Exists(cachePath)) return true;

            var age = DateTimeOffset.UtcNow - new FileInfo(cachePath).LastWriteTimeUtc;
            return age > CacheTtl;
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "Failed to check cache staleness for provider {0}", provider);
            return true;
        }
    }

    private static string GetCachePath(string provider)
    {
        var cacheDir = GetCacheDirectory();
        return Path.Combine(cacheDir, $"usage-{provider}.json");
    }

    /// <summary>
    /// A single backoff file serves every provider.
    /// </summary>
    private static string GetBackoffPath()
    {
        var cacheDir = GetCacheDirectory();
        return Path.Combine(cacheDir, "backoff.json");
    }

    /// <summary>
    /// Records a backoff period after a rate limit (429) response.
    /// Stored in backoff.json alongside the usage cache.
    /// </summary>
    public static void RecordBackoff(TimeSpan duration)
    {
        try
        {
            var path = GetBackoffPath();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The deadline is stored as an absolute round-trip time; a five-minute duration
            // recorded at 12:00:00 UTC gives 12:05:00 UTC.
            var retryAfter = DateTimeOffset.UtcNow + duration;
            var json = $"{{\"retryAfter\":\"{retryAfter:O}\"}}";
            var tempPath = path + ".tmp";
            File.WriteAllText(tempPath, json);
            File.Move(tempPath, path, overwrite: true);
            Logger.Info($"Recorded API backoff until {retryAfter:O}");
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "Failed to write backoff file");
        }
    }

    /// <summary>
    /// Checks if we are still in an API rate-limit backoff period.
    /// Returns true if skipping the API call is safe.
    /// </summary>
    public static bool IsInBackoff()
    {
        try
        {
            var path = GetBackoffPath();
            if (!File.Exists(path)) return false;

            var json = File.ReadAllText(path);
            using var doc = JsonDocument.Parse(json);
            // A file without retryAfter means no backoff and is left in place. An expired deadline
            // deletes the file, so later checks stop at File.Exists.
            if (doc.RootElement.TryGetProperty("retryAfter", out var retryProp))
            {
                var retryTime = retryProp.GetDateTimeOffset();
                if (DateTimeOffset.UtcNow < retryTime)
                {
                    Logger.Debug($"In backoff until {retryTime:O}");
                    return true;
                }
                try { File.Delete(path); } catch { }
            }
            return false;
        }
        catch (Exception ex)
        {
            // An unreadable or malformed file means no backoff, so API calls resume.
            Logger.Warn(ex, "Failed to read backoff file, assuming no backoff");
            return false;
        }
    }

    /// <summary>
    /// Order of choice: a CachePath setting (made absolute against the process working directory
    /// when relative), then the platform cache base, then LocalApplicationData, then the app base
    /// directory. A configured CachePath is used as it stands, while every other base gets
    /// ClaudeUsageStatusline/cache appended.
    /// </summary>
    internal static string GetCacheDirectory()
    {
        // 1. Check CachePath from configuration (appsettings.json or env var)
        try
        {
            var config = ConfigurationService.BuildConfiguration();
            var configured = config["CachePath"];
            if (!string.IsNullOrEmpty(configured))
                return Path.GetFullPath(configured);
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "Failed to read CachePath from config, using platform default");
        }

        // 2. Platform-specific standard cache locations
        string? basePath = null;

        if (OperatingSystem.IsWindows())
        {
            // Environment.GetFolderPath returns C:\Users\<username>\AppData\Local
            basePath = Environment.GetEnvironmentVariable("LOCALAPPDATA");
            if (string.IsNullOrEmpty(basePath))
                basePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        }
        else if (OperatingSystem.IsMacOS())
        {
            // macOS standard: $HOME/Library/Caches
            var home = Environment.GetEnvironmentVariable("HOME");
            // With HOME unset on macOS, basePath stays null and the general fallbacks below apply.
            if (!string.IsNullOrEmpty(home))
                basePath = Path.Combine(home, "Library", "Caches");
        }
        else
        {
            // Linux: XDG_CACHE_HOME or $HOME/.cache
            basePath = Environment.GetEnvironmentVariable("XDG_CACHE_HOME");
            if (string.IsNullOrEmpty(basePath))
            {
                var home = Environment.GetEnvironmentVariable("HOME");
                if (!string.IsNullOrEmpty(home))
                    basePath = Path.Combine(home, ".cache");
            }
        }

        // 3. Fallbacks
        if (string.IsNullOrEmpty(basePath))
            basePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        if (string.IsNullOrEmpty(basePath))
            basePath = AppContext.BaseDirectory;

        // On Linux with HOME set and XDG_CACHE_HOME unset this gives
        // $HOME/.cache/ClaudeUsageStatusline/cache.
        return Path.Combine(basePath, "ClaudeUsageStatusline", "cache");
    }
}
