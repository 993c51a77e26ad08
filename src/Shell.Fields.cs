/*
 * The Shell's state that its parts use and no part declared: the controls and caches the
 * constructor (Shell.cs) builds, the sign-in, header, window-exit, browse, search, hidden-section,
 * favourite, update, music and VOD state, and the constants the parts read. Live TV state is
 * declared in ShellLive.cs.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Graphics;

namespace Norrevel.Windows.Dev;

internal sealed partial class Shell
{
    // Layout and sign-in controls, built by the constructor.
    readonly Grid root;
    readonly Grid body;
    readonly StackPanel navigation;
    readonly TextBox server;
    readonly PasswordBox password;
    readonly Button login;
    readonly TextBlock message;
    readonly TextBlock subtitle;
    readonly Button homeButton;
    readonly Button reconnect;
    readonly StackPanel searchPanel;
    readonly TextBox searchText;
    readonly Button searchButton;
    readonly Dictionary<string, Button> tabs;
    readonly PosterCache posters;
    const string SearchHint = "제목, 인물, 초성으로 찾기";

    // Sign-in.
    CancellationTokenSource scope;
    long epoch;
    bool busy;
    bool isAdmin;
    bool loginSaved;
    Grid? loginLayout;
    Grid? connectedLayout;
    SavedLogin? rememberedLogin;

    // Header.
    Border? approvedHeader;
    StackPanel? headerBrand;
    Border? headerTop;
    Border? headerShade;
    bool headerOverlay;
    Grid? windowChrome;

    // Window activation, placement and guarded exit.
    readonly DispatcherTimer activationTimer;
    /// <summary>
    /// Unlike the DispatcherTimer above, a System.Threading.Timer runs its callback on a
    /// thread-pool thread, so that callback cannot touch XAML objects directly and has to get back
    /// onto the UI thread first.
    /// </summary>
    System.Threading.Timer? exitDeadline;
    bool windowCloseReady;
    bool windowExiting;
    Task? windowEnding;
    /// <summary>
    /// Nullable, so having no saved bounds stays distinct from a zero-sized rectangle.
    /// </summary>
    RectInt32? normalBounds;
    Action<string>? WindowExitTrace;
    Func<Task>? WindowExitCheckWork;

    // Browse.
    List<CardRow> visibleRows;
    string currentSort;
    string regionLabel;
    string[] countries;
    /// <summary>
    /// Each value holds the same three settings that currentSort, regionLabel and countries hold
    /// for the view on screen, so one entry per key can keep them.
    /// </summary>
    readonly Dictionary<string, (string sort, string region, string[] countries)> viewChoices;
    readonly Dictionary<string, string[]> viewGenres;
    readonly List<HttpClient> contentClients;
    /// <summary>
    /// Holds tasks rather than finished results, so a second request for a key can await the fetch
    /// already under way instead of starting another.
    /// </summary>
    readonly Dictionary<string, Task<BrowseFetch>> browseFetches;
    readonly Dictionary<string, List<CardRow>> browseMemory;
    bool browsePrefetched;
    bool changingSort;
    bool titlesOrdered;
    bool librariesSettled;
    long jumpGeneration;
    long navigationRevision;
    Dictionary<string, string>? lastLibraries;
    const int ListHeadRows = 60;
    // Twenty-one Hangul syllables: the subtitle checks cut dialogue of 19 and 20 from it.
    const string ExampleHangul = "가나다라마바사아자차카타파하가나다라마바사";

    // Collection grid.
    readonly Grid collectionLayer;
    readonly LeanGridView collectionCards;
    readonly PosterMetrics collectionMetrics;
    readonly Slider collectionScale;
    readonly TextBlock collectionTitle;
    /// <summary>
    /// Each tuple keeps a ScrollViewer with a horizontal and a vertical offset, which is enough to
    /// put that viewer back where it was.
    /// </summary>
    readonly List<(ScrollViewer Scroll, double X, double Y)> collectionScroll;
    bool collectionOpen;
    Control? collectionReturnFocus;

    // Search.
    readonly TitleSearchIndex titleIndex;
    /// <summary>
    /// One SemaphoreSlim per server Uri, so any limit taken through these slots applies to each
    /// server separately.
    /// </summary>
    readonly Dictionary<Uri, SemaphoreSlim> searchServerSlots;
    readonly Dictionary<string, long> searchWarmAttempts;
    /// <summary>
    /// HttpClient does not override equality, so these keys, like those of vaultFavorites,
    /// vaultFavoriteWrites, vaultUnavailable and watchlistWrites, match by client instance and not
    /// by server address; two clients for one server are two entries.
    /// </summary>
    readonly HashSet<(HttpClient, string)> vaultWarmed;
    /// <summary>
    /// A DispatcherQueueTimer ticks on the thread of the DispatcherQueue that created it, so its
    /// handler can touch UI objects.
    /// </summary>
    DispatcherQueueTimer? searchDelay;
    string? activeSearchQuery;
    long activeSearchContent;
    string? completedSearchQuery;
    long completedSearchContent;
    long searchCall;
    HttpClient? searchWarmOwner;
    CancellationTokenSource? vaultQuery;
    CancellationTokenSource? vaultWarmScope;
    object? initialSearchStatus;

    // Hidden section (spoiler libraries and vault).
    readonly List<DateTime> brandTaps;
    readonly SpoilerPosterTickets.RefreshGate spoilerRefresh;
    bool spoilerAvailable;
    bool spoilerPinSet;
    bool spoilerHooked;
    bool spoilerDialogOpen;
    DispatcherQueueTimer? spoilerClock;
    bool vaultPlayback;
    bool vaultResumeRequested;
    bool vaultFavoritesWanted;
    CancellationTokenSource? vaultExtras;
    long vaultResumeRevision;
    long vaultFavoritesRevision;
    long vaultFavoriteOpenRevision;
    long vaultCastRevision;
    /// <summary>
    /// Stores a task per client, so several readers of one client's favourites can share a single
    /// read.
    /// </summary>
    readonly Dictionary<HttpClient, Task<ServerFavorites>> vaultFavorites;
    readonly HashSet<(HttpClient, string, string)> vaultFavoriteWrites;
    readonly HashSet<HttpClient> vaultUnavailable;
    const string VaultFavoritesPath = "auth/norrevel/favorites";

    // Favourites, watchlist and people.
    bool favoriteListingDirty;
    bool favoriteWorkOpening;
    bool publicPersonOpening;
    /// <summary>
    /// Value tuples compare element by element, and two null middle values are equal, so adding
    /// (client, null, 5) twice stores it once.
    /// </summary>
    readonly HashSet<(HttpClient, long?, long)> watchlistWrites;
    const string FavoriteFailed = "찜 목록을 바꾸지 못했습니다. 잠시 뒤 다시 시도해 주세요.";
    const string UnavailableFavorite = "지금 열 수 없는 항목입니다.";
    const string WatchlistPath = "playlists/me/items";

    // Update.
    readonly CancellationTokenSource updateLife;
    UpdateArtifact? updateReady;
    bool updateBusy;
    bool updateRequired;
    bool updateAsked;
    Button? updateButton;
    TextBlock? updateStatus;

    // Music.
    long musicEpoch;
    string musicViews;
    /// <summary>
    /// Readonly, so any lock taken on this object always uses the same instance.
    /// </summary>
    readonly object musicSync;
    IReadOnlyList<LibraryRow> musicViewRows;
    readonly Grid musicFrame;
    readonly ColumnDefinition musicMenuColumn;
    readonly ColumnDefinition musicPanelColumn;
    HttpClient? musicMain;
    MusicHome? musicHome;
    MusicNowPlaying? musicPlayer;
    MusicMiniPlayer? musicBar;
    MusicPlayBar? musicPlayBar;
    MusicNowPanel? musicNow;
    MusicSideMenu? musicMenu;
    MusicMediaPanel? musicPanel;
    MusicRepository? musicRepository;
    MusicFavorites? musicFavorites;
    MusicSavedStore? musicSaved;
    MusicHistory? musicHistory;
    MusicResumeStore? musicResume;
    MusicNetwork? musicNetwork;
    MusicSnapshot? musicPending;
    MusicSnapshot? musicState;
    (string Key, Task<MusicLyricsResult> Read)? musicLyricsLast;
    bool musicActive;
    bool musicQueued;
    bool musicCompact;
    bool musicWide;
    bool musicRoom;
    bool musicVideo;
    bool musicPanelShown;
    bool musicPanelClosed;
    bool musicPanelFailed;
    string? musicPanelCover;
    bool musicLevelQueued;
    double musicLevelValue;
    long musicStarts;
    // Widths inside the page frame's side margins (40 + 40) at which the music layout changes:
    // the side menu (220, or 72 as icons) from MusicWideMin, its full labels from MusicMenuFull,
    // and room for the 364-wide now-playing panel from MusicPanelMin.
    const double MusicFrameMargins = 80;
    /// <summary>
    /// The 80 matches the 40-pixel left and right margins that ApplyPageLayout gives pageFrame on
    /// pages other than home; for example, an outer width of 1180 leaves 1100, the full-label
    /// threshold.
    /// </summary>
    const double MusicWideMin = 860;
    const double MusicMenuFull = 1100;
    const double MusicPanelMin = 1240;

    // VOD playback, the next episode and seeking.
    readonly Grid vodLayer;
    readonly VodCanvas vod;
    VodSession? vodSession;
    bool VodTestSilent;
    PlayerPreference playerPreference;
    bool loadingPlayerPreference;
    readonly Dictionary<string, double> learnedDurations;
    VodQuality? vodQuality;
    bool vodClosing;
    bool vodStartPending;
    bool vodStartQueued;
    /// <summary>
    /// Null when nothing is stored; a stored Task can be awaited any number of times, by any number
    /// of callers.
    /// </summary>
    Task? vodEnding;
    Task? vodStarting;
    Task? episodeActivation;
    long episodePlayRevision;
    EpisodeRow? playingEpisode;
    long playingPart;
    long preparingMetadata;
    EpisodeRow? nextEpisode;
    VodPrepared? nextPrepared;
    Task? nextPreparing;
    CancellationTokenSource? nextPreparingScope;
    CancellationTokenSource? warmupScope;
    long nextPreparationRevision;
    bool preparedAttempt;
    double nextRemaining;
    DateTime nextTick;
    bool nextCancelled;
    bool nextDismissed;
    bool nextEntered;
    bool advancing;
    bool resolvingNeighbor;
    long seekRevision;
    bool seekRunning;
    /// <summary>
    /// Nullable, so having no target stays distinct from a target of 0.
    /// </summary>
    double? seekTarget;
    DateTime lastSeek;
    double osdSeek;
    /// <summary>
    /// A marshalled function pointer does not keep its delegate alive, so a SubclassProc given to
    /// SetWindowSubclass must stay referenced until RemoveWindowSubclass, which a field like this
    /// allows; otherwise the collector may free it while Windows still calls it.
    /// </summary>
    SubclassProc? playerMediaProc;

    // Timings of the last player start, read by the redesign performance check.
    double PlayerStartReadyMs;
    double PlayerConstructionMs;
    double PlayerUiPreparationMs;
    double PlayerSourceAuthMs;
    VodFixture? redesignFixture;

    /// <summary>
    /// The window procedure that comctl32 calls for a subclassed window (SUBCLASSPROC).
    /// </summary>
    delegate nint SubclassProc(nint hWnd, uint message, nint wParam, nint lParam, nuint id, nuint data);

    /// <summary>
    /// Returns false on failure; data comes back as the last argument of every call Windows makes
    /// to proc for this subclass.
    /// </summary>
    [DllImport("comctl32.dll")]
    static extern bool SetWindowSubclass(nint hWnd, SubclassProc proc, nuint id, nuint data);

    /// <summary>
    /// A subclass is identified by its callback pointer and id together, so removal needs the same
    /// delegate instance and the same id that were installed.
    /// </summary>
    [DllImport("comctl32.dll")]
    static extern bool RemoveWindowSubclass(nint hWnd, SubclassProc proc, nuint id);

    /// <summary>
    /// Hands a message to the next procedure in the window's subclass chain and returns that
    /// procedure's result; a SubclassProc calls it for messages it does not fully handle itself.
    /// </summary>
    [DllImport("comctl32.dll")]
    static extern nint DefSubclassProc(nint hWnd, uint message, nint wParam, nint lParam);

    /// <summary>
    /// True when the window is minimized.
    /// </summary>
    [DllImport("user32.dll")]
    static extern bool IsIconic(nint hWnd);

    [DllImport("user32.dll")]
    static extern bool ShowWindow(nint hWnd, int command);

    /// <summary>
    /// Windows can refuse a foreground change, in which case this returns false and the window
    /// stays in the background.
    /// </summary>
    [DllImport("user32.dll")]
    static extern bool SetForegroundWindow(nint hWnd);
}
