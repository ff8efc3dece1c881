using System.Text.Json.Serialization;

namespace ClaudeUsageStatusline.Models;

/// <summary>
/// Credential file format for z.ai account-balance auth
/// ( ~/.claude/.zai-credentials.json ).
/// </summary>
public sealed class ZaiCredentialsFile
{
    /// <summary>
    /// User session JWT.
    /// Used as Authorization: Bearer &lt;token&gt; when calling the account-balance API.
    /// </summary>
    [JsonPropertyName("sessionToken")]
    public string? SessionToken { get; set; }

    /// <summary>Optional ISO-8601 timestamp for when the token was captured.</summary>
    [JsonPropertyName("updatedAt")]
    public string? UpdatedAt { get; set; }
}
