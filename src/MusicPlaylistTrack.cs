/*
 * Pairs a playlist item id with its entry; Key gives the collection key and track id only when
 * both view and part exist, otherwise null.
 */
namespace Norrevel.Windows.Dev;

using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

/// <summary>저장한 재생 목록의 곡.</summary>
internal sealed record MusicPlaylistTrack(long ItemId, MusicTopEntry Entry)
{
    /// <summary>라이브러리 키와 곡 식별자다.</summary>
    internal (string Collection, long Track)? Key =>
        Entry.View is { } view && Entry.Part is { } part ? (view.Key, part.TrackId) : null;

    public override string ToString() => Entry.Title;
}
