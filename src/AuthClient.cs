/*
 * Reading of the server's timestamps in account and resume records.
 */
using System.Globalization;

namespace Norrevel.Windows.Dev;

internal static class AuthClient
{
    /// <summary>
    /// An ISO 8601 timestamp as the server writes it; null, blank or unparsable text gives
    /// MinValue, so such records sort last in newest-first orders.
    /// </summary>
    internal static DateTimeOffset Time(string? value) =>
        DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var time)
            ? time : DateTimeOffset.MinValue;
}
