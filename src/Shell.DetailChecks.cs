/*
 * Drives the shell's detail page, collection view and episode playback against in-process fixture
 * handlers, and asserts each result through a local Expect helper. Each check method updates
 * Program.Stage before its risky steps so a failure can be placed. It writes a JSON report to a
 * fixed path whether it passes or fails, sets a nonzero exit code on failure, and always closes
 * the window in finally. The checks change the shell's shared fields (api, registry, catalog,
 * detail and collection state) directly. Blocking fixtures with completion sources hold a request
 * in flight while the check navigates away, to prove that late responses are dropped.
 */
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace Norrevel.Windows.Dev;

internal sealed partial class Shell {
    /// <summary>
    /// Runs the main detail scenario on one card taken from an 80-card grid. It covers seasons,
    /// episode paging, versions, a stale season race, back navigation, a cancelled late render,
    /// back from a collection, a mismatched response, a card with no detail path, and a final
    /// capture.
    /// </summary>
    private async Task CheckDetails() {
        var checks = new List<string>();
        try {
            Program.Stage = "detail-fixture"; var handler = new DetailFixture();
            api = new HttpClient(handler) { BaseAddress = new Uri("https://fixture.invalid/") };
            // The registry row carries the same 7 that every card passes in the ViewId position,
            // so the detail page can find a library for the card.
            device = "fixture-device"; registry.Add(new LibraryRow("fixture/view", "방영 · 시리즈", "tv", 7, null, "fixture"));
            // The poster is portrait at 148x222 and the still is landscape at 440x200, whose 2.2
            // ratio is what the episode tile check expects later.
            var poster = await StyleImage(148, 222, true); var still = await StyleImage(440, 200, false);
            // Every image fetch is answered from memory: rows whose Poster is "/poster" get the
            // portrait image and all others get the landscape still, so no image request reaches
            // the handler.
            PosterImage.Fetch = (row, _) => Task.FromResult(row.Poster == "/poster" ? poster : still);
            ShowConnected(); tab = "시리즈"; ApplyPageLayout(tab); var content = BeginContent();
            var imageSession = new ImageSession(api, api.BaseAddress!);
            var card = new CardRow("달의 기록", "2026", "달의 기록", "/poster", 7, 101, imageSession, content, "/backdrop", 0, 0, "", "", "", 55);
            // ItemIds run from 101 to 180, so rows[20] has ItemId 121, the value the fixture is
            // told to expect before the detail opens.
            var rows = Enumerable.Range(0, 80).Select(i => card with { Title = "합성 작품 " + i, ItemId = 101 + i }).ToArray();
            visibleRows = rows.ToList(); catalog.Browse(rows, true); currentSort = "title"; countries = new[] { "JP" }; regionLabel = "일본";
            // Jumping to card 20 gives the grid a focused item, which the back check later
            // requires to be a GridViewItem.
            selectedView = registry[0]; await Task.Delay(100); await catalog.JumpToAsync(rows[20], contentScope.Token);
            // This reference is kept so that back navigation can be shown to reuse the same
            // ItemsSource instance instead of rebuilding the grid.
            var originalSource = catalog.Cards.ItemsSource;
            handler.ExpectedItem = 121; card = rows[20]; Program.Stage = "detail-body"; await OpenDetails(card);
            await Task.Delay(100); root.UpdateLayout();
            // The two season chips must come from the fixture's season list, not be made up on the
            // client.
            Expect(detailOpen && body.Visibility == Visibility.Collapsed && detail.Document?.Title == "달의 기록" && detail.SeasonButtons.Children.Count == 2, "in-page-detail-and-server-season-chips");
            // The first page holds 100 episodes, starts with id 3001, and still shows More, so one
            // more page is expected.
            Expect(detail.Episodes.Items.Count == 100 && detail.More.Visibility == Visibility.Visible && detailEpisodes[0].Id == 3001, "server-episode-first-page-preserves-order");
            // If no loaded tile exists, the null-propagating subtraction gives null and the ?? 99
            // turns it into a gap of 99, which fails the 0.05 tolerance instead of throwing.
            Expect(Math.Abs(DetailTree(detail).OfType<EpisodeTile>().FirstOrDefault(x => x.IsLoaded && x.ActualWidth > 0)?.ArtworkRatio - 2.2 ?? 99) < 0.05, "native-episode-still-keeps-landscape-ratio");
            // Evidence is read through a serialize-and-parse round trip so its fields can be
            // looked up by name. Two metadata sections and a hero height of 240 (within 1) are
            // required.
            using (var metadata = JsonDocument.Parse(JsonSerializer.Serialize(detail.Evidence, new JsonSerializerOptions()))) Expect(
                metadata.RootElement.GetProperty("metadata_sections").GetInt32() == 2 && Math.Abs(metadata.RootElement.GetProperty("hero_height").GetDouble() - 240) < 1,
                "approved-hero-and-neutral-metadata-fallback-render");
            // Selecting the second version must neither enable Play nor start playback. The
            // fixture records whether the version request body carried the view scope.
            await LoadDetailVersions(detailEpisodes[0].Id); detail.Versions.SelectedIndex = 1;
            Expect(handler is { BodyScoped: true, Versions: 1 } && detail.Versions.Items.Count == 2 && !detail.Play.IsEnabled, "read-only-versions-use-view-context-without-starting-playback");
            // The second argument asks for the next page. The final count of 101 shows the first
            // 100 were kept and one was added, and the hidden More shows the list has ended.
            await LoadDetailEpisodes(detail.SelectedSeason, true);
            Expect(detail.Episodes.Items.Count == 101 && detail.More.Visibility == Visibility.Collapsed, "episode-next-page-keeps-first-page-and-stops-at-end");
            // BlockSeason makes the next season request wait on Release. ResetBarrier gives fresh
            // Started and Release sources so earlier signals cannot satisfy this wait.
            handler.BlockSeason = true; handler.ResetBarrier();
            // WaitAsync throws TimeoutException after 3 seconds, which ends the run at this stage
            // if the blocked request never started.
            var old = LoadDetailEpisodes(new SeasonRow(23, "스페셜", 1, null), false); await handler.Started.Task.WaitAsync(TimeSpan.FromSeconds(3));
            // The newer load for season 22 finishes first, and only then is the older season 23
            // response released, so the older one arrives late.
            await LoadDetailEpisodes(new SeasonRow(22, "시즌 1", 101, null), false); handler.Release.TrySetResult(); await old;
            // Episode 999 is the marker that would only appear if the released season 23 response
            // had overwritten season 22.
            Expect(detail.SelectedSeason?.Id == 22 && detailEpisodes.All(x => x.Id != 999), "late-season-response-cannot-replace-current-season");
            handler.BlockSeason = false; await CloseDetails();
            // Back must keep the grid source, the title sort and the JP country filter, show the
            // body again, and leave keyboard focus on a grid card.
            Expect(originalSource == catalog.Cards.ItemsSource && currentSort == "title" && countries.SequenceEqual(new[] { "JP" }) && body.Visibility == Visibility.Visible && FocusManager.GetFocusedElement(root.XamlRoot) is GridViewItem,
                "back-restores-existing-grid-filter-and-card-focus");
            // The detail fetch is held while back runs, and released only after CloseDetails
            // returns.
            handler.ResetBarrier(); handler.BlockDetail = true; var late = OpenDetails(card);
            await handler.Started.Task.WaitAsync(TimeSpan.FromSeconds(3)); await CloseDetails(); handler.Release.TrySetResult(); await late;
            // After the late release, the detail must stay closed with no document, so a cancelled
            // open never renders.
            Expect(!detailOpen && detail.Document is null, "back-cancels-late-detail-render"); handler.BlockDetail = false;
            // Keyboard focus is set on the collection first so that coming back from the detail
            // has a collection to return to.
            ShowCollection(new HomeRow("인기 TOP 10", new[] { card }, false, "ranking")); collectionCards.Focus(FocusState.Keyboard);
            await OpenDetails(card); await CloseDetails();
            Expect(collectionOpen && collectionCards.Items.Count == 1 && collectionLayer.Visibility == Visibility.Visible, "collection-detail-back-restores-collection");
            await CloseCollection();

            // WrongContext makes the fixture answer with a view or item that differs from the
            // request. The page must keep no document and no episodes.
            handler.WrongContext = true; await OpenDetails(card);
            Expect(detailDocument is null && detail.Episodes.Items.Count == 0, "mismatched-view-item-response-is-rejected"); await CloseDetails();

            // The request counter is sampled here so that the next open can be shown to make no
            // request at all.
            handler.WrongContext = false; var before = handler.Requests;
            // With ViewId and ItemId both 0 there is no detail path to build. The check requires
            // that no request is sent and no versions appear.
            await OpenDetails(card with { ViewId = 0, ItemId = 0 });
            Expect(handler.Requests == before && detail.Versions.Items.Count == 0, "unmatched-ranking-does-not-invent-a-detail-path");
            await CloseDetails();

            // Reopens the card and loads versions once more so the saved capture and Evidence show
            // a fully populated page.
            await OpenDetails(card); await LoadDetailVersions(detailEpisodes[0].Id); await Task.Delay(100); root.UpdateLayout();
            await SaveDetailCapture(Program.DetailCheck + ".png");
            // The success report lists every passed check and the fixture request count.
            // server_requests is a fixed 0 because only the fixture handler is used.
            File.WriteAllText(Program.DetailCheck, JsonSerializer.Serialize(new { performed_by = "Codex", success = true, checks, fixture_requests = handler.Requests, server_requests = 0, physical_input_tested = false, render = "app-owned XAML synthetic fixture only", detail = detail.Evidence }) + "\n");
        } catch (Exception failure) {
            // The failure report holds the stage, the exception type name and the checks passed so
            // far. When the cause is a failed Expect, the failing check's name is the exception
            // message and is not written.
            Environment.ExitCode = 1; File.WriteAllText(Program.DetailCheck, JsonSerializer.Serialize(new { performed_by = "Codex", success = false, stage = Program.Stage, failure_type = failure.GetType().Name, completed_checks = checks }) + "\n");
        } finally { window.Close(); }

        // Throws on the first false condition, so later checks never run, and otherwise adds the
        // name to the list the reports write out.
        void Expect(bool passed, string name) { if (!passed) throw new InvalidOperationException(name); checks.Add(name); }
    }

    /// <summary>
    /// Checks identifier handling: cards parsed from JSON must use the physical id 55 in the detail
    /// URL and keep view item 101 in version bodies, and episode rows must point to their parent
    /// show.
    /// </summary>
    private async Task CheckDetailFollowup() {
        // images is declared outside try so the failure report can still include whatever image
        // diagnostics were gathered.
        var checks = new List<string>(); object? images = null;
        try { Program.Stage = "detail-physical-id-followup"; var handler = new DetailFixture();
            api = new HttpClient(handler) { BaseAddress = new Uri("https://fixture.invalid/") };
            registry.Add(new LibraryRow("fixture/view", "방영 · 시리즈", "tv", 7, null, "fixture"));
            var still = await StyleImage(440, 200, false); int fetches = 0;
            // Counts every poster fetch and returns the same landscape still for each one. The
            // count is written to the report.
            PosterImage.Fetch = (row, ct) => { fetches++; return Task.FromResult(still); };
            ShowConnected(); var content = BeginContent(); var imageSession = new ImageSession(api, api.BaseAddress!);
            const string parentJson = "{\"id\":55,\"view_item_id\":101,\"library_view_id\":7,\"title\":\"달의 기록\"}";
            using (var raw = JsonDocument.Parse(parentJson)) {
                var card = CatalogView.Parse(raw.RootElement, imageSession, content, false);
                await OpenDetails(card); await LoadDetailVersions(3001);
                // PhysicalDetailRoute and BodyScoped are flags the fixture sets from the requests
                // it saw during the open and the version load.
                Expect(handler.PhysicalDetailRoute && card.MetadataId == 55 && card.ItemId == 101 && handler.BodyScoped, "detail-URL-uses-physical-ID-and-version-body-keeps-View-item");
                const string episodeJson = "{\"item_type\":\"episode\",\"id\":999,\"show_id\":55,\"view_item_id\":101,\"library_view_id\":7}";
                using (var episode = JsonDocument.Parse(episodeJson)) {
                    // The episode JSON has its own id 999 and show_id 55, and parsing it must give
                    // MetadataId 55.
                    Expect(CatalogView.Parse(episode.RootElement, imageSession, content, true).MetadataId == 55, "home-episode-resolves-parent-show-ID");
                    EpisodeTile? tile = null;
                    // Polls up to 30 times at 50 ms each, about 1.5 seconds, until a laid-out tile
                    // holds an Image with a source, then stops early.
                    for (int attempt = 0; attempt < 30; attempt++) { await Task.Delay(50); root.UpdateLayout(); tile = DetailTree(detail).OfType<EpisodeTile>().FirstOrDefault(t => t.IsLoaded && t.ActualWidth > 0); if (tile is not null && DetailTree(tile).OfType<Image>().Any(i => i.Source is not null)) break; }
                    var image = tile is null ? null : DetailTree(tile).OfType<Image>().FirstOrDefault();
                    var poster = tile is null ? null : DetailTree(tile).OfType<PosterImage>().FirstOrDefault();
                    // The tile measurements are captured before the image check so a failing run
                    // still reports them.
                    images = new { fetches, source_present = image?.Source is not null, picture_width = image?.ActualWidth, picture_height = image?.ActualHeight, poster_loaded = poster?.IsLoaded, poster_width = poster?.ActualWidth, poster_height = poster?.ActualHeight, row_present = poster?.DataContext is CardRow, cache = PosterImage.CacheSize };
                    Expect(image?.Source is not null, "episode-still-image-loads-in-native-tile");
                    using (var render = JsonDocument.Parse(JsonSerializer.Serialize(detail.Evidence, new JsonSerializerOptions()))) {
                        // The hero title's x offset must lie between 24 and 100 inclusive.
                        double left = render.RootElement.GetProperty("title_x").GetDouble(); Expect(left >= 24 && left <= 100, "hero-title-stays-at-approved-left-inset");
                    }
                    await SaveDetailCapture(Program.DetailCheck + ".png");
                    File.WriteAllText(Program.DetailCheck, JsonSerializer.Serialize(new { performed_by = "Codex", success = true, checks, images, server_requests = 0, previous_12_checks_repeated = false, detail = detail.Evidence }) + "\n");
                }
            }
        } catch (Exception failure) { Environment.ExitCode = 1; File.WriteAllText(Program.DetailCheck, JsonSerializer.Serialize(new { performed_by = "Codex", success = false, stage = Program.Stage, failure_type = failure.GetType().Name, completed_checks = checks, images }) + "\n"); }
        finally { window.Close(); }

        void Expect(bool passed, string name) { if (!passed) throw new InvalidOperationException(name); checks.Add(name); }
    }

    /// <summary>
    /// Checks that the collection's size slider resizes cards without replacing their source,
    /// shares its value with the browse slider, and that back shows the body again.
    /// </summary>
    private async Task CheckDetailCollection() {
        // small and large are declared outside try, but only the success report writes them.
        var checks = new List<string>(); double small = 0, large = 0;
        // The stage is set only once, so any failure here is reported as collection-sizing.
        try { Program.Stage = "collection-sizing"; api = new HttpClient(new DetailFixture()) { BaseAddress = new Uri("https://fixture.invalid/") };
            ShowConnected(); var content = BeginContent(); var imageSession = new ImageSession(api, api.BaseAddress!);
            var row = new CardRow("합성 작품", "2026", "합성 작품", null, 7, 101, imageSession, content, null, 0, 0, "", "", "", 55);
            var cards = Enumerable.Range(0, 20).Select(i => row with { Title = "합성 작품 " + i }).ToArray();
            ShowCollection(new HomeRow("전체 보기", cards, false, "poster")); await Task.Delay(100); root.UpdateLayout();
            var source = collectionCards.ItemsSource;
            // An item container that has not been created gives a width of 0, which fails the
            // small > 0 check.
            collectionScale.Value = 0; await Task.Delay(100); root.UpdateLayout(); small = (collectionCards.ContainerFromIndex(0) as FrameworkElement)?.ActualWidth ?? 0;
            // 8 is the top of the 0 to 8 range, the nine steps named in the next check.
            collectionScale.Value = 8; await Task.Delay(100); root.UpdateLayout(); large = (collectionCards.ContainerFromIndex(0) as FrameworkElement)?.ActualWidth ?? 0;
            // Requires the same ItemsSource instance and all 20 items, so resizing cannot reorder
            // or reload the cards.
            Expect(small > 0 && large > small && source == collectionCards.ItemsSource && collectionCards.Items.Count == 20, "collection-nine-step-size-changes-without-replacing-order");
            // Setting only the collection slider must also move catalog.PosterScale to 8.
            Expect(collectionScale.Value == 8 && catalog.PosterScale.Value == 8, "collection-and-browse-share-poster-size");
            await CloseCollection(); Expect(!collectionOpen && body.Visibility == Visibility.Visible, "collection-back-restores-existing-body");
            File.WriteAllText(Program.DetailCheck, JsonSerializer.Serialize(new { performed_by = "Codex", success = true, checks, small_width = small, large_width = large, server_requests = 0, previous_checks_repeated = false }) + "\n");
        } catch (Exception failure) {
            Environment.ExitCode = 1; File.WriteAllText(Program.DetailCheck, JsonSerializer.Serialize(new { performed_by = "Codex", success = false, stage = Program.Stage, failure_type = failure.GetType().Name, completed_checks = checks }) + "\n");
        } finally { window.Close(); }

        void Expect(bool passed, string name) { if (!passed) throw new InvalidOperationException(name); checks.Add(name); }
    }

    /// Fixture-only activations: visible item, duplicate click, Direct decision and replay.
    private async Task CheckEpisodePlay() {
        // fixture and versions are declared outside try so finally can dispose them on every path.
        var checks = new List<string>(); VodFixture? fixture = null; HttpClient? versions = null;
        try { window.AppWindow.Hide(); Program.Stage = "episode-play-fixture";
            // The API client, the saved login and the device all point at the fixture origin with
            // fixture credentials, so playback decisions go to VodFixture.
            fixture = new VodFixture(Program.VodAsset); api = Client(fixture.Origin, "fixture-api-token");
            remembered = new SavedLogin(1, fixture.Origin.AbsoluteUri, "fixture-user", "fixture-device", "fixture-api-token"); device = "fixture-device";
            var handler = new EpisodeVersions(); versions = new HttpClient(handler) { BaseAddress = fixture.Origin };
            // Detail state is set by hand instead of through OpenDetails. The episode-versions
            // fixture becomes the detail client, and a new scope is created so closing the detail
            // can cancel it.
            detailClient = versions; detailScope = new(); detailOpen = true;
            var library = new LibraryRow("fixture", "합성 시리즈", "tv", 3, null, "fixture-source"); registry.Add(library); detailLibrary = library;
            // The document and card are built with view 3 and item 41 to match the library row
            // above, and metadata id 4.
            detailDocument = new(4, 41, "합성 시리즈", "시리즈", "", null, Array.Empty<SeasonRow>(), Array.Empty<MetadataSection>()); detailCard = new("합성 시리즈", "", "", null, 3, 41, new ImageSession(api, fixture.Origin), contentGeneration, null, 0, 0, "", "", "", 4);
            var episode = new EpisodeRow(5, "1화 · 합성 회차", "", "", detailCard); detailEpisodes.Add(episode);
            // The body is hidden and the detail layer shown by hand, matching what an open detail
            // would look like.
            detail.Set(detailDocument, detailCard, true); detail.SetEpisodes(new[] { episode }, false); body.Visibility = Visibility.Collapsed; detailLayer.Visibility = Visibility.Visible; root.UpdateLayout();
            // Silences playback during the check. The flag is cleared in finally on every path.
            VodTestSilent = true;
            Program.Stage = "episode-click-direct-and-duplicate";
            // The first activation waits in the fixture on Release. A second activation during
            // that time must return the very same Task, which the reference check and the single
            // request count prove.
            var first = PlayDetailEpisode(episode); await handler.Entered.Task; var duplicate = PlayDetailEpisode(episode);
            Expect(first == duplicate && handler.Requests == 1, "duplicate-episode-activation-shares-one-request");
            handler.Release.TrySetResult(); await Task.WhenAll(first, duplicate);
            // After release there must be one playback decision, a ready session, a visible
            // player, and the version target set to the episode, all without pressing Play.
            Expect(vodSession?.Ready is true && fixture.Decisions == 1 && vodLayer.Visibility == Visibility.Visible && versionTarget == episode.Id, "episode-activation-starts-native-playback-without-play-button");
            Program.Stage = "episode-click-replay";
            // The replay must reuse the versions already received: the version request count stays
            // 1 while the decision count rises to 2.
            await CloseVod(); await PlayDetailEpisode(episode);
            Expect(vodSession?.Ready is true && handler.Requests == 1 && fixture.Decisions == 2, "same-episode-replay-uses-selected-version-without-an-extra-step");
            await CloseVod();
            // Navigation cancellation prevents autoplay after the user leaves the detail for another page.
            Program.Stage = "episode-click-navigation-cancel"; versionTarget = null; versionsReceived = false; detail.SetVersions(Array.Empty<VersionRow>()); handler.Reset();
            // The detail is closed while the version request is held, and the fixture is released
            // only afterwards.
            var stale = PlayDetailEpisode(episode); await handler.Entered.Task; await CloseDetails(); handler.Release.TrySetResult(); await stale;
            // No session may exist and the decision count must stay 2, showing the released
            // request did not start playback.
            Expect(vodSession is null && fixture.Decisions == 2, "leaving-detail-prevents-late-episode-autoplay");
            // The report records the version and decision request counts, with server_requests
            // fixed at 0.
            File.WriteAllText(Program.EpisodePlayCheck, JsonSerializer.Serialize(new { performed_by = "Codex", success = true, checks, version_requests = handler.Requests, decision_requests = fixture.Decisions, server_requests = 0, scope = "new GridView ItemClick action, app-owned self-drive and synthetic native playback; no repeated VOD suites or physical-input claim" }) + "\n");
        } catch (Exception failure) {
            // Adds the playback session's failure, if any, so a playback error can be told apart
            // from a failed check.
            Environment.ExitCode = 1; File.WriteAllText(Program.EpisodePlayCheck, JsonSerializer.Serialize(new { performed_by = "Codex", success = false, stage = Program.Stage, completed_checks = checks, failure_type = failure.GetType().Name, session_failure = vodSession?.Failure }) + "\n");
        } finally { VodTestSilent = false; await CloseVod(false); versions?.Dispose(); if (fixture != null) await fixture.DisposeAsync(); windowCloseReady = true; window.Close(); }

        // Stops at the first failing condition by throwing its name, and otherwise records it for
        // the report.
        void Expect(bool passed, string name) { if (!passed) throw new InvalidOperationException(name); checks.Add(name); }
    }
}
