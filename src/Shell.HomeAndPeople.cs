/*
 * Builds and drives the home screen and person pages. LoadApprovedHome merges continue-watching
 * items, popularity rankings and library shelves into rows that replace homeMemory. Rows restored
 * from a snapshot are resolved to live cards by HomeCurrent before open, play, hide or collection
 * actions run. Those actions first await startupHomeAccess when it is set. Every async path
 * compares a captured generation with contentGeneration, or checks cancellation, after each await
 * so results from an outdated load are dropped.
 */
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Media.Playback;
using Windows.Security.Credentials;
using Windows.UI.Text;
using WinRT.Interop;
namespace Norrevel.Windows.Dev;

sealed partial class Shell {
    readonly Window window;
    readonly TextBox username;
    readonly TextBlock heading;
    readonly LibrarySidebar libraries = new();
    readonly CatalogView catalog = new();
    CancellationTokenSource? contentScope;
    readonly List<LibraryRow> registry = [];
    HttpClient? api;
    /// <summary>
    /// Generation of the content currently on screen; loads capture it first and stop if it has
    /// changed when they resume.
    /// </summary>
    long contentGeneration;
    bool closed;
    string device = "";
    string tab = "홈";
    /// <summary>
    /// When set, home actions await its result and do nothing if it is false.
    /// </summary>
    TaskCompletionSource<bool>? startupHomeAccess;
    ImageSession? activeBrowseImages;
    readonly Stack<PersonRoute> peoplePages = [];
    /// <summary>
    /// Rows currently shown on the home surface. HomeHide and LoadApprovedHome always assign a new
    /// list and never mutate it, so reference comparisons with catalog.HomeSurface.Rows tell
    /// whether the surface still shows these rows.
    /// </summary>
    List<HomeRow>? homeMemory;
    /// <summary>
    /// Value of contentGeneration when homeMemory was last replaced; Live accepts home cards
    /// stamped with it.
    /// </summary>
    long homeGeneration;
    bool homeStale;
    /// <summary>
    /// Anonymous summary of the last home fetch: the source count and how many home and continue
    /// requests failed.
    /// </summary>
    object? homeFetch;
    readonly PopularityFeed popularity = new();
    ColumnDefinition? sidebarColumn;
    FrameworkElement? sidebarPanel;
    FrameworkElement? pageHeader;
    Grid? pageFrame;
    MusicSession? music;

    /// <summary>
    /// Each view is paged in blocks of 60 until a page returns fewer. For example, 130 works read
    /// offsets 0, 60 and 120, and the last page holds 10. All views run concurrently. A null page
    /// empties that view's result, including pages already read.
    /// </summary>
    async Task LoadLocalPersonWorks(PersonRoute page, string personKey,
        LibraryRow[] views,
        Func<LibraryRow, string, Func<JsonElement, ImageSession, (CardRow Card, string Name)>,
            CancellationToken, Task<(CardRow Card, string Name)[]?>> read, bool vault) {
        var cancellation = page.Scope.Token;
        // Captured before any await, so every card is stamped with the generation at the time the
        // load started.
        var generation = contentGeneration;
        var key = Uri.EscapeDataString(personKey);
        try {
            var perView = await Task.WhenAll(views.Select(async view => {
                var works = new List<(CardRow Card, string Name)>();
                for (var offset = 0;;offset += 60) {
                    var values = await read(view,
                        $"auth/norrevel/people/works?view={view.Id}&key={key}&limit={60}&offset={offset}",
                        (item, images) => {
                            var (card, name, _) = VaultCard(item, images, view, generation);
                            return (card, name);
                        }, cancellation);
                    if (values == null) return [];
                    works.AddRange(values);
                    if (values.Length < 60) {
                        // The default tuple has a null Card, so Sources is only recorded when the
                        // view returned at least one work.
                        if (!vault && works.FirstOrDefault().Card is { } first)
                            page.Sources[(first.Images.Origin, view.Id)] = view;
                        return works;
                    }
                }
            }));
            // Results are dropped if the page was cancelled or popped from peoplePages, or if a
            // vault listing loses spoiler access while loading.
            if (cancellation.IsCancellationRequested || !peoplePages.Contains(page)
                || (vault && !SpoilerAccess.IsOpen)) return;
            // Cards are ordered by name with ordinal comparison, descending, and ties are broken
            // by item id, also descending.
            var ordered = perView.SelectMany(items => items)
                .OrderByDescending(work => work.Name, StringComparer.Ordinal)
                .ThenByDescending(work => work.Card.ItemId)
                .Select(work => work.Card);
            // Outside the vault, a work found again with the same origin, view and item id is
            // shown once. The vault keeps every entry.
            page.Canvas.ShowLocalWorks((vault ? ordered
                : ordered.DistinctBy(card => (card.Images.Origin, card.ViewId, card.ItemId))).ToArray());
            PerfTrace.Shown(vault ? "보관함 출연작" : "인물 출연작");
        } catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Hides the card's continue-watching entry on its own server. The call uses ContinueMetadata
    /// when it is positive and MetadataId otherwise. It returns false on cancellation, which is
    /// silent, and on any other failure, which shows the failure dialog first. A non-success status
    /// also counts as a failure.
    /// </summary>
    async Task<bool> HideContinue(CardRow card) {
        var metadata = card.ContinueMetadata > 0 ? card.ContinueMetadata : card.MetadataId;
        try {
            using var hidden = await card.Images.Client.PostAsync(
                $"continue-watching/{metadata}/hide", null, contentScope!.Token);
            hidden.EnsureSuccessStatusCode();
            return true;
        } catch (OperationCanceledException) { return false; }
        catch { await ContinueMenu.Failed(window.Content.XamlRoot); return false; }
    }
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so a card is live in any of four cases: it carries the
    /// current generation; or on the home tab it carries homeGeneration; or on the home tab it
    /// equals a remembered home card apart from Images, Generation, Poster and Landscape; or it
    /// uses the active browse image session.
    /// </summary>
    bool Live(CardRow card) => card.Generation == contentGeneration || homeMemory != null
        && card.Generation == homeGeneration && tab == "홈"
        || tab == "홈" && homeMemory != null && homeMemory.SelectMany(x => x.Items).Any(x =>
            card with { Images = x.Images, Generation = x.Generation, Poster = x.Poster, Landscape = x.Landscape }
            == x) || activeBrowseImages != null && card.Images == activeBrowseImages;
    /// <summary>
    /// Two row lists count as the same when titles, kinds and item counts match pairwise and cards
    /// are equal apart from Images and Generation. In this case Poster and Landscape changes do
    /// count as a difference.
    /// </summary>
    static bool SameHome(List<HomeRow> old, List<HomeRow> rows)
        => old.Count == rows.Count && old.Zip(rows).All(pair =>
            pair.First.Title == pair.Second.Title && pair.First.Kind == pair.Second.Kind
            && pair.First.Items.Count == pair.Second.Items.Count
            && pair.First.Items.Zip(pair.Second.Items).All(cards =>
                cards.First with { Images = cards.Second.Images,
                    Generation = cards.Second.Generation } == cards.Second));
    /// <summary>
    /// The home page hides the sidebar and page header and pulls the frame up 88 pixels. Other
    /// pages restore the 248-pixel sidebar and the margins. Elements not yet built are skipped.
    /// </summary>
    void ApplyPageLayout(string name) {
        var isHome = name == "홈";
        // The home header mode gets the current scroll offset so its state matches where the
        // surface is scrolled. Other pages always pass 0.
        HeaderMode(isHome, isHome ? catalog.HomeSurface.VerticalOffset : 0);
        if (sidebarColumn != null)
            sidebarColumn.Width = new GridLength(isHome ? 0 : 248);
        if (sidebarPanel != null)
            sidebarPanel.Visibility = isHome ? Visibility.Collapsed : Visibility.Visible;
        if (pageHeader != null)
            pageHeader.Visibility = isHome ? Visibility.Collapsed : Visibility.Visible;
        if (pageFrame != null)
            pageFrame.Margin = isHome ? new Thickness(0, -88, 0, 0)
                : new Thickness(40, 28, 40, 24);
    }
    /// <summary>
    /// During startup the given row may come from a snapshot. The row shown is then the remembered
    /// row with the same title and kind that holds a live counterpart of any of its cards. If no
    /// such row exists, nothing is shown.
    /// </summary>
    async Task HomeCollection(HomeRow row) {
        if (startupHomeAccess is { } access) {
            if (!await access.Task) return;
            var current = homeMemory?.FirstOrDefault(x =>
                x.Title == row.Title && x.Kind == row.Kind
                && row.Items.Any(card => HomeCurrent(card) is { } live && x.Items.Contains(live)));
            if (current != null) ShowCollection(current);
        } else ShowCollection(row);
    }
    /// <summary>
    /// Cards whose origin host is snapshot.invalid come from a restored snapshot. Their origin is
    /// mapped back through a non-spoiler registry view with the same id: a peer's origin or the
    /// local API address. The live card is then looked up in homeMemory. Title is also compared
    /// only when the item id is not positive.
    /// </summary>
    CardRow? HomeCurrent(CardRow card) {
        var origin = card.Images.Origin;
        var snapshot = origin.Host == "snapshot.invalid";
        // A live-origin card without a positive item id cannot be looked up, so it is used as is.
        if (!snapshot && card.ItemId <= 0) return card;
        if (snapshot) {
            var view = registry.FirstOrDefault(x => !x.Spoiler && x.Id == card.ViewId
                && SnapshotOrigin(x.SourceId) == origin);
            if (view == null) return null;
            origin = view.Peer.HasValue ? SourceAccess.Origin(view) : api!.BaseAddress!;
        }
        return homeMemory?.SelectMany(x => x.Items).FirstOrDefault(x =>
            x.Images.Origin == origin && x.ViewId == card.ViewId && x.ItemId == card.ItemId
            && (card.ItemId > 0 || x.Title == card.Title)) ?? (snapshot ? null : card);
    }
    async Task HomeInfo(CardRow card) {
        if (startupHomeAccess is { } access && !await access.Task) return;
        if (HomeCurrent(card) is { } current) await OpenDetails(current, false);
    }
    async Task HomeHide(CardRow card) {
        if (startupHomeAccess is { } access && !await access.Task) return;
        if (HomeCurrent(card) is not { } live) return;
        card = live;
        if (!await HideContinue(card)) return;
        // The local list is only changed when the window is open, the first remembered row is
        // continue-watching, and the surface still shows exactly that list.
        if (closed || homeMemory is not [{ Kind: "continue" } first, ..] rows
            || catalog.HomeSurface.Rows != homeMemory) return;
        // Removal uses record equality, so every matching copy of the card leaves the row. If the
        // row becomes empty it is dropped; for example, hiding the only item removes the continue
        // row.
        var remaining = first.Items.Where(x => x != card).ToList();
        var without = rows.Skip(1).ToList();
        if (remaining.Count == 0) homeMemory = without;
        else {
            without.Insert(0, first with { Items = remaining });
            homeMemory = without;
        }
        catalog.HomeSurface.SnapshotRows(homeMemory, null);
    }
    async Task HomePlay(CardRow card) {
        if (startupHomeAccess is { } access && !await access.Task) return;
        if (HomeCurrent(card) is not { } live) return;
        card = live;
        await OpenDetails(card, false);
        // Steps are awaited in order, so default playback starts only after details, and the
        // versions for a continue item, have loaded.
        if (card.ContinueMetadata > 0) await LoadDetailVersions(card.ContinueMetadata);
        await DefaultDetailPlay();
    }
    /// <summary>
    /// content is the generation this load belongs to. With restoreSnapshot set, remembered rows
    /// are shown at once and the saved snapshot is restored. Fresh results replace them only if
    /// they differ.
    /// </summary>
    async Task LoadApprovedHome(long content, bool restoreSnapshot = true) {
        homeStale = false;
        try {
            if (restoreSnapshot && homeMemory is { } remembered) {
                if (!ReferenceEquals(catalog.HomeSurface.Rows, remembered))
                    catalog.HomeSurface.SnapshotRows(remembered, null);
                catalog.ShowHome(); heading.Text = "추천"; PerfTrace.HomeShown("홈(기억)");
            }
            // this. is needed because the pattern variable remembered above shadows the
            // saved-login property.
            var account = this.remembered?.Username ?? username.Text.Trim();
            var responseStarted = Stopwatch.GetTimestamp();
            // Ranking and source queries start before the snapshot restore is awaited, so the
            // network work overlaps it.
            var ranking = popularity.Get(api!, DevProfile.Root, device, account, contentScope!.Token);
            var request = QuerySources(content, true, "", contentScope.Token);
            try { if (restoreSnapshot) await RestoreHomeSnapshot(content, account); }
            catch (OperationCanceledException) { throw; }
            catch { }
            if (closed || content != contentGeneration || contentScope.IsCancellationRequested) return;
            var replies = await request;
            PerfTrace.Duration("홈 응답 도착", responseStarted);
            var rankingStarted = Stopwatch.GetTimestamp();
            var top = await ranking;
            PerfTrace.Duration("홈 응답 뒤 순위 대기", rankingStarted);
            if (closed || content != contentGeneration || contentScope.IsCancellationRequested) return;
            PerfTrace.Begin("홈 응답 반영");
            var incomplete = replies.Any(x => x.Failed || x.ContinueFailed);
            catalog.HomeSurface.SnapshotStatus(
                incomplete ? "일부 라이브러리의 홈 연결을 확인할 수 없습니다." : "");
            // A partial result never replaces rows already in memory. The status message stays,
            // and nothing is parsed or saved.
            if (incomplete && homeMemory is not null) return;
            homeFetch = new {
                sources = replies.Length,
                failed_home = replies.Count(x => x.Failed),
                failed_continue = replies.Count(x => x.ContinueFailed)
            };
            var rows = new List<HomeRow>();
            var inProgress = new List<(CardRow Card, DateTimeOffset Time)>();
            var seen = new HashSet<string>();
            foreach (var reply in replies.Where(x => x.Images != null))
                foreach (var item in reply.Continue) {
                var card = CatalogView.Parse(item, reply.Images!, content, true);
                // The first reply to report a source, view and item pair wins. Sorting by last
                // play time then puts entries with a missing or unreadable time, which become
                // MinValue, last.
                var key = $"{reply.Job.Source}/{card.ViewId}/{card.ItemId}";
                if (seen.Add(key)) inProgress.Add((card, LastPlayed(item)));
            }
            var unified = inProgress.OrderByDescending(x => x.Time).Select(x => x.Card).ToList();
            if (unified.Count > 0) rows.Add(new HomeRow("이어보기", unified, false, "continue"));
            if (top.HasValue) foreach (var (by, title) in new[] {
                ("overall", "인기 TOP 10"), ("movie", "영화 TOP 10"), ("drama", "드라마 TOP 10"),
                ("anime", "애니 TOP 10"), ("variety", "예능 TOP 10")
            }) {
                var cards = new List<CardRow>();
                foreach (var entry in PopularityRules.Parse(top.Value, registry, by)) {
                    CardRow? card = null;
                    // A ranked entry uses the reply that covers its view. A view with no peer
                    // takes the local job; otherwise the job whose source equals the view's source
                    // id. The reply must also have images.
                    if (entry.Library is { } view && entry.Card is { } cardJson && replies.FirstOrDefault(x =>
                            (view.Peer == null ? x.Job.Local : x.Job.Source == view.SourceId)
                            && x.Job.Views.Any(v => v.Id == view.Id) && x.Images != null) is { Images: { } images })
                        card = CatalogView.Parse(cardJson, images, content, true) with {
                            Rank = entry.Rank, ViewId = view.Id };
                    // With no matching server item, a placeholder on the main API is built. Year
                    // 2019 gives "2019 · 서버에 없음" and year 0 gives just "서버에 없음".
                    card ??= new(entry.Title, entry.Year == 0 ? "" : $"{entry.Year}", entry.Title,
                        entry.Poster, 0, 0, new(api!, api!.BaseAddress!), content, null, entry.Rank, 0, "",
                        $"{(entry.Year == 0 ? "" : $"{entry.Year} · ")}서버에 없음");
                    cards.Add(card);
                }
                if (cards.Count > 0) rows.Add(new HomeRow(title, cards, false, "ranking"));
            }
            var shelves = new List<(string Source, string Title, string Kind, List<CardRow> Items)>();
            var shelfIndex = new Dictionary<string, int>();
            foreach (var reply in replies.Where(x => !x.Failed))
                foreach (var view in reply.Data) {
                    var kind = CatalogRules.String(view, "content_type");
                    if (kind is "album" or "music" or "book") continue;
                    // Views from the same source with the same id share one shelf. A view without
                    // an id is keyed by the current shelf count, so it usually gets a shelf of its
                    // own.
                    var source = $"{reply.Job.Source}:{CatalogRules.Number(view, "id")?.ToString() ?? $"{shelves.Count}"}";
                    if (!shelfIndex.TryGetValue(source, out var position)) {
                        position = shelves.Count;
                        shelfIndex[source] = position;
                        shelves.Add((source, CatalogRules.String(view, "title") ?? "라이브러리",
                            kind == "episode" ? "wide" : "poster", new()));
                    }
                    var items = shelves[position].Items;
                    foreach (var item in view.GetProperty("items").EnumerateArray()) {
                        var type = CatalogRules.String(item, "item_type");
                        if (type is "album" or "track" or "book") continue;
                        var card = CatalogView.Parse(item, reply.Images!, content, true);
                        // An item is added only once per shelf, matched by view id, item id and
                        // title.
                        if (!items.Any(x => x.ViewId == card.ViewId && x.ItemId == card.ItemId
                            && x.Title == card.Title)) items.Add(card);
                    }
                }
            rows.AddRange(from shelf in shelves where shelf.Items.Count > 0
                select new HomeRow(shelf.Title, shelf.Items, false, shelf.Kind));
            PerfTrace.Step("홈 파싱 완료");
            // The snapshot is saved even when the rows are unchanged and the render is skipped
            // below.
            SaveHomeSnapshot(rows, account); PerfTrace.Step("홈 저장본 기록 예약");
            if (homeMemory is { } old && SameHome(old, rows)) {
                PerfTrace.HomeShown("홈 변경 없음");
                EnableHomeBadges();
                return;
            }
            homeMemory = rows; homeGeneration = content;
            PerfTrace.Step("줄 " + rows.Count + "개 · 카드 " + rows.Sum(x => x.Items.Count) + "개");
            if (catalog.HomeSurface.Visibility != Visibility.Visible) catalog.ShowHome();
            catalog.HomeSurface.SnapshotRows(rows);
            PerfTrace.Step("홈 만듦"); heading.Text = "추천";
            PerfTrace.HomeShown("홈"); EnableHomeBadges(); PrefetchLibraries();
        } catch (OperationCanceledException) { }
        catch {
            if (!closed && content == contentGeneration) {
                catalog.HomeSurface.SnapshotStatus("일부 라이브러리의 홈 연결을 확인할 수 없습니다.");
                // Only a load that is still current reports the error. The empty home is shown
                // only when nothing is in memory yet.
                if (homeMemory == null) catalog.ShowHome();
            }
        }
    }
    /// <summary>
    /// Returns MinValue unless the item is an object whose last_played_at is a string parsable with
    /// the invariant culture.
    /// </summary>
    static DateTimeOffset LastPlayed(JsonElement item)
        => item.ValueKind == JsonValueKind.Object
            && item.TryGetProperty("last_played_at", out var value)
            && value.ValueKind == JsonValueKind.String
            && DateTimeOffset.TryParse(value.GetString(),
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var time)
            ? time : DateTimeOffset.MinValue;
    async Task<CardRow?> LoadHeroCopy(CardRow card) {
        // Only a live card with positive metadata and item ids gets a detail fetch. Its library
        // must match both the view id and the card's origin.
        if (api == null || !Live(card) || card.MetadataId <= 0 || card.ItemId <= 0) return null;
        var library = registry.FirstOrDefault(x => x.Id == card.ViewId
            && (x.Peer == null ? api.BaseAddress! : SourceAccess.Origin(x)) == card.Images.Origin);
        if (library == null) return null;
        try {
            using var document = await ReadDetail(card.Images.Client,
                $"libraries/{library.Id}/{(library.Kind == "tv" ? "shows" : "movies")}/{card.MetadataId}",
                contentScope!.Token);
            // Rechecked after the await because the content may have changed while the detail was
            // loading. Any failure yields null, and the card keeps its landscape image when the
            // detail has no art.
            if (!Live(card)) return null;
            var detail = DetailWire.Document(document.RootElement, library, card);
            return card with { Description = detail.Summary, Metadata = detail.Meta,
                Landscape = detail.Art ?? card.Landscape };
        } catch { return null; }
    }
}
