/*
 * Runs video-on-demand playback in the shell: it wires the player controls, switches between
 * full-screen, mini and pinned windows, closes sessions and keeps their progress, prepares the
 * next episode and debounces searches. PrepareNextCore fetches versions and a direct-play decision
 * for an upcoming episode into nextPrepared, and TakePrepared hands it over only if it still
 * matches the requested part. ClearPreparedNext bumps nextPreparationRevision, so any preparation
 * still in flight drops its result. CloseVodCore records duration and progress, ends the session
 * and restores the detail view. ScheduleSearch and SearchAll share searchCall and
 * activeSearchQuery, so only the newest search records completion.
 */
namespace Norrevel.Windows.Dev;

using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

/// <summary>VOD controls, window modes, next-episode preparation and delayed search live together because they all react to the same playback session.</summary>
internal sealed partial class Shell
{
    /// <summary>
    /// The session and the chosen version label are captured before any await, so the results can
    /// later be checked against the session that was playing when preparation began.
    /// </summary>
    async Task PrepareNextCore(EpisodeRow episode, long revision, CancellationToken ct)
    {
        HttpClient? client = null;
        var active = vodSession;
        var label = (detail.Versions.SelectedItem as VersionRow)?.Label;
        try
        {
            // Without an API client, a detail library and a detail document there is nothing to
            // request, so the method returns quietly.
            if (api is null || detailLibrary is not { } library || detailDocument is null)
            {
                return;
            }
            // A library without a peer gets its own client, built from the main API's base address
            // and authorization parameter; a peer library goes through SourceAccess.Open instead.
            // Either way the client belongs to this method until it is handed to VodPrepared.
            client = library.Peer is null
                ? Client(api.BaseAddress, api.DefaultRequestHeaders.Authorization?.Parameter)
                : await SourceAccess.Open(api, library, false, Client, ct);
            var options = await ReadVersions(client, episode.Id, library.Id, detailDocument.ViewItemId, ct);
            if (options.Length == 0)
            {
                return;
            }
            // The version whose label matches the one selected in the detail view is kept;
            // otherwise the first returned option is used.
            var selected = options.FirstOrDefault(x => x.Label == label) ?? options[0];
            // If the chosen part is the one already playing, nothing is prepared.
            if (selected.PartId == playingPart)
            {
                return;
            }
            // A fresh client session id is created and stored with the prepared decision, so the
            // later playback reuses the session the server decided for.
            var session = Guid.NewGuid().ToString("N");
            using var decisionBody = new StringContent(JsonSerializer.Serialize(new
            {
                part_id = selected.PartId,
                library_view_id = library.Id,
                view_item_id = detailDocument.ViewItemId,
                platform = "general",
                client_app = "norrevel-windows",
                device_id = device,
                client_session_id = session,
                client_profile = ClientProfile.Vod
            }), Encoding.UTF8, "application/json");
            using var response = await client.PostAsync("playback/decision", decisionBody, ct);
            using var decision = await VodSession.ReadResponse(response, ct, true);
            ct.ThrowIfCancellationRequested();
            // The result is dropped if ClearPreparedNext ran meanwhile (the revision moved), the
            // session changed, or the server did not answer with direct play. The finally block
            // then disposes the client.
            if (revision != nextPreparationRevision || active != vodSession || CatalogRules.String(decision.RootElement, "decision") != "direct_play")
            {
                return;
            }
            // The decision root is cloned because the JsonDocument is disposed when this method
            // returns.
            nextPrepared = new VodPrepared(selected.PartId, episode.Id, session, decision.RootElement.Clone(), client, DateTime.UtcNow, options);
            var prepared = nextPrepared;
            // Ownership of the client has moved to nextPrepared, so it is set to null here to keep
            // the finally block from disposing it.
            client = null;
            // Warm-up runs only while the current position is still eligible for preparation. Its
            // scope is linked to ct, so cancelling either one stops it.
            if (active is not null && PrepareEligible(active, active.Position, active.Duration))
            {
                warmupScope = CancellationTokenSource.CreateLinkedTokenSource(ct);
                await VodWarmup.Read(prepared, playingPart, library.Id, warmupScope.Token);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (VodSession.StreamLimitException)
        {
        }
        catch
        {
        }
        finally
        {
            client?.Dispose();
        }
    }

    /// <summary>
    /// Cancels any warm-up or preparation still running, then returns the prepared data only if
    /// preparation is enabled, it is for the requested part and it is under three minutes old. For
    /// example, data created 2m59s ago is returned and 3m0s is not. When it is returned, the caller
    /// owns its client.
    /// </summary>
    VodPrepared? TakePrepared(long part)
    {
        warmupScope?.Cancel();
        nextPreparingScope?.Cancel();
        if (!NextPreparationEnabled
            || nextPrepared is not { } prepared
            || prepared.PartId != part
            || DateTime.UtcNow - prepared.Created >= TimeSpan.FromMinutes(3))
        {
            // A mismatched or expired preparation is cleared, which also disposes its client.
            ClearPreparedNext();
            return null;
        }
        nextPrepared = null;
        return prepared;
    }

    /// <summary>
    /// Increasing the revision makes any PrepareNextCore that is still awaiting fail its revision
    /// check, so it cannot store a result after this reset.
    /// </summary>
    void ClearPreparedNext()
    {
        warmupScope?.Cancel();
        warmupScope?.Dispose();
        warmupScope = null;
        nextPreparationRevision++;
        nextPreparingScope?.Cancel();
        nextPreparingScope?.Dispose();
        nextPreparingScope = null;
        nextPrepared?.Client.Dispose();
        nextPrepared = null;
        preparingMetadata = 0;
    }

    /// <summary>
    /// The layer spans both grid rows so the player covers the whole shell.
    /// </summary>
    void InitializeVod()
    {
        InitializePlayerMediaKey();
        vodLayer.Children.Add(vod);
        Grid.SetRow(vodLayer, 0);
        Grid.SetRowSpan(vodLayer, 2);
        root.Children.Add(vodLayer);
        vod.Back.Click += async (_, _) => await CloseVod();
        vod.Pause.Click += (_, _) => vodSession?.TogglePause();
        vod.Seek = seconds => vodSession?.Seek(seconds) ?? Task.CompletedTask;
        vod.Audio.SelectionChanged += (_, _) =>
        {
            // vod.Selecting is checked so that filling the track lists from code does not send
            // track changes back to the session.
            if (!vod.Selecting && vod.Audio.SelectedItem is VodTrack track)
            {
                vodSession?.Track(track);
            }
        };
        vod.Subs.SelectionChanged += async (_, _) =>
        {
            if (!vod.Selecting && vod.Subs.SelectedItem is VodTrack track && vodSession is not null)
            {
                await vodSession.SelectSubtitle(track);
            }
        };
        // A selected index of -1 is clamped to 0, giving 0.75x speed; index 1 gives normal 1x
        // speed.
        vod.Speed.SelectionChanged += (_, _) => vodSession?.Speed(new[] { 0.75, 1, 1.25, 1.5, 1.75, 2 }[Math.Max(0, vod.Speed.SelectedIndex)]);
        vod.FullRequested = ToggleVodFull;
        vod.PauseRequested = () => vodSession?.TogglePause();
        vod.Rewind.Click += async (_, _) => await QueueSeek(-playerPreference.SeekBack);
        vod.Forward.Click += async (_, _) => await QueueSeek(playerPreference.SeekForward);
        vod.Mute.Click += (_, _) => vodSession?.Native?.Command(["cycle", "mute"]);
        vod.Volume.ValueChanged += (_, e) => vodSession?.Volume(e.NewValue);
        vod.SubtitleSize.SelectionChanged += (_, _) => ChangePlayerPreference(Math.Max(0, vod.SubtitleSize.SelectedIndex), null, null);
        vod.SubtitleHeight.SelectionChanged += (_, _) => ChangePlayerPreference(null, null, VodCanvas.SubtitleHeights[Math.Max(0, vod.SubtitleHeight.SelectedIndex)]);
        // Each sync button moves the subtitle delay by 0.5 in its direction, and reset sets it to
        // 0.
        vod.SyncMinus.Click += (_, _) => ChangePlayerPreference(null, playerPreference.Delay - 0.5, null);
        vod.SyncPlus.Click += (_, _) => ChangePlayerPreference(null, playerPreference.Delay + 0.5, null);
        vod.SyncReset.Click += (_, _) => ChangePlayerPreference(null, 0, null);
        vod.EpisodeClick = SwitchVodEpisode;
        vod.NextRequested = () => AdvanceVod(1);
        vod.NextCancelled = CancelNext;
        vod.VersionSelected = ChangeVodVersion;
        vod.Full.Click += (_, _) => ToggleVodFull();
        vod.Pin.Click += (_, _) => ToggleVodPin();
        vod.Mini.Click += (_, _) => ToggleVodMini();
        vod.WheelVolume = StepVolume;
        vod.Video.SizeChanged += (_, _) =>
        {
            try
            {
                vodSession?.Resize();
            }
            catch
            {
            }
        };
    }

    /// <summary>
    /// When entering full screen, mini and pinned modes are cleared first, so leaving full screen
    /// later returns to a plain window. The tooltip is chosen from the state before the switch.
    /// </summary>
    void ToggleVodFull()
    {
        if (vodSession is null)
        {
            return;
        }
        var full = window.AppWindow.Presenter.Kind == AppWindowPresenterKind.FullScreen;
        if (!full)
        {
            ResetVodWindowModes();
        }
        window.AppWindow.SetPresenter(full ? AppWindowPresenterKind.Default : AppWindowPresenterKind.FullScreen);
        SetVodImmersive(true);
        vod.Full.Content = "⛶";
        ToolTipService.SetToolTip(vod.Full, full ? "전체 화면" : "전체 화면 종료");
    }

    /// <summary>
    /// The grid row and span are set again on every call so the player layer always covers both
    /// rows, whatever the mode.
    /// </summary>
    void SetVodImmersive(bool value)
    {
        if (windowChrome is not null)
        {
            windowChrome.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
        }
        Grid.SetRow(vodLayer, 0);
        Grid.SetRowSpan(vodLayer, 2);
    }

    async Task DefaultDetailPlay()
    {
        if (!detailOpen || vodSession is not null)
        {
            return;
        }
        // A series plays the episode its Play label names (the first listed one when the label
        // names none), so its versions are loaded first unless they are the ones received.
        if ((detailEpisodes.FirstOrDefault(x => x.Id == playLabelEpisode) ?? detailEpisodes.FirstOrDefault()) is { } first
            && (!versionsReceived || versionTarget != first.Id))
        {
            await LoadDetailVersions(first.Id);
        }
        if (versionsReceived)
        {
            await StartVod();
        }
        else
        {
            detail.Status.Text = "재생 정보를 불러오고 있습니다. 잠시 후 다시 눌러 주세요.";
        }
    }

    async Task PlayFirstEpisode()
    {
        if (!detailOpen || vodSession is not null || detail.SelectedSeason is not { } season)
        {
            return;
        }
        // Up to 20 more pages load while the list looks ordered newest-first, has no episode 1 and
        // is shorter than the season count. For example, with a season of 24 and episodes 24–13
        // loaded, another page brings in 12–1 and the loop stops. It also stops when a page adds
        // nothing.
        for (var page = 0;
            page < 20
            && detailEpisodes.Count > 1
            && detailEpisodes[0].Number > detailEpisodes[^1].Number
            && detailEpisodes.All(x => x.Number != 1)
            && detailEpisodes.Count < (season.Count ?? 0);
            page++)
        {
            var before = detailEpisodes.Count;
            await LoadDetailEpisodes(season, true);
            if (detailEpisodes.Count == before)
            {
                break;
            }
        }
        // The lowest positive episode number is chosen; if no episode has one, the last listed
        // episode is used.
        var episode = detailEpisodes.Where(x => x.Number > 0).OrderBy(x => x.Number).FirstOrDefault() ?? detailEpisodes.LastOrDefault();
        if (episode is not null)
        {
            await PlayDetailEpisode(episode);
        }
    }

    /// <summary>
    /// A close that is still running is returned as it is, so repeated calls share a single close.
    /// </summary>
    Task CloseVod(bool restore = true, string reason = "stopped")
    {
        if (vodEnding is { IsCompleted: false })
        {
            return vodEnding;
        }
        var active = vodSession;
        if (active is null)
        {
            return Task.CompletedTask;
        }
        return vodEnding = CloseVodCore(active, restore, reason);
    }

    async Task CloseVodCore(VodSession active, bool restore, string reason)
    {
        vodClosing = true;
        try
        {
            // Position and duration are saved before the session ends. For example, position 600
            // with duration 2400 stores a progress of 0.25.
            if (playingEpisode is not null && active.Duration > 0)
            {
                learnedDurations[DurationKey(playingEpisode.Id)] = active.Duration;
                var index = detailEpisodes.FindIndex(x => x.Id == playingEpisode.Id);
                if (index >= 0)
                {
                    detailEpisodes[index] = detailEpisodes[index] with
                    {
                        Duration = active.Duration,
                        Progress = Math.Clamp(active.Position / active.Duration, 0, 1),
                        HistoryKnown = true
                    };
                }
                // The current visibility of the More button is passed back so that redrawing the
                // list keeps its paging state.
                detail.SetEpisodes(detailEpisodes.ToArray(), detail.More.Visibility == Visibility.Visible);
            }
            vodQuality?.Close();
            vodQuality = null;
            // Only "completed_candidate" reaches the session as given; every other reason ends it
            // as "stopped".
            await active.End(reason == "completed_candidate" ? reason : "stopped");
            homeStale = true;
            // A start that is still pending gets up to two seconds to finish, and a timeout or
            // failure there does not stop the close.
            if (vodStarting is { } starting)
            {
                try
                {
                    await starting.WaitAsync(TimeSpan.FromSeconds(2));
                }
                catch
                {
                }
            }
            // The field is cleared only if no other session has replaced this one in the meantime.
            if (active == vodSession)
            {
                vodSession = null;
            }
            // When the window is exiting or closed, the UI is left alone.
            if (windowExiting || closed)
            {
                return;
            }
            vodLayer.Visibility = Visibility.Collapsed;
            if (window.AppWindow.Presenter.Kind == AppWindowPresenterKind.FullScreen)
            {
                window.AppWindow.SetPresenter(AppWindowPresenterKind.Default);
            }
            ResetVodWindowModes();
            vod.Full.Content = "⛶";
            SetVodImmersive(false);
            if (restore && detailOpen && !closed)
            {
                detailLayer.Visibility = Visibility.Visible;
                // The status text depends on the close reason. A normal stop shows a note only
                // when the session is still holding unsaved progress; otherwise the text is empty.
                detail.Status.Text = reason switch
                {
                    "force-stop" => active.StopMessage,
                    "transcode-not-connected" => "이 버전은 변환 재생이 필요합니다. 다른 버전을 선택해 주세요.",
                    "network" => "네트워크 연결이 끊겨 재생을 멈췄습니다. 다시 재생하면 이어서 봅니다.",
                    "media" or "source-denied" => "영상을 재생할 수 없습니다. 계정과 제공 상태를 확인해 주세요.",
                    "stopped" or "completed_candidate" => active.ProgressHeld ? "시청 기록 저장을 확인하지 못해 이 PC에 보관 중입니다." : "",
                    _ => "영상을 재생할 수 없습니다."
                };
                SetDetailPlayLabel(detailEpisodes.FirstOrDefault(x => x.Id == versionTarget));
                detail.Play.IsEnabled = true;
                detail.Play.Focus(FocusState.Programmatic);
            }
        }
        finally
        {
            vodClosing = false;
        }
    }

    /// <summary>
    /// Always-on-top belongs to the overlapped presenter, so full-screen or mini mode is left
    /// first. The pin then toggles only if the presenter really is overlapped.
    /// </summary>
    void ToggleVodPin()
    {
        if (vodSession is null)
        {
            return;
        }
        if (window.AppWindow.Presenter.Kind != AppWindowPresenterKind.Overlapped)
        {
            window.AppWindow.SetPresenter(AppWindowPresenterKind.Default);
            SetVodImmersive(true);
        }
        if (window.AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.IsAlwaysOnTop = !presenter.IsAlwaysOnTop;
            vod.ShowWindowModes(presenter.IsAlwaysOnTop, false);
        }
    }

    /// <summary>
    /// Switching to mini turns off the pinned display state; switching back clears both.
    /// </summary>
    void ToggleVodMini()
    {
        if (vodSession is null)
        {
            return;
        }
        var mini = window.AppWindow.Presenter.Kind == AppWindowPresenterKind.CompactOverlay;
        window.AppWindow.SetPresenter(mini ? AppWindowPresenterKind.Default : AppWindowPresenterKind.CompactOverlay);
        SetVodImmersive(true);
        vod.ShowWindowModes(false, !mini);
    }

    void ResetVodWindowModes()
    {
        if (window.AppWindow.Presenter.Kind == AppWindowPresenterKind.CompactOverlay)
        {
            window.AppWindow.SetPresenter(AppWindowPresenterKind.Default);
        }
        if (window.AppWindow.Presenter is OverlappedPresenter { IsAlwaysOnTop: true } presenter)
        {
            presenter.IsAlwaysOnTop = false;
        }
        vod.ShowWindowModes(false, false);
    }

    /// <summary>
    /// Volume goes to the VOD session if there is one, otherwise to the live session. An unreadable
    /// value counts as 100, and the result is kept within 0–100. For example, 95 plus 10 gives 100.
    /// Setting vod.Volume.Value can also raise the ValueChanged handler wired in InitializeVod.
    /// </summary>
    void StepVolume(double delta)
    {
        var native = vodSession?.Native ?? liveSession?.Native;
        if (native is null)
        {
            return;
        }
        var volume = double.TryParse(native.Read("volume"), NumberStyles.Float, CultureInfo.InvariantCulture, out var current) ? current : 100;
        volume = Math.Clamp(volume + delta, 0, 100);
        native.Command(["set", "volume", volume.ToString(CultureInfo.InvariantCulture)]);
        if (vodSession is not null)
        {
            vod.Volume.Value = volume;
            vod.ShowOsd("🔊 " + volume + "%");
            return;
        }
        live.Volume.Value = volume;
        live.ShowOsd("🔊 " + volume + "%");
    }

    /// <summary>
    /// Waits 300 ms after the last change before searching. Nothing is scheduled if the same query
    /// is already running, or if it already finished for the current content generation.
    /// </summary>
    void ScheduleSearch()
    {
        searchDelay?.Stop();
        if (Program.SearchCheck is not null || api is null || tab != "검색")
        {
            return;
        }
        var query = searchText.Text.Trim();
        if (activeSearchQuery == query || completedSearchQuery == query && completedSearchContent == contentGeneration)
        {
            return;
        }
        // Increasing searchCall keeps a search still in flight from recording completion. Clearing
        // activeSearchQuery makes sure the scheduled run is not skipped as a duplicate.
        searchCall++;
        activeSearchQuery = null;
        contentScope.Cancel();
        searchDelay ??= window.DispatcherQueue.CreateTimer();
        searchDelay.Stop();
        searchDelay.Interval = TimeSpan.FromMilliseconds(300);
        searchDelay.IsRepeating = false;
        // The timer is reused, so the handler is removed before it is added to keep it registered
        // only once.
        searchDelay.Tick -= RunScheduledSearch;
        searchDelay.Tick += RunScheduledSearch;
        searchDelay.Start();
    }

    async void RunScheduledSearch(DispatcherQueueTimer sender, object args)
    {
        if (!closed && api is not null && tab == "검색")
        {
            await SearchAll();
        }
    }

    async Task SearchAll()
    {
        searchDelay?.Stop();
        var query = searchText.Text.Trim();
        if (activeSearchQuery == query)
        {
            return;
        }
        var call = ++searchCall;
        activeSearchQuery = query;
        try
        {
            var main = api;
            // An empty query, or one that KoreanSearch.IsInitial accepts, gets only the main
            // results and no people search.
            if (main is null || query.Length == 0 || KoreanSearch.IsInitial(query))
            {
                await SearchAllCore();
                return;
            }
            PerfTrace.Begin("검색 결과");
            // Library results and the people search run at the same time. Both use the content
            // generation and token captured here, so a later content change can cancel them.
            var results = SearchAllCore();
            var content = contentGeneration;
            var cancellation = contentScope.Token;
            var people = SearchPeople(main, PeopleViews(), query, content, view => OpenPeopleSession(main, view, cancellation), cancellation);
            await results;
            await ShowSearchPeople(people, content, query);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Only the most recent call records completion, and only if the content generation and
            // the search text are unchanged. The same query can then be skipped later by
            // ScheduleSearch.
            if (call == searchCall)
            {
                if (activeSearchContent == contentGeneration && query == searchText.Text.Trim())
                {
                    completedSearchQuery = query;
                    completedSearchContent = contentGeneration;
                }
                activeSearchQuery = null;
            }
        }
    }
}
