/*
 * Drives library browsing. It prefetches the remembered movie and series lists into the same
 * browse cache a click fills, and saves each user's last library and sort to a JSON file. Region
 * and genre menus store filter choices and re-run Browse. Spoiler views are never saved; their
 * list is quietly re-fetched when stale to renew poster tickets, and a linked cancellation source
 * scopes their resume and favorites loads. Async paths capture contentGeneration (sometimes epoch)
 * before awaiting and discard results if it changed.
 */
using System; using System.Collections.Generic; using System.Linq; using System.IO; using System.Text.Json; using System.Text.Encodings.Web; using System.Threading; using System.Threading.Tasks; using System.Net; using System.Net.Http;
using Microsoft.UI; using Microsoft.UI.Xaml; using Microsoft.UI.Xaml.Controls; using Microsoft.UI.Xaml.Input; using Microsoft.UI.Xaml.Media; using Microsoft.UI.Xaml.Media.Animation; using Microsoft.UI.Dispatching; using Microsoft.UI.Windowing;
using Windows.System; using Windows.Foundation;
namespace Norrevel.Windows.Dev;

sealed partial class Shell {
    /// <summary>
    /// browsePrefetched is set before the first await, so this runs at most once. It waits 1s, then
    /// polls every 250ms until librariesSettled or 15000ms (60 polls) have passed, and proceeds
    /// either way.
    /// </summary>
    async Task PrefetchLibraries() {
        if (browsePrefetched || api is null) return;
        browsePrefetched = true;
        // api is captured so a later change of connection can be detected: results are dropped
        // once api no longer equals this client.
        var client = api;
        var cancellation = scope.Token;
        try {
            await Task.Delay(1000, cancellation);
            var waited = 0;
            while (!librariesSettled && waited < 15000) { await Task.Delay(250, cancellation); waited += 250; }
            // For each kind it takes the remembered library, else the first non-spoiler one, and
            // builds the key in the same shape as BrowseKey: view key, newline, query.
            foreach (var (title, kind) in new[] {("영화", "movie"), ("시리즈", "tv")}) {
                var views = registry.Where(x => !x.Spoiler && x.Kind == kind).ToArray();
                var view = views.FirstOrDefault(x => x.Key == LastLibrary(title)) ?? views.FirstOrDefault();
                if (view is null) continue;
                // Without an in-memory choice it uses the saved sort, region "전체" and no
                // countries.
                var choice = viewChoices.GetValueOrDefault(view.Key, (sort: SavedSort(view), region: "전체", countries: Array.Empty<string>()));
                var genres = viewGenres.GetValueOrDefault(view.Key, Array.Empty<string>());
                var query = CatalogRules.Query(view.Kind, choice.sort, choice.countries, genres);
                var key = $"{view.Key}\n{query}";
                if (browseMemory.ContainsKey(key)) continue;
                // Peer views need their own client from SourceAccess.Open with admin false, opened
                // on the thread pool; other views use the main client.
                var request = view.Peer is null ? client : await Task.Run(() => SourceAccess.Open(client, view, false, Client, cancellation), cancellation);
                var result = await SharedFetch(key, view, request, $"libraries/{view.Id}/{query}", choice.sort, contentGeneration, choice.countries.Length == 0);
                // The cache is checked again after the awaits because a click may have filled the
                // same key meanwhile, and that entry is kept.
                if (cancellation.IsCancellationRequested || api != client || result.Denied || browseMemory.ContainsKey(key)) continue;
                browseMemory[key] = result.Rows;  // 보이지 않을 뿐 클릭과 같은 캐시를 미리 채웁니다.
                if (result.Titles is not null) titleIndex.Remember(view, result.Titles);
            }
        } catch { }  // 미리 불러오기는 부가 기능이지 작품 화면의 필요조건이 아닙니다.
    }
    /// <summary>
    /// The file is per user and server, hashed from "username|base address", so accounts sharing a
    /// machine keep separate memories.
    /// </summary>
    string BrowseMemoryPath => Path.Combine(DevProfile.Root, "browse-" + VodSession.Hash(remembered?.Username + "|" + api?.BaseAddress?.AbsoluteUri) + ".json");
    /// <summary>
    /// Loads the dictionary on first use; a missing file or any read or parse failure gives an
    /// empty one. Keys are tab titles for the last library and "sort|"+view key for sorts. Entries
    /// pointing at spoiler views are removed on load, so they never come back from disk. Returns
    /// null when the key is absent.
    /// </summary>
    string? LastLibrary(string kind) {
        if (lastLibraries is null) {
            try { lastLibraries = File.Exists(BrowseMemoryPath) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(BrowseMemoryPath)) ?? new() : new(); }
            catch { lastLibraries = new(); }
            foreach (var key in lastLibraries.Where(entry => entry.Key.StartsWith("sort|spoiler/", StringComparison.Ordinal) || entry.Value.StartsWith("spoiler/", StringComparison.Ordinal)).Select(entry => entry.Key).ToArray()) lastLibraries.Remove(key);
        }
        return lastLibraries.GetValueOrDefault(kind);
    }
    void RememberLibrary(LibraryRow row) {
        // LastLibrary("") only forces the lazy load, so saving never replaces unloaded disk
        // entries with an empty dictionary. Spoiler rows are never recorded.
        if (row.Spoiler) return; LastLibrary(""); lastLibraries![row.Kind == "tv" ? "시리즈" : "영화"] = row.Key;
        // Under DevProfile.Testing the memory stays in-process; write failures are ignored.
        if (!DevProfile.Testing) {
            try { Directory.CreateDirectory(DevProfile.Root); File.WriteAllText(BrowseMemoryPath, JsonSerializer.Serialize(lastLibraries)); }
            catch { }
        }
    }
    /// <summary>
    /// Normalizes the stored value: "title" stays, "latest_episode" only for tv, anything else or
    /// nothing becomes "added". A movie library saved as "latest_episode" reads back as "added".
    /// </summary>
    string SavedSort(LibraryRow row) => LastLibrary("sort|" + row.Key) switch { "title" => "title", "latest_episode" when row.Kind == "tv" => "latest_episode", _ => "added" };
    void RememberSort(LibraryRow row, string sort) {
        if (row.Spoiler) return;
        // Applies the same normalization on write that SavedSort applies on read.
        LastLibrary(""); lastLibraries!["sort|" + row.Key] = sort == "title" ? "title" : sort == "latest_episode" && row.Kind == "tv" ? "latest_episode" : "added";
        if (!DevProfile.Testing) {
            try { Directory.CreateDirectory(DevProfile.Root); File.WriteAllText(BrowseMemoryPath, JsonSerializer.Serialize(lastLibraries)); }
            catch { }
        }
    }
    /// <summary>
    /// On 시리즈/영화 tabs the list holds non-spoiler views of that kind; on other tabs, all non-spoiler
    /// views except music and book. The 인강 tab shows only while spoiler access is open, api is set
    /// and VaultViews is non-empty.
    /// </summary>
    void FilterLibraries() {
        var video = tab is "시리즈" or "영화"; var spoilerOpen = video && SpoilerAccess.IsOpen;
        var kind = tab == "시리즈" ? "tv" : "movie";
        var ordinary = registry.Where(x => !x.Spoiler && (video ? x.Kind == kind : x.Kind is not ("music" or "book"))).ToArray();
        var vault = SpoilerAccess.IsOpen && api is not null && VaultViews().Length > 0;
        tabs["인강"].Visibility = vault ? Visibility.Visible : Visibility.Collapsed;
        tabs["인강"].IsEnabled = vault;
        // True only on a video tab with nothing selected and no library of that kind.
        catalog.UpdateBrowseTools(video && selectedView is null && ordinary.Length == 0);
        if (tab == "홈") return;
        // Vault views of the tab's kind are appended only while the selected view is a spoiler
        // view and access is open.
        libraries.Show(tab, spoilerOpen && selectedView?.Spoiler == true ? [.. ordinary, .. VaultViews().Where(x => x.Kind == kind)] : ordinary);
    }

    async Task OpenVaultTab() {
        if (!SpoilerAccess.IsOpen || VaultViews().FirstOrDefault() is not { } first) return;
        // Switches to the tab matching the first vault view's kind before picking an entry.
        if (tab is not ("시리즈" or "영화")) await Navigate(first.Kind == "tv" ? "시리즈" : "영화");
        await OpenVaultEntry();
    }
    async Task OpenVaultEntry() {
        if (tab is not ("시리즈" or "영화")) return;
        var views = VaultViews();
        var kind = tab == "시리즈" ? "tv" : "movie";
        // Keeps the current vault selection, else the first of the tab's kind, else any; Browse is
        // skipped if the target is already selected.
        var target = views.FirstOrDefault(x => x == selectedView) ?? views.FirstOrDefault(x => x.Kind == kind) ?? views.FirstOrDefault();
        if (target is not null && target != selectedView) await Browse(target);
    }
    /// <summary>
    /// countries is copied, so later edits to the field don't alter the saved choice; RememberSort
    /// skips spoiler views.
    /// </summary>
    void SaveChoice() { if (selectedView is not null) { viewChoices[selectedView.Key] = (currentSort, regionLabel, countries.ToArray()); RememberSort(selectedView, currentSort); } }
    /// <summary>
    /// Fetches only ListHeadRows rows so something shows early. Cancellation is rethrown; other
    /// failures, denial, empty rows or a moved stamp or generation return false and leave the
    /// screen as it was.
    /// </summary>
    async Task<bool> ShowListHead(LibraryRow row, HttpClient request, string resource, long content, long stamp, CancellationToken cancellation) {
        BrowseFetch head;
        try { head = await FetchRows(row, request, resource, currentSort, content, index: false, limit: ListHeadRows).WaitAsync(cancellation); }
        catch (OperationCanceledException) { throw; }
        catch { return false; }
        var rows = head.Rows;
        if (head.Denied || rows.Count == 0 || !Current(stamp) || content != contentGeneration) return false;
        visibleRows = rows;
        // rows[0] is safe here because empty results returned above.
        activeBrowseImages = rows[0].Images;
        catalog.Browse(rows);
        PerfTrace.Step($"첫 화면 {rows.Count}개");
        subtitle.Text = "불러오는 중…";  // 나머지를 받으며 실제 개수로 바꿉니다.
        return true;
    }
    void OrderTitles() {
        // titlesOrdered makes the sort and redraw happen once; later calls only rewrite the
        // subtitle.
        if (!titlesOrdered) { visibleRows.Sort((a, b) => CatalogRules.CompareTitle(a.Title, b.Title)); catalog.Browse(visibleRows.ToArray(), selectOrdered: true); titlesOrdered = true; }
        // Group label, " · " if it is non-empty, count, then region unless "전체": group "A", 12
        // rows, region 일본 gives "A · 12작품 · 일본".
        subtitle.Text = $"{selectedView?.GroupLabel ?? ""}{(selectedView?.GroupLabel?.Length > 0 ? " · " : "")}{visibleRows.Count}작품{(regionLabel == "전체" ? "" : $" · {regionLabel}")}";
    }
    void DenyView(LibraryRow row) {
        // FilterLibraries runs while selectedView is still set. Heading and subtitle are written
        // after BeginContent.
        ResetCaches(); registry.RemoveAll(x => x.Key == row.Key); viewChoices.Remove(row.Key); FilterLibraries(); selectedView = null; BeginContent();
        heading.Text = row.Name; subtitle.Text = "이 라이브러리에 접근할 수 없습니다.";
    }
    async Task RegionMenu() {
        if (api is null || selectedView is not { } row) return;
        var content = contentGeneration;
        var cancellation = contentScope.Token;
        // The button stays disabled while loading and is re-enabled in finally unless the shell
        // has closed.
        catalog.Region.IsEnabled = false;
        try {
            using var response = await (viewClient ?? api).GetAsync($"libraries/{row.Id}/filter_values?content_type={row.Kind}&field=country", cancellation);
            // A 403 removes the view only if the user hasn't moved on.
            if (response.StatusCode == HttpStatusCode.Forbidden) { if (content == contentGeneration) DenyView(row); return; }
            response.EnsureSuccessStatusCode();
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellation));
            if (content != contentGeneration) return;
            // First throws when there is no country field; the generic catch then shows the error
            // text.
            var country = document.RootElement.GetProperty("fields").EnumerateArray().First(x => CatalogRules.String(x, "key") == "country");
            var values = country.GetProperty("values").EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToArray();
            var flyout = new MenuFlyout(); void item(string label, string[] countries, bool available) {
                var button = new MenuFlyoutItem { Text = label, IsEnabled = available };
                // Each click checks the generation captured when the menu was built, so an item
                // from an older view does nothing.
                button.Click += async (_, _) => { if (content != contentGeneration) return; regionLabel = label; this.countries = countries; catalog.Region.Content = "지역 · " + label; flyout.Hide(); await Browse(row, keepChoices: true); };
                flyout.Items.Add(button);
            }
            item("전체", [], true);
            // "전체" is always enabled with no countries; other items are disabled when no server
            // value maps to them.
            foreach (var label in new[] {"영미권", "일본", "중화권"}) { var countries = CatalogRules.RegionValues(label, values); item(label, countries, countries.Length > 0); }
            var other = CatalogRules.OtherValues(values);
            item("기타 국가", other, other.Length > 0);
            flyout.ShowAt(catalog.Region);
        }
        catch (OperationCanceledException) { }
        catch { if (content == contentGeneration) subtitle.Text = "지역 목록을 가져올 수 없습니다. 현재 작품 목록은 유지합니다."; }
        finally { if (!closed) catalog.Region.IsEnabled = true; }
    }
    /// <summary>
    /// Same key shape as the prefetch key, so clicked and prefetched lists share browseMemory
    /// entries.
    /// </summary>
    string BrowseKey(LibraryRow row) => row.Key + "\n" + CatalogRules.Query(row.Kind, currentSort, countries, viewGenres.GetValueOrDefault(row.Key, []));

    /// <summary>
    /// Copies the old row's Images and Generation into the new row before record equality, so rows
    /// differing only there compare equal.
    /// </summary>
    static bool SameRows(List<CardRow> old, List<CardRow> rows) => old.Count == rows.Count && old.Zip(rows).All(pair => pair.First == pair.Second with { Images = pair.First.Images, Generation = pair.First.Generation });
    void RefreshSpoilerIfStale() { if (selectedView is { Spoiler: true } row && spoilerRefresh.IsStale(BrowseKey(row), DateTimeOffset.UtcNow)) _ = RefreshSpoilerListQuietly(row.Id); }
    /// <summary>
    /// Only for the selected spoiler view with this id. TryBegin stops overlapping refreshes of one
    /// key and End in finally always releases it. A client opened here (only when viewClient is
    /// null) is SourceAccess.Open's shared one, so neither it nor viewClient is disposed.
    /// </summary>
    async Task RefreshSpoilerListQuietly(long viewId) {
        if (closed || api is null || selectedView is not { Spoiler: true } row || row.Id != viewId || SpoilerAccess.For(row) is null) return;
        var key = BrowseKey(row);
        if (!spoilerRefresh.TryBegin(key, DateTimeOffset.UtcNow)) return;
        var stamp = epoch; var content = contentGeneration; var cancellation = contentScope.Token;
        HttpClient? opened = null;
        try {
            var request = api;
            if (row.Peer is not null) request = viewClient ?? (opened = await Task.Run(() => SourceAccess.Open(api, row, admin: false, Client, cancellation), cancellation));
            var resource = $"libraries/{row.Id}/" + CatalogRules.Query(row.Kind, currentSort, countries, viewGenres.GetValueOrDefault(row.Key, []));
            var fetched = await FetchRows(row, request, resource, currentSort, content, index: false).WaitAsync(cancellation);
            // Results are discarded if the view, generation, stamp or spoiler access changed
            // during the fetch.
            if (fetched.Denied || !Current(stamp) || content != contentGeneration || selectedView?.Key != row.Key || !SpoilerAccess.IsOpen) return;
            spoilerRefresh.RecordFetched(key, DateTimeOffset.UtcNow);
            // Only poster tickets are replaced, in the visible rows and in a distinct cached list;
            // the rows themselves stay, then this view's posters are retried.
            SpoilerPosterTickets.ApplyFreshTickets(visibleRows, fetched.Rows);
            if (browseMemory.TryGetValue(key, out var remembered) && !ReferenceEquals(remembered, visibleRows)) SpoilerPosterTickets.ApplyFreshTickets(remembered, fetched.Rows);
            PosterImage.RetrySpoilerPosters(row.Id);
        } catch { /* 표시 중인 옛 티켓은 그대로 둡니다. */ }
        finally { spoilerRefresh.End(key); }
    }
    /// <summary>
    /// Cards failing Live map to no library and get no stats. Stats run on the thread pool, with a
    /// peer client opened for Peer libraries.
    /// </summary>
    CardBadges CreateCardBadges(HttpClient main, CancellationToken lifetime, bool admin, Func<CardRow, LibraryRow?> source, Action changed)
        => new(lifetime, main, card => !Live(card) ? null : source(card), async (library, ids, ct) => await Task.Run(async () => await CardBadges.FetchStats(library.Peer is null ? main : await SourceAccess.Open(main, library, admin, Client, ct), library, ids, ct), ct), changed);
    void EnableHomeBadges() {
        var main = api; var cancellation = contentScope.Token; var home = catalog.HomeSurface;
        // Deferred at low priority; skipped if cancelled or badges are already active.
        home.DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () => {
            if (cancellation.IsCancellationRequested || home.Badges?.Active == true) return;
            // Keyed by origin and id: the main base address for local rows, SourceAccess.Origin
            // for peers. Rows whose origin throws InvalidDataException are left out; a duplicate
            // key keeps the later row.
            var libraries = new Dictionary<(Uri, long), LibraryRow>();
            foreach (var candidate in registry.Where(row => row is not null && row.Kind == "tv" && !row.Spoiler)) {
                try { libraries[(candidate.Peer is null ? main!.BaseAddress! : SourceAccess.Origin(candidate), candidate.Id)] = candidate; }
                catch (InvalidDataException) { }
            }
            // Cards are matched by Images.Origin and ViewId against the same key shape.
            home.Badges = CreateCardBadges(main!, cancellation, isAdmin, card => libraries.GetValueOrDefault((card.Images.Origin, card.ViewId)), () => home.RefreshBadges());
            home.RefreshBadges(force: true);
            home.Badges.RefreshAlerts(null);
        });
    }
    async Task GenreMenu() {
        if (api is not { } client || selectedView is not { } row) return;
        var content = contentGeneration;
        try {
            using var detail = await ReadDetail(viewClient ?? api!, $"libraries/{row.Id}/filter_values?content_type={row.Kind}&field=genre", contentScope.Token);
            if (content != contentGeneration) return;
            var values = detail.RootElement.GetProperty("fields").EnumerateArray().First(x => CatalogRules.String(x, "key") == "genre").GetProperty("values").EnumerateArray().Select(x => x.GetString()).OfType<string>();
            var flyout = new MenuFlyout();
            foreach (var value in values) {
                var item = new ToggleMenuFlyoutItem { Text = value, IsChecked = viewGenres.GetValueOrDefault(row.Key, []).Contains(value) };
                item.Click += async (_, _) => {
                    if (content != contentGeneration) return;
                    var next = viewGenres.GetValueOrDefault(row.Key, []).ToList();
                    // Toggle adds or removes the value; Distinct guards repeats. With A checked,
                    // clicking B gives [A, B] and "장르 · A, B".
                    if (item.IsChecked) next.Add(value); else next.Remove(value);
                    viewGenres[row.Key] = next.Distinct().ToArray();
                    catalog.Genre.Content = next.Count == 0 ? "장르" : "장르 · " + string.Join(", ", next);
                    await Browse(row, keepChoices: true);
                };
                flyout.Items.Add(item);
            }
            flyout.ShowAt(catalog.Genre);
        } catch (OperationCanceledException) { }
        catch { if (content == contentGeneration) subtitle.Text = "장르 목록을 가져올 수 없습니다."; }
    }
    /// <summary>
    /// Recreates the source when missing or cancelled, linked to scope so it ends with the shell;
    /// ClearVaultExtras first resets resume and favorites.
    /// </summary>
    CancellationToken VaultExtrasToken() {
        if (vaultExtras is null || vaultExtras.IsCancellationRequested) {
            ClearVaultExtras();
            vaultExtras = CancellationTokenSource.CreateLinkedTokenSource(scope.Token);
        }
        return vaultExtras.Token;
    }

    void ConnectVaultExtras() {
        catalog.VaultAccessEnded = ClearVaultExtras;
        catalog.VaultResumeInfo = VaultResumeInfo;
        catalog.VaultResumeHide = HideVaultResume;
        catalog.VaultGridShown = () => {
            if (!SpoilerAccess.IsOpen) return;
            var cancellation = VaultExtrasToken();
            if (!vaultResumeRequested) LoadVaultResume(cancellation);
            UpdateVaultFavoritesAvailability(cancellation);
        };
        catalog.VaultFavoritesButton.Click += async (_, _) => await ToggleVaultFavorites();
        // On show it records whether playback comes from a spoiler library; when hidden after such
        // playback it reloads the resume list if one was requested.
        vodLayer.RegisterPropertyChangedCallback(UIElement.VisibilityProperty, (_, _) => {
            if (vodLayer.Visibility == Visibility.Visible) { vaultPlayback = detailLibrary?.Spoiler == true; return; }
            if (vaultPlayback) {
                vaultPlayback = false;
                if (SpoilerAccess.IsOpen && vaultExtras is not null && vaultResumeRequested) LoadVaultResume(vaultExtras.Token);
            }
        });
    }

    void ClearVaultExtras() {
        // Cancel comes before Dispose so in-flight loads see cancellation; resetting
        // vaultResumeRequested lets the next grid show load resume again.
        vaultExtras?.Cancel();
        vaultExtras?.Dispose();
        vaultExtras = null;
        vaultResumeRequested = false;
        vaultPlayback = false;
        catalog.SetVaultResume([], PlayVaultResume);
        ClearVaultFavorites();
    }
}
