namespace ClaudeUsageStatusline.Services;

/// <summary>
/// Result of resolving the Claude OAuth access token.
/// </summary>
public record ClaudeCredentialsResult(string? Token, string? ErrorMessage)
{
    /// <summary>True when a token was found.</summary>
    public bool IsSuccess => !string.IsNullOrEmpty(Token);
}
