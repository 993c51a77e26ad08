/*
 * Whether an episode counts as new. The server's own is_new flag wins when it sends one;
 * otherwise an episode released (or added) within the last week is new.
 */
using System.Globalization;
using System.Text.Json;

namespace Norrevel.Windows.Dev;

internal static class EpisodeFreshness
{
    static readonly TimeSpan Window = TimeSpan.FromDays(7);

    /// <summary>true or false when the episode carries a JSON boolean is_new, otherwise null.</summary>
    internal static bool? Flag(JsonElement episode) =>
        episode.ValueKind == JsonValueKind.Object && episode.TryGetProperty("is_new", out var flag)
            && flag.ValueKind is JsonValueKind.True or JsonValueKind.False ? flag.GetBoolean() : null;

    /// <summary>A parsable release time no more than a week old (and not in the future).</summary>
    internal static bool Recent(string? released) =>
        DateTimeOffset.TryParse(released, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at)
            && DateTimeOffset.UtcNow - at is var age && age >= -TimeSpan.FromDays(1) && age <= Window;
}
