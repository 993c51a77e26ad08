/*
 * Builds and refreshes the music home screen: a paged ten-slot chart with period links, the
 * favourites and radio tiles, and the shortcut chips. It also routes clicks from the album, artist
 * and playlist views to playback or navigation. SetWide swaps the page content and reruns
 * ShowBigTiles, and both ShowBigTiles and Playing end in SpinRadio, so the radio animation follows
 * layout, playback and visibility together. ShowBigArt and FillShortcuts keep a stamp taken before
 * awaiting and compare it afterwards, so results from an older request are dropped. BuildTopTen
 * must create the topTen slots before ShowTopTen or TopTenPage bind cards to them.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using ComboBox = Microsoft.UI.Xaml.Controls.ComboBox;
using Windows.UI;
using Windows.System;
using Windows.Foundation;
using WinRT;

namespace Norrevel.Windows.Dev;

sealed partial class MusicHome : Grid
{
    static readonly Color Teal = MusicAccent.Hsv(168, .62, .66);
    /// <summary>
    /// Each pair is a display label and the search kind it selects; the first pair carries no kind.
    /// </summary>
    static readonly (string Title, MusicSearchKind? Kind)[] searchFilters =
    [
        ("전체", null), ("아티스트", MusicSearchKind.Artist), ("앨범", MusicSearchKind.Album), ("곡", MusicSearchKind.Track)
    ];
    void ShowBigTiles()
    {
        // The tiles are built elsewhere; until all three exist there is nothing to update.
        if (favoritesBig == null || radioBig == null || wideFavoritesOpen == null) return;
        var favorites = Lists?.FavoriteTracks.Count ?? 0;
        favoritesBig.Set(Theme.Accent.Color, "내 애창곡",
            favorites > 0 ? favorites + "곡 · 셔플" : "하트로 담아요");
        wideFavoritesOpen.Visibility = Lists?.FavoritesList == null ? Visibility.Collapsed : Visibility.Visible;
        radioBig.Visibility = seed == null ? Visibility.Collapsed : Visibility.Visible;
        // With no seed the radio tile is collapsed, and the favourites tile spans both columns to
        // take its place.
        Grid.SetColumnSpan(favoritesBig, seed == null ? 2 : 1);
        if (seed != null) radioBig.Set(seedAccent == MusicAccent.Pink ? Teal : seedAccent, seed.Title + " 라디오",
                                       radioBusy ? "비슷한 곡 찾는 중…" : "비슷한 곡");
        wideRadioRing.IsActive = radioBusy;
        wideRadioRing.Visibility = radioBusy ? Visibility.Visible : Visibility.Collapsed;
        // Artwork is loaded only in the wide layout, without awaiting; the stamp in ShowBigArt
        // discards stale runs.
        if (wide) _ = ShowBigArt(seed);
        SpinRadio();
    }
    async Task ShowBigArt(MusicTopEntry seed)
    {
        // The stamp is bumped before the first await, so any later call makes this run stop at the
        // check below without touching the tiles.
        var stamp = ++bigArtStamp;
        // Takes up to four favourites that have artwork, last ones first: for favourites A to F
        // that all have art, the covers are F, E, D, C.
        var favorites = (Lists?.FavoriteTracks ?? Array.Empty<MusicPlaylistTrack>())
                        .Select(x => x.Entry).Where(x => x.Artwork != null).Reverse().Take(4).ToList();
        var shown = new List<(HttpClient, long, string)>();
        foreach (var entry in favorites)
            shown.Add((await Client(entry.View), entry.View?.Id ?? 0, entry.Artwork));
        var client = seed == null ? null : await Client(seed.View);
        if (stamp != bigArtStamp) return;
        favoritesBig?.Covers(shown);
        if (seed != null) radioBig?.Show(client, seed.View?.Id ?? 0, seed.Artwork);
    }
    StackPanel BuildTopTen()
    {
        var panel = new StackPanel()
        {
        };
        var header = new Grid();
        header.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var periods = WideHeading("TOP 200");
        for (var i = 0; i < MusicTop.Periods.Length; i++)
        {
            // The loop index is copied so that each link's closure keeps its own period rather
            // than the loop's final value.
            var choice = i;
            if (i > 0) periods.Children.Add(new TextBlock { Text = "·", Foreground = Theme.Mute, VerticalAlignment = VerticalAlignment.Center });
            widePeriodLinks[i] = MusicLists.Link(MusicTop.Periods[i].Item1, () => SetPeriod(choice));
            widePeriodLinks[i].FontSize = 15;
            periods.Children.Add(widePeriodLinks[i]);
        }
        header.Children.Add(periods);
        var controls = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new(0, 0, 0, 14)
        };
        // Paging past either end is clamped by TopTenPage, which also disables the button at that
        // end.
        topTenBack = MusicLists.Icon("\uE76B", "이전 10위", 36, 14, () => TopTenPage(topTenPage - 1));
        topTenNext = MusicLists.Icon("\uE76C", "다음 10위", 36, 14, () => TopTenPage(topTenPage + 1));
        controls.Children.Add(topTenBack);
        controls.Children.Add(topTenNext);
        Grid.SetColumn(controls, 1);
        header.Children.Add(controls);
        panel.Children.Add(header);
        var grid = new Grid
        {
            ColumnSpacing = 24,
            RowSpacing = 4
        };
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        for (var i = 0; i < 5; i++) grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        // Slots fill column by column: slot i goes to column i / 5 and row i % 5, so with ten
        // slots 0–4 sit on the left and 5–9 on the right.
        for (var i = 0; i < topTen.Length; i++)
        {
            // A click plays the whole chart for the current period, starting at the card's index;
            // a period with no chart plays an empty list.
            topTen[i] = new(card => PlayEntries(tops[period] ?? [], card.Index), TrackMenu);
            Grid.SetColumn(topTen[i], i / 5);
            Grid.SetRow(topTen[i], i % 5);
            grid.Children.Add(topTen[i]);
        }
        panel.Children.Add(grid);
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Margin = new(0, 16, 0, 0)
        };
        // Passes -1 in place of a card index, the same value PlayWholeTop uses.
        actions.Children.Add(MusicLists.Pill("전체 듣기", true, () => PlayEntries(tops[period] ?? [], -1)));
        actions.Children.Add(MusicLists.Pill("전체 보기", false, OpenTop));
        panel.Children.Add(actions);
        return panel;
    }
    void ShowTopTen(List<MusicTopCard> cards)
    {
        // New cards always start again from the first page.
        topTenCards = cards;
        TopTenPage(0);
    }
    void TopTenPage(int page)
    {
        // pages is the last page index: 23 cards over 10 slots give (23 − 1) / 10 = 2, so pages 0
        // to 2; with no cards, integer division gives 0.
        var pages = Math.Max(0, (topTenCards.Count - 1) / topTen.Length);
        topTenPage = Math.Clamp(page, 0, pages);
        for (var i = 0; i < topTen.Length; i++)
        {
            var index = topTenPage * topTen.Length + i;
            // Slots past the end of the list are bound to null.
            topTen[i].Bind(index < topTenCards.Count ? topTenCards[index] : null);
        }
        // The slots are bound first, so they are updated even when the paging buttons do not
        // exist.
        if (topTenBack == null || topTenNext == null) return;
        topTenBack.IsEnabled = topTenPage > 0;
        topTenNext.IsEnabled = topTenPage < pages;
        // Disabled buttons are dimmed to 35 percent opacity as well.
        topTenBack.Opacity = topTenBack.IsEnabled ? 1 : .35;
        topTenNext.Opacity = topTenNext.IsEnabled ? 1 : .35;
    }
    void MarkWidePeriod()
    {
        MarkWideTopChips();
        for (var i = 0; i < widePeriodLinks.Length; i++)
        {
            var link = widePeriodLinks[i];
            if (link == null) continue;
            // The selected period is drawn in Ink and bold, the others in Sub and normal weight.
            link.Foreground = i == period ? Theme.Ink : Theme.Sub;
            link.FontWeight = i == period ? FontWeights.Bold : FontWeights.Normal;
        }
    }
    internal void SetWide(bool on)
    {
        // Does nothing when the layout is unchanged or before the narrow page exists, so wide is
        // not flipped too early.
        if (on == wide || narrowHome == null) return;
        wide = on;
        homePage.Content = on ? wideHome : narrowHome;
        WideTop(on);
        WidePages();
        ShowBigTiles();
    }
    /// <summary>
    /// Returns a second status text that copies the given one's Text and Visibility through
    /// property-change callbacks. Tapping the copy runs the Action held in the original's Tag when
    /// the tap occurs, so a Tag set later is still honoured.
    /// </summary>
    static TextBlock Follow(TextBlock status)
    {
        var copy = Status();
        copy.Text = status.Text;
        copy.Visibility = status.Visibility;
        status.RegisterPropertyChangedCallback(TextBlock.TextProperty, delegate { copy.Text = status.Text; });
        status.RegisterPropertyChangedCallback(UIElement.VisibilityProperty, delegate { copy.Visibility = status.Visibility; });
        copy.Tapped += delegate
        {
            if (status.Tag is Action open) open();
        };
        return copy;
    }
    internal void Playing(bool on)
    {
        // A repeated state is ignored, so SpinRadio runs only when playback changes.
        if (on == playing) return;
        playing = on;
        SpinRadio();
    }
    /// <summary>
    /// Spins only in the wide layout, while playing, and with both the radio tile and the home page
    /// visible.
    /// </summary>
    void SpinRadio() => radioBig?.Spin(wide && playing && radioBig.Visibility == Visibility.Visible
                                     && homePage.Visibility == Visibility.Visible);
    Grid BuildShortcuts(bool wide)
    {
        var panel = wide ? wideShortcuts : narrowShortcuts;
        var chips = wide ? wideChips : narrowChips;
        // Wide uses 3 columns and narrow 2. Row count is chips.Length / columns, so 6 chips give 2
        // rows wide and 3 rows narrow.
        var columns = wide ? 3 : 2;
        for (var i = 0; i < columns; i++)
            panel.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        for (var row = 0; row < chips.Length / columns; row++)
            panel.RowDefinitions.Add(new() { Height = GridLength.Auto });
        for (var i = 0; i < chips.Length; i++)
        {
            chips[i] = new(OpenSavedItem);
            Grid.SetRow(chips[i], i / columns);
            Grid.SetColumn(chips[i], i % columns);
            panel.Children.Add(chips[i]);
        }
        return panel;
    }
    async Task FillShortcuts(int stamp)
    {
        // Saved is read once, so the null check and the shortcut list refer to the same object.
        var saved = Saved;
        if (saved == null) return;
        var cards = await SavedCards(saved.Shortcuts());
        // A newer fill bumped savedStamp during the await, so these cards are stale.
        if (stamp != savedStamp) return;
        foreach (var row in new[] { narrowChips, wideChips })
            for (var i = 0; i < row.Length; i++)
                row[i]?.Bind(i < cards.Count ? (MusicSavedCard)cards[i] : null);
        // Both shortcut panels are hidden when there are no saved shortcuts.
        narrowShortcuts.Visibility = wideShortcuts.Visibility = cards.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }
    internal static List<MusicTopEntry> RecentShown(IReadOnlyList<MusicTopEntry> entries, MusicQueueItem playing)
    {
        // Drops entries that match the playing item on both key and part. An entry without View
        // compares as a null key, so it is kept unless the playing key is also null.
        return playing == null
            ? entries.ToList()
            : entries.Where(x => x.View?.Key != playing.View.Key || x.Part != playing.Part).ToList();
    }
    void PlayWholeAlbum()
    {
        PlayAlbum(null, false);
    }
    void ShuffleWholeAlbum()
    {
        PlayAlbum(null, true);
    }
    FrameworkElement MakeAlbumRow(
        object item)
    {
        // Disc items get a disc label; every other item gets a track row.
        return item is MusicDisc ? MusicDiscLabel.Make() : new MusicTrackTableRow(TrackMenu);
    }
    void AlbumTrackClicked(
        object _,
        ItemClickEventArgs e)
    {
        // Only tracks with a positive PartId start playback; a null PartId fails the pattern.
        if (e.ClickedItem is MusicTrack t && t.PartId is > 0)
            _ = PlayAlbum(t);
    }
    void PlayWholeArtist()
    {
        PlayArtist(false);
    }
    void ShuffleWholeArtist()
    {
        PlayArtist(true);
    }
    void ArtistAlbumClicked(
        object _,
        ItemClickEventArgs e)
    {
        if (e.ClickedItem is MusicAlbumCard a)
            _ = OpenAlbum(a);
    }
    void PlayRecentCard(
        object item)
    {
        // Plays the recent entries from the clicked card's index.
        if (item is MusicTopCard c)
            PlayEntries(recentEntries, c.Index);
    }
    FrameworkElement MakeTopColumn(
        object _)
    {
        // Each column plays the current period's chart from the clicked card's index, like the
        // slots on the home chart.
        return new MusicTopColumn(card => PlayEntries(tops[period] ?? [], card.Index));
    }
    void PlayWholeTop()
    {
        PlayEntries(tops[period] ?? [], -1);
    }
    void OpenAlbumCard(
        object item)
    {
        if (item is MusicAlbumCard a)
            OpenAlbum(a);
    }
    /// <summary>
    /// Both header and page menus target the currently open playlist.
    /// </summary>
    object PlaylistHeaderTarget()
    {
        return openPlaylist;
    }
    void PlaylistHeaderMenu(
        object _,
        FrameworkElement anchor,
        Point? at)
    {
        PageMenu(anchor, at);
    }
    object PlaylistPageTarget()
    {
        return openPlaylist;
    }
    void PlaylistPageMenu(
        object _,
        FrameworkElement anchor,
        Point? at)
    {
        PageMenu(anchor, at);
    }
    void PlayPlaylist()
    {
        StartTracks(playlistTracks);
    }
    void ShufflePlaylist()
    {
        // Shuffles the whole playlist, passing -1 in place of a start line.
        StartTracks(playlistTracks, -1, true);
    }
    FrameworkElement MakePlaylistRow(
        object _)
    {
        return new MusicPlaylistTrackRow(RowMenu);
    }
    void PlaylistLineClicked(
        object _,
        ItemClickEventArgs e)
    {
        // The pattern requires Track and Entry to be non-null and Playable to be true, so other
        // lines ignore clicks.
        if (e.ClickedItem is MusicPlaylistLine { Track.Entry.Playable: true } line)
            StartTracks(playlistTracks, line.Index);
    }
    void PlayRecentTile(
        object item)
    {
        if (item is MusicTopCard c)
            PlayEntries(recentEntries, c.Index);
    }
    void OpenPlaylistCard(
        object item)
    {
        // Opens the playlist held by the card, not the card itself.
        if (item is MusicPlaylistCard p)
            OpenPlaylist(p.Playlist);
    }
    void NewPlaylist()
    {
        CreatePlaylist();
    }
    void OpenAlbumTile(
        object item)
    {
        if (item is MusicAlbumCard a)
            OpenAlbum(a);
    }
}
