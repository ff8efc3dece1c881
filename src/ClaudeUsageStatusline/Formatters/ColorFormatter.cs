namespace ClaudeUsageStatusline.Formatters;

/// <summary>
/// Formats output with colors based on usage percentage thresholds.
/// </summary>
public static class ColorFormatter
{
    /// <summary>
    /// ANSI color codes.
    /// </summary>
    public const string Reset = "\x1b[0m";
    public const string Green = "\x1b[32m";      // < 50%
    public const string Yellow = "\x1b[33m";     // 50-80%
    public const string Red = "\x1b[31m";        // >= 80%
    public const string Blue = "\x1b[34m";
    public const string Cyan = "\x1b[36m";
    public const string Bold = "\x1b[1m";

    /// <summary>
    /// Gets the appropriate color code based on usage percentage.
    /// </summary>
    public static string GetUsageColor(double percentage)
    {
        // With colour off, every colour becomes an empty string, and Colorize then returns the
        // text unchanged.
        if (!IsColorSupported)
            return string.Empty;

        // Limits are inclusive from below: 50 is yellow, 80 is red; a negative value or NaN gets
        // Reset.
        return percentage switch
        {
            >= 80 => Red,
            >= 50 => Yellow,
            >= 0 => Green,
            _ => Reset
        };
    }

    /// <summary>
    /// Colorizes text if colors are supported.
    /// </summary>
    public static string Colorize(string text, string color)
    {
        // Passing an empty colour returns the text unchanged, with no trailing Reset added.
        if (!IsColorSupported || string.IsNullOrEmpty(color))
            return text;

        return $"{color}{text}{Reset}";
    }

    /// <summary>
    /// Checks if colors should be used (NO_COLOR not set).
    /// </summary>
    public static readonly bool IsColorSupported =
        // Check NO_COLOR environment variable (standard for disabling colors)
        string.IsNullOrEmpty(Environment.GetEnvironmentVariable("NO_COLOR"));
}
