/*
 * Holds context-window details read from JSON. Each property maps to a camelCase key and is
 * nullable, so an absent key leaves null instead of a zero.
 */
using System.Text.Json.Serialization;

namespace ClaudeUsageStatusline.Models;

/// <summary>
///     Model usage context information from GMSL.
/// </summary>
public sealed class ContextInfo
{
    [JsonPropertyName("model")] public string? Model { get; set; }

    [JsonPropertyName("contextPercentage")]
    public double? ContextPercentage { get; set; }

    [JsonPropertyName("contextUsed")] public long? ContextUsed { get; set; }

    [JsonPropertyName("contextLimit")] public long? ContextLimit { get; set; }

    [JsonPropertyName("cwd")] public string? CurrentDirectory { get; set; }

    /// <summary>
    /// Unlike the other properties, this one has no explicit JSON name.
    /// </summary>
    public string? Provider { get; set; }
}
