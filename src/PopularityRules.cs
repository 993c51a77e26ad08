/*
 * Turns one board of the rankings document into at most ten display entries, each linked to a row
 * from the supplied allowed set where one matches. Parse walks the board array in order and skips
 * entries that lack content or a title, as well as theater-only movies. Kept entries are
 * renumbered from 1, and their position in the original array is kept in SourceRank. Links come
 * from the matches object for the same board, keyed by the content id.
 */
using System.Text.Json;
using System.Net.WebSockets;
using System.Net.NetworkInformation;
using System.Net.Http.Headers;
using System.Diagnostics.Tracing;
using System.Security.Cryptography;
using System.Linq;
using System.Text;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Concurrent;
using System.Numerics;
using Microsoft.UI.Xaml;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.Windows.AppLifecycle;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.BadgeNotifications;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.UI.ApplicationSettings;



namespace Norrevel.Windows.Dev;

// Ranking entries of a popularity board, linked to a local library item where one matches.
internal sealed record RankedEntry(long Rank, string Title, long Year, string? Poster, LibraryRow? Library, JsonElement? Card, long SourceRank);

internal static class PopularityRules {
    /// <summary>
    /// Turns an id into text: strings as they are and numbers as their raw JSON, so 42 and "42"
    /// give the same key; any other kind gives an empty string.
    /// </summary>
    static string Id(JsonElement value) => value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : value.ValueKind == JsonValueKind.Number ? value.GetRawText() : "";

    /// <summary>
    /// Returns an empty list when boards is missing or has no array for the requested board.
    /// </summary>
    internal static IReadOnlyList<RankedEntry> Parse(JsonElement data, IEnumerable<LibraryRow> allowed, string board = "overall") {
        if (!data.TryGetProperty("boards", out var boards) || boards.ValueKind != JsonValueKind.Object ||
            !boards.TryGetProperty(board, out var source) || source.ValueKind != JsonValueKind.Array) return [];
        // Library matches are used only when the data records when they were made.
        JsonElement? matches = null; if (data.TryGetProperty("matches", out var all) && all.ValueKind == JsonValueKind.Object && all.TryGetProperty(board, out var boardMatches) && boardMatches.ValueKind == JsonValueKind.Object && CatalogRules.String(data, "matched_at") is not null) matches = boardMatches;
        // Boards other than the overall one are shown only together with their matches.
        if (board != "overall" && matches is null) return [];
        var result = new List<RankedEntry>();
        // sourceRank counts every array item, skipped ones too: if the second item is a
        // theater-only movie, the third item gets Rank 2 and SourceRank 3.
        long sourceRank = 0;
        foreach (var item in source.EnumerateArray()) {
            sourceRank++;
            if (!item.TryGetProperty("content", out var content)) continue;
            // Exclude recently released movies that are still only in theaters.
            bool movie = content.TryGetProperty("contentTypes", out var kinds) && kinds.ValueKind == JsonValueKind.Array && kinds.EnumerateArray().Any(x => x.ValueKind == JsonValueKind.String && x.GetString() == "영화");
            if (movie && content.TryGetProperty("isInTheaters", out var theater) && theater.ValueKind == JsonValueKind.True) continue;
            var title = CatalogRules.String(content, "titleKr") ?? ""; if (title.Length == 0) continue;
            // The year prefers openYear, then productionYear, and falls back to 0.
            var year = CatalogRules.Number(content, "openYear") ?? CatalogRules.Number(content, "productionYear") ?? 0;
            var poster = content.TryGetProperty("posterImage", out var artwork) && artwork.ValueKind == JsonValueKind.Object ? CatalogRules.String(artwork, "path") : null;
            LibraryRow? row = null; JsonElement? card = null;
            // The official source also contains many entries without a local library.
            if (content.TryGetProperty("id", out var external) && matches is JsonElement links && links.TryGetProperty(Id(external), out var link) &&
                link.TryGetProperty("library", out var library) && link.TryGetProperty("card", out var matchedCard)) {
                var libraryId = CatalogRules.Number(library, "id");
                // Rows without a Peer compare as "local"; a link with no server_id gives an empty
                // string and so matches no row.
                var server = library.TryGetProperty("server_id", out var peer) ? Id(peer) : "";
                // Library ids are only unique per server and media type.
                row = allowed.FirstOrDefault(x => x.Id == libraryId && (x.Peer?.ToString() ?? "local") == server && x.Kind == (movie ? "movie" : "tv"));
                // The card is kept only together with a linked row and is cloned so it outlives
                // the caller's document.
                if (row is not null) card = matchedCard.Clone();
            }
            result.Add(new(result.Count + 1, title, year, poster, row, card, sourceRank));
            // Stops after ten kept entries and ignores the rest of the array.
            if (result.Count == 10) break;
        }
        // Boards other than the overall one are kept only when they fill all ten rows.
        return board != "overall" && result.Count != 10 ? [] : result;
    }
}
