/*
 * Turns a media service reply into watchlist records and supplies a button for a person's entry.
 * Read merges the reply's "movies" and "shows" arrays, keeps rows whose entry_type is movie or
 * show, and maps each row to a WatchlistItem. It then drops rows without a positive item id and
 * metadata id, and sorts the rest by creation time and then id, both descending. PersonTarget
 * fixes all its input behavior once, from the flag given to its constructor.
 */
using System;

using System.Linq;


using System.Text.Json;

using Microsoft.UI;

using Microsoft.UI.Input;

using Microsoft.UI.Text;

using Microsoft.UI.Xaml;

using Microsoft.UI.Xaml.Controls;

using Microsoft.UI.Xaml.Media.Imaging;

namespace Norrevel.Windows.Dev;

internal sealed record WatchlistItem(long Id, string Kind, long? Peer, long View, long Metadata, long ViewItem, string Title, string Year, string Thumb, bool Available, DateTimeOffset Created)
{
    public override string ToString() => Title;

    internal static WatchlistItem[] Read(JsonElement root) => DetailWire.Array(root, "movies")
        .Concat(DetailWire.Array(root, "shows"))
        .Where(row => CatalogRules.String(row, "entry_type") is "movie" or "show")
        .Select(row =>
        {
            string kind = DetailWire.String(row, "entry_type");
            bool show = kind == "show";
            // Peer is read only when "source" is a JSON object; any other shape leaves it null.
            long? peer = row.TryGetProperty("source", out var source) && source.ValueKind == JsonValueKind.Object
                ? CatalogRules.Number(source, "server_id")
                : null;
            // The parse result is ignored, so a missing or unparsable date leaves the minimum
            // value and that item sorts after dated ones.
            DateTimeOffset.TryParse(CatalogRules.String(row, "created_at"), out var created);
            // For a show with show_id 7 and metadata_item_id 42, Metadata is 7. A zero here gets
            // the row filtered out.
            long metadata = (show ? CatalogRules.Number(row, "show_id") : null) ?? CatalogRules.Number(row, "metadata_item_id") ?? 0;
            long viewItem = CatalogRules.Number(row, "view_item_id") ?? 0;
            long id = CatalogRules.Number(row, "item_id") ?? 0;
            string title = show ? CatalogRules.String(row, "show_title") : null;
            title ??= DetailWire.String(row, "title");
            // A numeric year is preferred; the string form is only a fallback.
            string year = CatalogRules.Number(row, "year") is long number ? number.ToString() : null;
            year ??= DetailWire.String(row, "year");
            string thumb = show ? CatalogRules.String(row, "show_thumb_url") : null;
            thumb ??= CatalogRules.String(row, "thumb_url");
            // Available is false only for an explicit JSON false; a missing field counts as
            // available.
            return new WatchlistItem(
            id,
            kind,
            peer,
            CatalogRules.Number(row, "library_view_id") ?? 0,
            metadata,
            viewItem,
            title,
            year,
            thumb,
            !row.TryGetProperty("available", out var value) || value.ValueKind != JsonValueKind.False,
            created);
        })
        .Where(item => item.Id > 0 && item.Metadata > 0)
        .OrderByDescending(item => item.Created)
        .ThenByDescending(item => item.Id)
        .ToArray();
}

// Chromeless button that takes input and shows a hand cursor only when clickable.
internal sealed class PersonTarget : Button
{
    internal PersonTarget(bool clickable)
    {
        // With clickable false, the button leaves the tab order and ignores hit testing, so it
        // gets neither focus nor pointer input.
        IsTabStop = clickable;
        IsHitTestVisible = clickable;
        ProtectedCursor = InputSystemCursor.Create(clickable ? InputSystemCursorShape.Hand : InputSystemCursorShape.Arrow);
        Padding = new Thickness(0);
        Margin = new Thickness(0);
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        Template = Theme.PlainButtonTemplate;
        Background = Theme.Clear;
        BorderThickness = new Thickness(0);
    }
}
