/*
 * Keeps an in-memory copy of the server's playlists and its one favourites list, and changes them
 * through MusicPlaylistApi calls. Every change waits on one semaphore, sends its request, reloads
 * everything and then releases, so answers cannot land out of order. Reload swaps all cached
 * fields together under a lock, so readers see either the old set or the new one, and then raises
 * Changed.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Norrevel.Windows.Dev;

/// 애창곡 목록이라는 같은 서버 자료와 현재 기억을 맞추는 일이다.
internal sealed class MusicFavorites(Func<HttpClient> main, Func<IReadOnlyList<LibraryRow>> views) {
    internal const string Name = "❤\uFE0F 내 애창곡";
    internal const string FailedText = "처리하지 못했습니다. 잠시 뒤 다시 해 주세요.";
    private readonly Func<HttpClient> main = main;
    private readonly Func<IReadOnlyList<LibraryRow>> views = views;
    /// <summary>
    /// Only one holder at a time. Reload does not take it itself, so every caller of Reload must
    /// already hold it, as Refresh, Toggle and Locked do.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Guards the cached fields below and is held only for short reads and swaps, never across an
    /// await.
    /// </summary>
    private readonly object sync = new();
    /// <summary>
    /// Maps (view key, track id) to the server's playlist item id, which RemoveItem needs to delete
    /// an entry.
    /// </summary>
    private Dictionary<(string Key, long Trackid), long> items = [];
    private List<MusicPlaylistTrack> favoriteTracks = [];
    private List<MusicPlaylist> playlists = [];
    private MusicPlaylist? favorites;
    internal bool Loaded { get; private set; }
    internal Action? Changed;
    /// <summary>
    /// Returns the stored list itself; this class never changes a stored list, because Reload
    /// assigns new ones.
    /// </summary>
    internal IReadOnlyList<MusicPlaylist> Playlists { get { lock (sync) return playlists; } }
    internal IReadOnlyList<MusicPlaylistTrack> FavoriteTracks { get { lock (sync) return favoriteTracks; } }
    internal MusicPlaylist? FavoritesList { get { lock (sync) return favorites; } }
    internal HttpClient Main => main();
    internal IReadOnlyList<LibraryRow> Views => views();
    /// <summary>
    /// Reflects the last successful Reload, not a fresh server check.
    /// </summary>
    internal bool Contains(MusicQueueItem item) { lock (sync) return items.ContainsKey((item.View.Key, item.Part.TrackId)); }
    /// 바뀌기 전에 받은 답이 나중에 와도 새 모양을 덮지 않게 의뢰들을 차례로 묶었다.
    private async Task<T> Locked<T>(Func<Task<T>> work) {
        await gate.WaitAsync().ConfigureAwait(false);
        try { return await work().ConfigureAwait(false); } finally { gate.Release(); }
    }
    internal async Task Refresh() { await gate.WaitAsync().ConfigureAwait(false); try { await Reload().ConfigureAwait(false); } finally { gate.Release(); } }
    /// 목록을 아직 받지 않았으면 먼저 불러온 뒤에 담거나 뺀다.
    internal async Task<string> Toggle(MusicQueueItem item) {
        await gate.WaitAsync().ConfigureAwait(false);
        try {
            // Without this first load, items would be empty and a song already in the list would
            // be added again.
            if (!Loaded) await Reload().ConfigureAwait(false);
            long? itemId; MusicPlaylist? list;
            lock (sync) { itemId = items.TryGetValue((item.View.Key, item.Part.TrackId), out var value) ? value : null; list = favorites; }
            // Creates the list only when adding and none exists; if Create returns null, done
            // stays false.
            list ??= itemId == null ? await MusicPlaylistApi.Create(main(), Name).ConfigureAwait(false) : null;
            bool done = list is not null && (itemId == null
                ? await MusicPlaylistApi.AddTrack(main(), list.Id, item.View, item.Part.TrackId).ConfigureAwait(false)
                : await MusicPlaylistApi.RemoveItem(main(), list.Id, (long)itemId).ConfigureAwait(false));
            // Reloads even after a failed request, so the cache matches whatever the server ended
            // up with.
            await Reload().ConfigureAwait(false);
            return !done ? FailedText : itemId == null ? "애창곡에 담았습니다." : "애창곡에서 뺐습니다.";
        } finally { gate.Release(); }
    }
    /// 줄을 담는 몸이다. 하나가 제공처의 줄이면 그 출처가 함께 가야 찾는다.
    internal static JsonObject AddBody(LibraryRow view, long trackId) {
        var body = new JsonObject { ["kind"] = "track", ["metadata_item_id"] = trackId, ["library_view_id"] = view.Id };
        // A peer's row also sends its source server and the track id as a one-element array.
        if (view.Peer is long peer) { body["source_server_id"] = peer; body["source_track_ids"] = new JsonArray(trackId); }
        return body;
    }
    /// 애창곡 이름이 같은 목록이 여럿이면 가장 낮은 번호를 고른다.
    internal static long? FindFavorites(JsonElement list) => MusicPlaylistApi.List(list).Where(x => x.Name == Name).OrderBy(x => x.Id).Select(x => (long?)x.Id).FirstOrDefault();
    /// 이미 정해진 자리를 담는 사전으로 만든다.
    internal static Dictionary<(string Key, long Trackid), long> Items(JsonElement body, IReadOnlyList<LibraryRow> views) => ItemsOf(MusicPlaylistApi.Tracks(body, views));
    private static Dictionary<(string Key, long Trackid), long> ItemsOf(IEnumerable<MusicPlaylistTrack> tracks) {
        var result = new Dictionary<(string Key, long Trackid), long>();
        // Rows without a key or a key string are skipped, and a repeated key keeps the last row's
        // item id.
        foreach (var row in tracks) if (row.Key is { } key && key.Item1 != null) result[key] = row.ItemId;
        return result;
    }
    /// 한 몸체만 받고, 애창곡 이름이 같은 목록이 여럿이면 가장 낮은 번호를 고른다.
    private async Task Reload() {
        using var list = await MusicRadio.Json(main(), HttpMethod.Get, "music-playlists").ConfigureAwait(false);
        // A failed fetch leaves all state untouched, and Loaded stays false if nothing was ever
        // loaded.
        if (list is null) return;
        var all = MusicPlaylistApi.List(list.RootElement);
        var mine = all.Where(x => x.Name == Name).OrderBy(x => x.Id).FirstOrDefault();
        var tracks = new List<MusicPlaylistTrack>();
        if (mine is not null) {
            var body = await MusicPlaylistApi.LoadTracks(main(), mine.Id, views()).ConfigureAwait(false);
            // Abandons the whole reload so favorites and items are never taken from different
            // fetches.
            if (body is null) return;
            tracks = body;
        }
        lock (sync) {
            favorites = mine;
            // Compares by reference, so only the chosen list is left out of Playlists, even when
            // other lists share its name.
            playlists = all.Where(x => !ReferenceEquals(x, mine)).ToList();
            favoriteTracks = tracks;
            items = ItemsOf(tracks);
            Loaded = true;
        }
        // Runs outside the lock and, after ConfigureAwait(false), may run on a thread-pool thread.
        Changed?.Invoke();
    }
    internal Task<string> AddTo(MusicPlaylist? playlist, string name, MusicQueueItem item) => Locked(async () => {
        // A null playlist means a new one named name is created first.
        var target = playlist ?? await MusicPlaylistApi.Create(main(), name).ConfigureAwait(false);
        bool done = target is not null && await MusicPlaylistApi.AddTrack(main(), target.Id, item.View, item.Part.TrackId).ConfigureAwait(false);
        await Reload().ConfigureAwait(false);
        // done is true only when target is non-null.
        return done ? $"「{target!.Name}」에 담았습니다." : FailedText;
    });
    internal Task<string> AddAlbumTo(MusicPlaylist? playlist, string name, LibraryRow view, long albumId, IReadOnlyList<long> trackIds) => Locked(async () => {
        var target = playlist ?? await MusicPlaylistApi.Create(main(), name).ConfigureAwait(false);
        // A null count means the album add failed.
        var count = target is null ? null : await MusicPlaylistApi.AddAlbum(main(), target.Id, view, albumId, trackIds).ConfigureAwait(false);
        await Reload().ConfigureAwait(false);
        return target is null || count is not { } added ? FailedText : MusicPlaylistApi.AddedText(target!.Name, added);
    });
    internal Task<MusicPlaylist?> Create(string name) => Locked(async () => { var created = await MusicPlaylistApi.Create(main(), name).ConfigureAwait(false); await Reload().ConfigureAwait(false); return created; });
    internal Task<bool> Change(Func<HttpClient, Task<bool>> request) => Locked(async () => { var done = await request(main()).ConfigureAwait(false); await Reload().ConfigureAwait(false); return done; });
    /// <summary>
    /// Takes neither gate nor sync and leaves the cache untouched.
    /// </summary>
    internal Task<List<MusicPlaylistTrack>?> Tracks(long id) => MusicPlaylistApi.LoadTracks(main(), id, views());
}
