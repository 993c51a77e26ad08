/*
 * Fetches music data from a media server as JSON: album pages, the newest albums across several
 * libraries, system playlists, album tracks and artist albums. Per-library requests go through a
 * client resolved for each view, while system playlists use the main client. Every request goes
 * through Get, which turns a failed status into an exception and otherwise returns a parsed
 * document that the caller disposes. Album page requests share one semaphore per server, and
 * RecentAlbums fans out through them. MusicResumeTrack flattens a queue item into a saved value
 * and rebuilds it for a given view.
 */
using System.Net.Http.Headers;
using System.Text.Json;

namespace Norrevel.Windows.Dev;

/// <summary>
/// Read-only music API client. The slot lock guards only the per-server semaphores, never a network wait;
/// each server allows two album page requests at a time.
/// </summary>
internal sealed class MusicRepository
{
    /// <summary>
    /// Resolves the client for a library view, asynchronously. Albums, Tracks and ArtistAlbums all
    /// go through it.
    /// </summary>
    private readonly Func<LibraryRow, CancellationToken, Task<HttpClient>> open;
    private readonly Func<HttpClient> main;
    /// <summary>
    /// Keyed by the trimmed base URL, or "main" when the view has none. Entries are added and never
    /// removed.
    /// </summary>
    private readonly Dictionary<string, SemaphoreSlim> albumSlots = [];

    public MusicRepository(Func<LibraryRow, CancellationToken, Task<HttpClient>> open, Func<HttpClient> main)
    {
        this.open = open;
        this.main = main;
    }

    internal static bool IsMusicView(LibraryRow row) => row.Kind == "music" && !row.Spoiler;
    internal Task<HttpClient> Open(LibraryRow view, CancellationToken ct = default) => open(view, ct);
    /// <summary>
    /// For example, AlbumPath(7, 0, true) gives
    /// "auth/norrevel/music/albums?view=7&amp;sort=added&amp;limit=20&amp;chart=exclude&amp;offset=0".
    /// </summary>
    internal static string AlbumPath(long viewId, long offset, bool recent = false) => $"auth/norrevel/music/albums?view={viewId}{(recent ? "&sort=added&limit=20&chart=exclude" : "&sort=title&limit=60")}&offset={offset}";
    internal async Task<MusicAlbumPage> Albums(LibraryRow view, long offset, CancellationToken ct, bool recent = false)
    {
        SemaphoreSlim slot;
        lock (albumSlots)
        {
            var owner = view.BaseUrl?.TrimEnd('/') ?? "main";
            if (!albumSlots.TryGetValue(owner, out slot!)) albumSlots[owner] = slot = new SemaphoreSlim(2);
        }
        // If this wait is cancelled, it throws before the try, so no slot is released that was
        // never taken.
        await slot.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Resolving the client happens inside the slot, so it counts toward the two concurrent
            // requests.
            using var doc = await Get(await open(view, ct).ConfigureAwait(false), AlbumPath(view.Id, offset, recent), ct).ConfigureAwait(false);
            return MusicParser.Page(doc.RootElement);
        }
        finally { slot.Release(); }
    }

    /// <summary>A failed source contributes no recent albums; when every source fails the result is
    /// null rather than an empty list.</summary>
    internal async Task<List<(LibraryRow View, MusicAlbum Album)>?> RecentAlbums(IReadOnlyList<LibraryRow> views, CancellationToken ct)
    {
        // All views start at once. Albums caps how many run against each server.
        var pages = await Task.WhenAll(views.Select(async view =>
        {
            try
            {
                var page = await Albums(view, 0, ct, recent: true).ConfigureAwait(false);
                return page.Albums.Select(x => (view, x)).ToList();
            }
            catch (Exception) when (!ct.IsCancellationRequested) { return null; }
        })).ConfigureAwait(false);
        // With three views all failing, the result is null. With zero views, the result is an
        // empty list.
        if (views.Count > 0 && pages.All(static x => x is null)) return null;
        return pages.Where(static x => x is not null).SelectMany(static x => x!)
            .OrderByDescending(static x => x.Item2.Added ?? DateTimeOffset.MinValue).Take(20).ToList();
    }

    internal async Task<List<MusicTopEntry>> Top200(string preset, IReadOnlyList<LibraryRow> views, CancellationToken ct)
    {
        using var doc = await Get(main(), $"music-playlists/system/{preset}", ct).ConfigureAwait(false);
        return MusicTop.Parse(doc.RootElement, views);
    }

    internal async Task<List<MusicTopEntry>> RecentlyPlayed(IReadOnlyList<LibraryRow> views, CancellationToken ct)
    {
        using var doc = await Get(main(), "music-playlists/system/recently_played", ct).ConfigureAwait(false);
        // Same parsing as Top200, with the extra flag set.
        return MusicTop.Parse(doc.RootElement, views, true);
    }

    internal async Task<List<MusicTrack>> Tracks(LibraryRow view, MusicAlbum album, CancellationToken ct)
    {
        var client = await open(view, ct).ConfigureAwait(false);
        using var doc = await Get(client, $"libraries/{view.Id}/albums/{album.Id}/tracks", ct).ConfigureAwait(false);
        return MusicParser.Tracks(doc.RootElement);
    }

    internal async Task<List<MusicAlbum>> ArtistAlbums(LibraryRow view, MusicArtist artist, CancellationToken ct)
    {
        var client = await open(view, ct).ConfigureAwait(false);
        using var doc = await Get(client, $"libraries/{view.Id}/artists/{artist.Id}/albums", ct).ConfigureAwait(false);
        return MusicParser.Albums(doc.RootElement);
    }

    internal static async Task<JsonDocument> Get(HttpClient client, string path, CancellationToken ct)
    {
        using var response = await client.GetAsync(path, ct).ConfigureAwait(false);
        // The body is not read on failure, and the caller receives only the status code.
        if (!response.IsSuccessStatusCode) throw new MusicHttpException((int)response.StatusCode, false);
        // The whole body is buffered before parsing, and callers dispose the returned document.
        return JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false));
    }
}

/// <summary>
/// Value snapshot of a queue item. <see cref="Item"/> rebuilds a queue item for the given view from
/// the saved ids, names, artwork and duration.
/// </summary>
internal sealed record MusicResumeTrack(string ViewKey, long ViewId, long TrackId, long PartId,
    string Title, string Artist, long AlbumId, string Album, string AlbumArtist, string Thumb, string Code, long? DurationMs)
{
    /// <summary>
    /// An explicit durationMs wins. Otherwise seconds are converted and truncated, so 215.6 s
    /// becomes 215600.
    /// </summary>
    internal static MusicResumeTrack From(MusicQueueItem item, long? durationMs) => new(item.View.Key, item.Part.ViewId,
        item.Part.TrackId, item.Part.PartId, item.Track.Title, item.Track.Artist, item.Album.Id, item.Album.Title,
        item.Album.ArtistTitle, item.Album.Thumb, item.Track.Code, durationMs ?? (item.Track.DurationSec is { } s ? (long)(s * 1000) : null));

    /// <summary>
    /// A duration of 215600 becomes 215.6 seconds. A duration of zero or null gives null.
    /// </summary>
    internal MusicQueueItem Item(LibraryRow view) => new(view,
        new(AlbumId, Album ?? "", null, null, MusicParser.Artwork(Thumb), null, AlbumArtist, null),
        new(TrackId, Title, Code, null, null, PartId, DurationMs is > 0 ? DurationMs.Value / 1000.0 : null, Artist),
        new(ViewId, TrackId, PartId));
}
