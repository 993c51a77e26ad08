/*
 * The state of the music home control that its other parts use: the host's stores and callbacks
 * (set by Shell when it creates the control), the layout flags, the page roots that are built on
 * first open, and the controls, stamps and tokens of each page. Also the covers' image fetch, the
 * wide home's refresh bar, the removal of a track from the open playlist and the row menu's choice.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Norrevel.Windows.Dev;

internal sealed partial class MusicHome
{
    // The host's stores and callbacks.
    internal MusicFavorites? Lists { get; init; }
    internal MusicSavedStore? Saved { get; init; }
    internal Func<MusicTopEntry?, Task<string?>>? RadioFrom { get; init; }
    /// <summary>
    /// Raised after every page change, so the host's side menu can mark ShownPage.
    /// </summary>
    internal Action? PageChanged { get; set; }

    // Layout: wide is set by SetWide, playing by Playing.
    private bool wide, playing;
    private StackPanel narrowHome;
    private UIElement refreshBar;

    // Pages built on first open; null until then.
    private Grid searchPage, playlistPage, savedPage;

    // Album and artist pages.
    private MusicAlbumCard? openAlbum;
    private MusicAlbumInfo? albumInfo;
    private CancellationTokenSource? albumLoad;
    private Button albumHeart, albumMore, artistHeart;

    // Recent plays, the radio seed and the home tiles.
    private MusicQueueItem? nowPlaying;
    private int recentStamp, bigArtStamp, toastStamp;
    private MusicTopEntry? seed;
    private bool radioBusy;
    private MusicHomeTile favoritesTile, radioTile;
    private Button favoritesOpen, wideFavoritesOpen;
    private MusicFavoritesBigTile favoritesBig;
    private MusicRadioBigTile radioBig;

    // TOP 200: period is the index into tops and MusicTop.Periods.
    private int period, topTenPage;
    private bool topOpen;
    private LeanListView topNarrowList, topWideList;
    private Button topTenBack, topTenNext;

    // Playlists.
    private Grid playlistShelf;
    private MusicPlaylist? openPlaylist;
    private CancellationTokenSource? playlistLoad;
    private bool playlistLoaded;
    private TextBlock playlistTitle, playlistCount, playlistStatus;
    private Button playlistMore, playlistAll, playlistShuffle, playlistWideAll, playlistWideShuffle;
    private MusicPageHero playlistHero;
    private LeanListView playlistNarrowList, playlistWideList;

    // Saved albums and artists.
    private int savedStamp;
    private MusicSavedKind savedTab = MusicSavedKind.Album;
    private LeanGridView savedAlbumGrid, savedArtistGrid;

    // Search.
    private TextBox searchBox;
    private int searchFilter, searchShown;
    private bool searchInitials, searchLoading, searchFailed, searchWideRetry;
    private CancellationTokenSource? searchRun;
    private LeanListView searchNarrowList;
    private ScrollViewer searchWide;
    private TextBlock searchWideNote;
    private Grid searchTop;
    private StackPanel bestColumn, trackColumn, albumSection, artistSection;
    private MusicSearchBest searchBest;

    /// <summary>
    /// The 듣기 갱신 bar under the wide home's tiles: reloads the recent plays and with them the
    /// radio seed.
    /// </summary>
    private UIElement BuildRefreshBar()
    {
        var refresh = MusicLists.Link("듣기 갱신", () => _ = LoadRecentlyPlayed());
        refresh.Foreground = Theme.Sub;
        refresh.FontSize = 15;
        return new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0), Children = { refresh },
        };
    }

    /// <summary>
    /// Removes one track from the open playlist, then reloads it through Edit.
    /// </summary>
    private Task Remove(long itemId) => Edit((main, id) => MusicPlaylistApi.RemoveItem(main, id, itemId));

    /// <summary>
    /// The move a playlist row menu label asks for: -1 for up, 1 for down, 0 for remove.
    /// </summary>
    internal static int RowDelta(string label) =>
        label == MusicPlaylistApi.Up ? -1 : label == MusicPlaylistApi.Down ? 1 : 0;
}
