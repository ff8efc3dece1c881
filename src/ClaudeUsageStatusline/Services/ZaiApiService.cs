using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using ClaudeUsageStatusline.Models;
using NLog;

namespace ClaudeUsageStatusline.Services;

/// <summary>
/// Service for fetching usage data from the z.ai Account Balance API.
/// Handles HTTP communication, error handling, and response deserialization.
/// </summary>
public static class ZaiApiService
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    // Static HttpClient instance to prevent socket exhaustion
    private static readonly HttpClient HttpClientInstance = new()
    {
        Timeout = TimeSpan.FromSeconds(5)
    };

    /// <summary>
    /// Asynchronously fetches usage data from the z.ai account-balance API
    /// using the Bearer session token + customer_id from the JWT.
    /// </summary>
    /// <param name="sessionToken">User JWT for Authorization: Bearer.</param>
    /// <param name="customerId">customer_id claim extracted from the JWT.</param>
    /// <param name="ct">Optional cancellation token.</param>
    public static async Task<ApiResult> FetchUsageAsync(
        string sessionToken,
        string customerId,
        CancellationToken ct = default)
    {
        var configuration = ConfigurationService.BuildConfiguration();
        // Both parts come from configuration and are joined with no separator, so the endpoint
        // must start with "/" and the base URL must not end with one.
        var apiBaseUrl = configuration["Zai:ApiBaseUrl"] ?? "https://api.z.ai/api";
        var endpoint = configuration["Zai:BalanceEndpoint"] ?? "/platform-charge-zai/business/accountBalance";
        var url = apiBaseUrl + endpoint;

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, url);

            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sessionToken);

            // The endpoint is read-only but still takes a JSON body with the customer id.
            var requestBody = JsonSerializer.Serialize(new { customerId });
            request.Content = new StringContent(requestBody, Encoding.UTF8, "application/json");

            // A timeout surfaces as TaskCanceledException, which falls to the general catch and
            // yields Failed rather than RateLimited.
            using var resp = await HttpClientInstance.SendAsync(request, ct);

            if (!resp.IsSuccessStatusCode)
            {
                if (resp.StatusCode == HttpStatusCode.TooManyRequests)
                {
                    // Parse Retry-After as delta or date.
                    TimeSpan? retryAfter = null;
                    // This records whether the header held a value, so the log can tell "absent"
                    // apart from "unparseable".
                    var retryAfterPresent = false;
                    if (resp.Headers.RetryAfter is { } retryAfterHeader)
                    {
                        if (retryAfterHeader.Delta is { } delta)
                        {
                            retryAfter = delta;
                            retryAfterPresent = true;
                        }
                        else if (retryAfterHeader.Date is { } dateRetryAfter)
                        {
                            // A date in the past yields no usable cooldown.
                            retryAfter = dateRetryAfter > DateTimeOffset.UtcNow
                                ? dateRetryAfter - DateTimeOffset.UtcNow
                                : null;
                            // A Retry-After date that is already in the past is logged as
                            // unparseable.
                            retryAfterPresent = true;
                        }
                    }
                    var rateLimitFloored = false;
                    // Example: "Retry-After: 10" becomes null here, so the caller applies its own
                    // cooldown instead of 10 s.
                    if (retryAfter is { } ra && ra < TimeSpan.FromSeconds(30))
                    {
                        // Discard headers implying a sub-floor cooldown, otherwise an
                        // upstream "Retry-After: 1" shortens our cooldown below 30s
                        rateLimitFloored = true;
                        retryAfter = null;
                    }
                    var retryAfterLog = retryAfter?.ToString()
                        ?? (rateLimitFloored ? "discarded (< 30s floor)" : retryAfterPresent ? "unparseable" : "absent");
                    Logger.Warn("z.ai API rate limited (429). Retry-After: " + retryAfterLog);
                    return ApiResult.RateLimited(retryAfter);
                }

                if (resp.StatusCode == HttpStatusCode.Unauthorized)
                {
                    Logger.Warn("z.ai API returned HTTP 401 – triggering refresh");
                    return ApiResult.Unauthorized();
                }

                // The error body is logged verbatim and can be large.
                var errorContent = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                Logger.Warn($"z.ai API returned status {resp.StatusCode}: {resp.ReasonPhrase} Body: {errorContent}");
                return ApiResult.Failed();
            }

            var responseJson = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // The full response is logged at Debug level, including any balance and account data.
            Logger.Debug($"z.ai API response from {url}: {responseJson}");

            ZaiAccountBalanceResponse? balance;
            try
            {
                balance = JsonSerializer.Deserialize<ZaiAccountBalanceResponse>(
                    responseJson, AppJsonContext.Default.ZaiAccountBalanceResponse);
            }
            catch (JsonException jex)
            {
                Logger.Warn(jex, $"z.ai API response JSON parse failed: {responseJson}");
                return ApiResult.Failed();
            }

            if (balance is null)
            {
                Logger.Warn($"z.ai API response deserialized to null: {responseJson}");
                return ApiResult.Failed();
            }

            // z.ai can return HTTP 200 with the auth error carried in body.code.
            // Mirror the HTTP 401 path so the chain wrapper can refresh and retry.
            if (balance.Code is 401 or 403)
            {
                Logger.Warn($"z.ai API body reported code={balance.Code} msg='{balance.Msg}' – triggering refresh");
                return ApiResult.Unauthorized();
            }

            if (!balance.Success || balance.Data is null)
            {
                Logger.Warn($"z.ai API returned success=false (code={balance.Code}, msg='{balance.Msg}')");
                return ApiResult.Failed();
            }

            var responseData = MapAccountBalanceToUsage(balance);
            return responseData is null ? ApiResult.Failed() : ApiResult.Success(responseData);
        }
        catch (HttpRequestException ex)
        {
            Logger.Error(ex, "HTTP request failed when fetching z.ai account balance");
            return ApiResult.Failed();
        }
        catch (JsonException ex)
        {
            Logger.Error(ex, "Failed to deserialize z.ai API response");
            return ApiResult.Failed();
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Unexpected error fetching z.ai account balance");
            return ApiResult.Failed();
        }
    }

    private static UsageResponse? MapAccountBalanceToUsage(ZaiAccountBalanceResponse envelope)
    {
        var data = envelope.Data;
        if (data is null)
        {
            return null;
        }

        // A missing total balance is shown as 0, which reads the same as a real zero balance.
        var totalBalance = data.TotalBalance ?? 0m;

        return new UsageResponse
        {
            SevenDay = new UsageWindow
            {
                Utilization = 0,
                ResetsAt = null
            },
            // Carry total balance via the CurrentBalance field on AdditionalUsage
            // so it flows through the existing cache → worker → status-line
            // pipeline without a parallel data model.
            AdditionalUsage = new AdditionalUsage
            {
                AmountSpent = 0m,
                MonthlyLimit = 0m,
                CurrentBalance = totalBalance,
                Enabled = true
            },
            Subscription = new Subscription
            {
                Tier = "zai"
            }
        };
    }
}
