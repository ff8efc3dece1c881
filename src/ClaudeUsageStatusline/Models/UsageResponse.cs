/*
 * Maps the usage API's snake_case JSON onto nested objects: one response holding several usage
 * windows, monthly additional-usage figures and a subscription tier. Every top-level section is
 * nullable, so a missing section stays null.
 */
using System.Text.Json.Serialization;

namespace ClaudeUsageStatusline.Models;

/// <summary>
///     Response model for Claude Code usage API.
/// </summary>
public sealed class UsageResponse
{
    [JsonPropertyName("five_hour")] public UsageWindow? FiveHour { get; set; }

    [JsonPropertyName("seven_day")] public UsageWindow? SevenDay { get; set; }

    [JsonPropertyName("seven_day_opus")] public UsageWindow? SevenDayOpus { get; set; }

    [JsonPropertyName("seven_day_sonnet")] public UsageWindow? SevenDaySonnet { get; set; }

    [JsonPropertyName("additional_usage")] public AdditionalUsage? AdditionalUsage { get; set; }

    [JsonPropertyName("subscription")] public Subscription? Subscription { get; set; }
}

/// <summary>
///     Usage window data showing utilization and reset time.
/// </summary>
public sealed class UsageWindow
{
    /// <summary>
    /// Non-nullable, so a missing utilization key deserializes as 0.
    /// </summary>
    [JsonPropertyName("utilization")] public double Utilization { get; set; }

    /// <summary>
    /// Nullable, so an absent or null resets_at leaves no reset time.
    /// </summary>
    [JsonPropertyName("resets_at")] public DateTimeOffset? ResetsAt { get; set; }
}

/// <summary>
///     Monthly additional usage data.
/// </summary>
public sealed class AdditionalUsage
{
    /// <summary>
    /// The money fields are non-nullable decimals, so missing keys read as 0.
    /// </summary>
    [JsonPropertyName("amount_spent")] public decimal AmountSpent { get; set; }

    [JsonPropertyName("monthly_limit")] public decimal MonthlyLimit { get; set; }

    /// <summary>
    /// The z.ai balance mapping also stores its total balance here.
    /// </summary>
    [JsonPropertyName("current_balance")] public decimal CurrentBalance { get; set; }

    /// <summary>
    /// A missing enabled key reads as false.
    /// </summary>
    [JsonPropertyName("enabled")] public bool Enabled { get; set; }

    [JsonPropertyName("renewal_date")] public DateTimeOffset? RenewalDate { get; set; }
}

/// <summary>
///     Subscription tier information.
/// </summary>
public sealed class Subscription
{
    [JsonPropertyName("tier")] public string? Tier { get; set; }
}
