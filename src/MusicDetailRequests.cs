/*
 * Fetches artist, album and track-context JSON for one library and turns each into an info record.
 * Artist, Album and Context build a path, Read opens the repository for the view and fetches it,
 * and the matching Parse method reads the root element. Parsers throw InvalidDataException only
 * when the root is not an object, or when a context lacks a positive album id. Any other missing
 * or mistyped field becomes null or empty. ArtistRoute and SameName use a parsed context to decide
 * whether a track's artist can link to the album artist.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace Norrevel.Windows.Dev;

internal static class MusicDetail {
    internal const string Failed = "상세를 열 수 없어요";

    internal static async Task<MusicArtistInfo> Artist(MusicRepository repository, LibraryRow view, long id, CancellationToken ct) {
        using var document = await Read(repository, view, $"artists/{id}", ct);
        return ParseArtist(document.RootElement);
    }

    internal static async Task<MusicAlbumInfo> Album(MusicRepository repository, LibraryRow view, long id, CancellationToken ct) {
        using var document = await Read(repository, view, $"albums/{id}", ct);
        return ParseAlbum(document.RootElement);
    }

    internal static async Task<MusicTrackContext> Context(MusicRepository repository, LibraryRow view, long trackId, CancellationToken ct) {
        using var document = await Read(repository, view, $"tracks/{trackId}/context", ct);
        return ParseContext(document.RootElement);
    }

    /// <summary>
    /// Open is awaited before the request, and the path is prefixed with the view's library id,
    /// e.g. view 7 and artist 42 give libraries/7/artists/42.
    /// </summary>
    private static async Task<JsonDocument> Read(MusicRepository repository, LibraryRow view, string path, CancellationToken ct)
        => await MusicRepository.Get(
            await repository.Open(view, ct).ConfigureAwait(false),
            $"libraries/{view.Id}/{path}",
            ct).ConfigureAwait(false);

    internal static MusicArtistInfo ParseArtist(JsonElement row) {
        if (row.ValueKind != JsonValueKind.Object) throw new InvalidDataException();
        // A missing or non-object extra becomes a default element whose kind is Undefined, which
        // Words treats as empty, so later reads need no null checks.
        var extra = row.TryGetProperty("extra", out var value) && value.ValueKind == JsonValueKind.Object
            ? value : default;
        var similar = new List<MusicArtist>();
        if (row.TryGetProperty("similar", out var rows) && rows.ValueKind == JsonValueKind.Array) {
            foreach (var item in rows.EnumerateArray()) {
                // Skips non-objects, missing or non-positive ids, blank names, and ids already
                // seen, so the first entry for a repeated id wins.
                if (item.ValueKind != JsonValueKind.Object
                    || CatalogRules.Number(item, "id") is not { } artistId || artistId <= 0
                    || Text(item, "name") is not { } name
                    || similar.Any(x => x.Id == artistId)) continue;
                similar.Add(new MusicArtist(
                    artistId,
                    name,
                    null,
                    Thumb(CatalogRules.String(item, "thumb_url"))
                ));
            }
        }
        // Countries come from both the countries and country keys, joined without removing
        // duplicates.
        return new MusicArtistInfo(
            Thumb(CatalogRules.String(row, "thumb_url")),
            Summary(row),
            Words(extra, "countries")
                .Concat(Words(extra, "country"))
                .ToArray(),
            Words(extra, "genres"),
            CatalogRules.Number(row, "album_count") is { } albumCount ? (int)albumCount : null,
            CatalogRules.Number(row, "track_count") is { } trackCount ? (int)trackCount : null,
            similar
        );
    }

    internal static MusicAlbumInfo ParseAlbum(JsonElement row) {
        if (row.ValueKind != JsonValueKind.Object) throw new InvalidDataException();
        var date = Text(row, "released_at");
        string? released;
        // A date such as 2021-03-04T10:00 is cut to its first ten characters, checked as
        // yyyy-MM-dd and shown as 2021.03.04; failing that, a positive year gives 2021, else null.
        if (date is not null && date.Length >= 10
            && DateOnly.TryParseExact(date[..10], "yyyy-MM-dd", out _)) {
            released = date[..10].Replace('-', '.');
        } else if (CatalogRules.Number(row, "year") is { } year and > 0) {
            released = year.ToString();
        } else {
            released = null;
        }
        var extra = row.TryGetProperty("extra", out var value) && value.ValueKind == JsonValueKind.Object
            ? value : default;
        // The last record argument is true only when artist_mode is va_album or dummy_artist.
        var mode = CatalogRules.String(row, "artist_mode");
        return new MusicAlbumInfo(
            Summary(row),
            released,
            Words(extra, "genres"),
            CatalogRules.Number(row, "artist_id") is { } artistId and > 0 ? artistId : null,
            Text(row, "artist_title"),
            mode is "va_album" or "dummy_artist"
        );
    }

    internal static MusicTrackContext ParseContext(JsonElement row) {
        if (row.ValueKind != JsonValueKind.Object
            || CatalogRules.Number(row, "album_id") is not { } albumId || albumId <= 0) throw new InvalidDataException();
        // The album title falls back from album_title to album to an empty string. The thumbnail
        // goes straight to MusicParser.Artwork without the https rewrite that Thumb applies.
        return new MusicTrackContext(
            albumId,
            CatalogRules.String(row, "album_title") ?? CatalogRules.String(row, "album") ?? "",
            MusicParser.Artwork(CatalogRules.String(row, "thumb_url")),
            CatalogRules.Number(row, "artist_id") is { } id and > 0 ? id : null,
            Text(row, "artist")
        );
    }

    internal static (MusicArtist? Known, string? Name) ArtistRoute(
        MusicTrackContext context, string? trackArtist, bool various) {
        var name = string.IsNullOrWhiteSpace(trackArtist) ? null : trackArtist.Trim();
        var isAlbumArtist = name is null
            || string.Equals(name, context.Artist?.Trim(), StringComparison.OrdinalIgnoreCase);
        // A known artist comes back only for a non-various album whose context has an artist id
        // and whose artist matches the track's, trimmed and ignoring case, or when the track
        // artist is blank. E.g. track ' Foo ' with context Foo and id 9 gives (artist 9, null),
        // while track Bar gives (null, Bar).
        return !various && isAlbumArtist && context.ArtistId is { } id
            ? (new MusicArtist(id, context.Artist ?? name ?? "", null, null), null)
            : (null, name);
    }

    internal static bool SameName(string? trackArtist, MusicTrackContext context)
        => string.IsNullOrWhiteSpace(trackArtist)
            || string.Equals(trackArtist.Trim(), context.Artist?.Trim(), StringComparison.OrdinalIgnoreCase);

    internal static string? Thumb(string? raw) => MusicParser.Artwork(
        raw is not null && raw.Trim().StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            ? "https://" + raw.Trim()[7..]
            : raw
    );

    private static string? Text(JsonElement row, string key) {
        var value = CatalogRules.String(row, key);
        return value is null || string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    private static string? Summary(JsonElement row) {
        var value = Text(row, "summary");
        // Splits on CR and LF separately, so a CRLF yields an empty piece. Dropping empty pieces
        // turns a CRLF, blank line, CRLF between a and b into a single newline, removing blank
        // lines between paragraphs.
        return value is null ? null : string.Join('\n', value
            .Split('\r', '\n')
            .Select(x => x.Trim())
            .Where(x => x.Length > 0));
    }

    private static List<string> Words(JsonElement extra, string key) {
        if (extra.ValueKind != JsonValueKind.Object
            || !extra.TryGetProperty(key, out var value)) return [];
        // A single string gives one item; an array keeps only non-blank strings, trimmed; any
        // other kind gives an empty list.
        if (value.ValueKind == JsonValueKind.String)
            return string.IsNullOrWhiteSpace(value.GetString()) ? [] : [value.GetString()!.Trim()];
        return value.ValueKind != JsonValueKind.Array ? [] : value.EnumerateArray()
            .Where(x => x.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(x.GetString()))
            .Select(x => x.GetString()!.Trim()).ToList();
    }
}
