/*
 * Search results from each library carry the artist, album or track they came from, and replies
 * gather them per library and kind. Results hold one best hit plus hits grouped by kind. When all
 * is asked for, Section drops the best hit from its group, and Tracks puts a best track back at
 * the front so it appears once.
 */
namespace Norrevel.Windows.Dev;

internal sealed record MusicSearchHit
{
    public LibraryRow View { get; init; }

    public MusicSearchKind Kind { get; init; }

    public long Id { get; init; }

    public string Title { get; init; }

    public string Original { get; init; }

    public string Artwork { get; init; }

    public long? Rank { get; init; }

    public MusicArtist Artist { get; init; }

    public MusicAlbum Album { get; init; }

    public MusicTrack Track { get; init; }

    /// <summary>
    /// Joins view key, kind and id, so the same id from two libraries stays distinct; Section
    /// compares hits by this key.
    /// </summary>
    public string Key => View.Key + ":" + Kind + ":" + Id;

    /// <summary>
    /// Non-track hits always count as playable; a track needs a positive part id.
    /// </summary>
    internal bool Playable => Kind != MusicSearchKind.Track || (Track?.PartId is { } part && part > 0);

    public MusicSearchHit(
        LibraryRow View,
        MusicSearchKind Kind,
        long Id,
        string Title,
        string Original,
        string Artwork,
        long? Rank,
        MusicArtist Artist = null,
        MusicAlbum Album = null,
        MusicTrack Track = null)
    {
        this.View = View;
        this.Kind = Kind;
        this.Id = Id;
        this.Title = Title;
        this.Original = Original;
        this.Artwork = Artwork;
        this.Rank = Rank;
        this.Artist = Artist;
        this.Album = Album;
        this.Track = Track;
    }

    internal MusicQueueItem QueueItem()
    {
        // Returns null when there is no track or no part id.
        if (Track is not { PartId: { } part })
            return null;
        // With no album, a placeholder album with id 0 and an empty title is built from the hit's
        // artwork and the track's artist.
        return new(View, Album ?? new(0, "", null, null, Artwork,
            ArtistId: null, ArtistTitle: Track.Artist), Track, new(View.Id, Track.Id, part));
    }

    public override string ToString() => Title;
}

internal sealed record MusicSearchReply(
    LibraryRow View,
    MusicSearchKind Kind,
    List<MusicSearchHit> Hits,
    bool Failed);

internal sealed record MusicSearchResults(
    MusicSearchHit Best,
    IReadOnlyDictionary<MusicSearchKind, List<MusicSearchHit>> Groups)
{
    internal static readonly MusicSearchResults Empty = new(null,
        new Dictionary<MusicSearchKind, List<MusicSearchHit>>());

    internal List<MusicSearchHit> Section(MusicSearchKind kind, bool all)
    {
        var rows = Groups.TryGetValue(kind, out var list) ? list : [];
        // A missing kind gives an empty list; when all is false, the stored group list itself is
        // returned.
        return all && Best is not null ? rows.Where(x => x.Key != Best.Key).ToList() : rows;
    }

    internal List<MusicSearchHit> Tracks(bool all)
    {
        var rows = new List<MusicSearchHit>();
        // Example: if the best hit is track 7, Tracks(true) yields track 7 first, then the other
        // track hits without its duplicate.
        if (all && Best is { Kind: MusicSearchKind.Track })
            rows.Add(Best);
        rows.AddRange(Section(MusicSearchKind.Track, all));
        return rows;
    }
}
