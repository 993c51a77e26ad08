/*
 * Builds one reusable row of the playlist detail list. The row has a cover on the left, the title
 * and artist stacked in the middle, and a menu button on the right. The constructor lays out the
 * three columns once. It also wires the button and a right-click menu to whichever line is bound
 * when they are used. Bind therefore only stores the new line and rewrites each visible piece.
 */
using Microsoft.UI.Composition;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Norrevel.Windows.Dev;

/// <summary>The playlist detail's track row. Rows are reused, so rebinding must swap every
/// piece of content.</summary>
internal sealed class MusicPlaylistTrackRow : Grid
{
    private readonly MusicCover cover;
    private readonly TextBlock title;
    private readonly TextBlock artist;
    private readonly StackPanel text;
    /// <summary>
    /// The currently bound line is null until the first Bind, and the menu callbacks read it
    /// lazily.
    /// </summary>
    private MusicPlaylistLine line;

    internal MusicPlaylistTrackRow(MusicMenuOpen menu)
    {
        cover = new(46, pixels: 96, corner: 8, note: true);
        title = new()
        { FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Theme.Ink, TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1 };
        artist = new() { FontSize = 13, Foreground = Theme.Sub, TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1 };
        text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 1 };
        Height = 58;
        ColumnSpacing = 10;
        Padding = new(8, 0, 0, 0);
        // Column 0 sizes to the cover, column 1 takes all remaining width so long titles trim with
        // an ellipsis, and column 2 sizes to the menu button.
        ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        cover.VerticalAlignment = VerticalAlignment.Center;
        Children.Add(cover);
        text.Children.Add(title);
        text.Children.Add(artist);
        SetColumn(text, 1);
        Children.Add(text);
        // The getter runs at click time, so a reused row opens the menu for its latest line, not
        // the line bound when the row was built.
        Button more = MusicMenu.More(() => line, menu);
        SetColumn(more, 2);
        Children.Add(more);
        MusicMenu.RightClick(this, () => line, menu);
    }

    internal void Bind(MusicPlaylistLine value)
    {
        line = value;
        MusicTopEntry entry = value.Track.Entry;
        title.Text = entry.Title;
        artist.Text = entry.ArtistText;
        // An empty artist is collapsed so the title sits alone at the vertical centre instead of
        // above a blank line.
        artist.Visibility = entry.ArtistText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Without a View the cover gets no client and id 0, and Artwork is passed either way.
        cover.Show(entry.View is null ? null : value.Client, entry.View?.Id ?? 0, entry.Artwork);
        // Unplayable tracks dim the cover and text to 55% while the menu button keeps full
        // opacity; every Bind sets this, so a reused row never carries the dimming over.
        cover.Opacity = text.Opacity = entry.Playable ? 1 : 0.55;
    }
}
