/*
 * The record for an artist shown by its title. (The saved favourite record is MusicSavedItem in
 * MusicSavedItems.cs.)
 */
namespace Norrevel.Windows.Dev;

internal sealed record MusicArtist(long Id, string Title, string? SortTitle, string? Thumb)
{
    public override string ToString()
    {
        return Title;
    }
}
