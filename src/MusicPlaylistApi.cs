/*
 * Wraps the server's playlist endpoints for the listener's own lists. It holds path and body
 * builders, JSON readers that drop rows lacking the needed fields, and choosers for menu labels.
 * Network calls go through Send when only success matters, and through MusicRadio.Json when a
 * reply body is read; both give false or null on any HTTP, I/O or timeout failure instead of
 * throwing. Move ties these together: Moved computes the full new order and Reorder sends it. If
 * the server rejects it, LoadTracks rereads the server's order so Moved can be applied once more.
 */
namespace Norrevel.Windows.Dev;

using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

internal static class MusicPlaylistApi {
    internal const string Path = "music-playlists";
    internal const int NameMax = 120;
    internal const string Add = "플리에 추가";
    internal const string FavoriteIn = "애창곡에 담기";
    internal const string FavoriteOut = "애창곡에서 빼기";
    internal const string Up = "위로", Down = "아래로", Remove = "빼기";
    internal const string Rename = "이름 바꾸기", Delete = "플리 지우기";

    internal static string PlaylistPath(long id) => $"{Path}/{id}";
    internal static string ItemsPath(long id) => $"{Path}/{id}/items";
    internal static string ItemPath(long id, long itemId) => $"{Path}/{id}/items/{itemId}";
    internal static string OrderPath(long id) => $"{Path}/{id}/items/order";

    internal static JsonObject NameBody(string name) => new() { ["name"] = name.Trim() };

    internal static JsonObject OrderBody(IEnumerable<long> itemIds) => new() {
        ["item_ids"] = new JsonArray(itemIds.Select(x => (JsonNode)JsonValue.Create(x))
            .ToArray())
    };

    /// <summary>
    /// Keeps only object rows that pass Editable and have both a positive id and a name; a missing
    /// track_count becomes 0. A body that is not an array yields an empty list, not null.
    /// </summary>
    internal static List<MusicPlaylist> List(JsonElement body) {
        List<MusicPlaylist> rows = [];
        if (body.ValueKind != JsonValueKind.Array) {
            return rows;
        }
        foreach (JsonElement e in body.EnumerateArray()) {
            if (e.ValueKind != JsonValueKind.Object || !Editable(e) ||
                CatalogRules.Number(e, "id") is not { } id || id <= 0 ||
                CatalogRules.String(e, "name") is not { } name) {
                continue;
            }
            rows.Add(new(
                id, name, (int)(CatalogRules.Number(e, "track_count") ?? 0)));
        }
        return rows;
    }

    /// <summary>
    /// A row is editable only when its type is user_playlist, accepts_manual_additions is the JSON
    /// literal true, and read_only is not true. Flag treats a missing key, or a string such as
    /// "true", as false.
    /// </summary>
    internal static bool Editable(JsonElement row) =>
        CatalogRules.String(row, "playlist_type") == "user_playlist" &&
        Flag(row, "accepts_manual_additions") && !Flag(row, "read_only");

    private static bool Flag(JsonElement row, string key) =>
        row.TryGetProperty(key, out JsonElement value) &&
        value.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Reads the tracks array of an object body. An entry is skipped when its item_id is missing or
    /// not positive, or when MusicTop.Entry yields nothing for it against the given views.
    /// </summary>
    internal static List<MusicPlaylistTrack> Tracks(JsonElement body,
                                                   IReadOnlyList<LibraryRow> views) {
        List<MusicPlaylistTrack> rows = [];
        if (body.ValueKind != JsonValueKind.Object ||
            !body.TryGetProperty("tracks", out JsonElement items) ||
            items.ValueKind != JsonValueKind.Array) {
            return rows;
        }
        foreach (JsonElement item in items.EnumerateArray()) {
            if (CatalogRules.Number(item, "item_id") is not { } itemId || itemId <= 0 ||
                MusicTop.Entry(item, views) is not { } track) {
                continue;
            }
            rows.Add(new(itemId, track));
        }
        return rows;
    }

    /// <summary>
    /// A new list starts with a track count of 0. A reply without a positive id or without a name
    /// gives null.
    /// </summary>
    internal static MusicPlaylist? Created(JsonElement body) {
        return body.ValueKind == JsonValueKind.Object &&
               CatalogRules.Number(body, "id") is { } id and > 0 &&
               CatalogRules.String(body, "name") is { } name
            ? new(id, name, 0) : null;
    }

    // 새 순서는 통째로 쓴다 — 움직인 줄의 앵커만 보내면
    // 중간 줄 사이가 거짓말이 된다. 서버가 거절하면 순서를 다시 읽어 돌린다
    internal static List<long>? Moved(IReadOnlyList<long> itemIds, long itemId, int delta) {
        // Works on a copy, so the caller's list is left as it was. Example: ids [10, 20, 30], item
        // 30 and delta -1 give at 2 and to 1; removing leaves [10, 20], and inserting at 1 gives
        // [10, 30, 20]. An unknown item, or a move past either end, returns null.
        List<long> rows = itemIds.ToList();
        int at = rows.IndexOf(itemId);
        int to = at + delta;
        if (at < 0 || to < 0 || to >= rows.Count) {
            return null;
        }
        rows.RemoveAt(at);
        rows.Insert(to, itemId);
        return rows;
    }

    internal static string[] TrackMenu(bool favorite) =>
        [Add, favorite ? FavoriteOut : FavoriteIn];

    /// <summary>
    /// Up is offered only below the first row, Down only above the last, and Remove always. For a
    /// single row (index 0, count 1) the menu is just Remove.
    /// </summary>
    internal static string[] RowMenu(int index, int count) {
        List<string> rows = [];
        if (index > 0) {
            rows.Add(Up);
        }
        if (index < count - 1) {
            rows.Add(Down);
        }
        rows.Add(Remove);
        return rows.ToArray();
    }

    // 애창곡 자리(❤️ 내 애창곡)는 이름이 박힌 슬롯 — 고칠 것도 지울 것도 없다
    internal static string[] PageMenu(string name) =>
        name == "❤\uFE0F 내 애창곡" ? [] : [Rename, Delete];

    /// <summary>
    /// A 10-second timeout bounds the whole send. A non-success status and any caught network, I/O
    /// or cancel failure both come back as false.
    /// </summary>
    internal static async Task<bool> Send(HttpClient client, HttpMethod method, string path,
                                          JsonObject? body = null) {
        try {
            using HttpRequestMessage request = new(method, path) {
                Content = body is null ? null : new StringContent(
                    body.ToJsonString(), Encoding.UTF8, "application/json")
            };
            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(10));
            using HttpResponseMessage response = await client.SendAsync(
                request, timeout.Token).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        } catch (Exception exception) when (exception is HttpRequestException or IOException or OperationCanceledException) {
            return false;
        }
    }

    // 트랙 목록 읽기
    internal static async Task<List<MusicPlaylistTrack>?> LoadTracks(
        HttpClient main, long id, IReadOnlyList<LibraryRow> views) {
        using JsonDocument? body = await MusicRadio.Json(
            main, HttpMethod.Get, PlaylistPath(id)).ConfigureAwait(false);
        return body is null ? null : Tracks(body.RootElement, views);
    }

    internal static async Task<MusicPlaylist?> Create(HttpClient main, string name) {
        using JsonDocument? body = await MusicRadio.Json(
            main, HttpMethod.Post, Path, NameBody(name)).ConfigureAwait(false);
        return body is null ? null : Created(body.RootElement);
    }

    internal static Task<bool> RenameTo(HttpClient main, long id, string name) =>
        Send(main, HttpMethod.Patch, PlaylistPath(id), NameBody(name));

    internal static Task<bool> DeleteList(HttpClient main, long id) =>
        Send(main, HttpMethod.Delete, PlaylistPath(id), null);

    // 행 메뉴 「플리에 추가」 — 트랙 행이 여는 담기와 같은 단계
    internal static Task<bool> AddTrack(
        HttpClient main, long id, LibraryRow view, long trackId) =>
        Send(main, HttpMethod.Post, ItemsPath(id),
             MusicFavorites.AddBody(view, trackId));

    // 앨범 한 장 — 한 묶음으로 보낸다
    internal static JsonObject AlbumBody(
        LibraryRow view, long albumId, IReadOnlyList<long> trackIds) {
        // When the view has a Peer, the body also carries the peer id and the given track ids;
        // otherwise trackIds is not sent at all.
        JsonObject body = new() {
            ["kind"] = "album", ["metadata_item_id"] = albumId,
            ["library_view_id"] = view.Id
        };
        if (view.Peer is { } peer) {
            body["source_server_id"] = peer;
            body["source_track_ids"] = new JsonArray(trackIds
                .Select(x => (JsonNode)JsonValue.Create(x)).ToArray());
        }
        return body;
    }

    /// <summary>
    /// Null when added_count is absent; a missing duplicate_count counts as 0.
    /// </summary>
    internal static (int, int)? AddCount(JsonElement body) =>
        body.ValueKind == JsonValueKind.Object &&
        CatalogRules.Number(body, "added_count") is { } added
            ? ((int)added, (int)(CatalogRules.Number(body, "duplicate_count") ?? 0)) : null;

    internal static string AddedText(string name, (int AddedCount, int DuplicateCount) count) =>
        $"「{name}」에 {count.AddedCount}곡 추가" +
        (count.DuplicateCount > 0 ? $"(중복 {count.DuplicateCount}곡 건너뜀)" : "");

    internal static async Task<(int AddedCount, int DuplicateCount)?> AddAlbum(
        HttpClient main, long id, LibraryRow view, long albumId,
        IReadOnlyList<long> trackIds) {
        using JsonDocument? body = await MusicRadio.Json(
            main, HttpMethod.Post, ItemsPath(id),
            AlbumBody(view, albumId, trackIds)).ConfigureAwait(false);
        return body is null ? null : AddCount(body.RootElement);
    }

    internal static Task<bool> RemoveItem(HttpClient main, long id, long itemId) =>
        Send(main, HttpMethod.Delete, ItemPath(id, itemId), null);

    internal static Task<bool> Reorder(HttpClient main, long id,
                                       IEnumerable<long> itemIds) =>
        Send(main, HttpMethod.Put, OrderPath(id), OrderBody(itemIds));

    internal static async Task<bool> Move(HttpClient main, long id, IReadOnlyList<long> itemIds,
                                          long itemId, int delta,
                                          IReadOnlyList<LibraryRow> views) {
        // Returns true when Moved finds nothing to do (an unknown item or an end row), since no
        // request is needed.
        List<long>? target = Moved(itemIds, itemId, delta);
        if (target is null) {
            return true;
        }
        if (await Reorder(main, id, target).ConfigureAwait(false)) {
            return true;
        }
        // After a rejected reorder the local ids may be stale, so the server's current order is
        // reread and the same delta is applied to it. This second attempt is the last one; a
        // failed reread, or an item no longer present, gives false.
        List<MusicPlaylistTrack>? now = await LoadTracks(
            main, id, views).ConfigureAwait(false);
        List<long>? again = now is null
            ? null : Moved(now.Select(x => x.ItemId).ToList(), itemId, delta);
        return again is not null && await Reorder(main, id, again).ConfigureAwait(false);
    }
}
