/*
 * The big card of the wide music rails and grids: a 196-point cover, a title and a caption, with a
 * play circle over the cover on hover for cards that play when clicked. Like MusicArtworkTile, it
 * is built once and filled by Bind, and the optional menu reads the current binding. Round gives
 * the cover a circle and centres the text, as artist cards do. PlayCircle makes the round play
 * button, which MusicSearchBest uses too.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Norrevel.Windows.Dev;

internal sealed class MusicBigCard : StackPanel
{
    private const double Art = 196;
    private object? item;
    private readonly bool round;
    private readonly MusicCover cover = new(Art, 392, 14, true);
    private readonly Border play = PlayCircle(44, 18);
    private readonly TextBlock title = new()
    {
        FontSize = 15, Foreground = Theme.Ink, TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1,
    };
    private readonly TextBlock caption = new()
    {
        FontSize = 13, Foreground = Theme.Sub, TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1,
    };

    internal MusicBigCard(MusicMenuOpen? menu = null, bool round = false)
    {
        this.round = round;
        if (menu is not null) MusicMenu.RightClick(this, () => item, menu);
        Width = Art;
        Spacing = 6;
        var art = new Grid();
        art.Children.Add(cover);
        play.HorizontalAlignment = HorizontalAlignment.Right;
        play.VerticalAlignment = VerticalAlignment.Bottom;
        play.Margin = new Thickness(10);
        play.Opacity = 0;
        art.Children.Add(play);
        Children.Add(art);
        Children.Add(title);
        Children.Add(caption);
        // Only a card that plays on click shows the circle.
        PointerEntered += (_, _) => play.Opacity = Plays(item) ? 1 : 0;
        PointerExited += (_, _) => play.Opacity = 0;
        PointerCanceled += (_, _) => play.Opacity = 0;
    }

    internal static Border PlayCircle(double size, double glyphSize)
    {
        var glyph = MusicLists.Glyph("\uE768", glyphSize);
        glyph.Foreground = Theme.AccentInk;
        return new Border
        {
            Width = size, Height = size, CornerRadius = new CornerRadius(size / 2), Background = Theme.Accent,
            IsHitTestVisible = false, Child = glyph,
        };
    }

    private static bool Plays(object? value) =>
        value is MusicTopCard || value is MusicSearchCard { Hit: { Kind: MusicSearchKind.Track, Playable: true } };

    /// <summary>
    /// Any other value keeps the previous text and cover, as MusicArtworkTile does. Unplayable
    /// search hits and unavailable saved items are dimmed.
    /// </summary>
    internal void Bind(object value)
    {
        item = value;
        play.Opacity = 0;
        switch (value)
        {
            case MusicAlbumCard album:
                (title.Text, caption.Text) = (album.Album.Title, album.Album.Caption);
                cover.Show(album.Client, album.View.Id, album.Album.Thumb);
                break;
            case MusicTopCard top:
                (title.Text, caption.Text) = (top.Entry.Title, top.Entry.ArtistText);
                cover.Show(top.Client, top.Entry.View?.Id ?? 0, top.Entry.Artwork);
                break;
            case MusicSavedCard saved:
                (title.Text, caption.Text) = (saved.Item.Title, saved.Item.Subtitle ?? "");
                cover.Show(saved.Client, saved.View?.Id ?? 0, saved.Item.Thumb);
                break;
            case MusicSearchCard search:
                (title.Text, caption.Text) = (search.Hit.Title, MusicSearchRow.Caption(search.Hit));
                cover.Show(search.Client, search.Hit.View.Id, search.Hit.Artwork);
                break;
            case MusicPlaylistCard list:
                (title.Text, caption.Text) = (list.Playlist.Name, list.Playlist.TrackCount + "곡");
                cover.Show(null, 0, null);
                break;
        }
        Opacity = value is MusicSavedCard { Dim: true } || value is MusicSearchCard { Hit.Playable: false } ? 0.55 : 1;
        var circle = round || MusicSavedApi.IsArtist(value);
        cover.Round(circle);
        title.TextAlignment = caption.TextAlignment = circle ? TextAlignment.Center : TextAlignment.Left;
    }
}
