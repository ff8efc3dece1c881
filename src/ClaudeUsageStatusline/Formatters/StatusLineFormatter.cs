/*
 * Builds one status line string from a StatusLineData snapshot: the directory and a shortened
 * model name come first, then the usage segments, all joined by " | ". Usage follows one of two
 * layouts. The "zai" provider shows a balance and a context percentage, and any other provider
 * shows usage windows with reset countdowns, extra-usage spend and a context percentage. Each
 * numeric segment is colored through ColorFormatter and gets a "~" prefix when the data is flagged
 * stale.
 */
using System.Text.RegularExpressions;
using ClaudeUsageStatusline.Models;

namespace ClaudeUsageStatusline.Formatters;

public static class StatusLineFormatter
{
    /// <summary>
    /// Takes the first two numbers joined by "." or "-" as major.minor, so "model-4-5-2025" yields
    /// "4.5"; a minor has at most two digits, so a date suffix as in "model-4-20250514" is not one.
    /// </summary>
    private static readonly Regex VersionRegex = new Regex(@"(\d+)[.-](\d{1,2})(?!\d)", RegexOptions.Compiled);
    /// <summary>
    /// Used only when VersionRegex finds nothing, and takes the first run of digits, so "glm4"
    /// yields "4".
    /// </summary>
    private static readonly Regex FallbackVersionRegex = new Regex(@"(\d+)", RegexOptions.Compiled);

    /// <summary>
    /// Segments whose data is missing are left out rather than shown blank, so a snapshot with
    /// nothing set yields an empty string.
    /// </summary>
    public static string Format(StatusLineData data)
    {
        var output = new List<string>();

        output.AddRange(GetDirectoryAndModelParts(data));

        output.AddRange(GetUsageParts(data));

        return string.Join(" | ", output);
    }

    private static List<string> GetDirectoryAndModelParts(StatusLineData data)
    {
        var parts = new List<string>();

        if (!string.IsNullOrEmpty(data.CurrentDirectory))
        {
            parts.Add(ColorFormatter.Colorize(data.CurrentDirectory, ColorFormatter.Blue));
        }

        if (!string.IsNullOrEmpty(data.Model))
        {
            var modelShort = FormatModelShort(data.Model);
            parts.Add(ColorFormatter.Colorize(modelShort, ColorFormatter.Cyan));
        }

        return parts;
    }

    private static List<string> GetUsageParts(StatusLineData data)
    {
        var parts = new List<string>();

        // The zai layout replaces every other usage segment; the list built above is not used on
        // this path.
        if (data.Provider == "zai")
        {
            return GetZaiUsageParts(data);
        }

        if (data.Session != null)
        {
            parts.Add(FormatUsageWindow("⧗", data.Session, data.IsStale));
        }

        if (data.SevenDay != null)
        {
            parts.Add(FormatUsageWindow("Σ", data.SevenDay, data.IsStale));
        }

        if (data.SevenDaySonnet != null)
        {
            parts.Add(FormatUsageWindow("s", data.SevenDaySonnet, data.IsStale));
        }

        if (data.SevenDayOpus != null)
        {
            parts.Add(FormatUsageWindow("o", data.SevenDayOpus, data.IsStale));
        }

        if (data.AdditionalUsage != null && data.AdditionalUsage.Enabled)
        {
            parts.Add(FormatExtraUsage(data.AdditionalUsage, data.IsStale));
        }

        if (data.ContextPercentage.HasValue)
        {
            // Rounds to a whole number, so 42.6 becomes "43".
            var percent = data.ContextPercentage.Value.ToString("0");
            var color = ColorFormatter.GetUsageColor(data.ContextPercentage.Value);
            var staleIndicator = data.IsStale ? "~" : "";
            parts.Add($"Ctx: {ColorFormatter.Colorize($"{staleIndicator}{percent}%", color)}");
        }

        return parts;
    }

    private static List<string> GetZaiUsageParts(StatusLineData data)
    {
        var parts = new List<string>();
        // Falls back to "¥" when no currency is supplied.
        var currency = data.ZaiCurrency ?? "¥";
        var staleIndicator = data.IsStale ? "~" : "";

        if (data.ZaiBalance.HasValue)
        {
            var balanceStr = data.ZaiBalance.Value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            // A balance above 5 is green, above 1 up to 5 is yellow, and 1 or less (including
            // negative) is red; for example, 3.20 gives yellow.
            var balanceColor = data.ZaiBalance.Value > 5
                ? ColorFormatter.Green
                : (data.ZaiBalance.Value > 1 ? ColorFormatter.Yellow : ColorFormatter.Red);
            parts.Add($"Bal: {ColorFormatter.Colorize($"{staleIndicator}{balanceStr}{currency}", balanceColor)}");
        }

        if (data.ContextPercentage.HasValue)
        {
            var percent = data.ContextPercentage.Value.ToString("0");
            var color = ColorFormatter.GetUsageColor(data.ContextPercentage.Value);
            parts.Add($"Ctx: {ColorFormatter.Colorize($"{staleIndicator}{percent}%", color)}");
        }

        return parts;
    }

    private static string FormatUsageWindow(string label, UsageWindow window, bool isStale = false)
    {
        var percent = window.Utilization;
        var percentStr = percent.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
        var color = ColorFormatter.GetUsageColor(percent);
        var staleIndicator = isStale ? "~" : "";

        // This is empty when the window has no reset time, and then the " ↻ " suffix is dropped
        // entirely.
        var timeRemaining = FormatTimeRemaining(window.ResetsAt);

        var resetInfo = string.IsNullOrEmpty(timeRemaining) ? "" : " ↻ " + timeRemaining;

        // For example, label "Σ", utilization 37.4 and 2h30 left give "Σ 37% ↻ 2h30", with only
        // the percentage colored.
        return $"{label} {ColorFormatter.Colorize($"{staleIndicator}{percentStr}%", color)}{resetInfo}";
    }

    private static string FormatExtraUsage(AdditionalUsage usage, bool isStale = false)
    {
        var value = usage.CurrentBalance.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        var staleIndicator = isStale ? "~" : "";
        // The color tracks the share of the monthly limit already spent, not the balance shown: 15
        // spent of 50 gives 30. A limit of zero or below maps to 0, which also avoids dividing by
        // zero.
        var color = ColorFormatter.GetUsageColor(usage.MonthlyLimit > 0 ? (double)(usage.AmountSpent / usage.MonthlyLimit * 100) : 0);

        // Reads the "Currency" setting and uses "€" when the key is absent; the symbol goes before
        // the amount here but after it in the zai balance.
        var currency = Services.ConfigurationService.BuildConfiguration()["Currency"] ?? "€";
        return ColorFormatter.Colorize($"{staleIndicator}{currency}{value}", color);
    }

    private static string FormatTimeRemaining(DateTimeOffset? resetsAt)
    {
        if (!resetsAt.HasValue)
        {
            return string.Empty;
        }

        // Subtracting DateTimeOffset values compares instants, so the offset of resetsAt does not
        // skew the result.
        var timeRemaining = resetsAt.Value - DateTimeOffset.UtcNow;

        if (timeRemaining < TimeSpan.Zero)
        {
            return "expired";
        }

        // Anything under a minute, but not yet past, shows as "0min" rather than seconds.
        if (timeRemaining.TotalMinutes < 1)
        {
            return "0min";
        }

        if (timeRemaining.TotalHours < 1)
        {
            return $"{timeRemaining.Minutes}min";
        }

        // Below a day, hours come from truncating TotalHours and minutes are padded, so 5h07m
        // shows "5h07".
        if (timeRemaining.TotalHours < 24)
        {
            var hours = (int)timeRemaining.TotalHours;
            return $"{hours}h{timeRemaining.Minutes:00}";
        }

        // A day or more drops the minutes and truncates, so 49h50m shows "49h" rather than days.
        var wholeHours = (int)timeRemaining.TotalHours;
        return $"{wholeHours}h";
    }

    /// <summary>
    /// Family keywords are tested case-insensitively in the order glm, sonnet, opus, haiku, and the
    /// first hit wins. A name with no family keyword and no "-" or "_" is returned unchanged.
    /// Otherwise the result is the uppercased initials of its parts, so "gpt-4o_mini" becomes
    /// "G4M".
    /// </summary>
    private static string FormatModelShort(string model)
    {
        if (model.Contains("glm", StringComparison.OrdinalIgnoreCase))
        {
            var version = ExtractVersion(model);
            if (!string.IsNullOrEmpty(version))
            {
                return $"GLM-{version}";
            }

            return "GLM";
        }

        if (model.Contains("sonnet", StringComparison.OrdinalIgnoreCase))
        {
            var version = ExtractVersion(model);
            if (!string.IsNullOrEmpty(version))
            {
                return $"Sonnet-{version}";
            }

            return "Sonnet";
        }

        if (model.Contains("opus", StringComparison.OrdinalIgnoreCase))
        {
            var version = ExtractVersion(model);
            if (!string.IsNullOrEmpty(version))
            {
                return $"Opus-{version}";
            }

            return "Opus";
        }

        if (model.Contains("haiku", StringComparison.OrdinalIgnoreCase))
        {
            var version = ExtractVersion(model);
            if (!string.IsNullOrEmpty(version))
            {
                return $"Haiku-{version}";
            }

            return "Haiku";
        }

        if (!model.Contains("-") && !model.Contains("_"))
        {
            return model;
        }

        var words = model.Split('-', '_');
        // Empty parts from doubled separators contribute nothing.
        return string.Join("", words.Select(p => p.Length > 0 ? p[0].ToString().ToUpper() : ""));
    }

    /// <summary>
    /// Returns "major.minor" when VersionRegex matches, otherwise the first digit run, otherwise
    /// "". In "claude-sonnet-4-20250514" the "-20" is followed by another digit, so no major.minor
    /// match exists; the fallback gives "4", and the label becomes "Sonnet-4".
    /// </summary>
    private static string ExtractVersion(string model)
    {
        var match = VersionRegex.Match(model);

        if (match.Success)
        {
            return $"{match.Groups[1].Value}.{match.Groups[2].Value}";
        }

        var fallbackMatch = FallbackVersionRegex.Match(model);
        return fallbackMatch.Success ? fallbackMatch.Groups[1].Value : "";
    }
}
