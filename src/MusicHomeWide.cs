/*
 * Builds the Music home for wide windows. BuildWide fills wideHome from top to bottom: a gradient
 * wash, the favorites and radio tiles, the refresh bar, the shortcuts, then shelves of recent
 * plays, playlists, saved items, the top ten and new albums, with Follow elements for topStatus
 * and newStatus. The recent and playlist shelves are BigShelf rails whose visibility Mirror ties
 * to their narrow counterparts. Section and WideHeading give every shelf the same heading and
 * spacing.
 */
using System;
using System.Collections.ObjectModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;

namespace Norrevel.Windows.Dev;

// The Music home at wide windows.
sealed partial class MusicHome
{
    // The Music home at a wide window: the two big tiles over a pink wash,
    // the shortcuts, then one horizontal shelf per group in a vertical scroll.
    void BuildWide(StackPanel narrow)
    {
        narrowHome = narrow;
        // Absolute mapping fades from the wash stop to fully transparent pink over the first 620
        // pixels, however tall wideHome grows.
        wideHome.Background = new LinearGradientBrush
        {
            MappingMode = BrushMappingMode.Absolute, StartPoint = new Point(0, 0), EndPoint = new Point(0, 620),
            GradientStops = { wash, new GradientStop { Color = MusicAccent.Alpha(MusicAccent.Pink, 0), Offset = 1 } },
        };
        BuildBigTiles();
        wideHome.Children.Add(bigTiles);
        // 듣기 갱신 sits right below the tiles.
        refreshBar = BuildRefreshBar();
        wideHome.Children.Add(refreshBar);

        wideHome.Children.Add(BuildShortcuts(true));
        // 최근 재생 and 내 플리 mirror their narrow counterparts' Visibility,
        // so a shelf stays hidden until its narrow section shows.
        StackPanel recent = Section("최근 재생", BigShelf(recentlyPlayed,
            item => { if (item is MusicTopCard card) PlayEntries(recentEntries, card.Index); }, TrackMenu));
        // The recent shelf starts with recentSection's current visibility and follows every later
        // change to it.
        Mirror(recentSection, recent);
        wideHome.Children.Add(recent);

        StackPanel plist = Section("내 플리", BigShelf(playlistCards,
            item => { if (item is MusicPlaylistCard card) OpenPlaylist(card.Playlist); }), out StackPanel playlistHeading);
        Button create = MusicLists.Link("+ 만들기", () => CreatePlaylist());
        create.Foreground = Theme.Sub; create.FontSize = 15;
        playlistHeading.Children.Add(create);
        // Children[1] is the rail, since index 0 is the heading, so only the rail follows
        // playlistShelf and the heading always shows; without playlistShelf the rail keeps its
        // default visibility.
        if (playlistShelf is not null) Mirror(playlistShelf, plist.Children[1]);
        wideHome.Children.Add(plist);
        BuildSavedWide();

        wideHome.Children.Add(BuildTopTen());
        wideHome.Children.Add(Follow(topStatus));

        wideHome.Children.Add(Section("새로 들어온 앨범", BigShelf(newAlbums,
            item => { if (item is MusicAlbumCard card) OpenAlbum(card); })));

        wideHome.Children.Add(Follow(newStatus));
    }

    // A shelf under its own heading.
    static StackPanel Section(string title, UIElement body) =>
        Section(title, body, out _);

    static StackPanel Section(string title, UIElement body, out StackPanel heading)
    {
        heading = WideHeading(title);
        var stack = new StackPanel();
        stack.Children.Add(heading);
        stack.Children.Add(body);
        return stack;
    }

    // Self-spaced: 32 above the title, 14 to the body below.
    static StackPanel WideHeading(string title) => new()
    {
        Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 10,
        Margin = new Thickness(0, 32, 0, 14),
        Children = { new TextBlock
        {
            Text = title, FontSize = 22,
            FontWeight = Microsoft.UI.Text.FontWeights.Bold, Foreground = Theme.Ink,
            VerticalAlignment = VerticalAlignment.Center,
        } },
    };

    /// <summary>
    /// Copies the current value once, then a property-changed callback keeps copy in step with
    /// source.
    /// </summary>
    static void Mirror(UIElement source, UIElement copy)
    {
        copy.Visibility = source.Visibility;
        source.RegisterPropertyChangedCallback(UIElement.VisibilityProperty, (_, _) => copy.Visibility = source.Visibility);
    }

    /// <summary>
    /// The optional menu is handed to every card; shelves built without one pass null.
    /// </summary>
    Grid BigShelf(ObservableCollection<object> items, Action<object> open, MusicMenuOpen? menu = null)
    {
        LeanListView list = MusicLists.Shelf(242);
        MusicLists.Tiles(list, _ => new MusicBigCard(menu), (tile, item) => ((MusicBigCard)tile).Bind(item));
        list.ItemClick += (_, e) => open(e.ClickedItem);
        list.ItemsSource = items;
        return CardInteraction.Rail(list, 242, 196);
    }

    // Two equal tiles: favorites, with a corner button that opens its list,
    // and radio.
    void BuildBigTiles()
    {
        // Two equal star columns split the width evenly between the favorites and radio tiles.
        bigTiles.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bigTiles.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        favoritesBig = new MusicFavoritesBigTile("\uEB52", () => PlayFavorites());
        // Opens the favorites playlist only when Lists has one; otherwise the tap does nothing.
        wideFavoritesOpen = MusicLists.Icon("\uE76C", "애창곡 목록", 36, 14, () =>
        { if (Lists?.FavoritesList is { } favorites) OpenPlaylist(favorites); });
        wideFavoritesOpen.Opacity = 0.8;
        favoritesBig.Corner.Children.Add(wideFavoritesOpen);
        bigTiles.Children.Add(favoritesBig);
        radioBig = new MusicRadioBigTile("\uE93E", () => StartRadio());
        radioBig.Corner.Children.Add(wideRadioRing);
        Grid.SetColumn(radioBig, 1);
        bigTiles.Children.Add(radioBig);
    }
}
