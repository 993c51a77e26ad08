/*
 * Builds two reusable chart rows, a button-based top-ten row and a grid-based table row, that are
 * created once and then refilled through Bind. The table row's layout comes from Columns, which
 * the separate header also uses. Both rows give the more button and the right-click menu a lambda
 * that reads the currently bound item, so a menu acts on the latest Bind rather than on the value
 * present at construction. Unplayable entries are dimmed to 0.55 opacity, their more button is
 * hidden and stops taking pointer input, and their cover gets a null client.
 */
using System;
using System.Net.Http;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace Norrevel.Windows.Dev;

internal sealed class MusicTopTenRow : Button
{
    private readonly Button more;
    /// <summary>
    /// Set by Bind and read lazily by the menu lambdas and Click; it is null before the first Bind
    /// or after binding null.
    /// </summary>
    private MusicTopCard card;
    private readonly TextBlock rank = new()
    {
        Width = 48,
        FontSize = 24,
        FontWeight = FontWeights.ExtraBold,
        Foreground = Theme.Ink,
        TextAlignment = TextAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center
    };
    private readonly MusicCover cover = new(52, 104, 8, true);
    private readonly TextBlock title = new()
    {
        FontSize = 15,
        FontWeight = FontWeights.SemiBold,
        Foreground = Theme.Ink,
        TextTrimming = TextTrimming.CharacterEllipsis,
        MaxLines = 1
    };
    private readonly TextBlock artist = new()
    {
        FontSize = 13,
        Foreground = Theme.Sub,
        TextTrimming = TextTrimming.CharacterEllipsis,
        MaxLines = 1
    };

    internal MusicTopTenRow(Action<MusicTopCard> play, MusicMenuOpen menu)
    {
        Template = Theme.PlainButtonTemplate;
        Background = Theme.Clear;
        BorderThickness = new Thickness(0);
        Padding = new Thickness(0);
        CornerRadius = new CornerRadius(8);
        HorizontalAlignment = HorizontalAlignment.Stretch;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        var grid = new Grid
        {
            Height = 68,
            ColumnSpacing = 14,
            Padding = new Thickness(4, 0, 4, 0)
        };
        // Columns hold the rank, the cover, a title and artist stack that takes the remaining
        // width, and the more button.
        foreach (var width in new[]
        {
            GridLength.Auto, GridLength.Auto,
            new GridLength(1, GridUnitType.Star), GridLength.Auto
        })
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
        }
        grid.Children.Add(rank);
        cover.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(cover, 1);
        grid.Children.Add(cover);
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 1 };
        text.Children.Add(title);
        text.Children.Add(artist);
        Grid.SetColumn(text, 2);
        grid.Children.Add(text);
        // The getter lambda reads card only when the menu opens, so rebinding the row needs no new
        // registration.
        more = MusicMenu.More(() => card, menu);
        Grid.SetColumn(more, 3);
        grid.Children.Add(more);
        MusicMenu.RightClick(this, () => card, menu);
        Content = grid;
        PointerEntered += (_, _) => Background = Theme.Surface2;
        PointerExited += (_, _) => Background = Theme.Clear;
        PointerCanceled += (_, _) => Background = Theme.Clear;
        // The pattern also rejects a null card, so clicking an unbound or unplayable row does
        // nothing.
        Click += (_, _) => { if (card is { Entry.Playable: true }) play(card); };
    }

    internal void Bind(MusicTopCard value)
    {
        card = value;
        // Binding null collapses the row and leaves its old text in place, so spare rows can be
        // hidden cheaply.
        Visibility = value is null ? Visibility.Collapsed : Visibility.Visible;
        if (value is null) return;
        // The assignment sets hit-testing and opacity together: a playable entry gets 1, otherwise
        // the button is invisible and ignores the pointer but still takes up its column.
        more.Opacity = (more.IsHitTestVisible = value.Entry.Playable) ? 1 : 0;
        rank.Text = value.Entry.RankText;
        title.Text = value.Entry.Title;
        artist.Text = value.Entry.ArtistText;
        // Unplayable entries get a null client, and a missing View gives id 0.
        cover.Show(
            value.Entry.Playable ? value.Client : null,
            value.Entry.View?.Id ?? 0,
            value.Entry.Artwork);
        Opacity = value.Entry.Playable ? 1 : 0.55;
    }
}

/// <summary>
/// A Grid subclass, so it can take the shared Columns layout directly; unlike the top-ten row it
/// has no click-to-play handler.
/// </summary>
internal sealed class MusicTopTableRow : Grid
{
    private readonly Button more;
    /// <summary>
    /// item is whatever object the caller passed to Bind and is what the menus receive; entry
    /// supplies the displayed fields and playability.
    /// </summary>
    private object item;
    private MusicTopEntry entry;
    /// <summary>
    /// Kept so that Bind can reapply the hover state when a row is rebound while the pointer is
    /// over it.
    /// </summary>
    private bool hover;
    private static TextBlock Cell(double size, Brush brush)
    {
        return new TextBlock
        {
            FontSize = size,
            Foreground = brush,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 1,
            VerticalAlignment = VerticalAlignment.Center
        };
    }
    /// <summary>
    /// The header and every row call this on their own grids so that widths line up: fixed 48 and
    /// 46 for rank and cover, star shares of 2, 1.2 and 1.4 for title, artist and album, then fixed
    /// 56 and 36.
    /// </summary>
    internal static void Columns(Grid grid)
    {
        grid.ColumnSpacing = 16;
        grid.Padding = new Thickness(4, 0, 8, 0);
        // With 460 px left for the star columns, title gets 460 × 2 / 4.6 = 200 px, artist 120 px
        // and album 140 px.
        foreach (var width in new[]
        {
            new GridLength(48), new GridLength(46),
            new GridLength(2, GridUnitType.Star),
            new GridLength(1.2, GridUnitType.Star),
            new GridLength(1.4, GridUnitType.Star),
            new GridLength(56), new GridLength(36)
        })
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
        }
    }

    internal static Grid Header()
    {
        var grid = new Grid
        {
            Height = 32,
            BorderBrush = Theme.Line,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Margin = new Thickness(0, 0, 16, 4)
        };
        Columns(grid);
        // Columns 1 (cover) and 6 (more) have no label; only the "#" label is centered, to match
        // the centered rank text.
        foreach (var item in new (int Column, string Text)[]
        {
            (0, "#"), (2, "제목"), (3, "가수"), (4, "앨범"), (5, "시간")
        })
        {
            var text = Cell(13, Theme.Mute);
            text.Text = item.Text;
            if (item.Column == 0) text.TextAlignment = TextAlignment.Center;
            Grid.SetColumn(text, item.Column);
            grid.Children.Add(text);
        }
        return grid;
    }
    private readonly TextBlock rank = new()
    {
        FontSize = 15,
        FontWeight = FontWeights.Bold,
        Foreground = Theme.Sub,
        TextAlignment = TextAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center
    };
    /// <summary>
    /// Shares column 0 with rank; Hover switches which of the two is visible.
    /// </summary>
    private readonly FontIcon play = MusicLists.Glyph("\uE768", 16);
    private readonly MusicCover cover = new(46, 96, 8, true);
    private readonly TextBlock title = Cell(15, Theme.Ink);
    private readonly TextBlock artist = Cell(14, Theme.Sub);
    private readonly TextBlock album = Cell(14, Theme.Sub);
    private readonly TextBlock time = Cell(13, Theme.Sub);

    internal MusicTopTableRow(MusicMenuOpen menu)
    {
        Height = 58;
        CornerRadius = new CornerRadius(8);
        Background = Theme.Clear;
        Columns(this);
        play.Foreground = Theme.Ink;
        play.Visibility = Visibility.Collapsed;
        Children.Add(rank);
        Children.Add(play);
        cover.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(cover, 1);
        Children.Add(cover);
        title.FontWeight = FontWeights.SemiBold;
        foreach (var item in new (TextBlock Text, int Column)[]
        {
            (title, 2), (artist, 3), (album, 4), (time, 5)
        })
        {
            Grid.SetColumn(item.Text, item.Column);
            Children.Add(item.Text);
        }
        more = MusicMenu.More(() => item, menu);
        Grid.SetColumn(more, 6);
        Children.Add(more);
        MusicMenu.RightClick(this, () => item, menu);
        PointerEntered += (_, _) => Hover(true);
        PointerExited += (_, _) => Hover(false);
        PointerCanceled += (_, _) => Hover(false);
    }

    private void Hover(bool on)
    {
        hover = on;
        Background = on ? Theme.Surface2 : Theme.Clear;
        // Hovering an unplayable row changes only the background and keeps the rank number
        // showing.
        var show = on && entry is { Playable: true };
        play.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        rank.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
    }

    internal void Bind(MusicTopCard value)
    {
        // Takes the rank text, entry and client from the card and passes the card itself as the
        // menu item.
        Bind(value, value.Entry, value.Entry.RankText, value.Client);
    }
    /// <summary>
    /// Lets callers show an entry with their own number text and a different object for the menus.
    /// </summary>
    internal void Bind(object value, MusicTopEntry shown, string number, HttpClient client)
    {
        item = value;
        entry = shown;
        more.Opacity = (more.IsHitTestVisible = shown.Playable) ? 1 : 0;
        rank.Text = number;
        title.Text = shown.Title;
        artist.Text = shown.ArtistText;
        // A null album or a missing duration shows as empty text; otherwise MusicTime.Clock
        // formats the seconds.
        album.Text = shown.Album ?? "";
        time.Text = shown.DurationSec is { } seconds ? MusicTime.Clock(seconds) : "";
        cover.Show(
            shown.Playable ? client : null,
            shown.View?.Id ?? 0,
            shown.Artwork);
        Opacity = shown.Playable ? 1 : 0.55;
        // Reapplies the stored hover state because playability may have changed, so a rebound row
        // under the pointer shows play or rank to match the new entry.
        Hover(hover);
    }
}
