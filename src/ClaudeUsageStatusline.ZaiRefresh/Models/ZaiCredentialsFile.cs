/*
 * Shape of the stored credentials JSON, mapping the sessionToken and updatedAt keys to nullable
 * strings.
 */
using System.Text.Json.Serialization;

namespace ClaudeUsageStatusline.ZaiRefresh.Models;

public sealed class ZaiCredentialsFile
{
    [JsonPropertyName("sessionToken")]
    public string? SessionToken { get; set; }

    [JsonPropertyName("updatedAt")]
    public string? UpdatedAt { get; set; }
}
