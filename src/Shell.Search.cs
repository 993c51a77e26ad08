/*
 * Searches the registry's non-spoiler TV and movie libraries for titles and people, and warms
 * server-side search indexes in the background. There are two title paths. SearchInitials asks
 * each library's initial-search endpoint, or reads its whole title list where there is none
 * (LibrarySearch), and matches the query locally through KoreanSearch. SearchMeili asks each
 * server to search and redraws the grid as each reply arrives (ViewSearch). Both paths
 * check the content generation and the current search box text before touching the UI, so replies
 * to an older query are dropped. All people reads and warm-ups to one server origin share a
 * two-slot semaphore. Protected libraries have their own warm-up, keyed by access client, and a
 * clear routine that drops their cached state.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.UI;

namespace Norrevel.Windows.Dev;

internal sealed partial class Shell
{
    private async Task SearchInitials(long content, string query, CancellationToken cancellation)
    {
        var main = api ?? throw new InvalidOperationException();
        var snapshot = PeopleViews();
        PerfTrace.Begin("초성 검색 결과");
        var failuresByType = new Dictionary<string, int>();
        var wireKeys = new HashSet<string>();
        var resultSessions = new Dictionary<string, ImageSession>();
        var search = new LibrarySearch
        {
            failuresByType = failuresByType, owner = this, main = main, cancellation = cancellation, content = content,
            sessions = [], query = query, wireKeys = wireKeys, resultSessions = resultSessions
        };
        subtitle.Text = "초성 검색을 위해 라이브러리 제목을 확인하고 있습니다…";
        // The title reads are started but not awaited until the people search below has also
        // started, so both run concurrently. A library the server refuses (403) is denied and
        // removed from the registry further down.
        var titleReads = Task.WhenAll(snapshot.Select(async row =>
        {
            var (view, titles, failed, forbidden) = await search.SearchLibrary(row);
            return (View: view, Titles: titles, Failed: failed, Denied: forbidden);
        }));
        // People search runs alongside the title reads, and its task is only awaited in
        // ShowSearchPeople after the grid is drawn.
        var people = SearchPeople(main, snapshot, query, content,
            row => OpenPeopleSession(main, row, cancellation), cancellation);
        var loaded = await titleReads;
        // The user may have typed a new query or switched content while the lists loaded; any
        // mismatch abandons the result.
        if (closed || content != contentGeneration || query != searchText.Text.Trim())
            return;
        // Example: libraries A, B and C, where B answered 403. B is forgotten in the title index,
        // removed from registry and viewChoices, and the library filter is re-run.
        var denied = loaded.Where(x => x.Denied).Select(x => x.View).ToArray();
        if (denied.Length > 0)
        {
            foreach (var row in denied)
            {
                titleIndex.Forget(row);
                registry.RemoveAll(x => x.Key == row.Key);
                viewChoices.Remove(row.Key);
            }
            // Poster caches are cleared wholesale rather than per library, so every remaining
            // poster is fetched and decoded again.
            posters.Clear();
            PosterImage.ClearDecoded();
            FilterLibraries();
        }
        // Diagnostic summary. A library answering 404 counts as loaded with zero records, while
        // denied libraries count in both denied and the failed total.
        initialSearchStatus = new
        {
            views = snapshot.Length, loaded = loaded.Count(x => !x.Failed),
            denied = denied.Length, records = loaded.Sum(x => x.Titles.Length), failures = failuresByType,
            wire_keys = wireKeys.Order().ToArray(), kind_counts = snapshot.GroupBy(x => x.Kind).ToDictionary(g => g.Key, g => g.Count())
        };
        // Matching happens entirely on the client across every downloaded title, which is what
        // allows initial-consonant queries.
        var matches = KoreanSearch.Match(loaded.SelectMany(x => x.Titles), query);
        var failures = loaded.Count(x => x.Failed);

        // A session is opened once per distinct session key rather than once per match.
        foreach (var library in matches.Select(x => x.Library).DistinctBy(search.SessionKey))
        {
            try { resultSessions[search.SessionKey(library)] = await search.Session(library); }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested || content != contentGeneration) { return; }
            catch { failures++; }
        }
        if (closed || content != contentGeneration || query != searchText.Text.Trim())
            return;

        // Example: three matches, two from A and one from B, where B's session failed to open.
        // Only the two cards from A are shown and the subtitle carries the partial-failure note.
        var cards = matches.Where(search.HasSession).Select(search.ToCard).ToArray();
        catalog.UseGrid("search");
        catalog.Browse(cards, false);
        catalog.HideBrowseTools();
        subtitle.Text = $"{cards.Length}작품{(failures > 0 ? " · 일부 라이브러리는 검색하지 못했습니다." : "")}";
        // The people rail is filled only after the title grid, and only if the search is still
        // current.
        await ShowSearchPeople(people, content, query);
    }

    /// <summary>
    /// Sends the query to every library's server search endpoint at once. Each library's reply is
    /// stored in its own slot, and the whole grid is redrawn from all replies so far whenever one
    /// arrives (ViewSearch).
    /// </summary>
    private async Task SearchMeili(long content, string query, CancellationToken cancellation)
    {
        var main = api ?? throw new InvalidOperationException();
        var views = PeopleViews();
        var search = new ViewSearch
        {
            replies = new (SearchTitle[], ImageSession, bool)[views.Length], owner = this, content = content,
            query = query, visible = [], views = views, main = main, cancellation = cancellation
        };
        catalog.UseGrid("search");
        // Each library is answered independently, so one slow remote cannot hold back
        // results already received from the others.
        await Task.WhenAll(views.Select(search.Collect));
        // The final pass also hides browse tools and sets the count, but only if nothing
        // superseded the search.
        if (!cancellation.IsCancellationRequested && search.IsCurrent())
            search.Render(complete: true);
    }

    /// <summary>
    /// Joins library key, kind, normalized title and year with newlines, so titles that differ only
    /// in what normalization removes share one identity.
    /// </summary>
    private static string Identity(SearchTitle title) => title.Library.Key + '\n'
        + title.Library.Kind + '\n' + KoreanSearch.Normalize(title.Title) + '\n' + title.Year;

    /// <summary>
    /// Only non-spoiler rows whose kind is "tv" or "movie" take part in title search, people search
    /// and warm-up.
    /// </summary>
    private LibraryRow[] PeopleViews()
        => registry.Where(row => !row.Spoiler && row.Kind is "tv" or "movie").ToArray();
    /// <summary>
    /// Peer libraries get a client opened through SourceAccess, while local ones reuse the main
    /// client. The session's origin is that client's base address.
    /// </summary>
    private async Task<ImageSession> OpenPeopleSession(HttpClient main, LibraryRow view,
        CancellationToken cancellation)
    {
        var client = view.Peer is null ? main
            : await SourceAccess.Open(main, view, isAdmin, Client, cancellation);
        return new ImageSession(client, client.BaseAddress);
    }

    /// <summary>
    /// Reads a JSON array of people under the origin's shared slot. It returns null on an error
    /// status or a read failure, and the array may hold nulls wherever parse rejects an item.
    /// </summary>
    private async Task<T[]?> ReadPeople<T>(HttpClient main, LibraryRow view,
        Func<Task<ImageSession>> session, string path,
        Func<JsonElement, ImageSession, T?> parse, CancellationToken cancellation)
    {
        var slots = SearchSlots(main, view);
        // Waiting happens before the try, so the finally releases only a slot that was actually
        // acquired.
        await slots.WaitAsync(cancellation);
        try
        {
            var images = await session();
            using var response = await images.Client
                .GetAsync(path, HttpCompletionOption.ResponseHeadersRead, cancellation)
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;
            await using var body = await response.Content.ReadAsStreamAsync(cancellation).ConfigureAwait(false);
            using var document = await JsonDocument.ParseAsync(body, cancellationToken: cancellation)
                .ConfigureAwait(false);
            return document.RootElement.EnumerateArray()
                .Select(item => parse(item, images)).ToArray();
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException
                or JsonException or InvalidOperationException)
        {
            return null;
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) { return null; }
        finally { slots.Release(); }
    }

    private async Task<PeopleHit[]> ReadPeopleHits(HttpClient main, LibraryRow view,
        Func<Task<ImageSession>> session, string query, int limit, long content,
        CancellationToken cancellation)
        => (await ReadPeople<PeopleHit>(main, view, session,
            $"auth/norrevel/people/search?view={view.Id}&q={Uri.EscapeDataString(query)}&limit={limit}", (item, images) =>
        {
            var key = CatalogRules.String(item, "key");
            var name = CatalogRules.String(item, "name");
            var type = CatalogRules.String(item, "kind");
            // Items are kept only if they have a non-blank name, a kind of "cast" or "crew", and a
            // key starting with "name:" or "tmdb:". Example: key "tmdb:12" with kind "crew" is
            // kept, while "x:12" is dropped.
            if (string.IsNullOrWhiteSpace(name) || type is not ("cast" or "crew")
                || key is null || !key.StartsWith("name:", StringComparison.Ordinal)
                    && !key.StartsWith("tmdb:", StringComparison.Ordinal))
                return null;
            var thumb = CatalogRules.String(item, "thumb");
            // The card uses the person's name as its title and builds the photo path against the
            // session origin.
            CardRow card = new(name, "", name, PersonPhotos.Path(images.Origin, thumb,
                false),
                view.Id, 0, images, content, null, 0, 0, "", "", "", 0, 0, 0, 0, false);
            return new PeopleHit(key, name, DetailWire.String(item, "alt"),
                DetailWire.String(item, "job"), thumb, card,
                CatalogRules.Number(item, "count") ?? 0, new[] { view }, type == "cast");
        }, cancellation))?.OfType<PeopleHit>().ToArray() ?? Array.Empty<PeopleHit>();

    /// <summary>
    /// Issues one people read per view, each limited to 20 hits, and keeps the results grouped per
    /// view until ShowSearchPeople merges them.
    /// </summary>
    private Task<PeopleHit[][]> SearchPeople(HttpClient main, LibraryRow[] views,
        string query, long content, Func<LibraryRow, Task<ImageSession>> session,
        CancellationToken cancellation) => Task.WhenAll(views.Select(view =>
            ReadPeopleHits(main, view, () => session(view), query, 20, content, cancellation)));

    private async Task ShowSearchPeople(Task<PeopleHit[][]> pending,
        long content, string query)
    {
        var results = await pending;
        // The rail is shown only while the search tab is open and the query and content generation
        // are unchanged.
        if (!closed && tab == "검색" && content == contentGeneration && query == searchText.Text.Trim())
        {
            catalog.ShowPeopleRail(PeopleHit.Merge(results.SelectMany(hits => hits), query),
                OpenListedPerson, false, false);
            PerfTrace.HomeShown("검색 결과");
        }
    }

    private Task OpenListedPerson(PeopleHit hit) => OpenPeopleResult(hit, true);

    /// <summary>
    /// Looks up the current detail item's title in the people index, with a larger limit of 200,
    /// and opens the hit that PeopleHit.ForCast picks for this item.
    /// </summary>
    private async Task FindPublicCast(MetadataItem item)
    {
        var main = api;
        var library = detailLibrary;
        var client = detailClient;
        // Nothing happens for spoiler libraries, without a detail scope or client, or while a
        // person page is already visible.
        if (main is null || library is null || library.Spoiler || detailScope is null
            || client is null || PersonVisible)
            return;
        var revision = detailRevision;
        // Each call increments the counter, so only the most recent call may open a result.
        var click = ++vaultCastRevision;
        var cancellation = detailScope.Token;
        try
        {
            var hits = await ReadPeopleHits(main, library,
                () => Task.FromResult(new ImageSession(client, client.BaseAddress)),
                item.Title, 200, contentGeneration, cancellation);
            if (click == vaultCastRevision && DetailCurrent(revision) && !PersonVisible
                && PeopleHit.ForCast(hits, item) is { } hit)
                await OpenPeopleResult(hit, false);
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Semaphores are created lazily per server origin with two slots, shared by people reads and
    /// warm-ups.
    /// </summary>
    private SemaphoreSlim SearchSlots(HttpClient main, LibraryRow row)
    {
        var origin = row.Peer is null ? main.BaseAddress : SourceAccess.Origin(row);
        if (!searchServerSlots.TryGetValue(origin, out var slots))
        {
            slots = new SemaphoreSlim(2);
            searchServerSlots[origin] = slots;
        }
        return slots;
    }

    private void BeginSearchWarm()
    {
        var main = api;
        if (main is null || closed)
            return;
        // When the API client changes, the attempt timestamps are cleared so every library is
        // warmed again for the new client.
        if (searchWarmOwner != main)
        {
            searchWarmOwner = main;
            searchWarmAttempts.Clear();
        }
        var views = PeopleViews();
        // Warm-up is fire-and-forget, so its failures are handled inside WarmSearchLibrary.
        _ = WarmSearchTitles(main, views);
    }

    private async Task WarmSearchTitles(HttpClient main, LibraryRow[] views)
    {
        // Yielding lets BeginSearchWarm return before any request setup runs.
        await Task.Yield();
        await Task.WhenAll(views.Select(row => WarmSearchLibrary(main, row)));
    }

    private async Task WarmSearchLibrary(HttpClient main, LibraryRow row)
    {
        SemaphoreSlim? slots = null;
        var entered = false;
        try
        {
            await Task.Delay(100, scope.Token);
            slots = SearchSlots(main, row);
            // Polls with a zero timeout instead of queueing, rechecking every 50 ms whether the
            // window closed or the API client changed.
            while (!await slots.WaitAsync(0, scope.Token))
            {
                if (closed || api != main)
                    return;
                await Task.Delay(50, scope.Token);
            }
            // Set immediately after acquisition, so the finally releases exactly once and only
            // after a successful wait.
            entered = true;
            if (closed || api != main)
                return;
            var now = Environment.TickCount64;
            // Throttles each library key to one attempt per 30 s. Example: a warm at tick 10000
            // blocks one at 35000 (25000 < 30000) but not one at 41000.
            if (searchWarmAttempts.TryGetValue(row.Key, out var last) && now - last < 30000)
                return;
            // The timestamp is recorded before the requests, so a failed warm-up also counts
            // toward the throttle.
            searchWarmAttempts[row.Key] = now;
            var client = row.Peer is null ? main
                : await SourceAccess.Open(main, row, isAdmin, Client, scope.Token);
            if (closed || api != main)
                return;
            // Both warm requests run in sequence under the one held slot, and their responses are
            // ignored.
            await Warm($"auth/norrevel/people/warm?view={row.Id}");
            await Warm($"auth/norrevel/initial-search/warm?view={row.Id}&kind={row.Kind}");

            async Task Warm(string path)
            {
                using var response = await client.GetAsync(path, scope.Token);
            }
        }
        catch (OperationCanceledException) { }
        catch (HttpRequestException) { }
        catch (InvalidDataException) { }
        catch (JsonException) { }
        finally
        {
            if (entered)
                slots!.Release();
        }
    }

    private void ConnectVaultSearch()
    {
        // A grid counts as a vault grid only while SpoilerAccess is open and its key belongs to a
        // spoiler row.
        catalog.IsVaultGrid = key => SpoilerAccess.IsOpen && registry.Any(row => row.Spoiler && row.Key == key);
        catalog.VaultSearch.GotFocus += (_, _) => WarmVaultSearch();
        catalog.VaultGridHidden = CloseVaultFavorites;
        catalog.VaultFavoriteDetails = OpenVaultFavoriteDetails;
        catalog.VaultSearch.TextChanged += async (_, _) => await SearchVault();
    }

    private LibraryRow[] VaultViews()
        => registry.Where(row => row.Spoiler && SpoilerAccess.For(row) is not null).ToArray();

    /// <summary>
    /// Warms each protected library once per (access client, row key) pair within the current warm
    /// scope. A new client for a row warms it again.
    /// </summary>
    private void WarmVaultSearch()
    {
        var main = api;
        if (main is null || !catalog.VaultSearchVisible)
            return;
        // After ClearVaultSearch, or after cancellation, a fresh scope linked to the shell scope
        // replaces the old one and the warmed set is reset.
        if (vaultWarmScope is null || vaultWarmScope.IsCancellationRequested)
        {
            vaultWarmScope?.Dispose();
            vaultWarmed.Clear();
            vaultWarmScope = CancellationTokenSource.CreateLinkedTokenSource(scope.Token);
        }
        var cancellation = vaultWarmScope.Token;
        foreach (var row in VaultViews())
        {
            var client = SpoilerAccess.For(row);
            if (client is not null && vaultWarmed.Add((client, row.Key)))
                _ = WarmVaultView(main, row, cancellation);
        }
    }

    private async Task WarmVaultView(HttpClient main, LibraryRow row, CancellationToken cancellation)
    {
        try
        {
            // Both warm requests for a view run concurrently; ReadVault is given no parser, so the
            // replies are ignored.
            await Task.WhenAll(
                ReadVault<object>(main, row, $"auth/norrevel/initial-search/warm?view={row.Id}&kind={row.Kind}", null, cancellation),
                ReadVault<object>(main, row, $"auth/norrevel/people/warm?view={row.Id}", null, cancellation));
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Cancels the vault query and warm-up, then drops the warm scope so the next focus creates a
    /// fresh one.
    /// </summary>
    private void ClearVaultSearch()
    {
        vaultQuery?.Cancel();
        vaultWarmScope?.Cancel();
        vaultWarmScope?.Dispose();
        vaultWarmScope = null;
        vaultWarmed.Clear();
        catalog.ForgetVaultGrids(registry.Where(row => row.Spoiler).Select(row => row.Key));
        // Keys are copied to an array first, because removing from the dictionary while
        // enumerating its keys would throw.
        foreach (var key in browseFetches.Keys
                .Where(key => key.StartsWith("spoiler/", StringComparison.Ordinal)).ToArray())
            browseFetches.Remove(key);
        // If protected content is on screen, whether as the selected view, the detail page or a
        // people page, the content area is rebuilt and its heading and subtitle are blanked.
        if (selectedView?.Spoiler == true || detailLibrary?.Spoiler == true
            || peoplePages.Any(page => page.Library.Spoiler))
        {
            BeginContent();
            heading.Text = "";
            subtitle.Text = "";
        }
    }
}
