using System.Text.Json.Serialization;
using ClaudeUsageStatusline.ZaiRefresh.Models;

namespace ClaudeUsageStatusline.ZaiRefresh;

[JsonSourceGenerationOptions(
    PropertyNameCaseInsensitive = true,
    WriteIndented = true,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(ZaiCredentialsFile))]
internal partial class AppJsonContext : JsonSerializerContext
{
}
