/*
 * Converts between the server's favourites JSON and MusicSavedItem records, and builds the PUT
 * bodies and DELETE query strings for one favourite. Status codes become a MusicSavedResult, and
 * that result picks the message shown to the user. List and Item parse a loaded response, Album
 * and Artist build items from catalog objects, and Put and Delete send a change. Toggled applies a
 * change to the local list at once, and Reverted restores an item to its old place if the server
 * refuses the change.
 */
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Norrevel.Windows.Dev;

internal static class MusicSavedApi
{
    internal const string Path = "auth/norrevel/music/favorites";
    internal const string Missing = "찾을 수 없어요";
    internal const string FullText = "찜은 종류마다 500개까지예요";
    internal const string On = "찜 빼기";
    internal const string Off = "찜하기";

    internal static string Key(MusicSavedKind kind)
    {
        return kind == MusicSavedKind.Album ? "album" : "artist";
    }

    internal static string Title(MusicSavedKind kind)
    {
        return kind == MusicSavedKind.Album ? "찜한 앨범" : "찜한 가수";
    }

    /// <summary>
    /// Returns null only when the body has no "items" array, so callers can tell a bad response
    /// from an empty list. Rows that Item rejects are skipped, so one malformed row never fails the
    /// whole load.
    /// </summary>
    internal static List<MusicSavedItem>? List(JsonElement body)
    {
        if (body.ValueKind != JsonValueKind.Object
            || !body.TryGetProperty("items", out JsonElement array)
            || array.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        List<MusicSavedItem> items = [];

        foreach (JsonElement row in array.EnumerateArray())
        {
            MusicSavedItem? item = Item(row);

            if (item != null)
            {
                items.Add(item);
            }
        }

        return items;
    }

    /// <summary>
    /// A row is kept only if its kind is "album" or "artist", both ids are above zero and the title
    /// is not blank. Any other row gives null.
    /// </summary>
    internal static MusicSavedItem? Item(JsonElement row)
    {
        if (row.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        MusicSavedKind? kind = CatalogRules.String(row, "kind") switch
        {
            "album" => MusicSavedKind.Album,
            "artist" => MusicSavedKind.Artist,
            _ => null
        };

        if (kind is not { } saved
            || CatalogRules.Number(row, "library_view_id") is not ({ } viewId and > 0)
            || CatalogRules.Number(row, "item_id") is not ({ } itemId and > 0)
            || CatalogRules.String(row, "title") is not { } title
            || string.IsNullOrWhiteSpace(title))
        {
            return null;
        }

        bool? available = null;

        // Only a JSON true or false is taken as known. A missing property or any other value
        // leaves availability null.
        if (row.TryGetProperty("available", out JsonElement available_value))
        {
            available = available_value.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ => null
            };
        }

        // A source server id of zero or below is stored as null, so it is left out of the key, the
        // PUT body and the delete query.
        long? server = CatalogRules.Number(row, "source_server_id") is { } rawServer and > 0
            ? rawServer
            : null;

        return new MusicSavedItem(
            new(saved, viewId, server, itemId),
            title,
            Blank(CatalogRules.String(row, "subtitle")),
            Blank(CatalogRules.String(row, "thumb")),
            available);
    }

    private static string? Blank(string? text)
    {
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }

    /// <summary>
    /// Optional fields are written only when present, so the body carries the same fields that Item
    /// reads back.
    /// </summary>
    internal static JsonObject Body(MusicSavedItem item)
    {
        JsonObject body = new()
        {
            ["kind"] = Key(item.Key.Kind),
            ["library_view_id"] = item.Key.ViewId,
        };

        if (item.Key.ServerId is long server)
        {
            body["source_server_id"] = server;
        }

        body["item_id"] = item.Key.ItemId;
        body["title"] = item.Title;

        if (item.Subtitle != null)
        {
            body["subtitle"] = item.Subtitle;
        }

        if (item.Thumb != null)
        {
            body["thumb"] = item.Thumb;
        }

        return body;
    }

    /// <summary>
    /// Example: an album with view 3, item 42 and no server gives
    /// "auth/norrevel/music/favorites?kind=album&amp;library_view_id=3&amp;item_id=42". The server
    /// id is appended only when there is one.
    /// </summary>
    internal static string DeletePath(MusicSavedKey key)
    {
        return string.Concat(
            Path,
            "?kind=",
            Key(key.Kind),
            "&library_view_id=",
            key.ViewId.ToString(CultureInfo.InvariantCulture),
            "&item_id=",
            key.ItemId.ToString(CultureInfo.InvariantCulture),
            key.ServerId is long server
                ? "&source_server_id=" + server.ToString(CultureInfo.InvariantCulture)
                : "");
    }

    /// <summary>
    /// Any 2xx is Done, 403 and 404 are Missing, 409 is Full and every other code is Failed. For
    /// example, 409 leads Failure to return FullText.
    /// </summary>
    internal static MusicSavedResult Result(int code)
    {
        return code switch
        {
            >= 200 and < 300 => MusicSavedResult.Done,
            403 or 404 => MusicSavedResult.Missing,
            409 => MusicSavedResult.Full,
            _ => MusicSavedResult.Failed
        };
    }

    internal static string Failure(MusicSavedResult result)
    {
        return result switch
        {
            MusicSavedResult.Full => FullText,
            MusicSavedResult.Missing => Missing,
            _ => "처리하지 못했습니다. 잠시 뒤 다시 해 주세요."
        };
    }

    /// <summary>
    /// Availability is true when view.Peer is null and unknown otherwise. Artist uses the same
    /// rule.
    /// </summary>
    internal static MusicSavedItem Album(LibraryRow view, MusicAlbum album)
    {
        return new(
            MusicSavedKey.Of(MusicSavedKind.Album, view, album.Id),
            album.Title,
            album.ArtistTitle,
            album.Thumb,
            view.Peer == null ? true : null);
    }

    internal static MusicSavedItem Artist(LibraryRow view, MusicArtist artist)
    {
        return new(
            MusicSavedKey.Of(MusicSavedKind.Artist, view, artist.Id),
            artist.Title,
            MusicSearch.LibraryName(view),
            artist.Thumb,
            view.Peer == null ? true : null);
    }

    internal static bool IsArtist(object? card)
    {
        return card is MusicSavedCard { Item.Key.Kind: MusicSavedKind.Artist };
    }

    /// <summary>
    /// Shortcuts are the first six items of the combined list, of either kind, in list order.
    /// </summary>
    internal static List<MusicSavedItem> Shortcuts(IReadOnlyList<MusicSavedItem> items)
    {
        return items.Take(6).ToList();
    }

    /// <summary>
    /// A key that is already present is removed. A new key is put at the front, so the newest
    /// favourites lead the shortcuts.
    /// </summary>
    internal static List<MusicSavedItem> Toggled(
        IReadOnlyList<MusicSavedItem> items,
        MusicSavedItem item)
    {
        return items.Any(x => x.Key == item.Key)
            ? items.Where(x => x.Key != item.Key).ToList()
            : [item, .. items];
    }

    /// <summary>
    /// Removes key from items, then puts before's entry for that key back next to its old
    /// neighbours. Example: before [A,B,C], items [A,C], key B: A is at 0 in the result, so B goes
    /// in at 1, giving [A,B,C]. If the key was not in before (a failed add), the item is simply
    /// removed.
    /// </summary>
    internal static List<MusicSavedItem> Reverted(
        IReadOnlyList<MusicSavedItem> items,
        IReadOnlyList<MusicSavedItem> before,
        MusicSavedKey key)
    {
        List<MusicSavedItem> result = items.Where(x => x.Key != key).ToList();
        int was = before.ToList().FindIndex(x => x.Key == key);

        if (was < 0)
        {
            return result;
        }

        // The slot right after the previous neighbour is tried first. If that neighbour is gone
        // and the item was not first, it goes at the end. The next neighbour is used only for an
        // item that was first.
        int? after = was > 0
            ? result.FindIndex(x => x.Key == before[was - 1].Key) is int lower and >= 0
                ? lower + 1
                : null
            : null;

        int? nextNeighbourSlot = was + 1 < before.Count
            ? result.FindIndex(x => x.Key == before[was + 1].Key) is int upper and >= 0
                ? upper
                : null
            : null;

        result.Insert(
            after
                ?? (was == 0 ? nextNeighbourSlot ?? 0 : result.Count),
            before[was]);
        return result;
    }

    internal static async Task<List<MusicSavedItem>?> Load(HttpClient main)
    {
        using JsonDocument? body = await MusicRadio.Json(main, HttpMethod.Get, Path)
            .ConfigureAwait(false);
        return body == null ? null : List(body.RootElement);
    }

    /// <summary>
    /// The request is cancelled after 10 seconds. Network, I/O and cancellation errors become
    /// Failed, and any other exception reaches the caller.
    /// </summary>
    internal static async Task<MusicSavedResult> Put(HttpClient main, MusicSavedItem item)
    {
        try
        {
            using HttpRequestMessage request = new(HttpMethod.Put, Path)
            {
                Content = new StringContent(
                    Body(item).ToJsonString(),
                    Encoding.UTF8,
                    "application/json")
            };

            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(10));
            using HttpResponseMessage response = await main.SendAsync(request, timeout.Token)
                .ConfigureAwait(false);
            return Result((int)response.StatusCode);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException)
        {
            return MusicSavedResult.Failed;
        }
    }

    /// <summary>
    /// Send's boolean is the only outcome, so a refused delete cannot be told apart as Missing or
    /// Full and is reported as Failed.
    /// </summary>
    internal static Task<bool> Delete(HttpClient main, MusicSavedKey key)
    {
        return MusicPlaylistApi.Send(main, HttpMethod.Delete, DeletePath(key));
    }
}
