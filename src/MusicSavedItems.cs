/*
 * Describes saved library or server items: a key ties an item to one view and server, and a card
 * pairs it with its resolved view and client.
 */
using System.Net.Http;

namespace Norrevel.Windows.Dev;

// Identifies a saved item by its kind, library view, optional server and item id.
internal sealed record MusicSavedKey(MusicSavedKind Kind, long ViewId, long? ServerId, long ItemId)
{
    /// <summary>
    /// A null ServerId matches only a view whose Peer is also null.
    /// </summary>
    internal bool Matches(LibraryRow view) =>
        view.Id == this.ViewId && view.Peer == this.ServerId;

    internal static MusicSavedKey Of(MusicSavedKind kind, LibraryRow view, long itemId) =>
        new(kind, view.Id, view.Peer, itemId);
}

internal sealed record MusicSavedItem(MusicSavedKey Key, string Title, string? Subtitle, string? Thumb, bool? Available)
{
    public override string ToString() => Title;
}

internal sealed record MusicSavedCard(MusicSavedItem Item, LibraryRow? View, HttpClient? Client)
{
    // Shown dimmed when the item is unavailable or its view is gone.
    internal bool Dim => this.Item.Available == false || this.View == null;

    public override string ToString() => this.Item.Title;
}
