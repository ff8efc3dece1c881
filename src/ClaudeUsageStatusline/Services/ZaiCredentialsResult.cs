namespace ClaudeUsageStatusline.Services;

/// <summary>
/// Result of resolving z.ai credentials.
/// </summary>
public record ZaiCredentialsResult(string? ApiKey, string? SessionToken, string? ErrorMessage)
{
    /// <summary>True when at least one credential was found.</summary>
    public bool IsSuccess => ApiKey != null || SessionToken != null;
}
