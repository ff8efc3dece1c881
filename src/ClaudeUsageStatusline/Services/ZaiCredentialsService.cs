using System.Text;
using System.Text.Json;
using ClaudeUsageStatusline.Helpers;
using ClaudeUsageStatusline.Models;
using NLog;

namespace ClaudeUsageStatusline.Services;

/// <summary>
/// Provides credentials for the z.ai provider.
/// Returns the API key (inference auth) and the account-balance Bearer session
/// token (resolved from env var or ~/.claude/.zai-credentials.json).
/// </summary>
public static class ZaiCredentialsService
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    private const string CredentialsFileName = ".zai-credentials.json";

    /// <summary>
    /// Retrieves z.ai API key + session token.
    /// ApiKey (for inference) is read from the configured env var; SessionToken
    /// (for the account-balance endpoint) is read from the env var first, then
    /// the credentials file. Either may be null when not configured.
    /// </summary>
    public static Task<ZaiCredentialsResult> GetCredentialsAsync()
    {
        var configuration = ConfigurationService.BuildConfiguration();
        var apiKeyEnvVar = configuration["Zai:ApiKeyEnvVar"] ?? "ZAI_API_KEY";
        var sessionTokenEnvVar = configuration["Zai:SessionTokenEnvVar"] ?? "ZAI_SESSION_TOKEN";
        var envFilePath = configuration["Zai:EnvFilePath"]; // optional

        // ── API key: env var → .env file ──
        var apiKey = Environment.GetEnvironmentVariable(apiKeyEnvVar);
        // An empty environment variable is treated as unset, so the .env file can still supply the
        // key.
        if (string.IsNullOrEmpty(apiKey) && !string.IsNullOrEmpty(envFilePath))
        {
            apiKey = ReadKeyFromEnvFile(envFilePath, apiKeyEnvVar);
        }

        // ── Session token: env var → .zai-credentials.json → .env file ──
        var sessionToken = Environment.GetEnvironmentVariable(sessionTokenEnvVar);
        if (string.IsNullOrEmpty(sessionToken))
        {
            sessionToken = ReadSessionTokenFromCredentialsFile();
        }
        // Order of precedence: environment variable, then the credentials file, then the .env
        // file. The first non-empty value wins.
        if (string.IsNullOrEmpty(sessionToken) && !string.IsNullOrEmpty(envFilePath))
        {
            // Allow tokens via .env for parity with API key behavior.
            sessionToken = ReadKeyFromEnvFile(envFilePath, sessionTokenEnvVar);
        }

        // Failure only when both are missing; having just an API key counts as success, even
        // though the balance call needs the session token.
        if (string.IsNullOrEmpty(apiKey) && string.IsNullOrEmpty(sessionToken))
        {
            var credentialsFilePath = GetCredentialsFilePath();
            Logger.Warn($"z.ai credentials not found (env var: {sessionTokenEnvVar}, file: {credentialsFilePath})");
            return Task.FromResult(
                new ZaiCredentialsResult(
                    ApiKey: null,
                    SessionToken: null,
                    ErrorMessage: "Usage: ZAI_SESSION_TOKEN not set – create "
                        + credentialsFilePath
                        + " with {\"sessionToken\":\"<JWT>\"}"));
        }

        if (!string.IsNullOrEmpty(apiKey))
        {
            Logger.Debug("Found z.ai API key from " + apiKeyEnvVar);
        }
        if (!string.IsNullOrEmpty(sessionToken))
        {
            Logger.Debug("Found z.ai session token");
        }

        return Task.FromResult(new ZaiCredentialsResult(ApiKey: apiKey, SessionToken: sessionToken, ErrorMessage: null));
    }

    private static string? ReadSessionTokenFromCredentialsFile()
    {
        try
        {
            var path = GetCredentialsFilePath();
            if (!File.Exists(path))
            {
                Logger.Debug("z.ai credentials file not found: " + path);
                return null;
            }

            var json = File.ReadAllText(path);
            var data = JsonSerializer.Deserialize<ZaiCredentialsFile>(json, AppJsonContext.Default.ZaiCredentialsFile);
            // A file whose sessionToken is an empty string returns "", which the caller treats as
            // not found.
            return data?.SessionToken;
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "Failed to read z.ai credentials file at " + GetCredentialsFilePath());
            return null;
        }
    }

    /// <summary>
    /// Resolves the path to ~/.claude/.zai-credentials.json using the cross-platform home helper.
    /// </summary>
    private static string GetCredentialsFilePath()
    {
        var home = PlatformHelper.GetHomeDirectory();
        return Path.Combine(home, ".claude", CredentialsFileName);
    }

    /// <summary>
    /// Base64url-decodes the JWT payload segment and extracts the "customer_id" claim.
    /// Returns null if extraction fails (caller should handle gracefully).
    /// </summary>
    public static string? ExtractCustomerIdFromJwt(string? jwt)
    {
        if (string.IsNullOrEmpty(jwt))
        {
            return null;
        }

        try
        {
            // The signature is never checked; the claim is only read for routing the request, not
            // trusted as proof of identity.
            var parts = jwt.Split('.');
            if (parts.Length < 2)
            {
                return null;
            }

            var payloadPart = parts[1];

            // Convert Base64url to Base64
            // Convert - to + and _ to /
            var base64 = payloadPart.Replace('-', '+').Replace('_', '/');

            // Pad to modulo-4 length
            var pad = 4 - (base64.Length % 4);
            // Example: a 22-character segment has 22 % 4 = 2, so pad = 2 and "==" is appended; a
            // 24-character segment gives pad = 4 and nothing is added.
            if (pad < 4) // Only pad if not already a multiple of 4
            {
                base64 += new string('=', pad);
            }

            var payloadBytes = Convert.FromBase64String(base64);
            var payloadJson = Encoding.UTF8.GetString(payloadBytes);

            using var doc = JsonDocument.Parse(payloadJson);
            if (doc.RootElement.TryGetProperty("customer_id", out var customerIdElement))
            {
                // GetString throws for a numeric claim, which is caught below, so a non-string
                // customer_id yields null.
                return customerIdElement.GetString();
            }
        }
        catch (Exception ex)
        {
            Logger.Debug(ex, "Failed to extract customer_id from JWT");
        }

        return null;
    }

    /// <summary>
    /// Reads a specific key's value from a .env file.
    /// </summary>
    private static string? ReadKeyFromEnvFile(string envFilePath, string keyName)
    {
        try
        {
            if (!File.Exists(envFilePath))
            {
                Logger.Debug(".env file not found: " + envFilePath);
                return null;
            }

            foreach (var line in File.ReadLines(envFilePath))
            {
                var trimmed = line.Trim();
                if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith('#'))
                {
                    continue;
                }

                var equalsIndex = trimmed.IndexOf('=');
                // A line with no "=", or with "=" as its first character, has no key and is
                // skipped.
                if (equalsIndex <= 0)
                {
                    continue;
                }

                // Keys match without regard to case. The first matching line wins, and a later
                // duplicate is ignored.
                var lineKey = trimmed[..equalsIndex].Trim();
                if (string.Equals(lineKey, keyName, StringComparison.OrdinalIgnoreCase))
                {
                    var value = trimmed[(equalsIndex + 1)..].Trim();

                    // Remove surrounding quotes if present
                    if (value.Length >= 2 && ((value[0] == '"' && value[^1] == '"') || (value[0] == '\'' && value[^1] == '\'')))
                    {
                        value = value[1..^1];
                    }

                    return string.IsNullOrEmpty(value) ? null : value;
                }
            }

            return null;
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "Failed to read .env file: " + envFilePath);
            return null;
        }
    }
}
