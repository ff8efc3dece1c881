/*
 * Fetches the Claude OAuth usage report over HTTP and maps the outcome to an ApiResult: parsed
 * usage, rate-limited with an optional retry delay, or a plain failure. Every exception is caught
 * and logged, so callers only branch on the result's properties. A single static HttpClient with a
 * five-second timeout serves every call.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using ClaudeUsageStatusline.Models;
using ClaudeUsageStatusline.Helpers;

namespace ClaudeUsageStatusline.Services;

/// <summary>
/// Each factory sets at most one outcome, and Failed leaves every property at its default, so
/// callers test Usage first and then the flags.
/// </summary>
public sealed class ApiResult
{
    public UsageResponse? Usage { get; init; }
    public bool IsRateLimited { get; init; }
    public bool IsUnauthorized { get; init; }
    public TimeSpan? RetryAfter { get; init; }

    public static ApiResult Success(UsageResponse usage) => new() { Usage = usage };
    public static ApiResult RateLimited(TimeSpan? retryAfter = null) => new() { IsRateLimited = true, RetryAfter = retryAfter };
    public static ApiResult Unauthorized() => new() { IsUnauthorized = true };
    public static ApiResult Failed() => new();
}

public static class ApiService
{
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    private const string UsageUrl = "https://api.anthropic.com/api/oauth/usage";
    private const string BetaHeader = "oauth-2025-04-20";
    /// <summary>
    /// Shared by all calls; a request longer than five seconds throws, and the handler below turns
    /// that into Failed.
    /// </summary>
    private static readonly HttpClient HttpClientInstance = new() { Timeout = TimeSpan.FromSeconds(5) };

    public static async Task<ApiResult> FetchUsageAsync(string token, CancellationToken ct = default)
    {
        try
        {
            // A UsageUrl configuration value overrides the built-in endpoint; configuration is
            // rebuilt on every call.
            using var request = new HttpRequestMessage(HttpMethod.Get, ConfigurationService.BuildConfiguration()["UsageUrl"] ?? UsageUrl);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Headers.TryAddWithoutValidation("anthropic-beta", BetaHeader);

            using var resp = await HttpClientInstance.SendAsync(request, ct);

            if (!resp.IsSuccessStatusCode)
            {
                if (resp.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                {
                    var retryAfter = resp.Headers.RetryAfter;
                    TimeSpan? retryTimeSpan = null;
                    var retryAfterPresent = false;
                    // Retry-After may be a delay or an HTTP date. A date already in the past gives
                    // no delay but still counts as present, so it is logged as unparseable.
                    if (retryAfter?.Delta is TimeSpan ts)
                    {
                        retryTimeSpan = ts;
                        retryAfterPresent = true;
                    }
                    else if (retryAfter?.Date is DateTimeOffset dt)
                    {
                        var diff = dt - DateTimeOffset.UtcNow;
                        retryTimeSpan = diff > TimeSpan.Zero ? diff : null;
                        retryAfterPresent = true;
                    }

                    var ignoredTooSmall = false;
                    // Delays under 30 seconds are dropped: Retry-After: 10 returns
                    // RateLimited(null), and callers then back off for their five-minute default.
                    if (retryTimeSpan != null && retryTimeSpan.Value < TimeSpan.FromSeconds(30))
                    {
                        ignoredTooSmall = true;
                        retryTimeSpan = null;
                    }

                    var retryLog = retryTimeSpan?.ToString()
                        ?? (ignoredTooSmall ? "discarded (< 30s floor)" :
                            retryAfterPresent ? "unparseable" : "absent");
                    Logger.Warn("API rate limited (429). Retry-After: " + retryLog);
                    return ApiResult.RateLimited(retryTimeSpan);
                }
                Logger.Warn($"API returned status {resp.StatusCode}: {resp.ReasonPhrase}");
                return ApiResult.Failed();
            }

            var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // A body of literal null deserializes to null and returns Failed; malformed JSON goes
            // to the JsonException handler instead.
            var usage = JsonSerializer.Deserialize(json, AppJsonContext.Default.UsageResponse);
            return usage != null ? ApiResult.Success(usage) : ApiResult.Failed();
        }
        catch (HttpRequestException ex)
        {
            Logger.Error(ex, "HTTP request failed when fetching usage data");
            return ApiResult.Failed();
        }
        catch (JsonException ex)
        {
            Logger.Error(ex, "Failed to deserialize API response");
            return ApiResult.Failed();
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Unexpected error fetching usage data");
            return ApiResult.Failed();
        }
    }
}
