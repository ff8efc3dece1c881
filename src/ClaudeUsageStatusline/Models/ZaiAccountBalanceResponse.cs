using System.Text.Json.Serialization;

namespace ClaudeUsageStatusline.Models;

/// <summary>
/// Response model for the z.ai account-balance API.
/// </summary>
public sealed class ZaiAccountBalanceResponse
{
    /// <summary>
    /// An absent code deserialises as 0, which is neither 401 nor 403 and so is not treated as an
    /// auth error.
    /// </summary>
    [JsonPropertyName("code")]
    public int Code { get; set; }

    [JsonPropertyName("msg")]
    public string? Msg { get; set; }

    [JsonPropertyName("data")]
    public ZaiAccountBalanceData? Data { get; set; }

    /// <summary>
    /// Success flag reported in the response body.
    /// </summary>
    [JsonPropertyName("success")]
    public bool Success { get; set; }
}

/// <summary>
/// Inner data payload of the z.ai account-balance response.
/// </summary>
public sealed class ZaiAccountBalanceData
{
    [JsonPropertyName("accountList")]
    public List<ZaiAccountEntry>? AccountList { get; set; }

    /// <summary>
    /// This is nullable so that a missing total can be told apart from a real zero.
    /// </summary>
    [JsonPropertyName("totalBalance")]
    public decimal? TotalBalance { get; set; }
}

/// <summary>
/// Per-account balance entry inside accountList.
/// </summary>
public sealed class ZaiAccountEntry
{
    [JsonPropertyName("customerId")]
    public long? CustomerId { get; set; }

    [JsonPropertyName("balance")]
    public decimal? Balance { get; set; }

    [JsonPropertyName("type")]
    public int? Type { get; set; }

    [JsonPropertyName("enableStatus")]
    public string? EnableStatus { get; set; }

    [JsonPropertyName("frozenBalance")]
    public decimal? FrozenBalance { get; set; }
}
