/*
 * Decides whether a failed users/me answer is the server itself rejecting the saved login. Only a
 * 401 or 403 whose body is a JSON object with a string "detail" (the server's own error shape)
 * counts; a proxy's or firewall's page, an empty or malformed body, or any other shape does not,
 * so the saved login is kept for a later retry.
 */
using System.Net;
using System.Text.Json;

namespace Norrevel.Windows.Dev;

internal static class AuthRules
{
    internal static bool IsMeRejection(HttpStatusCode status, string body)
    {
        if (status is not (HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) || string.IsNullOrWhiteSpace(body)) return false;
        try
        {
            using var document = JsonDocument.Parse(body);
            return CatalogRules.String(document.RootElement, "detail") is not null;
        }
        catch (JsonException) { return false; }
    }
}
