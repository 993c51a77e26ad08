/*
 * Window check modes of Main: each drives the window's own flow (sign-in
 * restore, tabs, detail page, players) against a fixture or the saved account and writes one JSON
 * result line to its mode's path, as the neighbouring checks of the same family do. WindowCheck
 * holds the shared frame: passed checks collect in order, a failure records Program.Stage, the
 * passed checks and the exception type with exit code 1, and the window closes afterwards.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.UI.Xaml;
using WinRT.Interop;

namespace Norrevel.Windows.Dev;

internal sealed partial class Shell
{
    [DllImport("user32.dll")]
    static extern bool PostMessage(nint hWnd, uint message, nint wParam, nint lParam);

    async Task WindowCheck(string path, Func<List<string>, Task<object>> work, Func<Task>? cleanup = null)
    {
        var checks = new List<string>();
        try
        {
            var facts = await work(checks);
            File.WriteAllText(path, JsonSerializer.Serialize(new { performed_by = "Codex", success = true, checks, facts }) + "\n");
        }
        catch (Exception error)
        {
            Environment.ExitCode = 1;
            File.WriteAllText(path, JsonSerializer.Serialize(new { performed_by = "Codex", success = false, stage = Program.Stage, completed_checks = checks, failure_type = error.GetType().Name }) + "\n");
        }
        finally
        {
            if (cleanup is not null) await cleanup();
            windowCloseReady = true;
            window.Close();
        }
    }

    /// <summary>
    /// Stage "3" of the redesign scenes builds the fixture home, requires a date-only episode title
    /// to become "1화" (else "B1") and opens the details page. The hold variant leaves the window
    /// open for review after a passing run.
    /// </summary>
    async Task CheckReview1()
    {
        try
        {
            await RedesignScene("3");
            await Task.Delay(400);
            root.UpdateLayout();
            if (detail.Document is null) throw new InvalidDataException("detail-scene");
            File.WriteAllText(Program.ReviewCheck, JsonSerializer.Serialize(new
            {
                success = true, performed_by = "Codex", date_only_episode_title = true, detail = detail.Evidence,
                window_width = root.ActualWidth, window_height = root.ActualHeight
            }));
            if (Program.ReviewHold) return;
        }
        catch (Exception cause)
        {
            Environment.ExitCode = 1;
            File.WriteAllText(Program.ReviewCheck, JsonSerializer.Serialize(new { success = false, type = cause.GetType().Name, reason = cause.Message }));
        }
        window.Close();
    }

    /// <summary>
    /// Starts live ("live" mode) or VOD playback (every other mode) on a fixture, then sends the
    /// window a native WM_CLOSE. ExitRun writes every exit stage to the result; its Cleanup runs as
    /// the exit hook and, by mode, faults, stalls the cleanup or blocks the UI thread.
    /// </summary>
    async Task CheckWindowExit()
    {
        var run = new ExitRun(this, Program.WindowExitMode);
        try
        {
            WindowExitTrace = run.Mark;
            WindowExitCheckWork = run.Cleanup;
            device = "fixture-device";
            Program.Stage = "window-exit-playback";
            if (Program.WindowExitMode == "live")
            {
                run.LiveFixture = new(Program.WindowExitAsset);
                api = Client(run.LiveFixture.Origin, "fixture-live-token");
                liveAllowed = true; isAdmin = true; tab = "Live TV"; LiveTestSilent = true;
                await LoadLivePage(contentGeneration);
                await StartLiveChannel(liveChannels[0]);
                run.Live = liveSession ?? throw new InvalidDataException();
                await Until(() => run.LiveTicketed() && run.LiveReady());
            }
            else
            {
                run.VodFixture = new(Program.WindowExitAsset);
                var journal = Path.Combine(Path.GetDirectoryName(Program.WindowExitCheck)!, "window-exit-" + Guid.NewGuid().ToString("N"));
                run.Journal = new(journal);
                run.ProgressScope = new("window-exit", "home", "source");
                run.Vod = vodSession = new VodSession(Client(run.VodFixture.Origin, "fixture-api-token"), vod, device, 7, 3, 41, 5,
                    run.ProgressScope, run.Open, true, true, null, journal);
                vodLayer.Visibility = Visibility.Visible;
                body.Visibility = Visibility.Collapsed;
                await run.Vod.Start();
                await Until(run.VodDecided);
            }
            run.Mark("playing");
            Program.Stage = "window-exit-close";
            PostMessage(WindowNative.GetWindowHandle(window), 0x0010, 0, 0);
        }
        catch (Exception error)
        {
            // A failed setup is no exit result: the failure record replaces the marks.
            WindowExitTrace = null;
            WindowExitCheckWork = null;
            Program.Failed(error);
            await run.Cleanup();
            windowCloseReady = true;
            window.Close();
        }
    }

    /// <summary>
    /// With the saved account: KBS1 starts from the live page, then a switch to SBS must end the
    /// first player.
    /// </summary>
    Task CheckLivePlaybackActual() => WindowCheck(Program.LivePlaybackActual, async checks =>
    {
        Program.Stage = "live-actual-restore";
        await RestoreLogin();
        if (api is null || !liveAllowed) throw new UnauthorizedAccessException();
        await Navigate("Live TV");
        Program.Stage = "live-actual-kbs1";
        await StartLiveChannel(liveChannels.First(Kbs1_channel));
        var first = liveSession ?? throw new InvalidDataException();
        await WaitFor(() => first.Ready && first.ControlConnections > 0, 55000);
        Check(checks, first.Native is not null, "real-channel-starts-native-playback");
        Program.Stage = "live-actual-switch";
        await StartLiveChannel(liveChannels.First(Sbs_channel));
        var second = liveSession ?? throw new InvalidDataException();
        await WaitFor(() => second.Ready && second.ControlConnections > 0, 55000);
        Check(checks, first.Ended && second != first, "channel-switch-ends-old-player");
        await Task.Delay(2000);
        return new
        {
            first_channel = first.ChannelId, second_channel = second.ChannelId, display = second.DisplayFacts(),
            native_loads = second.Loads, media_requests = second.RelayRequests, media_bytes = second.RelayBytes
        };
    }, () => StopLive(false, "stopped"));

    /// <summary>
    /// Restores the saved login as a normal start does and opens the first home card that has a
    /// detail page.
    /// </summary>
    async Task OpenRealDetail()
    {
        Program.Stage = "real-restore";
        await RestoreLogin();
        if (api is null) throw new UnauthorizedAccessException();
        var card = catalog.HomeSurface.Rows.SelectMany(Home_items).FirstOrDefault(x => x.ViewId > 0 && x.MetadataId > 0)
            ?? throw new InvalidDataException("real-home-card");
        Program.Stage = "real-detail";
        await OpenDetails(card);
        if (detail.Document is null) throw new InvalidDataException("real-detail");
    }

    async Task<VodSession> PlayRealDetail()
    {
        await OpenRealDetail();
        Program.Stage = "real-vod-start";
        await DefaultDetailPlay();
        var active = vodSession ?? throw new InvalidDataException("real-vod-start");
        await Until(() => active.Ready, 30000);
        return active;
    }

    Task CheckVodLive() => WindowCheck(Program.VodLiveCheck, async checks =>
    {
        var active = await PlayRealDetail();
        Program.Stage = "real-vod-output";
        await WaitOutput(active);
        var start = active.Position;
        await Task.Delay(2000);
        Check(checks, active.Ready && active.Position > start, "real-title-plays-in-native-player");
        Program.Stage = "real-vod-stop";
        await CloseVod(true);
        Check(checks, active.Ended && vodSession is null, "closing-player-ends-engine");
        return new { native_loads = active.Loads, duration = Math.Round(active.Duration), progress_held = active.ProgressHeld };
    }, () => CloseVod(false));

    Task CheckDetailLive() => WindowCheck(Program.DetailLiveCheck, async checks =>
    {
        await OpenRealDetail();
        await Task.Delay(500);
        root.UpdateLayout();
        Check(checks, detailOpen && body.Visibility == Visibility.Collapsed, "real-card-opens-detail-page");
        var facts = new { seasons = detailSeasons.Length, episodes = detail.Episodes.Items.Count, versions = detail.Versions.Items.Count };
        Program.Stage = "real-detail-back";
        await GoBackAsync();
        Check(checks, !detailOpen && body.Visibility == Visibility.Visible, "back-returns-to-home");
        return facts;
    });

    /// <summary>
    /// A VOD session on the fixture must send every request inside its part, view and item scope,
    /// with the API token kept away from media.
    /// </summary>
    async Task CheckVodScope()
    {
        VodFixture? fixture = null;
        VodSession? active = null;
        await WindowCheck(Program.VodCheck, async checks =>
        {
            window.AppWindow.Hide();
            Program.Stage = "vod-scope-start";
            fixture = new(Program.VodAsset);
            var journal = Path.Combine(Path.GetDirectoryName(Program.VodCheck)!, "vod-scope-" + Guid.NewGuid().ToString("N"));
            active = vodSession = new VodSession(Client(fixture.Origin, "fixture-api-token"), vod, "fixture-device", 7, 3, 41, 5,
                new("scope", "home", "source"), () => true, true, true, null, journal);
            vodLayer.Visibility = Visibility.Visible;
            body.Visibility = Visibility.Collapsed;
            await active.Start();
            await UntilSeconds(() => fixture.ProgressStates.Count > 0, 15);
            Program.Stage = "vod-scope-stop";
            await active.End("stopped");
            Check(checks, fixture.Decisions == 1 && fixture.MediaRequests > 0, "decision-and-media-go-through-the-session");
            Check(checks, !fixture.ScopeBad && !fixture.CredentialLeak, "requests-keep-part-view-item-scope-and-no-token-at-media");
            return new { decisions = fixture.Decisions, media_requests = fixture.MediaRequests, api_requests = fixture.ApiRequests, progress_reports = fixture.ProgressStates.Count };
        }, async () =>
        {
            if (active is not null) await active.End("stopped");
            vodSession = null;
            if (fixture is not null) await fixture.DisposeAsync();
        });
    }

    /// <summary>
    /// Fills the home surface with a continue, a ranking and a wide row whose artwork comes from
    /// FakeArtwork; the layout variant stops after the rows and their measurements.
    /// </summary>
    Task CheckSurface() => WindowCheck(Program.SurfaceCheck, async checks =>
    {
        Program.Stage = "surface-home-rows";
        ShowConnected(); ApplyPageLayout("홈"); SelectTopTab("홈"); BeginContent();
        using var http = new HttpClient();
        var images = new ImageSession(http, new Uri("https://fixture.invalid/"));
        var art = new FakeArtwork(await StyleImage(168, 252, true), await StyleImage(320, 180, false));
        PosterImage.Fetch = art.Fetch;
        var cards = Enumerable.Range(0, 10).Select(i => Hangul(images, i) with { Poster = "/poster", Landscape = "/backdrop" }).ToArray();
        catalog.Home([new("이어보기", cards[..3], false, "continue"), new("인기 TOP 10", cards.Select((card, i) => Ranked(card, i + 1)).ToArray(), false, "ranking"),
            new("최근 추가된 회차", cards[..2], false, "wide")]);
        await Task.Delay(650);
        root.UpdateLayout();
        Check(checks, catalog.HomeSurface.Rows.Select(Home_kind).SequenceEqual(["continue", "ranking", "wide"]) && catalog.HomeSurface.Rows.Sum(Home_count) == 15,
            "home-surface-keeps-row-order-and-cards");
        // Each kind's realized tiles: count, frame size and whether the poster artwork is bound
        // (wide tiles show the still).
        using var tileJson = JsonDocument.Parse(JsonSerializer.Serialize(catalog.HomeSurface.TileStyleEvidence));
        var passed = new SurfaceChecks { checks = checks };
        var tiles = new SurfaceTiles { all = tileJson.RootElement.EnumerateArray().ToArray() };
        CheckCardKind("continue", 3, 168, 252, true, ref passed, ref tiles);
        CheckCardKind("poster", 10, 132, 198, true, ref passed, ref tiles);
        CheckCardKind("wide", 2, 280, 158, false, ref passed, ref tiles);
        var layout = catalog.HomeSurface.LayoutEvidence;
        if (Program.SurfaceLayoutOnly) return new { layout };
        Program.Stage = "surface-artwork";
        await WaitFor(() => art.Fetches > 0);
        return new { layout, tiles = catalog.HomeSurface.TileStyleEvidence, image_fetches = art.Fetches };
    });

    /// <summary>
    /// Against DetailFixture: the search and account tabs switch the page, a focused grid card
    /// opens its detail page, and back closes it again and returns focus to that card.
    /// </summary>
    Task CheckNavigation() => WindowCheck(Program.NavigationCheck, async checks =>
    {
        Program.Stage = "navigation-tabs";
        api = new HttpClient(new DetailFixture()) { BaseAddress = new Uri("https://fixture.invalid/") };
        device = "fixture-device";
        registry.Add(new LibraryRow("fixture/view", "방영 · 시리즈", "tv", 7, null, "fixture"));
        ShowConnected();
        await Navigate("검색");
        Check(checks, tab == "검색" && searchPanel.Visibility == Visibility.Visible, "search-tab-shows-search-box");
        await Navigate("나");
        Check(checks, tab == "나" && searchPanel.Visibility == Visibility.Collapsed, "account-tab-hides-search-box");
        Program.Stage = "navigation-detail-back";
        // The card is focused in the series grid, so Back has a card to return focus to.
        tab = "시리즈"; ApplyPageLayout(tab); BeginContent();
        var card = new CardRow("달의 기록", "2026", "달의 기록", "/poster", 7, 101, new ImageSession(api, api.BaseAddress!), contentGeneration, "/backdrop", 0, 0, "", "", "", 55);
        catalog.Browse([card], true); selectedView = registry[0];
        var focus = new NavigationChecks { checks = checks };
        Check(await catalog.JumpToAsync(card, contentScope.Token) && CardHasFocus(card, ref focus), "card-holds-focus-before-detail", ref focus);
        await OpenDetails(card);
        Check(checks, detailOpen && detail.Document?.Title == "달의 기록", "card-opens-detail-page");
        await GoBackAsync();
        Check(checks, !detailOpen && detailLayer.Visibility == Visibility.Collapsed, "back-closes-detail-page");
        Check(CardHasFocus(card, ref focus), "back-returns-focus-to-card", ref focus);
        return new { tabs = navigation.Children.OfType<Microsoft.UI.Xaml.Controls.Button>().Where(Button_visible).Select(Button_label).ToArray() };
    });

    /// <summary>
    /// Saves the window as rendered to path; a failure goes to path + ".failure.json" through
    /// Program.Failed.
    /// </summary>
    async Task Capture(string path)
    {
        try
        {
            root.UpdateLayout();
            await SaveRootPng(path);
        }
        catch (Exception error) { Program.Failed(error); }
        windowCloseReady = true;
        window.Close();
    }

    /// <summary>
    /// With the saved account: the first home card plays, and its subtitle menu must list Korean
    /// tracks only and agree with the native selection.
    /// </summary>
    Task CheckSubtitlesActual() => WindowCheck(Program.SubtitleCheck, async checks =>
    {
        var active = await PlayRealDetail();
        Program.Stage = "subtitle-actual-settled";
        await active.SubtitlesSettled.WaitAsync(TimeSpan.FromSeconds(30));
        var tracks = vod.Subs.Items.Cast<VodTrack>().ToArray();
        Check(checks, tracks.All(x => x.Id == 0 || SubtitlePolicy.Korean(x.Language)), "real-subtitle-menu-lists-korean-only");
        var selected = vod.Subs.SelectedItem as VodTrack;
        Check(checks, (selected is null || selected.Id == 0) == (active.Native.Read("sid") == "no"), "menu-selection-matches-native-subtitle");
        return new { subtitle_tracks = tracks.Length, external = tracks.Count(x => x.External), selected_external = selected?.External, subtitle_failure = active.SubtitleFailure };
    }, () => CloseVod(false));

    /// <summary>
    /// A sidecar held by the fixture's SubtitleGate must not be applied once a newer choice (off)
    /// was made, nor after the session ended.
    /// </summary>
    async Task CheckSubtitleCancellation()
    {
        var run = new SubtitleRun(this);
        await WindowCheck(Program.SubtitleCheck, async checks =>
        {
            window.AppWindow.Hide();
            device = "fixture-device";
            vodLayer.Visibility = Visibility.Visible;
            body.Visibility = Visibility.Collapsed;
            root.UpdateLayout();
            Program.Stage = "subtitle-cancel-superseded";
            await run.Start("external");
            var active = run.Active!;
            var fixture = run.Fixture!;
            var second = vod.Subs.Items.Cast<VodTrack>().Single(x => SubtitleMatches(x, 92));
            fixture.SubtitleGate = new(TaskCreationOptions.RunContinuationsAsynchronously);
            var pending = active.SelectSubtitle(second);
            await WaitFor(() => fixture.SubtitleRequests == 2);
            await active.SelectSubtitle(new VodTrack(0, "sub", "", "", "", null, false, null, false, false, false, false, "", false));
            fixture.SubtitleGate.SetResult();
            await pending;
            Check(checks, active.Native.Read("sid") == "no" && active.SubtitleFailure == "" && active.Ready, "late-sidecar-after-newer-choice-is-dropped");
            Program.Stage = "subtitle-cancel-end";
            fixture.SubtitleGate = new(TaskCreationOptions.RunContinuationsAsynchronously);
            pending = active.SelectSubtitle(second);
            await WaitFor(() => fixture.SubtitleRequests == 3);
            await active.End("stopped");
            fixture.SubtitleGate.SetResult();
            await pending;
            Check(checks, active.Ended && active.SubtitleFailure == "", "ending-session-drops-pending-sidecar");
            return new { subtitle_requests = fixture.SubtitleRequests, foreign_requests = fixture.ForeignSubtitleRequests };
        }, run.Stop);
    }
}
