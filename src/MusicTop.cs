/*
 * Turns a chart response into chart entries, matching each entry to a track in the user's
 * libraries. Parse checks the top-level shape and walks the tracks array. Entry reads one row,
 * FindView picks the one library row whose peer and key match, and Part builds a playable part
 * only when a library row matched and the row is marked available. An entry counts as playable
 * only when both the view and the part are present.
 */
namespace Norrevel.Windows.Dev;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

sealed record MusicTopEntry(
    long? Rank,
    string Title,
    string? Artist,
    string? Album,
    string? Artwork,
    string? Code,
    double? DurationSec,
    LibraryRow? View,
    MusicPart? Part) {
    /// <summary>
    /// Set only by Parse, from the position or a running count.
    /// </summary>
    public string RankText { get; init; } = "";
    public string ArtistText => Artist ?? "";
    public bool Playable => View is not null && Part is not null;
    public override string ToString() => Title;


    /// <summary>
    /// Returns null unless the entry is playable. Otherwise it wraps the chart's album title and
    /// artwork in an album with id 0, plus a track built from the part's ids.
    /// </summary>
    internal MusicQueueItem? QueueItem() => View is not { } view || Part is not { } part
        ? null
        : new(view,
            new MusicAlbum(0, Album ?? "", null, null, Artwork, null, Artist, null),
            new MusicTrack(part.TrackId, Title, Code, null, null, part.PartId, DurationSec, Artist),
            part);
}


static class MusicTop {
    /// <summary>
    /// Each pair holds a display label and the period key used to request that chart.
    /// </summary>
    internal static readonly (string Title, string Period)[] Periods = [("주간", "genie_weekly_top200"), ("월간", "genie_monthly_top200")];


    internal static List<MusicTopEntry> Parse(
        JsonElement body,
        IReadOnlyList<LibraryRow> views,
        bool playableOnly = false
    ) {
        // A body that is not an object holding a tracks array throws InvalidDataException. Bad
        // individual rows are only skipped.
        if (body.ValueKind != JsonValueKind.Object
            || !body.TryGetProperty("tracks", out var tracks)
            || tracks.ValueKind != JsonValueKind.Array) throw new InvalidDataException();
        var rows = new List<MusicTopEntry>();
        foreach (var item in tracks.EnumerateArray()) {
            var entry = Entry(item, views);
            if (entry is not null && (!playableOnly || entry.Part is not null))
                rows.Add(entry with { RankText = (entry.Rank ?? rows.Count + 1).ToString() });
        }
        return rows;
    }



    internal static MusicTopEntry? Entry(JsonElement row, IReadOnlyList<LibraryRow> views) {
        if (row.ValueKind != JsonValueKind.Object || CatalogRules.String(row, "title") is not { } title) return null;
        JsonElement source_;
        var source = row.TryGetProperty("source", out source_) && source_.ValueKind == JsonValueKind.Object
            ? (JsonElement?)source_ : null;
        var view = source is { } value ? FindView(value, views) : null;
        var available = row.TryGetProperty("available", out var available_)
            && available_.ValueKind == JsonValueKind.True;
        // Only a JSON literal true counts as available. A missing value or a string value leaves
        // the entry without a part.
        var part = view is not null && available ? Part(row, source, view) : null;
        return new MusicTopEntry(CatalogRules.Number(row, "position"),
            title,
            CatalogRules.String(row, "artist_title"),
            CatalogRules.String(row, "album_title"),
            MusicParser.Artwork(CatalogRules.String(row, "album_thumb_url")),
            CatalogRules.String(row, "track_code"),
            row.TryGetProperty("duration_sec", out var duration)
                && duration.ValueKind == JsonValueKind.Number
                && duration.GetDouble() > 0 ? duration.GetDouble() : null,
            view,
            part);
    }


    static LibraryRow? FindView(JsonElement source, IReadOnlyList<LibraryRow> views) {
        var serverId = CatalogRules.Number(source, "server_id");
        // A missing or non-positive server_id becomes a null peer, which matches only views whose
        // Peer is null.
        var peer = serverId is > 0 ? serverId : null;
        var federated = CatalogRules.String(source, "federated_id");
        if (string.IsNullOrWhiteSpace(federated)) return null;
        var matches = views.Where(x => x.Peer == peer
            && x.Key == $"{x.SourceId}/{federated}").ToList();
        // Two or more matches also give null, so the entry stays unplayable rather than being
        // bound to the wrong library.
        return matches.Count == 1 ? matches[0] : null;
    }


    static MusicPart? Part(
        JsonElement row,
        JsonElement? source,
        LibraryRow view
    ) {
        // The track id is taken from source.track_id first, then row.track_id, then
        // row.metadata_item_id.
        var trackId = (source is { } value ? CatalogRules.Number(value, "track_id") : null)
            ?? CatalogRules.Number(row, "track_id") ?? CatalogRules.Number(row, "metadata_item_id");
        var partId = CatalogRules.Number(row, "part_id");
        // Both ids must be above zero, or no part is built.
        return trackId is > 0 && partId is > 0 ? new(view.Id, trackId.Value, partId.Value) : null;
    }
}
