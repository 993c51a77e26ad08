/*
 * Failures of authenticated API calls that callers tell apart: TokenException when the session
 * token is missing or was refused, ApiException for another refused request, with the wait the
 * server asked for (Retry-After) when it rate-limits.
 */
namespace Norrevel.Windows.Dev;

internal sealed class TokenException(string message) : Exception(message);

internal sealed class ApiException(string message, TimeSpan? retryAfter = null) : Exception(message)
{
    internal TimeSpan? RetryAfter { get; } = retryAfter;
}
