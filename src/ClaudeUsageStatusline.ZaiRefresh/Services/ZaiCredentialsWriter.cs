using System.Text.Json;
using ClaudeUsageStatusline.ZaiRefresh.Models;

namespace ClaudeUsageStatusline.ZaiRefresh.Services;

/// <summary>
/// Writes the captured z.ai session JWT to ~/.claude/.zai-credentials.json.
///
/// The file format is `{ "sessionToken": "<JWT>", "updatedAt": "<ISO8601>" }`.
/// Atomic via tmp + rename so the statusline always sees a complete file or no file at all.
/// </summary>
public static class ZaiCredentialsWriter
{
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    private const string CredentialsFileName = ".zai-credentials.json";

    private static string GetCredentialsFilePath()
    {
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // A value of "." as the last fallback writes under the current working directory.
        if (string.IsNullOrEmpty(userProfile))
        {
            userProfile = Environment.GetEnvironmentVariable("HOME")
                          ?? Environment.GetEnvironmentVariable("USERPROFILE")
                          ?? ".";
        }

        return Path.Combine(userProfile, ".claude", CredentialsFileName);
    }

    /// <summary>
    /// Writes the captured JWT to ~/.claude/.zai-credentials.json.
    /// Format: { "sessionToken": "eyJhbG...", "updatedAt": "..." }
    /// Atomic via tmp + rename so the statusline always sees a complete file or no file.
    /// </summary>
    /// <param name="sessionToken">Value formatted as eyJhbG....full JWT</param>
    public static bool WriteJwt(string sessionToken)
    {
        if (string.IsNullOrWhiteSpace(sessionToken))
        {
            Logger.Warn("Refused to write empty session token");
            return false;
        }

        // Validate the token starts with the HS512 header, i.e. the first
        // segment is eyJhbGciOiJIUzUxMiJ9.
        if (!sessionToken.StartsWith("eyJhbGciOiJIUzUxMiJ9.", StringComparison.Ordinal))
        {
            Logger.Warn("Refused to write token: missing HS512 header prefix");
            return false;
        }

        // Validate it's a real 3-segment JWT (two dots).
        if (sessionToken.Count(c => c == '.') != 2)
        {
            Logger.Warn("Refused to write token: not a 3-segment JWT");
            return false;
        }

        var path = GetCredentialsFilePath();
        var tmpPath = path + ".tmp";

        try
        {
            var dir = Path.GetDirectoryName(path)!;
            Directory.CreateDirectory(dir);

            // Clean up stale .tmp from a prior crashed write before we start.
            if (File.Exists(tmpPath))
            {
                // A delete failure here is ignored; the later WriteAllText then overwrites the tmp
                // file anyway.
                try { File.Delete(tmpPath); } catch { /* best effort */ }
            }

            var credentials = new ZaiCredentialsFile
            {
                SessionToken = sessionToken,
                UpdatedAt = DateTimeOffset.UtcNow.ToString("O")
            };

            var json = JsonSerializer.Serialize(credentials, AppJsonContext.Default.ZaiCredentialsFile);

            File.WriteAllText(tmpPath, json);

            // Tighten permissions on Unix; skipped on Windows.
            if (!OperatingSystem.IsWindows())
            {
                try
                {
                    // Set before the move so the file is owner-only (0600) once it appears under
                    // the final name. A rename keeps the mode.
                    File.SetUnixFileMode(tmpPath,
                        UnixFileMode.UserRead | UnixFileMode.UserWrite);
                }
                catch (Exception ex)
                {
                    Logger.Debug(ex, "Failed to tighten .tmp permissions (non-critical on Windows)");
                }
            }

            // The rename replaces the target in one step, so readers never see a half-written JSON
            // file.
            File.Move(tmpPath, path, overwrite: true);

            Logger.Info("z.ai credentials updated at " + path);
            return true;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to write z.ai credentials to " + path);
            // Clean up the .tmp file on failure.
            try { if (File.Exists(tmpPath)) File.Delete(tmpPath); } catch { /* best effort */ }
            return false;
        }
    }
}
