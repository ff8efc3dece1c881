using System.Text.Json;
using ClaudeUsageStatusline.Models;
using NLog;

namespace ClaudeUsageStatusline.Services;

/// <summary>
/// Reads the JSON context that the host pipes into the status line on stdin.
/// </summary>
public static class ContextService
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>Shown in debug mode for a model the host left blank.</summary>
    private const string BlankModelMarker = "[model?]";

    /// <summary>Shown in debug mode for a working directory the host left blank.</summary>
    private const string BlankDirectoryMarker = "[cwd?]";

    /// <summary>
    /// Returns null without waiting when stdin is a terminal or empty; malformed JSON throws.
    /// </summary>
    /// <param name="debugMode">Whether blank model and cwd fields come back as visible markers.</param>
    public static async Task<ContextInfo?> ReadContextAsync(bool debugMode)
    {
        if (!Console.IsInputRedirected)
            return null;

        var json = await Console.In.ReadToEndAsync();
        if (string.IsNullOrWhiteSpace(json))
        {
            Logger.Debug("Empty context on stdin");
            return null;
        }

        var context = JsonSerializer.Deserialize(json, AppJsonContext.Default.ContextInfo);
        if (context != null && debugMode)
        {
            if (string.IsNullOrWhiteSpace(context.Model))
                context.Model = BlankModelMarker;
            if (string.IsNullOrWhiteSpace(context.CurrentDirectory))
                context.CurrentDirectory = BlankDirectoryMarker;
        }

        return context;
    }
}
