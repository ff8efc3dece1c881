/*
 * Calls StatusLineFormatter.Format and PlatformHelper in process and compares the resulting text.
 * Each case fills only the StatusLineData fields under test, so the expected strings also show
 * that parts with no data are left out. Colour codes stay in the output because Sandbox's module
 * initializer clears NO_COLOR, and Plain strips them where only the text matters.
 */
using System.Text.RegularExpressions;
using ClaudeUsageStatusline.Formatters;
using ClaudeUsageStatusline.Helpers;
using ClaudeUsageStatusline.Models;
using Xunit;

namespace ClaudeUsageStatusline.Tests;

/// <summary>StatusLineFormatter and PlatformHelper, in process, with colours on.</summary>
public class FormatterTests
{
    /// <summary>
    /// Removes escape sequences of the form ESC [ digits and semicolons m, e.g. ESC[32m, so only
    /// the visible text is compared.
    /// </summary>
    private static string Plain(StatusLineData data) => Regex.Replace(StatusLineFormatter.Format(data), "\x1b\\[[0-9;]*m", "");

    [Theory]
    [InlineData("glm-4.6", "GLM-4.6")]
    [InlineData("GLM", "GLM")]
    [InlineData("claude-sonnet-4-5-20250929", "Sonnet-4.5")]
    [InlineData("sonnet", "Sonnet")]
    [InlineData("claude-opus-4", "Opus-4")]
    [InlineData("opus", "Opus")]
    [InlineData("claude-3-5-haiku", "Haiku-3.5")]
    [InlineData("haiku", "Haiku")]
    [InlineData("my-model_x", "MMX")]
    [InlineData("gpt5", "gpt5")]
    public void ModelShortNames(string model, string shortName) =>
        Assert.Equal(shortName, Plain(new StatusLineData { Model = model }));

    /// <summary>
    /// Offsets are seconds from now to the reset. A past reset shows expired; 30 s rounds down to
    /// 0min; 42m30s shows 42min; 5h07m30s shows 5h07 with zero-padded minutes; at 50h30m only the
    /// hours show.
    /// </summary>
    [Theory]
    [InlineData(-60, "expired")]
    [InlineData(30, "0min")]
    [InlineData(42 * 60 + 30, "42min")]
    [InlineData(5 * 3600 + 7 * 60 + 30, "5h07")]
    [InlineData(50 * 3600 + 1800, "50h")]
    public void ResetTimes(int seconds, string shown)
    {
        var window = new UsageWindow { Utilization = 1, ResetsAt = DateTimeOffset.UtcNow.AddSeconds(seconds) };
        Assert.Equal($"⧗ 1% ↻ {shown}", Plain(new StatusLineData { Session = window }));
    }

    /// <summary>
    /// The balance colour changes around 5: 5.01 is green, exactly 5 is yellow, and 1 is red.
    /// </summary>
    [Theory]
    [InlineData(5.01, ColorFormatter.Green)]
    [InlineData(5, ColorFormatter.Yellow)]
    [InlineData(1, ColorFormatter.Red)]
    public void ZaiBalanceColours(decimal balance, string color)
    {
        var line = StatusLineFormatter.Format(new StatusLineData { Provider = "zai", ZaiBalance = balance, ZaiCurrency = "$" });
        Assert.Equal($"Bal: {color}{balance:0.00}${ColorFormatter.Reset}", line);
    }

    /// <summary>
    /// The colour follows spent over limit: 80 of 100 is red and 60 of 100 is yellow, while a zero
    /// limit gives green.
    /// </summary>
    [Theory]
    [InlineData(80, 100, ColorFormatter.Red)]
    [InlineData(60, 100, ColorFormatter.Yellow)]
    [InlineData(80, 0, ColorFormatter.Green)]
    public void ExtraUsageColourFollowsSpendOverLimit(decimal spent, decimal limit, string color)
    {
        var usage = new AdditionalUsage { AmountSpent = spent, MonthlyLimit = limit, CurrentBalance = 3, Enabled = true };
        Assert.StartsWith(color, StatusLineFormatter.Format(new StatusLineData { AdditionalUsage = usage }));
    }

    [Fact]
    public void PartsWithoutDataAreLeftOut()
    {
        Assert.Equal("", Plain(new StatusLineData()));
        // An AdditionalUsage left at its defaults adds nothing, so only the context part shows.
        Assert.Equal("Ctx: 42%", Plain(new StatusLineData { ContextPercentage = 42, AdditionalUsage = new AdditionalUsage() }));
    }

    [Theory]
    [InlineData("/home/u/proj/", "proj")]
    [InlineData("C:/", "")]
    public void DisplayDirectoryIsTheLastSegment(string path, string shown) =>
        Assert.Equal(shown, PlatformHelper.GetDisplayDirectory(path));
}
