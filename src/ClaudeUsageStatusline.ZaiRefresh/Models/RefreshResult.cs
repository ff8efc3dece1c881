/*
 * Process exit codes; Main casts each member to int and returns it.
 */
namespace ClaudeUsageStatusline.ZaiRefresh.Models;

public enum RefreshResult
{
    Success = 0,
    CredentialsWriteFailed = 6,
    InvalidArguments = 8,
    UnexpectedError = 99,
}
