/*
 * One album grid cell, shown as its album title.
 */
namespace Norrevel.Windows.Dev;

// One Album grid cell; Client is the server it came from.
internal sealed record MusicAlbumCard(LibraryRow View, MusicAlbum Album, HttpClient Client) {
    public override string ToString() => Album.Title;
}
