/*
 * The shell's detail page flow and library browsing. OpenDetails finds the card's library, reads
 * the title document (libraries/{view}/{shows|movies}/{id}), then for series the seasons and the
 * first page of the chosen season's episodes; movies load their playback versions at once.
 * LoadDetailEpisodes pages a season DetailWire.PageSize episodes at a time, LoadDetailVersions asks
 * playback/versions for one episode, and every reply is dropped unless the page that asked is
 * still current (detailRevision, and the episode and version revisions for season switches and
 * version requests). Closing is CloseDetails (Shell.CloseDetailAndLibraries.cs). Browse shows one library view: the
 * cached list at once when there is one, else the first ListHeadRows rows, then the full list.
 *
 * Shell fields declared here:
 *   detail page: detail, detailLayer, detailScroll, detailEpisodes, detailSeasons, detailOpen,
 *     detailCard, detailDocument, detailLibrary, detailClient, ownsDetailClient, detailScope,
 *     episodeScope, versionScope, detailRevision, episodeRevision, versionRevision,
 *     detailReturnFocus, detailContextFacts, detailFailureStage, detailFailureType,
 *     versionTarget, versionsReceived, activatingEpisode, preferredEpisode, playLabelEpisode,
 *     followingSeason;
 *   browse: selectedView, viewClient, browseSource, browseClock.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Norrevel.Windows.Dev;

internal sealed partial class Shell
{
    // The detail page.
    DetailCanvas detail;
    readonly Grid detailLayer;
    readonly List<(ScrollViewer Scroll, double X, double Y)> detailScroll;
    readonly List<EpisodeRow> detailEpisodes;
    SeasonRow[] detailSeasons;
    bool detailOpen;
    CardRow? detailCard;
    DetailDocument? detailDocument;
    LibraryRow? detailLibrary;
    HttpClient? detailClient;
    bool ownsDetailClient;
    CancellationTokenSource? detailScope, episodeScope, versionScope;
    long detailRevision, episodeRevision, versionRevision;
    Control? detailReturnFocus;
    object? detailContextFacts;
    string detailFailureStage, detailFailureType;
    /// <summary>The episode whose versions were asked for last, and whether they arrived.</summary>
    long? versionTarget;
    bool versionsReceived;
    long? activatingEpisode;
    /// <summary>The episode Play starts when the card names none: the first one with progress that is not finished.</summary>
    long preferredEpisode;
    /// <summary>The episode the Play label names, which Play starts.</summary>
    long? playLabelEpisode;
    /// <summary>The season after the current one, when the next episode to play was found there.</summary>
    SeasonRow? followingSeason;

    // Browsing.
    LibraryRow? selectedView;
    /// <summary>The client of the browsed view when it is not the main client.</summary>
    HttpClient? viewClient;
    /// <summary>Completes with the browsed view's client, which browse posters wait for.</summary>
    TaskCompletionSource<HttpClient?>? browseSource;
    /// <summary>Started when a library tab is chosen; the first list shown reports the time.</summary>
    Stopwatch? browseClock;

    /// <summary>The detail page that started revision is still the one open.</summary>
    bool DetailCurrent(long revision) => !closed && detailOpen && revision == detailRevision;

    /// <summary>GET path as JSON. A failed status throws HttpRequestException carrying the status.</summary>
    static async Task<JsonDocument> ReadDetail(HttpClient client, string path, CancellationToken cancellation)
    {
        using var response = await client.GetAsync(path, cancellation);
        response.EnsureSuccessStatusCode();
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellation));
    }

    /// <summary>
    /// The registry view a card belongs to: the same view id, reached the same way (a hidden view
    /// through the card's unlocked client, the main server by the api origin, a peer by its own
    /// origin).
    /// </summary>
    LibraryRow? DetailLibraryOf(CardRow card) => registry.FirstOrDefault(view =>
    {
        try
        {
            return view.Id == card.ViewId && (view.Spoiler ? SpoilerAccess.For(view) == card.Images.Client
                : (view.Peer is null ? api?.BaseAddress : SourceAccess.Origin(view)) == card.Images.Origin);
        }
        catch (InvalidDataException) { return false; }
    });

    /// <summary>
    /// Opens the card's detail page over the current page. The focused control and scroll offsets
    /// are remembered for the way back, unless rememberBack asks to keep those already remembered
    /// (a retry over the open page). sourceClient, when given, reads the detail instead of the
    /// library's own client.
    /// </summary>
    async Task OpenDetails(CardRow card, bool rememberBack = false, HttpClient? sourceClient = null)
    {
        if (closed) return;
        if (!rememberBack && !detailOpen) detailReturnFocus = CaptureReturn(detailScroll);
        StopDetails();
        var revision = detailRevision;
        detailScope = CancellationTokenSource.CreateLinkedTokenSource(contentScope.Token);
        var cancellation = detailScope.Token;
        detailCard = card; detailOpen = true; preferredEpisode = 0; followingSeason = null;
        (collectionOpen ? collectionLayer : body).Visibility = Visibility.Collapsed;
        detailLayer.Visibility = Visibility.Visible;
        HeaderMode(true);
        detail.SetLoading(card);
        var library = detailLibrary = DetailLibraryOf(card);
        // A card with no view or title id (an unmatched ranking entry) has no detail to read.
        if (library is null || card.ViewId <= 0 || card.MetadataId <= 0 || api is not { } main)
        {
            detail.Status.Text = "이 작품의 정보를 찾을 수 없습니다.";
            return;
        }
        try
        {
            var client = sourceClient ?? (library.Peer is null && !library.Spoiler ? main
                : await SourceAccess.Open(main, library, false, Client, cancellation));
            if (!DetailCurrent(revision)) return;
            detailClient = client; ownsDetailClient = false;
            var series = library.Kind == "tv";
            DetailDocument document;
            using (var json = await ReadDetail(client, $"libraries/{library.Id}/{(series ? "shows" : "movies")}/{card.MetadataId}", cancellation))
            {
                if (!DetailCurrent(revision)) return;
                document = DetailWire.Document(json.RootElement, library, card);
            }
            detailDocument = document;
            detail.Set(document, card, series);
            SetDetailPlayLabel(null);
            if (!series)
            {
                detail.RestoreTab();
                await LoadDetailVersions(document.MediaId);
                return;
            }
            using (var json = await ReadDetail(client, $"libraries/{library.Id}/shows/{document.MediaId}/seasons", cancellation))
            {
                if (!DetailCurrent(revision)) return;
                detailSeasons = EpisodeOrder.Seasons(DetailWire.Seasons(json.RootElement, library.Id, document.ViewItemId));
            }
            detail.SetSeasons(detailSeasons);
            // The remembered (or continued) season, else the first numbered one, else the first.
            var season = detailSeasons.FirstOrDefault(x => RememberedSeason(x, card))
                ?? detailSeasons.FirstOrDefault(x => x.Number > 0) ?? detailSeasons.FirstOrDefault();
            if (season is not null) await LoadDetailEpisodes(season, false);
            // A cast or video tab chosen on an earlier visit comes back over the episodes.
            if (DetailCurrent(revision)) detail.RestoreTab();
        }
        catch (OperationCanceledException) { }
        catch (Exception failure) when (failure is HttpRequestException or JsonException or InvalidDataException or IOException)
        {
            if (!DetailCurrent(revision)) return;
            detailDocument = null;
            detail.Status.Text = failure is HttpRequestException { StatusCode: HttpStatusCode.Forbidden }
                ? "이 작품을 볼 수 있는 권한이 없습니다." : "작품 정보를 불러오지 못했습니다.";
            detail.Retry.Visibility = Visibility.Visible;
        }
    }

    string EpisodesPath(LibraryRow library, DetailDocument document, SeasonRow season, int offset) =>
        $"libraries/{library.Id}/shows/{document.MediaId}/seasons/{season.Id}/episodes?limit={DetailWire.PageSize}&offset={offset}";

    /// <summary>
    /// more false chooses the season and reads its first page, superseding any earlier season
    /// load; more true appends the next page of the season already shown. More stays visible while
    /// a full page came back and the season's count is not reached.
    /// </summary>
    async Task LoadDetailEpisodes(SeasonRow season, bool more)
    {
        if (!detailOpen || detailClient is not { } client || detailLibrary is not { } library || detailDocument is not { } document
            || detailCard is not { } card || detailScope is null) return;
        if (more && detail.SelectedSeason?.Id != season.Id) return;
        var parent = detailRevision;
        if (!more || episodeScope is null)
        {
            episodeScope?.Cancel(); episodeScope?.Dispose();
            episodeScope = CancellationTokenSource.CreateLinkedTokenSource(detailScope.Token);
        }
        if (!more)
        {
            episodeRevision++;
            detailEpisodes.Clear();
            // The season's chooser empties the versions list, so the version state starts over.
            versionRevision++; versionTarget = null; versionsReceived = false;
            detail.ChooseSeason(season);
        }
        var revision = episodeRevision;
        try
        {
            using var page = await ReadDetail(client, EpisodesPath(library, document, season, more ? detailEpisodes.Count : 0), episodeScope.Token);
            if (!DetailCurrent(parent) || revision != episodeRevision) return;
            var rows = DetailWire.Episodes(page.RootElement, library.Id, document.ViewItemId, card);
            var merged = EpisodeOrder.Episodes(detailEpisodes.Concat(rows.Where(row => detailEpisodes.All(x => x.Id != row.Id))));
            detailEpisodes.Clear(); detailEpisodes.AddRange(merged);
            if (preferredEpisode == 0 && detailEpisodes.FirstOrDefault(x => x.Progress > 0 && !x.Completed) is { } started) preferredEpisode = started.Id;
            detail.SetEpisodes([.. detailEpisodes], rows.Length >= DetailWire.PageSize && (season.Count is not { } count || detailEpisodes.Count < count));
            SetDetailPlayLabel(PreferredEpisode());
        }
        catch (OperationCanceledException) { }
        catch (Exception failure) when (failure is HttpRequestException or JsonException or InvalidDataException or IOException)
        {
            if (DetailCurrent(parent) && revision == episodeRevision) detail.Status.Text = "회차를 불러오지 못했습니다.";
        }
    }

    /// <summary>The first page of another season, read without showing it (for the next-episode countdown).</summary>
    async Task<EpisodeRow[]> ReadFollowingSeason(SeasonRow season)
    {
        if (detailClient is not { } client || detailLibrary is not { } library || detailDocument is not { } document
            || detailCard is not { } card || detailScope is null) return [];
        using var page = await ReadDetail(client, EpisodesPath(library, document, season, 0), detailScope.Token);
        return [.. EpisodeOrder.Episodes(DetailWire.Episodes(page.RootElement, library.Id, document.ViewItemId, card))];
    }

    /// <summary>
    /// Asks playback/versions which versions the server offers for one metadata item of a library
    /// view, as this device and client profile.
    /// </summary>
    async Task<VersionRow[]> ReadVersions(HttpClient client, long metadataId, long libraryId, long viewItemId, CancellationToken cancellation)
    {
        using var body = new StringContent(JsonSerializer.Serialize(new
        {
            metadata_item_id = metadataId,
            library_view_id = libraryId,
            view_item_id = viewItemId,
            platform = "general",
            client_app = "norrevel-windows",
            device_id = device,
            client_profile = ClientProfile.Vod
        }), Encoding.UTF8, "application/json");
        using var response = await client.PostAsync("playback/versions", body, cancellation);
        response.EnsureSuccessStatusCode();
        using var reply = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellation));
        return DetailWire.Versions(reply.RootElement);
    }

    /// <summary>
    /// Asks playback/versions for one episode (or the movie) in the page's view context. Versions
    /// already received for the same episode are kept, so a replay makes no request.
    /// </summary>
    async Task LoadDetailVersions(long metadataId)
    {
        if (!detailOpen || detailClient is not { } client || detailLibrary is not { } library || detailDocument is not { } document
            || detailScope is null) return;
        if (versionTarget == metadataId && versionsReceived) return;
        var parent = detailRevision;
        versionScope?.Cancel(); versionScope?.Dispose();
        versionScope = CancellationTokenSource.CreateLinkedTokenSource(detailScope.Token);
        var revision = ++versionRevision;
        versionTarget = metadataId; versionsReceived = false;
        try
        {
            var versions = await ReadVersions(client, metadataId, library.Id, document.ViewItemId, versionScope.Token);
            if (!DetailCurrent(parent) || revision != versionRevision) return;
            detail.SetVersions(versions);
            versionsReceived = true;
            SetDetailPlayLabel(detailEpisodes.FirstOrDefault(x => x.Id == metadataId));
        }
        catch (OperationCanceledException) { }
        catch (Exception failure) when (failure is HttpRequestException or JsonException or InvalidDataException or IOException)
        {
            if (DetailCurrent(parent) && revision == versionRevision) detail.Status.Text = "재생 정보를 불러오지 못했습니다.";
        }
    }

    /// <summary>
    /// Binds the heart of a public title to the account's watchlist: the button stays hidden until
    /// the list is read, then shows saved or not; ToggleWatchlistItem writes the change. A later
    /// binding, a new document or a cancelled page drops the reply.
    /// </summary>
    async Task BindWatchlistItem(DetailCanvas canvas, DetailDocument document)
    {
        if (api is not { } main || detailLibrary is not { } view) return;
        var button = canvas.VaultItemButton;
        var binding = new WatchlistBinding(main, canvas, document, view);
        var cancellation = contentScope.Token;
        button.Tag = binding;
        button.IsEnabled = true;
        button.Visibility = Visibility.Collapsed;
        button.Click -= ToggleWatchlistItem;
        button.Click += ToggleWatchlistItem;
        try
        {
            var items = await ReadWatchlist(main, cancellation);
            if (cancellation.IsCancellationRequested || button.Tag != binding || canvas.Document != document) return;
            binding.ItemId = binding.Match(items);
            binding.Saved = binding.ItemId is not null;
            SetFavoriteHeart(button, binding.Saved, binding.Kind == "show");
        }
        catch (OperationCanceledException) { }
        catch (Exception failure) when (failure is HttpRequestException or IOException or JsonException) { }
    }

    /// <summary>
    /// Shows one library view in the grid. keepChoices keeps the sort, region and genre already
    /// chosen (the sort, region and genre controls browse again with it); otherwise the view's
    /// remembered choices come back. A denied view leaves the list.
    /// </summary>
    async Task Browse(LibraryRow row, bool keepChoices = false)
    {
        if (api is not { } main || closed) return;
        var stamp = epoch;
        var content = BeginContent();
        var cancellation = contentScope.Token;
        selectedView = row;
        if (!keepChoices)
        {
            (currentSort, regionLabel, countries) = viewChoices.GetValueOrDefault(row.Key, (SavedSort(row), "전체", Array.Empty<string>()));
            countries = [.. countries];
        }
        SaveChoice();
        RememberLibrary(row);
        FilterLibraries();
        libraries.SelectedItem = row;
        changingSort = true;
        catalog.Sort.SelectedIndex = currentSort switch { "title" => 1, "latest_episode" => 2, _ => 0 };
        changingSort = false;
        var genres = viewGenres.GetValueOrDefault(row.Key, []);
        catalog.Region.Content = regionLabel == "전체" ? "지역" : "지역 · " + regionLabel;
        catalog.Genre.Content = genres.Length == 0 ? "장르" : "장르 · " + string.Join(", ", genres);
        subtitle.Text = "불러오는 중…";
        catalog.GridKey = row.Key;
        catalog.GridBadges = row.Kind == "tv" && !row.Spoiler
            ? CreateCardBadges(main, cancellation, isAdmin, card => card.ViewId == row.Id ? row : null, Refresh_badges) : null;
        catalog.GridBadges?.RefreshAlerts(null);
        catalog.Loading();
        var query = CatalogRules.Query(row.Kind, currentSort, countries, genres);
        var key = $"{row.Key}\n{query}";
        var resource = $"libraries/{row.Id}/{query}";
        var source = browseSource = new(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            var request = row.Peer is null && !row.Spoiler ? main
                : await Task.Run(() => SourceAccess.Open(main, row, false, Client, cancellation), cancellation);
            if (!Current(stamp) || content != contentGeneration) return;
            viewClient = ReferenceEquals(request, main) ? null : request;
            source.TrySetResult(request);
            List<CardRow>? shown = null;
            if (browseMemory.TryGetValue(key, out var remembered) && remembered.Count > 0) ShowRows(shown = remembered);
            else if (await ShowListHead(row, request, resource, content, stamp, cancellation)) shown = visibleRows;
            var fetched = await SharedFetch(key, row, request, resource, currentSort, content, countries.Length == 0);
            if (!Current(stamp) || content != contentGeneration || selectedView != row) return;
            if (fetched.Denied) { DenyView(row); return; }
            browseMemory[key] = fetched.Rows;
            if (fetched.Titles is not null) titleIndex.Remember(row, fetched.Titles);
            if (shown is null || !SameRows(shown, fetched.Rows)) ShowRows(fetched.Rows);
            if (browseClock is { } clock) { PerfTrace.Event($"목록 표시 {clock.ElapsedMilliseconds}ms"); browseClock = null; }
        }
        catch (OperationCanceledException) { }
        catch (HttpRequestException failure) when (failure.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.Unauthorized)
        {
            if (content == contentGeneration) DenyView(row);
        }
        catch (Exception failure) when (failure is HttpRequestException or JsonException or InvalidDataException or IOException)
        {
            if (content != contentGeneration) return;
            if (visibleRows.Count == 0) catalog.Suspend();
            subtitle.Text = "작품 목록을 불러오지 못했습니다.";
        }
        finally { source.TrySetResult(null); }

        void ShowRows(List<CardRow> rows)
        {
            visibleRows = rows;
            activeBrowseImages = rows.FirstOrDefault()?.Images;
            titlesOrdered = false;
            if (currentSort == "title") { OrderTitles(); return; }
            catalog.Browse(rows);
            subtitle.Text = $"{row.GroupLabel ?? ""}{(row.GroupLabel?.Length > 0 ? " · " : "")}{rows.Count}작품{(regionLabel == "전체" ? "" : $" · {regionLabel}")}";
        }
    }
}
