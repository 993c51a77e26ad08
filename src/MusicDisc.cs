/*
 * Builds the reusable WinUI views that show music items: a disc label, an artwork tile for album,
 * chart or saved cards, a chart row with rank and cover, a four-row chart column, and an album
 * track row. Each view is built once and then filled by Bind, which can be called again and again
 * on the same control. The bound value is stored in a field, and the optional menu callbacks read
 * that field when they are used, so a menu always targets the current binding. Items that cannot
 * be played are dimmed through Opacity, and where a more button exists it is hidden and made
 * unclickable.
 */
namespace Norrevel.Windows.Dev;

using System;
using System.Collections.Generic;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

/// <summary>
/// ToString puts the disc number into a fixed label, so a disc can be shown directly as list
/// content.
/// </summary>
sealed record MusicDisc(long Number) {
    public override string ToString() => $"디스크 {Number}";
}


sealed class MusicArtworkTile : StackPanel {
    /// <summary>
    /// Holds the last value passed to Bind and stays null until the first Bind.
    /// </summary>
    object? item;
    readonly MusicCover cover = new(160, 320, 12, true);
    readonly TextBlock title = new() {
        FontSize = 14,
        Foreground = Theme.Ink,
        TextTrimming = TextTrimming.CharacterEllipsis,
        MaxLines = 1
    };
    readonly TextBlock caption = new() {
        FontSize = 12,
        Foreground = Theme.Sub,
        TextTrimming = TextTrimming.CharacterEllipsis,
        MaxLines = 1
    };


    internal MusicArtworkTile(MusicMenuOpen? menu = null) {
        // The lambda reads the field rather than capturing a value, so the menu opens for whatever
        // Bind set most recently, or for null before any Bind.
        if (menu is not null) MusicMenu.RightClick(this, () => item, menu);
        Width = 160;
        Spacing = 5;
        Children.Add(cover);
        Children.Add(title);
        Children.Add(caption);
    }


    /// <summary>
    /// Only the three card types set the labels and cover. Any other value leaves the previous
    /// title, caption and cover in place, but still resets opacity and rounding. Top and saved
    /// cards with no matched library row pass 0 as the view id.
    /// </summary>
    internal void Bind(object value) {
        item = value;
        if (value is MusicAlbumCard album) {
            title.Text = album.Album.Title;
            caption.Text = album.Album.Caption;
            cover.Show(album.Client, album.View.Id, album.Album.Thumb);
        } else if (value is MusicTopCard top) {
            title.Text = top.Entry.Title;
            caption.Text = top.Entry.ArtistText;
            cover.Show(top.Client, top.Entry.View?.Id ?? 0, top.Entry.Artwork);
        } else if (value is MusicSavedCard saved) {
            title.Text = saved.Item.Title;
            caption.Text = saved.Item.Subtitle ?? "";
            cover.Show(saved.Client, saved.View?.Id ?? 0, saved.Item.Thumb);
        }
        // Only saved cards can be dimmed. Every other value resets the tile to full opacity, so a
        // tile that showed a dimmed card recovers when it is rebound.
        Opacity = value is MusicSavedCard { Dim: true } ? 0.45 : 1;
        // Artist items get a rounded cover and centred labels, and everything else is
        // left-aligned, so both settings follow the item type on every Bind.
        var artist = MusicSavedApi.IsArtist(value);
        cover.Round(artist);
        title.TextAlignment = caption.TextAlignment =
            artist ? TextAlignment.Center : TextAlignment.Left;
    }
}


sealed class MusicTopRowView : Grid {
    readonly TextBlock rank = new() {
        Width = 36,
        FontSize = 15,
        FontWeight = FontWeights.Bold,
        Foreground = Theme.Sub,
        VerticalAlignment = VerticalAlignment.Center
    };
    readonly MusicCover cover = new(46, 96, 8, true);
    readonly TextBlock title = new() {
        FontSize = 15,
        FontWeight = FontWeights.SemiBold,
        Foreground = Theme.Ink,
        TextTrimming = TextTrimming.CharacterEllipsis,
        MaxLines = 1
    };
    readonly TextBlock artist = new() {
        FontSize = 13,
        Foreground = Theme.Sub,
        TextTrimming = TextTrimming.CharacterEllipsis,
        MaxLines = 1
    };
    /// <summary>
    /// Assigned only when a menu is passed to the constructor, which is why Bind checks it for
    /// null.
    /// </summary>
    readonly Button more;
    MusicTopCard? card;


    internal MusicTopRowView(MusicMenuOpen? menu = null) {
        Height = 58;
        ColumnSpacing = 12;
        Padding = new Thickness(4, 0, 8, 0);
        // The columns are rank, cover, and a star column where the labels take the remaining
        // width. A fourth auto column is added only for the more button.
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Children.Add(rank);
        Grid.SetColumn(cover, 1);
        Children.Add(cover);
        var labels = new StackPanel {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 1
        };
        labels.Children.Add(title);
        labels.Children.Add(artist);
        Grid.SetColumn(labels, 2);
        Children.Add(labels);
        if (menu is not null) {
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            more = MusicMenu.More(() => card, menu);
            Grid.SetColumn(more, 3);
            Children.Add(more);
            MusicMenu.RightClick(this, () => card, menu);
        }
    }


    internal void Bind(MusicTopCard value) {
        var top = card = value;
        if (more is not null)
            more.Opacity = (more.IsHitTestVisible = top.Entry.Playable) ? 1 : 0;
        rank.Text = top.Entry.RankText;
        title.Text = top.Entry.Title;
        artist.Text = top.Entry.ArtistText;
        // Unplayable entries pass no client to the cover.
        cover.Show(top.Entry.Playable ? top.Client : null, top.Entry.View?.Id ?? 0, top.Entry.Artwork);
        Opacity = top.Entry.Playable ? 1 : 0.55;
    }
}


sealed class MusicTopColumn : StackPanel {
    /// <summary>
    /// Set by Bind and read by the click handlers when a click happens, so one column can be
    /// rebound to another page without rewiring its buttons.
    /// </summary>
    MusicTopPage? page;
    readonly List<(Button Button, MusicTopRowView View)> rows = [];


    internal MusicTopColumn(Action<MusicTopCard> play) {
        Width = 400;
        // Exactly four row buttons are created once. A page with more rows shows only its first
        // four, and a page with fewer rows collapses the extra buttons.
        for (var i = 0; i < 4; i++) {
            var view = new MusicTopRowView();
            var button = new Button {
                Content = view,
                Template = Theme.PlainButtonTemplate,
                Background = Theme.Clear,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                CornerRadius = new CornerRadius(8)
            };
            // Copies the loop variable, because a C# for-loop variable is shared across iterations
            // and every handler would otherwise see 4.
            var row = i;
            // The click is ignored when no page is bound, when the page has no row at this index,
            // or when the entry cannot be played.
            button.Click += (_, _) => { if (page is not null && row < page.Rows.Count
                && page.Rows[row].Entry.Playable) play(page.Rows[row]); };
            rows.Add((button, view));
            Children.Add(button);
        }
    }


    internal void Bind(MusicTopPage value) {
        page = value;
        // Example: for a page of 3 rows, buttons 0 to 2 become visible and are rebound, while
        // button 3 is collapsed and keeps its old binding unseen.
        for (var i = 0; i < rows.Count; i++) {
            rows[i].Button.Visibility = i < value.Rows.Count
                ? Visibility.Visible : Visibility.Collapsed;
            if (i < value.Rows.Count) rows[i].View.Bind(value.Rows[i]);
        }
    }
}


sealed class MusicTrackRow : Grid {
    readonly TextBlock number = new() {
        Width = 30,
        FontSize = 13,
        Foreground = Theme.Sub,
        TextAlignment = TextAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center
    };
    readonly TextBlock title = new() {
        FontSize = 15,
        Foreground = Theme.Ink,
        TextTrimming = TextTrimming.CharacterEllipsis,
        MaxLines = 1,
        VerticalAlignment = VerticalAlignment.Center
    };
    readonly TextBlock time = new() {
        FontSize = 13,
        Foreground = Theme.Sub,
        VerticalAlignment = VerticalAlignment.Center
    };
    /// <summary>
    /// This field is nullable, unlike the chart row's, because it stays unassigned when no menu is
    /// given.
    /// </summary>
    readonly Button? more;
    MusicTrack? track;


    internal MusicTrackRow(MusicMenuOpen? menu = null) {
        Height = 48;
        ColumnSpacing = 12;
        Padding = new Thickness(0, 0, 8, 0);
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Children.Add(number);
        Grid.SetColumn(title, 1); Children.Add(title);
        Grid.SetColumn(time, 2); Children.Add(time);
        if (menu is not null) {
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            more = MusicMenu.More(() => track, menu);
            Grid.SetColumn(more, 3);
            Children.Add(more);
            MusicMenu.RightClick(this, () => track, menu);
        }
    }


    internal void Bind(MusicTrack value) {
        var row = track = value;
        // The pattern is true only when PartId has a value above zero. A null, zero or negative id
        // hides the more button and dims the row to 0.45.
        if (more is not null) more.Opacity = (more.IsHitTestVisible = row.PartId is > 0) ? 1 : 0;
        number.Text = row.NumberText;
        title.Text = row.Title;
        time.Text = row.DurationText;
        Opacity = row.PartId is > 0 ? 1 : 0.45;
    }
}
