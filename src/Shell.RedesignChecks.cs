/*
 * Runs scripted window checks and writes one JSON result file per run. RedesignPreview sizes the
 * client area from Program.Redesign, has RedesignScene build a scene chosen by the stage prefix,
 * corrects the window until the root element matches the request, then saves captures and a
 * record. CheckRedesignPerformance signs in with a saved profile, times play-to-frame and a seek
 * through WaitOutput, and counts episode markers. CheckReview2 tests episode date stripping and
 * that the maximized player fills the client. Scene code sets shared state (api, device, registry,
 * sessions, fixtures), and the finally blocks release it before closing the window.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;

namespace Norrevel.Windows.Dev;

internal sealed partial class Shell
{
    private async Task RedesignPreview()
    {
        // Program.Redesign holds the stage in [0], the client width and height as integer strings
        // in [1] and [2], and in [3] the base path that the capture, ".video.png" and ".json"
        // outputs are named after.
        var args = Program.Redesign;
        var path = args[3];
        try
        {
            // ResizeClient asks for the client size, and the short delay lets layout run before
            // the root is measured for correction.
            window.AppWindow.ResizeClient(new SizeInt32(int.Parse(args[1]), int.Parse(args[2])));
            await Task.Delay(100);
            var actual = window.AppWindow.Size;
            // Adds the gap between the requested size and the measured root size to the outer
            // window size. Example: outer 1296x759, requested 1280x720, root 1264x701, so the new
            // outer size is 1312x778.
            window.AppWindow.Resize(new SizeInt32(actual.Width + int.Parse(args[1]) - (int)root.ActualWidth, actual.Height + int.Parse(args[2]) - (int)root.ActualHeight));
            // Stage "1" keeps the window's current content, and every other stage builds its scene
            // first.
            if (args[0] != "1")
            {
                await RedesignScene(args[0]);
            }
            await Task.Delay(700);
            root.UpdateLayout();
            // Runs at most two more correction passes, and only while either dimension is off by
            // more than one pixel. After that the capture goes ahead anyway, and actual_width and
            // actual_height record the result.
            for (var pass = 0; pass < 2 && (Math.Abs(root.ActualWidth - int.Parse(args[1])) > 1 || Math.Abs(root.ActualHeight - int.Parse(args[2])) > 1); pass += 1)
            {
                actual = window.AppWindow.Size;
                window.AppWindow.Resize(new SizeInt32(actual.Width + int.Parse(args[1]) - (int)root.ActualWidth, actual.Height + int.Parse(args[2]) - (int)root.ActualHeight));
                await Task.Delay(150);
                root.UpdateLayout();
            }
            await SaveDetailCapture(path);
            // The VOD player takes precedence over the live player, and a second image is written
            // only when one of them has a native engine.
            if ((vodSession?.Native ?? liveSession?.Native) is { } nativeVideo)
            {
                nativeVideo.Command("screenshot-to-file", path + ".video.png", "window");
            }
            var reportPath = path + ".json";
            // Stages starting with "real" report a null request count and credentials_used true,
            // and all other stages report zero requests.
            var record = new
            {
                design = "Claude",
                performed_by = "Codex",
                success = true,
                stage = args[0],
                requested_width = args[1],
                requested_height = args[2],
                actual_width = root.ActualWidth,
                actual_height = root.ActualHeight,
                capture = "native XAML render, window sized; not desktop/maximized acceptance",
                production_server_requests = args[0].StartsWith("real") ? null : (int?)0,
                credentials_used = args[0].StartsWith("real")
            };
            File.WriteAllText(reportPath, JsonSerializer.Serialize(record) + "\n");
            // "hold" stages keep the window open for up to 20 minutes. Cancelling scope.Token ends
            // the wait, and that cancellation is ignored only when the window is already closing.
            if (args[0].Contains("hold")) await Task.Delay(TimeSpan.FromMinutes(20), scope.Token);
        }
        catch (OperationCanceledException) when (closed || windowExiting) { }
        catch (Exception cause)
        {
            // The failure record goes to the same .json path, so a reader always finds a result,
            // and Program.Stage tells how far the run got.
            Environment.ExitCode = 1;
            File.WriteAllText(path + ".json", JsonSerializer.Serialize(new { success = false, stage = Program.Stage, type = cause.GetType().Name, hresult = cause.HResult }) + "\n");
        }
        finally
        {
            // Each session stops before the fixture it may be reading from is disposed. Live comes
            // before VOD, and Close runs whether the run succeeded or failed.
            await StopLive(false);
            if (redesignLiveFixture is not null) await redesignLiveFixture.DisposeAsync();
            await CloseVod(false);
            if (redesignFixture is not null) await redesignFixture.DisposeAsync();
            window.Close();
        }
    }
    async Task CheckRedesignPerformance()
    {
        var reportPath = Program.RedesignPerformance;
        VodSession active = null;
        HttpClient listingClient = null;
        try
        {
            // Program.Stage is updated before each phase so that the catch block can name the
            // phase that failed.
            Program.Stage = "redesign-performance-login";
            device = DevProfile.Device();
            // A missing saved login throws, which fails the whole run through the catch.
            var saved = SecureLoginStore.Read(DevProfile.Root, device) ?? throw new InvalidDataException();
            remembered = saved;
            VodTestSilent = true;
            api = Client(Endpoint(saved.Server), saved.Token);
            await LoadLibraries(epoch, scope.Token);
            // Uses the first movie library that has a Peer value, and First throws when there is
            // none.
            var library = registry.First(item => item.Peer.HasValue && item.Kind == "movie");
            // This client is owned here and disposed in finally, even when a later step throws.
            listingClient = await SourceAccess.Open(api, library, false, Client, scope.Token);
            using var listing = await ReadDetail(listingClient, $"libraries/{library.Id}/movies?limit=1", scope.Token);
            var movie = CatalogView.Parse(listing.RootElement.EnumerateArray().First(), new ImageSession(listingClient, listingClient.BaseAddress), contentGeneration, false);
            ShowConnected();
            await OpenDetails(movie, false);
            Program.Stage = "redesign-performance-click";
            // The timing covers DefaultDetailPlay plus WaitOutput, so first_frame_ms runs from the
            // simulated click until mpv reports an output frame.
            var stopwatch = Stopwatch.StartNew();
            await DefaultDetailPlay();
            active = vodSession ?? throw new InvalidDataException();
            await WaitOutput(active);
            var firstFrameMs = stopwatch.Elapsed.TotalMilliseconds;
            var initial = active.Position;
            // Reads the engine's cache option strings as they are configured, for the record. They
            // are null when the session has no native engine.
            var cache = new { cache_secs = active.Native?.Read("options/cache-secs"), demuxer_readahead_secs = active.Native?.Read("options/demuxer-readahead-secs"), demuxer_max_bytes = active.Native?.Read("options/demuxer-max-bytes") };
            Program.Stage = "redesign-performance-seek";
            stopwatch.Restart();
            // The seek target is 60 seconds ahead but capped 2 seconds before the end. Example:
            // duration 100, position 50 gives min(98, 110) = 98.
            await active.Seek(Math.Min(active.Duration - 2, initial + 60));
            await WaitOutput(active);
            var seekOutputMs = stopwatch.Elapsed.TotalMilliseconds;
            var transport = await active.MeasureTransport();
            // output_wait_ms is the part of first_frame_ms that came after the start call
            // returned. The other values come from timers kept by the session and by the shell.
            var metrics = new { transport, first_frame_ms = Math.Round(firstFrameMs, 1), start_return_ms = Math.Round(PlayerStartReadyMs, 1), output_wait_ms = Math.Round(firstFrameMs - PlayerStartReadyMs, 1), session_construction_ms = Math.Round(PlayerConstructionMs, 1), ui_preparation_ms = Math.Round(PlayerUiPreparationMs, 1), source_authorization_ms = Math.Round(PlayerSourceAuthMs, 1), decision_ms = Math.Round(active.DecisionMs, 1), resume_lookup_ms = Math.Round(active.ResumeMs, 1), native_init_ms = Math.Round(active.NativeInitMs, 1), media_ready_ms = Math.Round(active.MediaReadyMs, 1), source_first_response_ms = Math.Round(active.SourceFirstResponseMs, 1), seek_output_ms = Math.Round(seekOutputMs, 1), native_seek_ms = Math.Round(active.LastSeekMs, 1), relayed_bytes = active.RelayedBytes, cache };
            // Returns to the starting position before the session is closed.
            await active.Seek(initial);
            await CloseVod(false);
            // After this, a failure no longer reports the closed session's Failure, because active
            // is null.
            active = null;
            Program.Stage = "redesign-marker-sample";
            // The marker sample uses the first TV library without a Peer, and it is read through
            // api directly rather than through SourceAccess.
            var tv = registry.FirstOrDefault(item => string.Equals(item.Kind, "tv", StringComparison.Ordinal) && !item.Peer.HasValue);
            // Without a TV library, show, or season, all three counts stay zero and the run still
            // succeeds.
            var sampled = 0; var present = 0; var valid = 0;
            if (tv is not null)
            {
                using var shows = await ReadDetail(api, $"libraries/{tv.Id}/shows?limit=1", scope.Token);
                var show = shows.RootElement.EnumerateArray().FirstOrDefault();
                if (show.ValueKind == JsonValueKind.Object)
                {
                    // The show id falls back from metadata_item_id to id, and then to 0.
                    var showId = CatalogRules.Number(show, "metadata_item_id") ?? CatalogRules.Number(show, "id") ?? 0;
                    using var seasons = await ReadDetail(api, $"libraries/{tv.Id}/shows/{showId}/seasons?platform=general", scope.Token);
                    var seasonId = CatalogRules.Number(seasons.RootElement.EnumerateArray().FirstOrDefault(), "id");
                    if (seasonId is not null)
                    {
                        using var episodes = await ReadDetail(api, $"libraries/{tv.Id}/shows/{showId}/seasons/{seasonId}/episodes?limit=5&offset=0", scope.Token);
                        foreach (var episode in episodes.RootElement.EnumerateArray())
                        {
                            sampled += 1;
                            // present counts episodes that carry the field at all, and valid sums
                            // the markers DetailWire.Markers accepts. Together they separate
                            // missing markers from markers that were rejected.
                            if (episode.TryGetProperty("markers", out _)) present += 1;
                            valid += DetailWire.Markers(episode).Length;
                        }
                    }
                }
            }
            File.WriteAllText(reportPath, JsonSerializer.Serialize(new { design = "Claude", performed_by = "Codex", success = true, metrics, markers = new { episodes_sampled = sampled, field_present = present, valid_markers = valid }, measurement = "click to mpv current output frame metadata + bound composition surface; 10ms sampling, not photon/physical screen timing", completed_suites_repeated = false, server_changes = false }) + "\n");
        }
        catch (Exception cause)
        {
            Environment.ExitCode = 1;
            File.WriteAllText(reportPath, JsonSerializer.Serialize(new { success = false, stage = Program.Stage, type = cause.GetType().Name, session_failure = active?.Failure }) + "\n");
        }
        finally
        {
            await CloseVod(false);
            listingClient?.Dispose();
            // windowCloseReady is set before Close runs, on both the success and the failure path.
            windowCloseReady = true;
            window.Close();
        }
    }
    async Task WaitOutput(VodSession active)
    {
        // Polls every 10 ms for up to five seconds. A positive output width together with a
        // non-empty picture type counts as a displayed frame, and anything else ends in
        // TimeoutException, which the caller records as a failure.
        var until = DateTime.UtcNow.AddSeconds(5);
        while (DateTime.UtcNow < until)
        {
            var width = active.Native?.Read("video-out-params/w");
            if (int.TryParse(width, out var displayed) && displayed > 0 && active.Native?.Read("video-frame-info/picture-type") is { Length: > 0 }) return;
            await Task.Delay(10);
        }
        throw new TimeoutException();
    }
    private async Task RedesignScene(string stage)
    {
        // Prefix order matters: "real", then "6playing" before the wider "6", then "5". Any other
        // stage builds the home scene, and stages "4" and "3" then build on top of it.
        if (stage.StartsWith("real"))
        {
            await RedesignActualScene(stage);
            return;
        }
        if (stage.StartsWith("6playing"))
        {
            // The environment variable must be set, and the live fixture is disposed in
            // RedesignPreview's finally block.
            redesignLiveFixture = new LiveFixture(Environment.GetEnvironmentVariable("NORREVEL_REDESIGN_LIVE") ?? throw new InvalidDataException());
            device = "fixture-device";
            api = Client(redesignLiveFixture.Origin, "fixture-live-token");
            liveAllowed = true;
            isAdmin = true;
            tab = "Live TV";
            LiveTestSilent = true;
            await LoadLivePage(contentGeneration);
            root.UpdateLayout();
            await StartLiveChannel(liveChannels[0]);
            var active = liveSession ?? throw new InvalidDataException();
            // A live session that did not become ready fails the scene instead of being captured.
            if (!active.Ready) throw new InvalidDataException();
            // The "qa" variants record the swapchain, video size and load count, then wait 3.3
            // seconds. The controls must have hidden, and none of the recorded values may change,
            // otherwise "live-overlay-surface" is thrown.
            if (stage.Contains("qa"))
            {
                var surface = active.Native?.Read("display-swapchain");
                var videoWidth = live.Video.ActualWidth;
                var videoHeight = live.Video.ActualHeight;
                var loadsBefore = active.Loads;
                await Task.Delay(3300);
                if (live.ControlsVisible
                    || active.Loads != loadsBefore
                    || active.Native?.Read("display-swapchain") != surface
                    || live.Video.ActualWidth != videoWidth
                    || live.Video.ActualHeight != videoHeight) throw new InvalidDataException("live-overlay-surface");
                // Program.Redesign.Last() is the same base path as args[3] in RedesignPreview.
                File.WriteAllText(Program.Redesign.Last() + ".interactions.json", JsonSerializer.Serialize(new { design = "Claude", performed_by = "Codex", success = true, auto_hide_3_seconds = true, surface_and_dimensions_retained = true, native_loads = loadsBefore, completed_live_suites_repeated = false }));
            }
            live.Wake();
            return;
        }
        if (stage.StartsWith("6"))
        {
            ShowConnected();
            ApplyPageLayout("Live TV");
            SelectTopTab("Live TV");
            foreach (var button in tabs.Values) button.IsEnabled = true;
            body.Visibility = Visibility.Collapsed;
            liveLayer.Visibility = Visibility.Visible;
            var now = DateTimeOffset.UtcNow;
            // Builds ten channels. Even and odd indices alternate names, and indices below 5 get
            // the first category. Each channel has a current program that started 20 minutes ago
            // and ends in 40, followed by a 60-minute next program.
            var channels = Enumerable.Range(1, 10).Select(index => new LiveChannel(index, index % 2 == 0 ? "NORREVEL 스포츠" : "NORREVEL 방송", index.ToString(), index < 5 ? "지상파" : "스포츠", new[] { new LiveProgram(index, "지금 방송 중인 프로그램", now.AddMinutes(-20), now.AddMinutes(40)), new LiveProgram(index, "다음 프로그램", now.AddMinutes(40), now.AddMinutes(100)) })).ToArray();
            live.Set(channels, Array.Empty<LiveProgram>(), "Asia/Seoul");
            return;
        }
        if (stage.StartsWith("5"))
        {
            await RedesignPlayerScene(stage);
            return;
        }
        Program.Stage = "redesign-scene-" + stage;
        // An HttpClient built on a handler sends every request through that handler, so every
        // request here goes to DetailFixture.
        api = new(new DetailFixture()) { BaseAddress = new("https://fixture.invalid/") };
        device = "fixture";
        registry.Add(new("fixture/view", "방영 - 드라마", "tv", 7, null, "fixture"));
        var poster = await StyleImage(168, 252, true);
        var backdrop = await StyleImage(1200, 640, false);
        // Returns the poster image for the "/poster" path and the backdrop image for any other
        // path.
        PosterImage.Fetch = (row, _) => Task.FromResult(row.Poster == "/poster" ? poster : backdrop);
        ShowConnected();
        tab = "홈";
        ApplyPageLayout(tab);
        var generation = BeginContent();
        var imageSession = new ImageSession(api, api.BaseAddress);
        var card = new CardRow("달의 기록", "2026", "달의 기록", "/poster", 7, 101, imageSession, generation, "/backdrop", Progress: 0.32,
            Remaining: "2화 · 47분 남음", Metadata: "2026 · 시리즈 · 시즌 1 · 12화 제공",
            Description: "오래된 관측소에서 시작된 이야기. 서로 다른 시간을 살아온 사람들이 한 장의 기록을 따라 다시 만난다.",
            MetadataId: 55);
        // "herofallback" removes the landscape image and the hero details, so the home hero has to
        // render without them.
        if (stage == "herofallback") { card = card with { Landscape = null }; catalog.HomeSurface.HeroDetails = null; }
        catalog.Home(new HomeRow[]
        {
            new("이어보기", Enumerable.Range(0, 10).Select(i => card with { Title = i == 0 ? card.Title : "별의 시간 " + i, ItemId = 101 + i}).ToArray(), false, "continue"),
            new("지금 인기 있는 TOP 10", Enumerable.Range(1, 10).Select(i => card with { Title = "기록 " + i, Rank = i }).ToArray(), false, "ranking"),
            new("최근 추가된 영화", Enumerable.Range(1, 8).Select(i => card with { Title = "다시 만나는 밤 " + i, Progress = 0 }).ToArray(), false, "wide")
        });
        foreach (var button in tabs.Values) button.IsEnabled = true;
        // Stage "4" swaps the home rows for a 36-card series grid with a second library listed.
        // Its "loading" variants then clear that grid and show the loading state.
        if (stage.StartsWith("4"))
        {
            tab = "시리즈";
            registry.Add(new("fixture/old", "종영 - 해외 드라마", "tv", 8, null, "fixture"));
            ApplyPageLayout(tab);
            FilterLibraries();
            selectedView = registry[0];
            libraries.SelectedItem = selectedView;
            heading.Text = "드라마";
            subtitle.Text = "방영 중 · 64작품";
            catalog.Clear();
            catalog.Browse(Enumerable.Range(1, 36).Select(i => card with { Title = "합성 시리즈 " + i, Progress = 0 }).ToArray(), false);
            SelectTopTab(tab);
            if (stage.Contains("loading"))
            {
                catalog.Clear();
                catalog.Loading();
                subtitle.Text = "불러오는 중…";
            }
        }
        if (stage.StartsWith("3"))
        {
            // Stage "3" first checks that a date-only title and summary turn into a numbered
            // title, an empty summary and a dotted date caption, and throws "B1" if not. Only then
            // does it open the details page.
            using var date = JsonDocument.Parse("[{\"id\":1,\"episode_number\":1,\"title\":\"2026.10.10.(토)\",\"summary\":\"2026.10.10.(토)\",\"released_at\":\"2026-10-10\"}]");
            var episode = DetailWire.Episodes(date.RootElement, 7, 101, card)[0];
            if (episode.Title != "1화" || episode.Summary != "" || episode.Caption != "2026.10.10") throw new InvalidDataException("B1");
            await OpenDetails(card, false);
        }
    }
    private async Task CheckReview2()
    {
        try
        {
            // The variants differ in spacing, full-width parentheses, weekday form and separator,
            // and every one must be stripped the same way.
            var variants = new[] { "2026.09.10.(목)", "2026. 09. 10 . ( 목 )", "2026 .09 .10（목요일）", "2026-09-10", "2026/09/10" };
            foreach (var date in variants)
            {
                // A description that repeats the dated title collapses to the bare text, while a
                // second line of synopsis must survive.
                if (DetailWire.EpisodeDescription(date + " 참는 자에게 복이 있나니", date + " 참는 자에게 복이 있나니") != "참는 자에게 복이 있나니") throw new InvalidDataException("inline-date-dedup");
                if (DetailWire.EpisodeDescription(date + " 제목", date + " 제목\n다른 줄거리") != "제목\n다른 줄거리") throw new InvalidDataException("distinct-synopsis");
            }
            // Stage "5" routes to RedesignPlayerScene, which must leave vodSession set.
            await RedesignScene("5");
            // Subtitles must settle before the settings panel opens.
            await vodSession!.SubtitlesSettled;
            vod.ToggleSettings();
            ((OverlappedPresenter)window.AppWindow.Presenter).Maximize();
            await Task.Delay(400);
            root.UpdateLayout();
            // The native video is resized after maximize and layout have both settled.
            vodSession?.Resize();
            var point = vod.Video.TransformToVisual(root).TransformPoint(new());
            // The video must sit at the root origin, and each dimension must match the root within
            // half a pixel.
            if (point.X != 0 || point.Y != 0 || Math.Abs(vod.Video.ActualWidth - root.ActualWidth) > 0.5
                || Math.Abs(vod.Video.ActualHeight - root.ActualHeight) > 0.5) throw new InvalidDataException("video-full-client");
            ReviewTrace.Write("review122-player", vod.ReviewFacts);
            File.WriteAllText(Program.ReviewCheck, JsonSerializer.Serialize(new
            {
                success = true,
                performed_by = "Codex",
                inline_date_variants = variants.Length,
                distinct_synopsis_preserved = true,
                player = vod.ReviewFacts,
                window_width = root.ActualWidth,
                window_height = root.ActualHeight,
                video_source = "synthetic native engine sample",
                old_suites_repeated = false
            }));
        }
        catch (Exception cause)
        {
            // Cleanup runs only on this failure path, and the record carries the exception message
            // as its reason.
            Environment.ExitCode = 1;
            File.WriteAllText(Program.ReviewCheck, JsonSerializer.Serialize(new { success = false, type = cause.GetType().Name, reason = cause.Message }));
            await CloseVod(false);
            if (redesignFixture is not null) await redesignFixture.DisposeAsync();
            window.Close();
        }
    }
}
