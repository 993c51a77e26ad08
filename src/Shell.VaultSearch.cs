/*
 * Runs the shell's vault search: after a short pause it asks every vault view for matching titles
 * and cast in parallel, merges duplicate actors and ranks both lists by match score. It also
 * handles keys, the mouse back button and window closing, picks one self-check mode at load, sorts
 * titles and jumps by initial letter, and loads posters. Shared fields such as contentScope,
 * contentGeneration, vaultQuery and jumpGeneration tie each piece of async work to the content
 * that started it, so results that arrive after navigation, a newer request or shutdown are
 * dropped.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.Threading;
using Windows.Graphics;
using Microsoft.UI;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Dispatching;
using Windows.System;

namespace Norrevel.Windows.Dev;

internal sealed partial class Shell {
    async Task SearchVault() {
        // Cancelling the previous query first makes its pending delay or requests end in
        // OperationCanceledException, so an older search never paints over a newer one.
        vaultQuery?.Cancel();
        var query = catalog.VaultSearch.Text.Trim();
        if (catalog.VaultSearch.Text.Length != 0) CloseVaultFavorites();
        catalog.UpdateVaultResumeVisibility();
        var main = api;
        // A missing client, a hidden search box or a query that normalizes to nothing ends the
        // search, and results are cleared only when favorites are not showing, so an open
        // favorites list stays on screen.
        if (main is null || !catalog.VaultSearchVisible || KoreanSearch.Normalize(query).Length == 0) {
            if (!catalog.VaultFavoritesOpen) catalog.ClearVaultResults();
            return;
        }
        // Linking to contentScope lets window close or a content reset cancel this search too, and
        // `using` disposes the source when the method returns.
        using var request = CancellationTokenSource.CreateLinkedTokenSource(contentScope!.Token);
        vaultQuery = request;
        var cancellation = request.Token;
        // The generation captured here is stamped on every card built from these replies.
        var generation = contentGeneration;
        PerfTrace.Begin("보관함 검색");
        try {
            // The 300 ms delay debounces typing: each keystroke cancels the prior wait, so only
            // the last query reaches the servers.
            await Task.Delay(300, cancellation);
            // Each view fetches titles and cast at the same time, and a Forbidden status from
            // either call drops both lists for that view, so a view without access adds nothing
            // instead of half a result.
            var replies = await Task.WhenAll(VaultViews().Select(async row => {
                var escaped = Uri.EscapeDataString(query);
                var titles = ReadVault(main, row, $"auth/norrevel/initial-search?view={row.Id}&kind={row.Kind}&q={escaped}", (item, images) => VaultCard(item, images, row, generation), cancellation);
                var actors = ReadVaultActors(main, row, escaped, 20, generation, cancellation);
                await Task.WhenAll(titles, actors);
                var (cards, titleStatus) = await titles;
                var (people, peopleStatus) = await actors;
                return titleStatus == HttpStatusCode.Forbidden || peopleStatus == HttpStatusCode.Forbidden
                    ? (Array.Empty<(CardRow Card, string Date, string English)>(), Array.Empty<VaultActor>())
                    : (cards, people);
            }));
            // State is checked again after the awaits, because the search may have been cancelled,
            // hidden or lost spoiler access while requests were running.
            if (cancellation.IsCancellationRequested || !catalog.VaultSearchVisible || !SpoilerAccess.IsOpen) return;
            // Actors are grouped by the first view's source id plus key, so one person reported by
            // several views of a source becomes one row; for example counts 3 and 5 merge to 8,
            // with both views kept and the first portrait that has a poster. Rows are ranked by
            // the score of the name, then of the alt name (3 when neither matches), then by count
            // descending.
            var actorRows = replies
                .SelectMany(reply => reply.Item2)
                .GroupBy(actor => (actor.Views[0].SourceId, actor.Key))
                .Select(group => {
                    var first = group.First();
                    return first with {
                        Portrait = group.FirstOrDefault(actor => actor.Portrait.Poster is not null)?.Portrait ?? first.Portrait,
                        Count = group.Sum(actor => actor.Count),
                        Views = [.. group.SelectMany(actor => actor.Views)]
                    };
                })
                .OrderBy(actor => KoreanSearch.Score(actor.Name, query) ?? KoreanSearch.Score(actor.Alt, query) ?? 3)
                .ThenByDescending(actor => actor.Count)
                .ToArray();
            // Cards are not deduplicated; they rank by the score of the title, then of the
            // original title, and ties go to the later date by ordinal comparison, where an empty
            // date sorts last.
            var cards = replies
                .SelectMany(reply => reply.Item1)
                .OrderBy(work => KoreanSearch.Score(work.Card.Title, query) ?? KoreanSearch.Score(work.English, query) ?? 3)
                .ThenByDescending(work => work.Date, StringComparer.Ordinal)
                .Select(work => work.Card)
                .ToArray();
            catalog.ShowVaultResults(cards, actorRows, OpenVaultSearchActor);
            PerfTrace.Shown("보관함 검색 결과");
        } catch (OperationCanceledException) {
        } finally {
            // The field is cleared only if no newer search has replaced it, so the newer search
            // can still be cancelled.
            if (ReferenceEquals(vaultQuery, request)) vaultQuery = null;
        }
    }

    /// <summary>
    /// Requests are throttled by the semaphore from SearchSlots, and every failure is turned into a
    /// status code: a null client gives Forbidden, HttpRequestException gives its own code or 503,
    /// IOException gives 503, malformed JSON or a root that is not an array gives 502, and a
    /// cancellation the caller did not ask for gives 408. Cancellation by the caller still
    /// propagates.
    /// </summary>
    async Task<(T[] Cards, HttpStatusCode Status)> ReadVault<T>(HttpClient main, LibraryRow row, string path, Func<JsonElement, ImageSession, T> parse, CancellationToken cancellation) {
        var slot = SearchSlots(main, row);
        // The wait sits outside the try, so the Release in finally runs only after a slot was
        // really taken.
        await slot.WaitAsync(cancellation);
        try {
            var client = SpoilerAccess.For(row);
            if (client is null) return ([], HttpStatusCode.Forbidden);
            // ResponseHeadersRead lets the body stream straight into the JSON parser instead of
            // being buffered first.
            using var response = await client.GetAsync(path, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false);
            // A null parser means the caller wants only the status code.
            if (!response.IsSuccessStatusCode || parse is null) return ([], response.StatusCode);
            await using var body = await response.Content.ReadAsStreamAsync(cancellation).ConfigureAwait(false);
            using var document = await JsonDocument.ParseAsync(body, default, cancellation).ConfigureAwait(false);
            // One ImageSession per response is shared by every item parsed from it.
            var images = new ImageSession(client, client.BaseAddress!);
            // The results are built into an array before the document is disposed, because
            // JsonElement values cannot be read after their document is disposed.
            return ([.. document.RootElement.EnumerateArray().Select(item => parse(item, images))], response.StatusCode);
        } catch (HttpRequestException error) {
            return ([], error.StatusCode ?? HttpStatusCode.ServiceUnavailable);
        } catch (IOException) {
            return ([], HttpStatusCode.ServiceUnavailable);
        } catch (JsonException) {
            return ([], HttpStatusCode.BadGateway);
        } catch (InvalidOperationException) {
            return ([], HttpStatusCode.BadGateway);
        } catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) {
            return ([], HttpStatusCode.RequestTimeout);
        } finally {
            slot.Release();
        }
    }

    /// <summary>
    /// The query arrives already escaped by the caller. Items that are not of kind "cast" or lack a
    /// key or name parse to null and are filtered out; count defaults to 0, and the portrait is a
    /// card whose title is the person's name, tied to this view.
    /// </summary>
    async Task<(VaultActor[] Actors, HttpStatusCode Status)> ReadVaultActors(HttpClient main, LibraryRow row, string query, int limit, long generation, CancellationToken cancellation) {
        var (items, status) = await ReadVault(main, row, $"auth/norrevel/people/search?view={row.Id}&q={query}&limit={limit}", (item, images) => {
            if (CatalogRules.String(item, "kind") != "cast" || CatalogRules.String(item, "key") is not { Length: > 0 } key || CatalogRules.String(item, "name") is not { Length: > 0 } name) return null;
            var alt = CatalogRules.String(item, "alt") ?? "";
            var thumbnail = CatalogRules.String(item, "thumb");
            var photo = PersonPhotos.Path(images.Origin, thumbnail, vault: true);
            var portrait = new CardRow(name, "", name, photo, row.Id, 0, images, generation, null, 0, 0, "", "", "");
            return new VaultActor(key, name, alt, portrait, CatalogRules.Number(item, "count") ?? 0, [row], thumbnail);
        }, cancellation);
        return ([.. items.Where(actor => actor is not null).Select(actor => actor!)], status);
    }

    /// <summary>
    /// The date prefers released_at and otherwise formats year as four digits (for example 987
    /// becomes "0987"); if both are absent it is empty. Spoiler views replace the year through
    /// VaultCaption.
    /// </summary>
    internal static (CardRow Card, string Date, string English) VaultCard(JsonElement item, ImageSession images, LibraryRow row, long generation) {
        var card = CatalogView.Parse(item, images, generation, false);
        card = card with { ViewId = row.Id, Year = row.Spoiler ? row.VaultCaption(card.Year) : card.Year };
        var date = CatalogRules.String(item, "released_at") ?? CatalogRules.Number(item, "year")?.ToString("D4") ?? "";
        var original = CatalogRules.String(item, "original_title") ?? "";
        return (card, date, original);
    }

    void OnCatalogScrolled(double offset) {
            // Header scrolling follows the catalog only on the "홈" tab when no detail page is
            // open.
            if (tab == "홈" && !detailOpen) HeaderScroll(offset);
        }

        async void OnLoginClick(object? _, RoutedEventArgs e) => await Login();
        /// <summary>
        /// Enter is marked handled before awaiting login, so the key is not processed again further
        /// up.
        /// </summary>
        async void OnLoginKeyDown(object _, KeyRoutedEventArgs e) { if (e.Key == VirtualKey.Enter) { e.Handled = true; await Login(); } }
        void OnWindowClosed(object _, WindowEventArgs e) {
            // Setting closed first makes LoadPoster refuse new work while teardown runs.
            closed = true;
            WindowExitTrace?.Invoke("closed");
            SaveWindowPlacement();
            try {
                DismissLive();
                music?.Shutdown();
                DismissContentPages();
                searchDelay?.Stop();
                ResetCaches();
                epoch++;
                // contentScope is cancelled before the HTTP clients are disposed, so in-flight
                // requests see cancellation first; any exception during teardown is swallowed and
                // Exit in finally always runs.
                contentScope!.Cancel();
                contentScope.Dispose();
                foreach (var client in contentClients) client.Dispose();
                viewClient?.Dispose();
                PosterImage.Fetch = null;
                scope.Cancel();
                scope.Dispose();
                api?.Dispose();
            } catch {
            } finally {
                Application.Current.Exit();
            }
        }
        async void OnRootLoaded(object? _, RoutedEventArgs e) {
            // Only the first Program flag that is set is handled, so the order of this chain
            // decides which mode wins when several are set; with no flag set, login is restored.
            if (Program.ReviewCheck != null) {
                if (Program.Review2) await CheckReview2(); else await CheckReview1();
            } else if (Program.RedesignPerformance != null) await CheckRedesignPerformance();
            else if (Program.Redesign != null) await RedesignPreview();
            else if (Program.SubtitleCheck != null) await CheckSubtitles();
            else if (Program.WindowExitCheck != null) await CheckWindowExit();
            else if (Program.LiveDisplayCheck != null) await CheckLiveDisplay();
            else if (Program.LivePlaybackCheck != null) await CheckLivePlayback();
            else if (Program.LivePlaybackActual != null) await CheckLivePlaybackActual();
            else if (Program.EpisodePlayCheck != null) await CheckEpisodePlay();
            else if (Program.VodLiveCheck != null) await CheckVodLive();
            else if (Program.VodCheck != null) { if (Program.VodScopeOnly) await CheckVodScope(); else if (Program.VodFollowupOnly) await CheckVodFollowup(); else await CheckVod(); }
            else if (Program.DetailCheck != null) { if (Program.DetailCollectionOnly) await CheckDetailCollection(); else if (Program.DetailFollowupOnly) await CheckDetailFollowup(); else await CheckDetails(); }
            else if (Program.DetailLiveCheck != null) await CheckDetailLive();
            else if (Program.StyleCheck != null) await CheckHomeStyle();
            else if (Program.LiveCheck != null) await CheckApprovedLive();
            else if (Program.HomeCheck != null) await CheckApprovedHome();
            else if (Program.SearchCheck != null) await CheckInitialSearch();
            else if (Program.PosterCheck != null) await CheckPosters();
            else if (Program.SurfaceCheck != null) await CheckSurface();
            else if (Program.NavigationCheck != null) await CheckNavigation();
            else if (Program.Diagnostic != null) {
                // The diagnostic mode writes a single JSON line with a trailing newline and closes
                // the window.
                File.WriteAllText(Program.Diagnostic,
                    JsonSerializer.Serialize(new { performed_by = "Codex", success = true, stage = "native-login-loaded", xaml_root = root.XamlRoot != null, server_requests = 0, render_capture_repeated = false }) + "\n");
                window.Close();
            } else if (Program.Capture != null) {
                await Capture(Program.Capture);
            } else {
                await RestoreLogin();
                // Records how many navigation tabs use system focus visuals at startup.
                ReviewTrace.Write("startup-focus", new { nav_visuals = tabs.Values.Count(x => x.UseSystemFocusVisuals) });
                if (Program.OpenLiveOnLaunch && api is not null) await Navigate("Live TV");
            }
        }
        Task OnViewSelected(LibraryRow row) => Browse(row);
        async void OnRetryLoginClick(object? _, RoutedEventArgs e) => await RestoreLogin();
        void OnSearchTextChanged(object _, TextChangedEventArgs e) => ScheduleSearch();
        async void OnSearchClick(object? _, RoutedEventArgs e) => await SearchAll();
        async void OnSearchKeyDown(object _, KeyRoutedEventArgs e) { if (e.Key == VirtualKey.Enter) { e.Handled = true; await SearchAndFocusResult(); } }
        async void OnHomeClick(object? _, RoutedEventArgs e) => await Navigate("홈");
        async void OnRootPreviewKeyDown(object _, KeyRoutedEventArgs e) {
            // Any key press turns on focus visuals for the tabs before the player sees the key.
            foreach (var item in tabs.Values) item.UseSystemFocusVisuals = true;
            await HandlePlayerInput(e);
        }
        async void OnRootPointerPressed(object _, PointerRoutedEventArgs e) {
            // XButton1 is the mouse back button; it is marked handled and runs back navigation.
            if (e.GetCurrentPoint(root).Properties.IsXButton1Pressed) {
                e.Handled = true;
                await GoBackAsync();
            }
        }

        async void OnRootKeyDown(object _, KeyRoutedEventArgs e) {
            // Precedence matters: Escape in live full screen only leaves full screen; during a
            // live session every key stops here and Escape stops playback.
            if (liveOpen && e.Key == VirtualKey.Escape && window.AppWindow.Presenter.Kind == AppWindowPresenterKind.FullScreen) {
                e.Handled = true;
                ToggleLiveFull();
                return;
            }
            if (liveSession is not null) {
                if (e.Key == VirtualKey.Escape) {
                    e.Handled = true;
                    if (window.AppWindow.Presenter.Kind == AppWindowPresenterKind.FullScreen) {
                        ToggleLiveFull();
                        return;
                    }
                    liveChoice++;
                    await StopLive(true);
                }
                return;
            }
            if (vodSession is not null) {
                if (e.Key == VirtualKey.Escape) {
                    e.Handled = true;
                    if (window.AppWindow.Presenter.Kind == AppWindowPresenterKind.FullScreen) {
                        ToggleVodFull();
                        return;
                    }
                    await CloseVod(true);
                } else if (!e.Handled && e.OriginalSource is not Control && e.Key == VirtualKey.Space) {
                    e.Handled = true;
                    vodSession.TogglePause();
                }
                return;
            }
            if (e.Key != VirtualKey.Escape) return;
            // Without playback, Escape closes details, then a collection, then tries music back
            // navigation, and finally moves focus to the tab or home button.
            if (detailOpen) { e.Handled = true; await CloseDetails(); }
            else if (collectionOpen) { e.Handled = true; await CloseCollection(); }
            else if (MusicBack()) e.Handled = true;
            else if (api is not null) {
                (tab == "홈" ? tabs["홈"] : homeButton).Focus(FocusState.Programmatic);
                e.Handled = true;
            }
        }

        async void OnGenreClick(object? _, RoutedEventArgs e) => await GenreMenu();
        async void OnRegionClick(object? _, RoutedEventArgs e) => await RegionMenu();

        async void OnSortChanged(object? _, SelectionChangedEventArgs e) {
            // changingSort stops the programmatic index change in JumpToInitial from starting a
            // browse.
            if (changingSort || selectedView is null) return;
            // Index 1 is title order, index 2 is latest_episode for tv views and added for others,
            // and any other index means added; title order is sorted locally, the others reload
            // the view.
            currentSort = catalog.Sort.SelectedIndex switch { 1 => "title", 2 => selectedView.Kind == "tv" ? "latest_episode" : "added", _ => "added" };
            if (currentSort == "title") { SaveChoice(); OrderTitles(); }
            else await Browse(selectedView, true);
        }

        async Task JumpToInitial(string initial) {
            if (selectedView is null) return;
            // The jump and content generations are compared after the await, so a failure message
            // appears only if no newer jump or content change came in between.
            var jump = ++jumpGeneration;
            var content = contentGeneration;
            var cancellation = contentScope!.Token;
            currentSort = "title";
            // The flag brackets the index change so OnSortChanged ignores it.
            changingSort = true;
            catalog.Sort.SelectedIndex = 1;
            changingSort = false;
            SaveChoice();
            OrderTitles();
            // The target is the first row, in title order, whose initial matches.
            if (visibleRows.FirstOrDefault(x => CatalogRules.Initial(x.Title) == initial) is not { } target) {
                subtitle.Text = $"{visibleRows.Count}작품 · {initial}로 시작하는 작품이 없습니다.";
                return;
            }
            var found = await catalog.JumpToAsync(target, cancellation);
            if (jump == jumpGeneration && content == contentGeneration && !found)
                subtitle.Text = "초성 위치로 이동하지 못했습니다. 다시 선택해 주세요.";
        }

        /// <summary>
        /// Any activation except deactivation may refresh a stale spoiler list.
        /// </summary>
        void OnWindowActivated(object? _, WindowActivatedEventArgs e) { if (e.WindowActivationState != WindowActivationState.Deactivated) RefreshSpoilerIfStale(); }
        /// <summary>
        /// The refresh is queued on the window's dispatcher, so it runs on the UI thread whatever
        /// thread raised the event.
        /// </summary>
        void OnSpoilerListChanged(long viewId, Uri _) => window.DispatcherQueue.TryEnqueue(() => RefreshSpoilerListQuietly(viewId));
        async Task<byte[]?> LoadPoster(CardRow row, int pixels, bool landscape, CancellationToken cancellation) {
            // Non-live rows whose image session is not the active browse session are stale and get
            // no poster.
            if (closed || (!Live(row) && row.Images != activeBrowseImages)) return null;
            // A restored list can request artwork before its configuration task has returned.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, contentScope!.Token);
            // Live rows bring their own client, while browse rows wait for the browse client; both
            // waits end on either cancellation.
            var posterClient = Live(row) ? row.Images.Client : browseSource is null ? null : await browseSource.Task.WaitAsync(linked.Token);
            // Posters are fetched only when the client's base address has the same origin as the
            // row's images.
            if (posterClient?.BaseAddress is null ||
                !CatalogRules.SameOrigin(posterClient.BaseAddress, row.Images.Origin)) return null;
            return await posters.Get(posterClient, row.Images.Origin, row.ViewId, row.CurrentPoster, linked.Token, pixels, landscape);
        }

        async void OnCardClick(object _, ItemClickEventArgs e) { if (e.ClickedItem is CardRow row) await OpenDetails(row); }

    /// <summary>
    /// For example [5, 10] becomes ("5초", 5) and ("10초", 10).
    /// </summary>
    internal static (string Label, int Value)[] SecondChoices(int[] values) => [.. values.Select(x => ($"{x}초", x))];
    internal static PasswordBox PinBox(string hint) => new() { MaxLength = 4, PlaceholderText = hint, Width = 220, InputScope = new() { Names = { new(Microsoft.UI.Xaml.Input.InputScopeNameValue.NumericPin) } } };
    /// <summary>
    /// Exactly four ASCII digits: "0420" passes, while "12a4" and digits from other scripts fail.
    /// </summary>
    internal static bool IsPin(string pin) => pin.Length == 4 && pin.All(char.IsAsciiDigit);

    /// <summary>
    /// The source id comes from a non-spoiler registry view with the same id whose origin matches
    /// the card's image origin (the api base for views without a peer, SourceAccess.Origin
    /// otherwise). If none matches, view id 0 falls back to the first view without a peer, and
    /// every other case gives "".
    /// </summary>
    string Source(CardRow c) => registry.FirstOrDefault(v => !v.Spoiler && v.Id == c.ViewId && (!v.Peer.HasValue ? api!.BaseAddress : SourceAccess.Origin(v)) == c.Images.Origin)?.SourceId ?? (c.ViewId == 0 ? registry.FirstOrDefault(v => !v.Peer.HasValue)?.SourceId ?? "" : "");

    async Task CleanupBeforeExit() {
        // Live and VOD playback stop at the same time, and only then does the optional exit-check
        // hook run.
        await Task.WhenAll(StopLive(false), CloseVod(false));
        if (WindowExitCheckWork is { } explicitWork) await explicitWork();
    }

    /// <summary>
    /// A failed check throws InvalidDataException carrying its name, so the report lists only the
    /// checks that passed before the first failure.
    /// </summary>
    static void Check(bool ok, string name, ref le report) {
        if (!ok) throw new InvalidDataException(name);
        report.checks.Add(name);
    }
}
