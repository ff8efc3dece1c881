namespace ClaudeUsageStatusline.Models;

/// <summary>
///     Represents the data to be displayed in the status line, combining information from
///     Claude Code API response and GMSL context information.
/// </summary>
public sealed class StatusLineData
{
    /// <summary>Current working directory path.</summary>
    public string? CurrentDirectory { get; set; }

    /// <summary>AI model name (from GMSL).</summary>
    public string? Model { get; set; }

    /// <summary>Context window usage percentage (from GMSL).</summary>
    public double? ContextPercentage { get; set; }

    /// <summary>5-hour session usage window.</summary>
    public UsageWindow? Session { get; set; }

    /// <summary>7-day combined usage window.</summary>
    public UsageWindow? SevenDay { get; set; }

    /// <summary>7-day Sonnet-specific usage window.</summary>
    public UsageWindow? SevenDaySonnet { get; set; }

    /// <summary>7-day Opus-specific usage window (Max subscription only).</summary>
    public UsageWindow? SevenDayOpus { get; set; }

    /// <summary>Monthly credit spend usage.</summary>
    public AdditionalUsage? AdditionalUsage { get; set; }

    /// <summary>Subscription plan information (tier, etc.).</summary>
    public Subscription? Subscription { get; set; }

    /// <summary>Whether the cached data is stale (indicates potential API failure).</summary>
    public bool IsStale { get; set; }

    /// <summary>GMSL provider: "anthropic" or "zai" (null = anthropic).</summary>
    public string? Provider { get; set; }

    /// <summary>Account balance from z.ai (total balance, all accounts).</summary>
    public decimal? ZaiBalance { get; set; }

    /// <summary>Currency for z.ai Balance (ISO 4217).</summary>
    public string? ZaiCurrency { get; set; }
}
