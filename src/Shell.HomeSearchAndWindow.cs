/*
 * Builds the home page from live server shelves or from a copy saved on disk, runs title and
 * initial-consonant searches, and handles the custom title bar, window placement and exit. Page
 * loads share a generation counter: each load takes a number from BeginContent and drops its
 * results if contentGeneration has moved on or the window has closed, so late replies never
 * overwrite a newer page. At startup a saved home can be shown first through ShowStartupHome.
 * LoadHome later replaces it with live rows, and SaveHomeSnapshot writes rows back for the next
 * launch. Closing is intercepted: the first Closing event cancels itself, hides the window,
 * cancels work and starts FinishWindowExit, which closes for real once cleanup ends or times out,
 * while a 12-second timer forces process exit as a backstop.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Media.Animation;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Windows.Graphics;
using WinRT.Interop;

namespace Norrevel.Windows.Dev;

internal sealed partial class Shell
{
    /// <summary>
    /// Merges the home shelves of every source that answered into titled rows, skipping music and
    /// book shelves and items, then shows them with a subtitle that reflects failures or an empty
    /// result.
    /// </summary>
    private async Task LoadHome(long content)
    {
        subtitle.Text = "라이브러리의 홈 작품을 불러오고 있습니다…";
        var replies = await QuerySources(content, true, "", contentScope.Token);
        // The query is awaited, so a newer load or a close may have happened meanwhile; a stale
        // generation discards these replies.
        if (closed || content != contentGeneration) return;
        List<(string Key, string Title, List<CardRow> Items)> groups = [];
        Dictionary<string, int> groupIndex = [];
        foreach (var reply in replies.Where(x => !x.Failed))
            foreach (var shelf in reply.Data)
            {
                string kind = CatalogRules.String(shelf, "content_type");
                if (kind is "album" or "music" or "book") continue;
                // Shelves with an id from the same source share a key and merge into one row. A
                // shelf without an id uses the current group count, so two id-less shelves from
                // source "a", seen when groups hold 0 and then 1 entries, become separate rows
                // "a:0" and "a:1".
                string key = reply.Job.Source + ":" + (CatalogRules.Number(shelf, "id")?.ToString() ?? groups.Count.ToString());
                if (!groupIndex.TryGetValue(key, out int at))
                {
                    at = groups.Count;
                    groupIndex[key] = at;
                    groups.Add((key, CatalogRules.String(shelf, "title") ?? "라이브러리", []));
                }
                var items = groups[at].Items;
                foreach (var item in shelf.GetProperty("items").EnumerateArray())
                {
                    kind = CatalogRules.String(item, "item_type");
                    if (kind is "album" or "track" or "book") continue;
                    CardRow row = CatalogView.Parse(item, reply.Images, content, true);
                    // A card counts as a duplicate only when view id, item id and title all match.
                    // The check scans the row, so the cost grows with the square of the row
                    // length.
                    if (!items.Any(x => x.ViewId == row.ViewId && x.ItemId == row.ItemId && x.Title == row.Title)) items.Add(row);
                }
            }
        // Shelves whose items were all filtered out are dropped, and only the first remaining row
        // is flagged as featured.
        var rows = groups.Where(x => x.Items.Count > 0).ToArray();
        catalog.HomeSurface.SnapshotRows(rows.Select((x, i) => new HomeRow(x.Title, x.Items, i == 0, "poster")).ToArray());
        catalog.ShowHome();
        heading.Text = "나의 홈";
        // A failed reply takes priority over the empty message, so partial failure is reported
        // even when no rows came back.
        subtitle.Text = replies.Any(x => x.Failed) ? "일부 라이브러리의 홈 연결을 확인할 수 없습니다." : rows.Length == 0 ? "서버에 구성된 홈 작품이 없습니다." : "나의 라이브러리";
    }

    /// <summary>
    /// Gives each source a distinct placeholder origin under the reserved .invalid domain, keyed by
    /// the source hash, so saved-image sessions never point at a real server address.
    /// </summary>
    private static Uri SnapshotOrigin(string source)
    {
        return new("https://snapshot.invalid/" + VodSession.Hash(source));
    }

    /// <summary>
    /// Returns null when there is no saved copy, the startup stamp is no longer current, or every
    /// saved row is empty, so the caller falls back to a live load. Otherwise it shows the saved
    /// rows as a preview and returns the snapshot.
    /// </summary>
    private async Task<HomeSnapshot> ShowStartupHome(long stamp, HttpClient main)
    {
        PerfTrace.Step("저장본 읽기 시작");
        HomeSnapshot saved = await HomeSnapshot.Read(HomeSnapshot.Key(main.BaseAddress, remembered.Username));
        PerfTrace.Step("저장본 읽기 완료");
        if (saved is null || !Current(stamp) || saved.Rows.All(row => row.Cards.Length == 0)) return null;
        // RunContinuationsAsynchronously keeps code awaiting this completion source from running
        // inline on whichever thread completes it.
        startupHomeAccess = new(TaskCreationOptions.RunContinuationsAsynchronously);
        ShowConnected();
        ApplyPageLayout("홈");
        long content = BeginContent();
        ShowSavedHome(SnapshotHomeRows(saved, main, content, true), content);
        return saved;
    }

    /// <summary>
    /// Runs only when no home rows are held in memory and a client exists.
    /// </summary>
    private async Task RestoreHomeSnapshot(long content, string account)
    {
        if (homeMemory is not null || api is null) return;
        // The client is captured before the await so the ReferenceEquals check afterwards can tell
        // whether the connection was replaced during the read.
        HttpClient main = api;
        var saved = await HomeSnapshot.Read(HomeSnapshot.Key(main.BaseAddress, account));
        if (saved is null || closed || content != contentGeneration || !ReferenceEquals(api, main)) return;
        var rows = SnapshotHomeRows(saved, main, content, false);
        if (rows.Count > 0) ShowSavedHome(rows, content);
    }

    /// <summary>
    /// Rebuilds HomeRows from saved cards, attaching each card to an image session keyed by
    /// (source, view). Cards without a session are dropped.
    /// </summary>
    private List<HomeRow> SnapshotHomeRows(HomeSnapshot saved, HttpClient main, long content, bool preview)
    {
        Dictionary<(string, long), ImageSession> images = [];
        // Preview mode makes one session per source, all on the main client with a placeholder
        // origin, so every saved card keeps its entry.
        if (preview)
        {
            foreach (var group in saved.Rows.SelectMany(row => row.Cards).GroupBy(c => c.Source))
            {
                var session = new ImageSession(main, SnapshotOrigin(group.Key));
                foreach (var card in group) images[(card.Source, card.View)] = session;
            }
        }
        else
        {
            // Live mode builds sessions from non-spoiler registry rows. Peer rows get their own
            // client, and a row whose origin raises InvalidDataException gets no session, so its
            // cards vanish.
            foreach (var row in registry.Where(x => !x.Spoiler))
            {
                try
                {
                    Uri origin = row.Peer is null ? main.BaseAddress : SourceAccess.Origin(row);
                    images[(row.SourceId, row.Id)] = new(row.Peer is null ? main : Client(origin), origin);
                }
                catch (InvalidDataException)
                {
                }
            }
            // Local sources also get a view-0 entry on the main client.
            foreach (var row in registry.Where(x => x.Peer is null)) images[(row.SourceId, 0)] = new(main, main.BaseAddress);
        }
        // Saved poster and landscape images are reused only when the session's client is the main
        // one. Peer cards get null and load their art afresh, and rows left empty are removed.
        return [.. saved.Rows.Select(row => new HomeRow(row.Title, [.. row.Cards.Where(c => images.ContainsKey((c.Source, c.View))).Select(c => new CardRow(c.Title, c.Year, c.SortTitle, ReferenceEquals(images[(c.Source, c.View)].Client, main) ? HomeSnapshot.Image(c.Poster) : null,
            c.View, c.Item, images[(c.Source, c.View)], content, ReferenceEquals(images[(c.Source, c.View)].Client, main) ? HomeSnapshot.Image(c.Landscape) : null, c.Rank, c.Progress, c.Remaining, c.Metadata, c.Description, c.Id, c.ContinueId, c.Season, c.Number))],
            row.Featured, row.Kind)).Where(x => x.Items.Count > 0)];
    }

    private void ShowSavedHome(List<HomeRow> rows, long content)
    {
        PerfTrace.Step("저장본 줄 시작");
        // Storing the rows in homeMemory makes RestoreHomeSnapshot return early from then on.
        homeMemory = rows;
        homeGeneration = content;
        catalog.HomeSurface.SnapshotStatus("저장된 홈을 보여 주는 중");
        catalog.ShowHome();
        catalog.HomeSurface.SnapshotRows(rows);
        PerfTrace.HomeShown("홈(저장본)");
    }

    /// <summary>
    /// Converts shown rows into snapshot records under the same base-address-and-account key the
    /// readers use.
    /// </summary>
    private void SaveHomeSnapshot(List<HomeRow> rows, string account)
    {
        if (api is null) return;
        var saved = rows.Select(row => new SnapshotRow(row.Title, row.Featured, row.Kind,
            [.. row.Items.Select(c => new SnapshotCard(Source(c), c.Title, c.Year, c.SortTitle, HomeSnapshot.Image(c.Poster), c.ViewId, c.ItemId, HomeSnapshot.Image(c.Landscape), c.Rank, c.Progress, c.Remaining, c.Metadata, c.Description.Contains("://") ? "" : c.Description, c.MetadataId, c.ContinueMetadata, c.ContinueSeason, c.ContinueNumber))
            .Where(c => c.Source.Length > 0)])).ToArray();
        HomeSnapshot.Save(HomeSnapshot.Key(api.BaseAddress, account), saved);
    }

    private async Task SearchAllCore()
    {
        // Stops any pending delayed search so it cannot fire again for this query.
        searchDelay?.Stop();
        if (api is null) return;
        string query = searchText.Text.Trim();
        if (query.Length == 0)
        {
            // Even an empty query starts a new generation, which makes in-flight loads stale
            // before the prompt is shown.
            BeginContent();
            subtitle.Text = "검색할 제목이나 초성을 입력해 주세요.";
            return;
        }
        long content = BeginContent();
        activeSearchContent = content;
        selectedView = null;
        heading.Text = "검색";
        subtitle.Text = "검색하고 있습니다…";
        // Queries made only of Korean initial consonants use the initials search. Everything else
        // goes to the full-text search. Cancellation of contentScope ends either one quietly.
        if (KoreanSearch.IsInitial(query))
        {
            try
            {
                await SearchInitials(content, query, contentScope.Token);
            }
            catch (OperationCanceledException) { }
            return;
        }
        try
        {
            await SearchMeili(content, query, contentScope.Token);
        }
        catch (OperationCanceledException) { }
    }

    private Task LoadLive(long content) => LoadLivePage(content);

    /// <summary>
    /// Alpha is fixed at 255, so the brush is always opaque.
    /// </summary>
    private static SolidColorBrush Brush(byte r, byte g, byte b) => new(global::Windows.UI.Color.FromArgb(255, r, g, b));

    /// <summary>
    /// Overlay mode shows the top fade and removes the bottom border. Non-overlay mode hides the
    /// fade and draws a one-pixel bottom border. The shade is then re-synced through HeaderScroll.
    /// </summary>
    private void HeaderMode(bool overlay, double offset = 0)
    {
        headerOverlay = overlay;
        if (approvedHeader?.Child is Grid header) header.Background = Theme.Clear;
        if (approvedHeader is not null) approvedHeader.BorderThickness = overlay ? new(0) : new(0, 0, 0, 1);
        if (headerTop is not null) headerTop.Visibility = overlay ? Visibility.Visible : Visibility.Collapsed;
        HeaderScroll(offset);
    }

    private void HeaderScroll(double offset)
    {
        if (headerShade is null) return;
        // The shade fades to 0.30 only in overlay mode once the offset exceeds 1. For example, an
        // offset of 0.5 gives 0, and non-overlay mode always gives 0. Each call starts a new 200
        // ms storyboard from the current opacity.
        var animation = new DoubleAnimation { To = headerOverlay ? (offset > 1 ? .30 : 0) : 0, Duration = TimeSpan.FromMilliseconds(200) };
        Storyboard.SetTarget(animation, headerShade);
        Storyboard.SetTargetProperty(animation, "Opacity");
        var storyboard = new Storyboard();
        storyboard.Children.Add(animation);
        storyboard.Begin();
    }

    private Grid BuildWindowChrome()
    {
        window.ExtendsContentIntoTitleBar = true;
        var title = window.AppWindow.TitleBar;
        title.ButtonForegroundColor = Theme.Ink.Color;
        title.ButtonBackgroundColor = Theme.Clear.Color;
        title.ButtonInactiveBackgroundColor = Theme.Clear.Color;
        title.ButtonInactiveForegroundColor = Theme.Ink.Color;
        title.ButtonHoverForegroundColor = Theme.Ink.Color;
        title.ButtonHoverBackgroundColor = Theme.B(0x1affffff).Color;

        windowChrome = new Grid();
        // Row one is the 32-pixel caption strip and row two is the 56-pixel header. The fade and
        // shade span both rows with hit-testing off, so clicks reach the controls beneath.
        windowChrome.RowDefinitions.Add(new() { Height = new(32) });
        windowChrome.RowDefinitions.Add(new() { Height = new(56) });
        headerTop = new Border { Background = Theme.TopFade(), IsHitTestVisible = false };
        Grid.SetRowSpan(headerTop, 2);
        windowChrome.Children.Add(headerTop);
        headerShade = new Border { Background = Theme.Bg, Opacity = 1, IsHitTestVisible = false };
        Grid.SetRowSpan(headerShade, 2);
        windowChrome.Children.Add(headerShade);
        // The drag region stops 140 pixels short of the right edge, where the caption buttons sit.
        var captionDrag = new Grid { Height = 32, Background = Theme.Clear, Margin = new(0, 0, 140, 0) };
        windowChrome.Children.Add(captionDrag);
        window.SetTitleBar(captionDrag);
        var header = BuildApprovedHeader();
        Grid.SetRow(header, 1);
        windowChrome.Children.Add(header);
        // Each tick polls the single-instance signal without blocking. When it is set, the window
        // is restored if minimized, activated and brought to the foreground.
        activationTimer.Tick += (_, _) =>
        {
            if (SingleInstance.Activation?.WaitOne(0) != true) return;
            var hwnd = WindowNative.GetWindowHandle(window);
            if (IsIconic(hwnd)) ShowWindow(hwnd, 9);
            window.Activate();
            SetForegroundWindow(hwnd);
        };
        activationTimer.Start();
        window.Closed += (_, _) => activationTimer.Stop();
        return windowChrome;
    }

    /// <summary>
    /// The first close request is cancelled and turned into an orderly shutdown. The second, issued
    /// by FinishWindowExit after windowCloseReady is set, passes through.
    /// </summary>
    private void InitializeWindowExit()
    {
        window.AppWindow.Closing += (a, e) =>
        {
            WindowExitTrace?.Invoke("closing-event");
            if (windowCloseReady) return;
            e.Cancel = true;
            // Repeated close requests during shutdown are cancelled and otherwise ignored.
            if (windowExiting) return;
            windowExiting = true;
            // Bumping these counters makes every in-flight load, search and live selection see
            // itself as stale.
            epoch++;
            contentGeneration++;
            liveChoice++;
            guideClock.Stop();
            searchDelay?.Stop();
            // The 12-second deadline outlasts the 10-second cleanup limit, leaving time for the
            // normal close path before the process is forced to exit. Holding the timer in a field
            // keeps it reachable until it fires.
            exitDeadline = new Timer(_ =>
            {
                try { WindowExitTrace?.Invoke("process-deadline"); } finally { Environment.Exit(0); }
            }, null, TimeSpan.FromSeconds(12), Timeout.InfiniteTimeSpan);
            try
            {
                window.AppWindow.Hide();
                WindowExitTrace?.Invoke("window-hidden");
                contentScope.Cancel();
                scope.Cancel();
            }
            catch { }
            windowEnding = FinishWindowExit();
        };
    }

    /// <summary>
    /// Task.Yield lets the Closing handler finish and store windowEnding before cleanup begins.
    /// </summary>
    private async Task FinishWindowExit()
    {
        await Task.Yield();
        try
        {
            // Cleanup gets at most 10 seconds. Timeout and failure are only traced, and the
            // finally block still runs.
            await CleanupBeforeExit().WaitAsync(TimeSpan.FromSeconds(10));
            WindowExitTrace?.Invoke("cleanup-complete");
        }
        catch (TimeoutException)
        {
            WindowExitTrace?.Invoke("cleanup-timeout");
        }
        catch
        {
            WindowExitTrace?.Invoke("cleanup-failed");
        }
        finally
        {
            // This flag must be set before window.Close so the Closing handler lets the close
            // through. Application exit runs even if Close throws.
            windowCloseReady = true;
            InstallUpdateOnExit();
            try { window.Close(); }
            finally { Application.Current.Exit(); }
        }
    }

    private static string PlacementPath => Path.Combine(DevProfile.Root, "window.json");

    /// <summary>
    /// Starts at 1280 by 820, then applies the saved placement only outside testing, when it is at
    /// least 640 by 480 and lies on a display. A window saved on a detached monitor therefore keeps
    /// the default size. Read or parse errors leave the defaults in place.
    /// </summary>
    private void InitializeWindowPlacement()
    {
        window.AppWindow.Resize(new(1280, 820));
        if (!DevProfile.Testing)
        {
            try
            {
                var saved = JsonSerializer.Deserialize<SavedPlacement>(File.ReadAllText(PlacementPath));
                if (saved?.Width >= 640 && saved.Height >= 480)
                {
                    var bounds = new RectInt32(saved.X, saved.Y, saved.Width, saved.Height);
                    if (DisplayArea.GetFromRect(bounds, DisplayAreaFallback.None) is not null)
                    {
                        window.AppWindow.MoveAndResize(bounds);
                        normalBounds = bounds;
                        // Maximizing after moving means restoring returns to the saved bounds.
                        if (saved.Maximized && window.AppWindow.Presenter is OverlappedPresenter presenter) presenter.Maximize();
                    }
                }
            }
            catch { }
        }
        // normalBounds follows only restored, non-topmost moves and resizes, so a maximized size
        // never replaces the remembered restore size.
        window.AppWindow.Changed += (sender, e) =>
        {
            if ((e.DidPositionChange || e.DidSizeChange)
                && sender.Presenter is OverlappedPresenter presenter
                && presenter.State == OverlappedPresenterState.Restored && !presenter.IsAlwaysOnTop)
                normalBounds = new(sender.Position.X, sender.Position.Y, sender.Size.Width, sender.Size.Height);
        };
    }

    private void SaveWindowPlacement()
    {
        // Nothing is written in testing or if normalBounds was never set.
        if (DevProfile.Testing || normalBounds is not RectInt32 bounds) return;
        bool maximized = window.AppWindow.Presenter is OverlappedPresenter presenter
            && presenter.State == OverlappedPresenterState.Maximized;
        try
        {
            Directory.CreateDirectory(DevProfile.Root);
            File.WriteAllText(PlacementPath, JsonSerializer.Serialize(new SavedPlacement(
                bounds.X, bounds.Y, bounds.Width, bounds.Height, maximized)));
        }
        catch { }
    }

    /// <summary>
    /// Runs on the thread pool. A 401 or 403 returns a result flagged true with no rows instead of
    /// throwing. Other HTTP errors throw, and a non-array body throws InvalidDataException.
    /// </summary>
    private static Task<BrowseFetch> FetchRows(LibraryRow row, HttpClient request, string resource, string sort, long content, bool index, int limit = 0) => Task.Run(async () =>
    {
        using var message = new HttpRequestMessage(HttpMethod.Get, resource);
        // Spoiler rows request lazy image tickets. The list limit header is sent only when the
        // limit is positive.
        if (row.Spoiler) message.Headers.TryAddWithoutValidation("X-Norrevel-Lazy-Image-Tickets", "1");
        if (limit > 0) message.Headers.TryAddWithoutValidation("X-Norrevel-List-Limit", limit.ToString(CultureInfo.InvariantCulture));
        using var response = await request.SendAsync(message);
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) return new BrowseFetch(true, [], null);
        response.EnsureSuccessStatusCode();
        await using var body = await response.Content.ReadAsStreamAsync();
        using var json = await JsonDocument.ParseAsync(body);
        if (json.RootElement.ValueKind != JsonValueKind.Array) throw new InvalidDataException();
        var images = new ImageSession(request, request.BaseAddress);
        // For movies sorted by date added, one timestamp is taken and handed to every parse, so
        // all cards share the same reference time.
        var movieAddedNow = row.Kind == "movie" && sort == "added" ? (DateTimeOffset?)DateTimeOffset.UtcNow : null;
        // ToList forces parsing while the JsonDocument is still alive, since it is disposed when
        // this lambda returns.
        var parsed = json.RootElement.EnumerateArray().Select(x => CatalogView.Parse(x, images, content, false, movieAddedNow)).ToList();
        return new BrowseFetch(false, parsed, index ? TitleSearchIndex.Parse(row, json.RootElement) : null);
    });

    /// <summary>
    /// Concurrent callers with the same key share one unfinished fetch. A completed fetch is
    /// replaced, so results are never reused. No limit is passed, so shared fetches are unlimited.
    /// </summary>
    private Task<BrowseFetch> SharedFetch(string key, LibraryRow row, HttpClient request, string resource, string sort, long content, bool index)
    {
        if (browseFetches.TryGetValue(key, out var existing) && !existing.IsCompleted) return existing;
        var created = FetchRows(row, request, resource, sort, content, index);
        browseFetches[key] = created;
        return created;
    }
}
