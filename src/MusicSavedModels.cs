/*
 * Records for a saved favourite with its key and display fields, and for an artist shown by its
 * title.
 */
namespace Norrevel.Windows.Dev;

internal sealed record MusicSavedItem(
    MusicSavedKey Key,
    string Title,
    string? Subtitle,
    string? Thumb,
    bool? Available);

internal sealed record MusicArtist(long Id, string Title, string? SortTitle, string? Thumb)
{
    public override string ToString()
    {
        return Title;
    }
}
