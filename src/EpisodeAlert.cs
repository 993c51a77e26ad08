/*
 * A new-episode alert from the notification feed. Only unread alerts of kind "episode" are kept;
 * each names the source server, the library view and either the view item or, when that is 0, the
 * show's family (metadata) id; a missing or non-positive source server is the main server (null,
 * as a main-server library's Peer). An alert marks a card when it comes from the card's own source
 * and view, never in a spoiler library.
 */
using System.Text.Json;

namespace Norrevel.Windows.Dev;

internal sealed record EpisodeAlert(string Id, long? Server, long View, long Item, long Family)
{
    internal static EpisodeAlert[] Parse(JsonElement body)
    {
        if (body.ValueKind != JsonValueKind.Object || !body.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array) return [];
        return items.EnumerateArray()
            .Where(x => x.ValueKind == JsonValueKind.Object
                && (!x.TryGetProperty("read_at", out var read) || read.ValueKind == JsonValueKind.Null)
                && x.TryGetProperty("payload", out var payload) && CatalogRules.String(payload, "kind") == "episode")
            .Select(x => x.GetProperty("payload") is var payload
                ? new EpisodeAlert(CatalogRules.String(x, "id") ?? "", CatalogRules.Number(payload, "source_server_id") is > 0 and var server ? server : null,
                    CatalogRules.Number(payload, "view_id") ?? 0, CatalogRules.Number(payload, "view_item_id") ?? 0,
                    CatalogRules.Number(payload, "family_id") ?? 0)
                : null!)
            .ToArray();
    }

    internal bool Matches(LibraryRow library, CardRow card) =>
        library.Peer == Server && library.Id == View && !library.Spoiler
        && (Item > 0 ? card.ItemId == Item : Family > 0 && card.MetadataId == Family);
}
