/*
 * Holds a saved playlist's id, name and track count; its text form is the name alone.
 */
namespace Norrevel.Windows.Dev;


using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

/// <summary>저장한 재생 목록의 뼈대다.</summary>
internal sealed record MusicPlaylist(long Id, string Name, int TrackCount)
{
    public override string ToString() => Name;
}
