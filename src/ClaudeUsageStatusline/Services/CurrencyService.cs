using System.Net.Http;
using System.Text.Json;
using ClaudeUsageStatusline.Models;
using NLog;

namespace ClaudeUsageStatusline.Services;

/// <summary>
/// Converts amounts between currencies using the public open.er-api.com API.
/// Exchange rates are cached on disk for a configurable TTL (default 24 h).
/// If conversion is not possible the original amount is returned unchanged.
/// </summary>
public static class CurrencyService
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    private static readonly TimeSpan DefaultCacheTtl = TimeSpan.FromHours(24);
    private const string CacheFileName = "currency-rates.json";
    private const int MaxResponseBytes = 100_000;

    /// <summary>Shared <see cref="HttpClient"/> – avoids socket exhaustion.</summary>
    private static readonly HttpClient HttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(3)
    };

    // -------------------------------------------------------------------------
    // Currency symbol lookup
    // -------------------------------------------------------------------------

    /// <summary>Maps ISO 4217 codes to their currency symbols.</summary>
    private static readonly Dictionary<string, string> CurrencySymbols =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["USD"] = "$",
            ["EUR"] = "€",
            ["GBP"] = "£",
            ["JPY"] = "¥",
            ["CNY"] = "¥",
            ["CAD"] = "C$",
            ["AUD"] = "A$",
            ["CHF"] = "CHF",
            ["HKD"] = "HK$",
            ["SGD"] = "S$",
            ["INR"] = "₹",
            ["KRW"] = "₩",
            ["BRL"] = "R$",
            ["MXN"] = "Mex$",
            ["RUB"] = "₽",
            ["TRY"] = "₺"
        };

    /// <summary>
    /// Returns the display symbol for the given ISO 4217 currency code.
    /// Falls back to the code itself when no known symbol exists.
    /// </summary>
    /// <param name="currencyCode">ISO4217 code such as "USD", "EUR", "JPY".</param>
    public static string GetSymbol(string currencyCode)
    {
        // A null or empty code shows a dollar sign, so callers with no configured currency still
        // get a symbol.
        if (string.IsNullOrEmpty(currencyCode))
        {
            return "$";
        }

        // Lookup ignores case, so "eur" gives "€"; an unknown code such as "SEK" is shown as the
        // code itself.
        return CurrencySymbols.TryGetValue(currencyCode, out var symbol)
            ? symbol
            : currencyCode;
    }

    // -------------------------------------------------------------------------
    // Public API
    // -------------------------------------------------------------------------

    /// <summary>
    /// Converts <paramref name="amount"/> from <paramref name="fromCurrency"/>
    /// to <paramref name="toCurrency"/> using exchange rates fetched from
    /// <paramref name="apiUrl"/>.
    /// </summary>
    /// <param name="amount">The numeric amount to convert.</param>
    /// <param name="fromCurrency">Source currency (ISO 4217, e.g. "USD").</param>
    /// <param name="toCurrency">Target currency (ISO 4217, e.g. "EUR").</param>
    /// <param name="apiUrl">Base URL of the exchange-rate API endpoint.</param>
    /// <param name="cacheTtlHours">How long to keep cached rates on disk.</param>
    /// <returns>
    /// The converted amount, or the original <paramref name="amount"/> unchanged
    /// if conversion is not possible (missing rates, network failure, etc.).
    /// </returns>
    public static async Task<decimal> ConvertAsync(
        decimal amount,
        string fromCurrency,
        string toCurrency,
        string apiUrl,
        int cacheTtlHours = 24)
    {
        // No conversion needed when both currencies are the same.
        if (string.Equals(fromCurrency, toCurrency, StringComparison.OrdinalIgnoreCase))
        {
            // The comparison ignores case, so "usd" to "USD" skips the network and cache entirely.
            return amount;
        }

        // The TTL is given in whole hours; zero or a negative value makes every cached file stale
        // and forces a fetch.
        ExchangeRateResponse? rates = await GetRatesAsync(apiUrl, TimeSpan.FromHours(cacheTtlHours));

        if (rates?.Rates is null)
        {
            Logger.Warn("Currency rates unavailable – returning " + fromCurrency + " amount unchanged");
            return amount;
        }

        // A zero source rate is rejected here because it would be the divisor below and throw a
        // DivideByZeroException.
        if (!rates.Rates.TryGetValue(fromCurrency.ToUpperInvariant(), out var fromRate) || fromRate == 0m)
        {
            Logger.Warn("No rate found for source currency " + fromCurrency + " – returning amount unchanged");
            return amount;
        }

        // A zero target rate is accepted and yields zero; only a missing one falls back to the
        // original amount.
        if (!rates.Rates.TryGetValue(toCurrency.ToUpperInvariant(), out var toRate))
        {
            Logger.Warn("No rate found for target currency " + toCurrency + " – returning amount unchanged");
            return amount;
        }

        // Rates are expressed relative to the base currency.
        // Conversion formula: amount * toRate / fromRate
        return amount * toRate / fromRate;
    }

    // -------------------------------------------------------------------------
    // Cache helpers
    // -------------------------------------------------------------------------

    private static async Task<ExchangeRateResponse?> GetRatesAsync(string apiUrl, TimeSpan ttl)
    {
        var cachePath = GetCachePath();

        // — Cache hit —
        var cached = ReadCache(cachePath);
        // A cache file that exists but fails to parse counts as a miss, so a corrupt file is
        // replaced on the next good fetch.
        if (cached is not null && !IsCacheStale(cachePath, ttl))
        {
            Logger.Debug("Using fresh currency rates cache");
            return cached;
        }

        // — Cache miss / stale → fetch from network —
        try
        {
            Logger.Debug("Fetching currency rates from " + apiUrl);
            var raw = await HttpClient.GetStringAsync(apiUrl);

            // The check counts characters rather than bytes and runs after the whole body is
            // already in memory; an oversized reply keeps any stale cache.
            if (raw.Length > MaxResponseBytes)
            {
                Logger.Warn($"Exchange rate API response exceeds {MaxResponseBytes} bytes – ignoring");
                // Returns the cached rates even if they are stale, or null when there is no cache.
                return cached;
            }

            // A JsonException thrown here is caught below, so malformed JSON also falls back to
            // the cache.
            var response = JsonSerializer.Deserialize(raw, AppJsonContext.Default.ExchangeRateResponse);

            if (response is null
                    || !string.Equals(response.Result, "success", StringComparison.Ordinal)
                    || response.Rates is null
                    || response.Rates.Count == 0)
            {
                Logger.Warn("Exchange rate API returned empty, malformed, or non-success response");
                // Fall back to stale cache rather than returning null
                return cached;
            }

            // The raw text is written only after validation, so the cache never holds a
            // non-success or empty reply.
            WriteCache(cachePath, raw);
            return response;
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "Failed to fetch currency rates from " + apiUrl);
            // Best-effort: return whatever we have on disk (even if stale)
            if (cached is not null)
            {
                Logger.Debug("Falling back to stale currency rates cache");
                return cached;
            }

            return null;
        }
    }

    private static string GetCachePath()
        => Path.Combine(CacheService.GetCacheDirectory(), CacheFileName);

    /// <summary>
    /// Any read or parse failure reads as "no cache" rather than an error.
    /// </summary>
    private static ExchangeRateResponse? ReadCache(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize(json, AppJsonContext.Default.ExchangeRateResponse);
        }
        catch (Exception ex)
        {
            Logger.Debug(ex, "Failed to read currency rates cache");
            return null;
        }
    }

    /// <summary>
    /// Age is measured from the file's write time, not from the API's update timestamp, so
    /// rewriting the same rates restarts the TTL.
    /// </summary>
    private static bool IsCacheStale(string path, TimeSpan ttl)
    {
        try
        {
            if (!File.Exists(path))
            {
                return true;
            }

            var age = DateTimeOffset.UtcNow - new FileInfo(path).LastWriteTimeUtc;
            return age > ttl;
        }
        catch
        {
            // If the age cannot be read, the cache counts as stale, which forces a fetch.
            return true;
        }
    }

    private static void WriteCache(string path, string rawJson)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Writing to a temporary file and then moving it over the target means a reader never
            // sees a half-written cache file.
            var tempPath = path + ".tmp";
            File.WriteAllText(tempPath, rawJson);
            File.Move(tempPath, path, overwrite: true);
        }
        catch (Exception ex)
        {
            // A write failure is only logged, and the freshly fetched rates are still returned to
            // the caller.
            Logger.Warn(ex, "Failed to write currency rates cache");
        }
    }
}
