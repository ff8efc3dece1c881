using System.Text.Json.Serialization;
using ClaudeUsageStatusline.Models;

namespace ClaudeUsageStatusline;

[JsonSourceGenerationOptions(
    PropertyNameCaseInsensitive = true,
    WriteIndented = true,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(UsageResponse))]
[JsonSerializable(typeof(ExchangeRateResponse))]
[JsonSerializable(typeof(ZaiAccountBalanceResponse))]
[JsonSerializable(typeof(ZaiCredentialsFile))]
[JsonSerializable(typeof(ContextInfo))]
internal partial class AppJsonContext : JsonSerializerContext
{
}
