using System.Text.Json.Serialization;

namespace ClaudeUsageStatusline.Models;

/// <summary>
/// Response model for the open.er-api.com exchange rate API.
/// https://open.er-api.com/v6/latest/USD
/// </summary>
public sealed class ExchangeRateResponse
{
    /// <summary>API result status – should be "success".</summary>
    [JsonPropertyName("result")]
    public string? Result { get; set; }

    /// <summary>Base currency code the rates are relative to (typically "USD").</summary>
    [JsonPropertyName("base_code")]
    public string? BaseCode { get; set; }

    /// <summary>Unix timestamp of the last rate update.</summary>
    [JsonPropertyName("time_last_update_unix")]
    public long TimeLastUpdateUnix { get; set; }

    /// <summary>
    /// Dictionary of currency code → rate relative to the base currency.
    /// e.g. { "USD": 1.0, "EUR": 0.92, "GBP": 0.79 }
    /// </summary>
    [JsonPropertyName("rates")]
    public Dictionary<string, decimal>? Rates { get; set; }
}
