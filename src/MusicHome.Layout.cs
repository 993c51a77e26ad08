/*
 * Builds and runs a music home screen as one Grid that holds a scrolling home page plus separate
 * chart, album, artist and playlist pages, most in a narrow and a wide variant. The constructor
 * builds the narrow home stack, hands it to BuildWide, then builds the chart and album pages. Show
 * must be awaited to fill the rails: the first call loads recent plays, both chart periods and new
 * albums together, and later calls reload only recent plays. Servers are reached through
 * HttpClient instances opened once per library view by Client and cached in clients. The wide
 * artist hero runs a slow zoom storyboard that ZoomArtist starts, pauses or resumes as the window
 * width, page visibility and photo change.
 */
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.UI;

namespace Norrevel.Windows.Dev;

internal sealed partial class MusicHome : Grid
{
    private readonly MusicRepository repository;

    /// <summary>
    /// Library views the screen can open clients for; Client looks each one up by its Key.
    /// </summary>
    private readonly IReadOnlyList<LibraryRow> views;

    /// <summary>
    /// Playback callback that receives a queue, an index and a flag; every play button on this
    /// screen goes through it.
    /// </summary>
    private readonly Func<IReadOnlyList<MusicQueueItem>, int, bool, Task> play;

    private readonly ScrollViewer homePage = new ScrollViewer
    {
        HorizontalScrollMode = ScrollMode.Disabled,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto
    };

    private readonly StackPanel recentSection = new StackPanel
    {
        Visibility = Visibility.Collapsed
    };

    /// <summary>
    /// Items bound to the recent-plays shelf; recentEntries holds the matching entries that a
    /// card's Index points into.
    /// </summary>
    private readonly ObservableCollection<object> recentlyPlayed = new ObservableCollection<object>();

    private readonly ObservableCollection<object> topPages = new ObservableCollection<object>();

    private readonly ObservableCollection<object> newAlbums = new ObservableCollection<object>();

    private readonly TextBlock topStatus = Status();

    private readonly TextBlock newStatus = Status();

    /// <summary>
    /// One link per chart period, filled by the constructor loop; its length of two matches the two
    /// LoadTop calls in Show.
    /// </summary>
    private readonly Button[] periodLinks = new Button[2];

    /// <summary>
    /// Chart entries per period index, null until LoadTop fills that slot, which is why callers
    /// fall back to an empty list.
    /// </summary>
    private readonly List<MusicTopEntry>[] tops = new List<MusicTopEntry>[2];

    /// <summary>
    /// Open clients keyed by LibraryRow.Key; only successful opens are stored, so a failed open is
    /// retried on the next call.
    /// </summary>
    private readonly Dictionary<string, HttpClient> clients = new Dictionary<string, HttpClient>();

    private List<MusicTopEntry> recentAll = new List<MusicTopEntry>();

    private List<MusicTopEntry> recentEntries = new List<MusicTopEntry>();

    private readonly MusicCover seedCover = new MusicCover(1.0, 104, 0.0, note: true);

    private readonly List<FrameworkElement> pages = new List<FrameworkElement>();

    /// <summary>
    /// Many of the following fields come in pairs, one for the narrow layout and one marked Wide,
    /// so both layouts can show the same data.
    /// </summary>
    private readonly MusicByLine albumLine = new MusicByLine(14.0, HorizontalAlignment.Center);

    private readonly MusicByLine albumWideLine = new MusicByLine(15.0, HorizontalAlignment.Left);

    private readonly MusicAbout albumAbout = new MusicAbout(center: true);

    private readonly MusicAbout albumWideAbout = new MusicAbout(center: false);

    private readonly TextBlock artistLine = DetailLine();

    private readonly TextBlock artistWideLine = DetailLine();

    private readonly MusicAbout artistAbout = new MusicAbout(center: false);

    private readonly MusicAbout artistWideAbout = new MusicAbout(center: false);

    private readonly MusicSimilar artistSimilar = new MusicSimilar(76.0);

    private readonly MusicSimilar artistWideSimilar = new MusicSimilar(96.0);

    private readonly Grid topPage = new Grid
    {
        Visibility = Visibility.Collapsed
    };

    private readonly ObservableCollection<object> topRows = new ObservableCollection<object>();

    private readonly Button[] topChips = new Button[2];

    private readonly Grid albumPage = new Grid
    {
        Visibility = Visibility.Collapsed
    };

    private readonly GradientStop albumTint = new GradientStop
    {
        Color = MusicCoverColor.Surface,
        Offset = 0.0
    };

    private readonly MusicCover albumCover = new MusicCover(220, 440, 18.0, note: true);

    private readonly TextBlock albumTitle = new TextBlock
    {
        FontSize = 26.0,
        FontWeight = FontWeights.ExtraBold,
        Foreground = Theme.Ink,
        TextWrapping = TextWrapping.Wrap,
        TextAlignment = TextAlignment.Center,
        MaxLines = 2
    };

    private readonly TextBlock albumStatus = Status();

    private readonly ObservableCollection<object> albumRows = new ObservableCollection<object>();

    private readonly StackPanel albumButtons = new StackPanel
    {
        Orientation = Orientation.Horizontal,
        Spacing = 10.0,
        HorizontalAlignment = HorizontalAlignment.Center
    };

    private List<MusicTrack> albumTracks = new List<MusicTrack>();

    private readonly Grid tilesRow = new Grid
    {
        ColumnSpacing = 10.0,
        Margin = new Thickness(0.0, 12.0, 0.0, 0.0)
    };

    private readonly ProgressRing radioRing = new ProgressRing
    {
        Width = 18.0,
        Height = 18.0,
        Margin = new Thickness(12.0),
        IsActive = false,
        Visibility = Visibility.Collapsed
    };

    private readonly ObservableCollection<object> playlistCards = new ObservableCollection<object>();

    private Color seedAccent = MusicAccent.Pink;

    private readonly TextBlock toastText = new TextBlock
    {
        FontSize = 14.0,
        Foreground = Theme.Ink,
        TextWrapping = TextWrapping.Wrap
    };

    /// <summary>
    /// Hit testing is off so the toast never swallows clicks on the controls underneath it.
    /// </summary>
    private readonly Border toastBox = new Border
    {
        Background = Theme.Surface2,
        CornerRadius = new CornerRadius(18.0),
        Padding = new Thickness(18.0, 10.0, 18.0, 10.0),
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Bottom,
        Margin = new Thickness(0.0, 0.0, 0.0, 24.0),
        Visibility = Visibility.Collapsed,
        IsHitTestVisible = false
    };

    private readonly List<StackPanel> playlistEmpty = new List<StackPanel>();

    private readonly ObservableCollection<object> playlistRows = new ObservableCollection<object>();

    private List<MusicPlaylistTrack> playlistTracks = new List<MusicPlaylistTrack>();

    private readonly MusicMosaic playlistMosaic = new MusicMosaic(MusicPageHero.Art);

    private readonly ObservableCollection<object> savedAlbums = new ObservableCollection<object>();

    private readonly ObservableCollection<object> savedArtists = new ObservableCollection<object>();

    private readonly StackPanel savedAlbumSection = new StackPanel
    {
        Visibility = Visibility.Collapsed
    };

    private readonly StackPanel savedArtistSection = new StackPanel
    {
        Visibility = Visibility.Collapsed
    };

    private readonly TextBlock savedEmpty = new TextBlock
    {
        Text = "앨범·가수 화면 제목 옆 하트로 찜해요",
        FontSize = 14.0,
        Foreground = Theme.Sub,
        Margin = new Thickness(4.0, 8.0, 0.0, 0.0),
        Visibility = Visibility.Collapsed
    };

    private readonly Button[] savedTabs = new Button[2];

    private readonly Button[] searchChips = new Button[4];

    private readonly ObservableCollection<object> searchRows = new ObservableCollection<object>();

    private MusicSearchResults searchResults = MusicSearchResults.Empty;

    private readonly ObservableCollection<object> wideTracks = new ObservableCollection<object>();

    private readonly ObservableCollection<object> wideAlbums = new ObservableCollection<object>();

    private readonly ObservableCollection<object> wideArtists = new ObservableCollection<object>();

    private readonly StackPanel topFixed = new StackPanel
    {
        Visibility = Visibility.Collapsed
    };

    private readonly Button[] wideTopChips = new Button[2];

    private readonly StackPanel wideHome = new StackPanel
    {
        Padding = new Thickness(0.0, 0.0, 16.0, 32.0),
        CornerRadius = new CornerRadius(16.0)
    };

    private readonly GradientStop wash = new GradientStop
    {
        Color = MusicAccent.Alpha(MusicAccent.Pink, 0.0),
        Offset = 0.0
    };

    private readonly Grid bigTiles = new Grid
    {
        ColumnSpacing = 24.0,
        Margin = new Thickness(0.0, 24.0, 0.0, 0.0)
    };

    private readonly ProgressRing wideRadioRing = new ProgressRing
    {
        Width = 20.0,
        Height = 20.0,
        IsActive = false,
        Visibility = Visibility.Collapsed
    };

    /// <summary>
    /// Ten fixed rows for the wide top-ten list.
    /// </summary>
    private readonly MusicTopTenRow[] topTen = new MusicTopTenRow[10];

    private readonly Button[] widePeriodLinks = new Button[2];

    private List<MusicTopCard> topTenCards = new List<MusicTopCard>();

    /// <summary>
    /// Six shortcut chips each for the narrow and the wide shortcut grids.
    /// </summary>
    private readonly MusicShortcutChip[] narrowChips = new MusicShortcutChip[6];

    private readonly MusicShortcutChip[] wideChips = new MusicShortcutChip[6];

    private readonly Grid narrowShortcuts = new Grid
    {
        ColumnSpacing = 8.0,
        RowSpacing = 8.0,
        Margin = new Thickness(0.0, 12.0, 0.0, 0.0),
        Visibility = Visibility.Collapsed
    };

    private readonly Grid wideShortcuts = new Grid
    {
        ColumnSpacing = 12.0,
        RowSpacing = 12.0,
        Margin = new Thickness(0.0, 24.0, 0.0, 0.0),
        Visibility = Visibility.Collapsed
    };

    /// <summary>
    /// Placed in the wide hero's art slot by BuildAlbumWide.
    /// </summary>
    private readonly MusicCover albumWideCover = new MusicCover(MusicPageHero.Art, 440, 16.0, note: true);

    private readonly ObservableCollection<object> artistAlbums = new ObservableCollection<object>();

    private readonly List<Button> artistButtons = new List<Button>();

    /// <summary>
    /// Holds the two scale animations added by BuildArtistWide; ZoomArtist is the only code here
    /// that begins, pauses or resumes it.
    /// </summary>
    private readonly Storyboard artistZoom = new Storyboard();

    /// <summary>
    /// Whether ZoomArtist last set the storyboard running, so repeated calls with the same
    /// conditions do nothing.
    /// </summary>
    private bool artistZooming;

    /// <summary>
    /// Set by ShowArtistWide when the thumbnail is non-empty; with no photo the zoom stays paused.
    /// </summary>
    private bool artistHasPhoto;

    /// <summary>
    /// Set on the first Show, before its loads are awaited, so later calls reload only recent
    /// plays.
    /// </summary>
    private bool loaded;

    /// <summary>
    /// Builds the wide artist page: a hero photo with a darkening gradient and the name and play
    /// buttons, then an album grid whose header carries the hero. The narrow grid is kept so
    /// WideArtist can swap between the two.
    /// </summary>
    private void BuildArtistWide(Grid root, LeanGridView narrow)
    {
        artistNarrowGrid = narrow;
        Grid hero = new Grid
        {
            Height = ArtistHeroHeight,
            CornerRadius = new CornerRadius(16.0),
            Background = Theme.Surface2
        };
        // An inset clip on the hero's composition visual keeps the scaled-up photo inside the
        // rounded hero instead of spilling past its edges.
        Visual visual = ElementCompositionPreview.GetElementVisual(hero);
        visual.Clip = visual.Compositor.CreateInsetClip();
        ScaleTransform zoom = new ScaleTransform();
        // Width is NaN with Stretch so the photo fills the hero's width; the centered
        // RenderTransformOrigin makes the zoom grow from the middle rather than from the top-left
        // corner.
        artistWidePhoto = new MusicCover(ArtistHeroHeight, 1200, 0.0, note: false)
        {
            Width = double.NaN,
            Height = ArtistHeroHeight,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = zoom
        };
        hero.Children.Add(artistWidePhoto);
        // A vertical gradient runs from its first stop at a quarter of the height to its second at
        // the bottom, so the lower part behind the name and buttons is shaded while the top of the
        // photo is left as is.
        LinearGradientBrush shade = new LinearGradientBrush
        {
            StartPoint = new Point(0.0, 0.0),
            EndPoint = new Point(0.0, 1.0)
        };
        shade.GradientStops.Add(new GradientStop
        {
            Color = Theme.C(0x000E0F13u),
            Offset = 0.25
        });
        shade.GradientStops.Add(new GradientStop
        {
            Color = Theme.C(0xE60E0F13u),
            Offset = 1.0
        });
        hero.Children.Add(new Border
        {
            Background = shade
        });
        StackPanel info = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(36.0, 0.0, 36.0, 28.0),
            Spacing = 16.0
        };
        TextBlock name = new TextBlock
        {
            FontSize = 56.0,
            FontWeight = FontWeights.ExtraBold,
            Foreground = Theme.Ink,
            MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.Wrap
        };
        MusicPageHero.Echo(artistName, name);
        info.Children.Add(name);
        StackPanel buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10.0
        };
        // Both pills are also kept in artistButtons so other code can reach them; the first calls
        // PlayArtist(false) and the second PlayArtist(true).
        foreach (Button button in new Button[]
        {
            MusicLists.Pill("재생", primary: true, delegate
            {
                PlayArtist(false);
            }),
            MusicLists.Pill("셔플", primary: false, delegate
            {
                PlayArtist(true);
            })
        })
        {
            artistButtons.Add(button);
            buttons.Children.Add(button);
        }
        info.Children.Add(buttons);
        hero.Children.Add(info);
        StackPanel header = new StackPanel
        {
            Margin = new Thickness(0.0, 0.0, 16.0, 0.0)
        };
        header.Children.Add(hero);
        // Taken right after the hero is added, so it marks the slot between the hero and the
        // status line that AddArtistDetail receives.
        int detailIndex = header.Children.Count;
        header.Children.Add(Follow(artistStatus));
        header.Children.Add(WideHeading("앨범"));
        LeanGridView grid = artistWideGrid = MusicLists.Grid();
        // Putting the hero in the grid header makes it scroll away with the album tiles instead of
        // staying pinned.
        grid.Header = header;
        grid.Padding = new Thickness(0.0, 0.0, 8.0, 24.0);
        // Starts collapsed; the final WideArtist call hands both grids to Swap.
        grid.Visibility = Visibility.Collapsed;
        MusicLists.Tiles(grid, (object _) => new MusicBigCard(null, false), delegate(FrameworkElement tile, object item)
        {
            ((MusicBigCard)tile).Bind(item);
        });
        // Only album cards open a page; any other clicked item is ignored.
        grid.ItemClick += delegate(object _, ItemClickEventArgs e)
        {
            if (e.ClickedItem is MusicAlbumCard album)
            {
                _ = OpenAlbum(album);
            }
        };
        grid.ItemsSource = artistAlbums;
        AddArtistDetail(header, detailIndex, grid, true);
        Grid.SetRow(grid, 1);
        root.Children.Add(grid);
        // The same animation is added for ScaleX and ScaleY so the photo scales evenly. Each runs
        // from 1.0 to 1.08 over 24 seconds and reverses, so one full zoom in and out takes 48
        // seconds and repeats forever.
        foreach (string property in new string[] { "ScaleX", "ScaleY" })
        {
            DoubleAnimation animation = new DoubleAnimation
            {
                From = 1.0,
                To = 1.08,
                Duration = new Duration(TimeSpan.FromSeconds(24.0)),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase
                {
                    EasingMode = EasingMode.EaseInOut
                }
            };
            Storyboard.SetTarget(animation, zoom);
            Storyboard.SetTargetProperty(animation, property);
            artistZoom.Children.Add(animation);
        }
        WideArtist();
    }

    private void WideArtist()
    {
        Swap(artistNarrowGrid, artistWideGrid);
    }

    /// <summary>
    /// Loads the wide hero photo and re-checks the zoom. The null-conditional call skips the photo
    /// when the wide artist page was never built.
    /// </summary>
    private void ShowArtistWide(HttpClient client, long viewId, string thumb)
    {
        artistWidePhoto?.Show(client, viewId, thumb);
        artistHasPhoto = !string.IsNullOrEmpty(thumb);
        ZoomArtist();
    }

    /// <summary>
    /// Runs the zoom only while the layout is wide, seen is set, there is a photo and the artist
    /// page is visible. A new storyboard, in the Stopped state, is begun. A paused one is resumed,
    /// so the zoom continues from its current scale instead of jumping back to 1.0.
    /// </summary>
    private void ZoomArtist()
    {
        bool zoom = wide && seen && artistHasPhoto && artistPage != null && artistPage.Visibility == Visibility.Visible;
        if (zoom == artistZooming)
        {
            return;
        }
        artistZooming = zoom;
        if (!zoom)
        {
            artistZoom.Pause();
            return;
        }
        if (artistZoom.GetCurrentState() == ClockState.Stopped)
        {
            artistZoom.Begin();
            return;
        }
        artistZoom.Resume();
    }

    /// <summary>
    /// Builds a secondary status line that stays collapsed until a message is shown.
    /// </summary>
    private static TextBlock Status()
    {
        return new TextBlock
        {
            FontSize = 14.0,
            Foreground = Theme.Sub,
            Margin = new Thickness(0.0, 4.0, 0.0, 0.0),
            Visibility = Visibility.Collapsed
        };
    }

    /// <summary>
    /// Construction order matters: the narrow stack is finished before BuildWide receives it, the
    /// home page is added before the chart and album pages, and MarkPeriod runs last, once every
    /// period link exists.
    /// </summary>
    internal MusicHome(MusicRepository repository, IReadOnlyList<LibraryRow> views, Func<IReadOnlyList<MusicQueueItem>, int, bool, Task> play)
    {
        this.repository = repository;
        this.views = views;
        this.play = play;
        StackPanel home = new StackPanel
        {
            Padding = new Thickness(0.0, 0.0, 8.0, 24.0)
        };
        home.Children.Add(SearchEntry());
        home.Children.Add(BuildTiles());
        home.Children.Add(BuildShortcuts(wide: false));
        // The recent section starts collapsed. A tapped card plays the whole recentEntries list
        // from that card's Index, and tiles on this shelf get the track menu.
        recentSection.Children.Add(Heading("최근 재생"));
        recentSection.Children.Add(CardInteraction.Rail(ArtworkShelf(recentlyPlayed, delegate(object item)
        {
            if (item is MusicTopCard card)
            {
                PlayEntries(recentEntries, card.Index);
            }
        }, TrackMenu), 222.0, 176.0));
        home.Children.Add(recentSection);
        home.Children.Add(BuildPlaylistsRow());
        home.Children.Add(BuildSaved());
        // Heading returns its panel so the period links can be appended beside the title.
        StackPanel topHeading = Heading("TOP 200");
        for (int num = 0; num < MusicTop.Periods.Length; num++)
        {
            // A copy of the loop variable: a for loop's variable is shared across iterations, so
            // capturing num directly would make every link call SetPeriod(2) after the loop ends.
            int choice = num;
            // A dot separator goes before every link except the first, for example period 0 ·
            // period 1.
            if (num > 0)
            {
                topHeading.Children.Add(new TextBlock
                {
                    Text = "·",
                    Foreground = Theme.Mute,
                    VerticalAlignment = VerticalAlignment.Center
                });
            }
            periodLinks[num] = MusicLists.Link(MusicTop.Periods[num].Item1, delegate
            {
                SetPeriod(choice);
            });
            topHeading.Children.Add(periodLinks[num]);
        }
        home.Children.Add(topHeading);
        LeanListView topShelf = MusicLists.Shelf(250.0);
        // Item clicks are off because each column handles its own cards, playing the current
        // period's list from the clicked card's Index.
        topShelf.IsItemClickEnabled = false;
        MusicLists.Tiles(topShelf, (object _) => new MusicTopColumn(delegate(MusicTopCard card)
        {
            _ = PlayEntries(tops[period] ?? new List<MusicTopEntry>(), card.Index);
        }), delegate(FrameworkElement tile, object item)
        {
            ((MusicTopColumn)tile).Bind((MusicTopPage)item);
        });
        topShelf.ItemsSource = topPages;
        home.Children.Add(CardInteraction.Rail(topShelf, 250.0, 416.0));
        StackPanel topActions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10.0,
            Margin = new Thickness(0.0, 8.0, 0.0, 0.0)
        };
        topActions.Children.Add(MusicLists.Pill("전체 듣기", primary: true, delegate
        {
            // Passes -1 in place of a card index; an unloaded period gives an empty list.
            PlayEntries(tops[period] ?? new List<MusicTopEntry>(), -1);
        }));
        topActions.Children.Add(MusicLists.Pill("전체 보기", primary: false, OpenTop));
        home.Children.Add(topActions);
        home.Children.Add(topStatus);
        home.Children.Add(Heading("새로 들어온 앨범"));
        home.Children.Add(CardInteraction.Rail(ArtworkShelf(newAlbums, delegate(object item)
        {
            if (item is MusicAlbumCard album)
            {
                OpenAlbum(album);
            }
        }), 222.0, 176.0));
        home.Children.Add(newStatus);
        homePage.Content = home;
        BuildWide(home);
        base.Children.Add(homePage);
        BuildTop();
        BuildAlbum();
        MarkPeriod();
    }

    private static StackPanel Heading(string text)
    {
        StackPanel row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6.0,
            Margin = new Thickness(0.0, 22.0, 0.0, 10.0)
        };
        row.Children.Add(MusicLists.Title(text));
        return row;
    }

    /// <summary>
    /// Builds a horizontal artwork shelf bound to items. Clicks pass the raw clicked item to open,
    /// which checks its type, and menu is given to every tile and may be null.
    /// </summary>
    private LeanListView ArtworkShelf(ObservableCollection<object> items, Action<object> open, MusicMenuOpen menu = null)
    {
        LeanListView shelf = MusicLists.Shelf(222.0);
        MusicLists.Tiles(shelf, (object _) => new MusicArtworkTile(menu), delegate(FrameworkElement tile, object item)
        {
            ((MusicArtworkTile)tile).Bind(item);
        });
        shelf.ItemClick += delegate(object _, ItemClickEventArgs e)
        {
            open(e.ClickedItem);
        };
        shelf.ItemsSource = items;
        return shelf;
    }

    /// <summary>
    /// Refreshes favorites and saved items in the background without awaiting them, then fills the
    /// home rails.
    /// </summary>
    internal async Task Show()
    {
        MusicFavorites musicFavorites = Lists;
        if (musicFavorites != null)
        {
            _ = Task.Run(musicFavorites.Refresh);
        }
        MusicSavedStore musicSavedStore = Saved;
        if (musicSavedStore != null)
        {
            _ = Task.Run(musicSavedStore.Refresh);
        }
        if (!loaded)
        {
            // Set before the await, so a second Show that arrives while the first load is still
            // running does not start all four loads again.
            loaded = true;
            await Task.WhenAll(LoadRecentlyPlayed(), LoadTop(0), LoadTop(1), LoadNewAlbums());
        }
        else
        {
            await LoadRecentlyPlayed();
        }
    }

    /// <summary>
    /// Returns the cached client for a view or opens one through the repository. A null view or a
    /// failed open gives null, so callers must handle a missing client.
    /// </summary>
    private async Task<HttpClient> Client(LibraryRow view)
    {
        if (view == null)
        {
            return null;
        }
        if (clients.TryGetValue(view.Key, out var value))
        {
            return value;
        }
        try
        {
            // The client is stored only after Open finishes; if it throws, the catch returns null
            // and nothing is cached.
            return clients[view.Key] = await repository.Open(view, CancellationToken.None);
        }
        catch
        {
            return null;
        }
    }
}
