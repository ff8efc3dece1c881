using System.Text.Json;
using ClaudeUsageStatusline.Helpers;
using NLog;

namespace ClaudeUsageStatusline.Services;

/// <summary>
/// Provides the OAuth access token that the Claude Code CLI keeps in ~/.claude/.credentials.json
/// as { "claudeAiOauth": { "accessToken": "…" } }.
/// </summary>
public static class ClaudeCredentialsService
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    private const string CredentialsFileName = ".credentials.json";

    /// <summary>
    /// A missing file, bad JSON or a missing token is not a success, and the message names the file.
    /// </summary>
    public static async Task<ClaudeCredentialsResult> GetTokenResultAsync()
    {
        var path = Path.Combine(PlatformHelper.GetHomeDirectory(), ".claude", CredentialsFileName);
        if (!File.Exists(path))
        {
            Logger.Warn("Claude credentials file not found: " + path);
            return new ClaudeCredentialsResult(null, "Usage: no Claude credentials – log in with Claude Code to create " + path);
        }

        try
        {
            using var doc = JsonDocument.Parse(await File.ReadAllTextAsync(path));
            var token = doc.RootElement.GetProperty("claudeAiOauth").GetProperty("accessToken").GetString();
            if (!string.IsNullOrEmpty(token))
                return new ClaudeCredentialsResult(token, null);
        }
        catch (Exception ex)
        {
            // Bad JSON, a missing property and a non-string token all end up here.
            Logger.Warn(ex, "Failed to read the access token from " + path);
        }

        return new ClaudeCredentialsResult(null, "Usage: no Claude access token in " + path);
    }
}
