/*
 * Turns keyboard and window-message input into pause, volume, seek, fullscreen and episode moves
 * for whichever session exists, preferring VOD over live when both are set. Seek presses are
 * merged through the shared seekTarget, seekRevision and seekRunning fields, so only one Seek call
 * runs at a time. Per-account player preferences and the music panel flag are kept as JSON files
 * under the profile root. ConfigureVodFlow must run for each new VOD session: it resets the seek
 * and countdown state and wires the callbacks that feed UpdateVodNext. UpdateVodNext then drives
 * the next-episode countdown, early preparation of that episode and, when the countdown reaches
 * zero, AdvanceVod.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Networking.Connectivity;
using Windows.Storage.Pickers;
using Windows.System;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Globalization;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using WinRT.Interop;

namespace Norrevel.Windows.Dev;

sealed partial class Shell
{
        /// <summary>
        /// Reads the saved flag off the UI thread and then shows the panel. A missing file, or one
        /// without panelClosed, leaves musicPanelClosed unchanged. Read, parse or non-boolean
        /// errors are swallowed while the shell is open, so ShowMusicPanel still runs. Once the
        /// shell is closed they propagate and the panel is not shown.
        /// </summary>
        async Task ReadMusicLayout()
        {
            try
            {
                string text = await Task.Run(() => File.Exists(MusicLayoutPath) ? File.ReadAllText(MusicLayoutPath) : null);
                if (text is not null)
                {
                    using JsonDocument document = JsonDocument.Parse(text);
                    if (document.RootElement.TryGetProperty("panelClosed", out JsonElement closed)) musicPanelClosed = closed.GetBoolean();
                }
            }
            catch (Exception) when (!closed) { }
            ShowMusicPanel();
        }

        async Task SaveMusicLayout()
        {
            // Writes the same single-property object that ReadMusicLayout looks for.
            string text = "{\"panelClosed\":" + (musicPanelClosed ? "true" : "false") + "}";
            // CreateDirectory does nothing when the folder already exists, so it can run before
            // every write.
            try { await Task.Run(() => { Directory.CreateDirectory(DevProfile.Root); File.WriteAllText(MusicLayoutPath, text); }); }
            catch (Exception) when (!closed) { }
        }

        /// <summary>
        /// Later presses only move seekTarget and return. The loop already running picks up the new
        /// target after its current Seek finishes.
        /// </summary>
        async Task QueueSeek(double delta)
        {
            VodSession session = vodSession;
            if (session is null) return;
            // Starts from the pending target if there is one, otherwise from the position, then
            // clamps to 0..Duration-0.2. For example, with position 100 and duration 120, two +10
            // presses give 110 and then 119.8. A duration under 0.2 pins the target to 0.
            seekTarget = Math.Clamp((seekTarget ?? session.Position) + delta, 0, Math.Max(0.0, session.Duration - 0.2));
            // The OSD total keeps adding while presses come within 1.2 s of each other. Three -10
            // presses 0.5 s apart show -10, -20 and -30; a press after a 2 s gap starts again from
            // its own delta.
            osdSeek = DateTime.UtcNow - lastSeek < TimeSpan.FromMilliseconds(1200) ? osdSeek + delta : delta;
            // Only positive totals get a plus sign, because negative values already carry their
            // minus.
            lastSeek = DateTime.UtcNow; vod.ShowOsd((osdSeek > 0 ? "+" : "") + osdSeek + "초");
            if (seekRunning) return;
            // The revision is captured so that ConfigureVodFlow, which bumps seekRevision for a
            // new session, can stop this loop.
            long revision = seekRevision;
            seekRunning = true;
            try
            {
                while (seekTarget is { } target)
                {
                    if (!ReferenceEquals(session, vodSession) || revision != seekRevision) break;
                    await session.Seek(target);
                    if (revision != seekRevision) break;
                    // If the target did not change during the Seek, the queue is cleared and the
                    // loop ends; otherwise it seeks again to the newer target. A target nulled
                    // elsewhere becomes NaN here, never matches, and the while test then exits.
                    if ((seekTarget ?? double.NaN) == target) { seekTarget = null; break; }
                }
            }
            finally { if (revision == seekRevision) seekRunning = false; }
        }

        async Task HandlePlayerInput(KeyRoutedEventArgs e)
        {
            if (vodSession is null && liveSession is null) return;
            // Keys outside this set are left unhandled so they still reach other controls.
            bool playback = e.Key is VirtualKey.Space or VirtualKey.F or VirtualKey.Left or VirtualKey.Right or VirtualKey.J or VirtualKey.K or VirtualKey.L or (VirtualKey)179 or VirtualKey.PageUp or VirtualKey.PageDown or VirtualKey.Up or VirtualKey.Down or VirtualKey.M or VirtualKey.N or VirtualKey.Escape or VirtualKey.Enter or VirtualKey.C;
            if (!playback) return;
            // Enter on a focused control is left for that control to activate instead of toggling
            // fullscreen.
            if (e.Key == VirtualKey.Enter && e.OriginalSource is Control) return;
            e.Handled = true;
            if (vodSession is not null) vod.Wake(); else live.Wake();
            // Mute and volume act on whichever native player exists, so those branches serve both
            // session kinds.
            VodNative player = vodSession?.Native ?? liveSession?.Native;
            if (e.Key is VirtualKey.Space or (VirtualKey)179 or VirtualKey.K)
            {
                if (vodSession is not null) vodSession.TogglePause();
                else if (liveSession is not null) await liveSession.Pause();
            }
            else if (e.Key is VirtualKey.Up or VirtualKey.Down) StepVolume(e.Key == VirtualKey.Up ? 5 : -5);
            else if (e.Key == VirtualKey.M) player?.Command("cycle", "mute");
            else if (e.Key is VirtualKey.Enter or VirtualKey.F) { if (vodSession is not null) ToggleVodFull(); else ToggleLiveFull(); }
            else if (vodSession is not null)
            {
                if (e.Key == VirtualKey.C) vod.ToggleSettings();
                else if (e.Key is VirtualKey.Left or VirtualKey.J) await QueueSeek(-playerPreference.SeekBack);
                else if (e.Key is VirtualKey.Right or VirtualKey.L) await QueueSeek(playerPreference.SeekForward);
                else if (e.Key == VirtualKey.N) await AdvanceVod(InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift).HasFlag(global::Windows.UI.Core.CoreVirtualKeyStates.Down) ? -1 : 1);
                else if (e.Key == VirtualKey.Escape)
                {
                    // Escape first closes settings, then leaves fullscreen, and stops playback
                    // only when neither applies.
                    if (vod.SettingsOpen) vod.CloseSettings();
                    else if (window.AppWindow.Presenter.Kind == AppWindowPresenterKind.FullScreen) ToggleVodFull();
                    else await CloseVod(true, "stopped");
                }
            }
            else if (liveSession is not null)
            {
                if (e.Key is VirtualKey.PageUp or VirtualKey.PageDown)
                {
                    // Moves one channel up or down and clamps at the ends of the list. If the
                    // current channel is not listed, FindIndex gives -1, so both PageUp and
                    // PageDown land on index 0.
                    int index = Math.Clamp(Array.FindIndex(liveChannels, x => x.Id == liveSession.ChannelId) + (e.Key == VirtualKey.PageUp ? -1 : 1), 0, Math.Max(0, liveChannels.Length - 1));
                    if (liveChannels.Length > 0) await StartLiveChannel(liveChannels[index]);
                }
                else if (e.Key == VirtualKey.Escape)
                {
                    if (window.AppWindow.Presenter.Kind == AppWindowPresenterKind.FullScreen) ToggleLiveFull(); else await StopLive(true, "stopped");
                }
            }
        }

        /// <summary>
        /// Subclasses the native window so a specific command message toggles pause without needing
        /// XAML key focus. Keeping the delegate in a field keeps it reachable while the native side
        /// can call it. On close, the subclass is removed with the same id and delegate.
        /// </summary>
        void InitializePlayerMediaKey()
        {
            IntPtr hwnd = WindowNative.GetWindowHandle(window);
            playerMediaProc = (hWnd, message, wParam, lParam, _, _) =>
            {
                // Only message 793 whose bits 16–26 equal 14 is intercepted, and only while a
                // session exists. Everything else goes to DefSubclassProc.
                if (message == 793 && ((lParam.ToInt64() >> 16) & 0x07FF) == 14 && (vodSession is not null || liveSession is not null))
                {
                    // When the bits masked by 0xF000 are all zero, the message is reported as
                    // handled without toggling.
                    if (((lParam.ToInt64() >> 16) & 0xF000) == 0) return new IntPtr(1);
                    // The toggle is queued on the root dispatcher, so the window procedure returns
                    // 1 at once instead of awaiting it.
                    root.DispatcherQueue.TryEnqueue(async () => { if (vodSession is not null) vodSession.TogglePause(); else if (liveSession is not null) await liveSession.Pause(); });
                    return new IntPtr(1);
                }
                return DefSubclassProc(hWnd, message, wParam, lParam);
            };
            SetWindowSubclass(hwnd, playerMediaProc, 12, 0);
            window.Closed += (_, _) => { RemoveWindowSubclass(hwnd, playerMediaProc, 12); };
        }

        /// <summary>
        /// The file name hashes the username and API base address, so each user and server pair
        /// gets its own file. A null part concatenates as empty text.
        /// </summary>
        string PlayerPreferencePath => Path.Combine(DevProfile.Root, "player-" + VodSession.Hash(remembered?.Username + "|" + api?.BaseAddress?.AbsoluteUri) + ".json");

        MusicOutput StoredMusicOutput()
        {
            // A missing file, a null result, a missing MusicOutput or any read error all yield the
            // same default output.
            try { return File.Exists(PlayerPreferencePath) ? JsonSerializer.Deserialize<PlayerPreference>(File.ReadAllText(PlayerPreferencePath))?.MusicOutput ?? new MusicOutput("", false) : new MusicOutput("", false); }
            catch { return new MusicOutput("", false); }
        }

        void ReadPlayerPreference()
        {
            // ChangePlayerPreference returns early while this flag is set, so a call made while
            // the selectors are being set cannot save over the file mid-load.
            loadingPlayerPreference = true;
            try
            {
                // A missing file or a null result falls back to defaults, and Bounded runs in both
                // cases before any value reaches the UI.
                playerPreference = ((File.Exists(PlayerPreferencePath) ? JsonSerializer.Deserialize<PlayerPreference>(File.ReadAllText(PlayerPreferencePath)) : null) ?? new()).Bounded();
                // The delay shows one decimal and an explicit sign, for example 0.5 → "+0.5", -2 →
                // "-2.0" and 0 → "0.0".
                vod.SubtitleSize.SelectedIndex = playerPreference.Size; vod.SubtitleHeight.SelectedIndex = VodCanvas.SubtitleHeightIndex(playerPreference.SubtitlePosition); vod.SyncValue.Text = playerPreference.Delay.ToString("+0.0;-0.0;0.0") + "초";
            }
            catch { playerPreference = new(); }
            finally { loadingPlayerPreference = false; }
        }

        void ChangePlayerPreference(int? size = null, double? delay = null, int? position = null)
        {
            if (loadingPlayerPreference) return;
            // A null argument keeps the current value. For example, ChangePlayerPreference(delay:
            // 0.5) leaves Size and SubtitlePosition as they are.
            SavePlayerPreference(playerPreference with { Size = size ?? playerPreference.Size, SubtitlePosition = position ?? playerPreference.SubtitlePosition, Delay = delay ?? playerPreference.Delay });
        }

        void SavePlayerPreference(PlayerPreference next)
        {
            // The bounded record is pushed to the label, the active VOD session and the music
            // output before it is written. The write is skipped in testing mode and its errors are
            // ignored, so memory can differ from disk.
            playerPreference = next.Bounded();
            vod.SyncValue.Text = playerPreference.Delay.ToString("+0.0;-0.0;0.0") + "초";
            vodSession?.Preferences(playerPreference);
            if (music is not null && music.Output != playerPreference.MusicOutput) music.SetOutput(playerPreference.MusicOutput);
            if (!DevProfile.Testing)
            {
                try { File.WriteAllText(PlayerPreferencePath, JsonSerializer.Serialize(playerPreference)); }
                catch { }
            }
        }

        void ConfigureVodFlow(VodSession active)
        {
            // The previous playingEpisode is compared with the new versionTarget. preparedAttempt
            // survives only when the same episode continues, as after a version change, so
            // preparation is not started twice for it.
            if (playingEpisode?.Id != versionTarget) preparedAttempt = false;
            active.PreparedEnded = () => { if (!advancing) ClearPreparedNext(); };
            // Bumping seekRevision stops any seek loop still running for the previous session.
            seekRevision += 1; seekRunning = false; seekTarget = null; osdSeek = 0; lastSeek = DateTime.MinValue;
            List<EpisodeRow> ordered = EpisodeOrder.Episodes(detailEpisodes);
            playingEpisode = ordered.FirstOrDefault(x => x.Id == versionTarget);
            int index = playingEpisode is null ? -1 : ordered.IndexOf(playingEpisode);
            // The next episode is the following entry in EpisodeOrder order. For the last listed
            // episode it is null, and FindFollowingEpisode is started below.
            nextEpisode = index >= 0 ? ordered.ElementAtOrDefault(index + 1) : null;
            followingSeason = null;
            vod.Next.Content = nextEpisode is null ? "다음 회 ▶" : nextEpisode.Title + " ▶";
            nextCancelled = false; nextDismissed = false; nextEntered = false; nextRemaining = 10; nextTick = DateTime.UtcNow;
            vod.ShowNext(null, 10, true, false, 10);
            vod.SetMarkers(playingEpisode?.Markers ?? []);
            // The strip shows up to six episodes starting two before the current one. Index 1
            // shows entries 0–5, and index 7 shows entries 5–10.
            vod.SetEpisodes(index < 0 ? [] : ordered.Skip(Math.Max(0, index - 2)).Take(6).ToArray(), playingEpisode?.Id ?? 0, detail.Versions.Items.Cast<VersionRow>().ToArray());
            if (playingEpisode is not null)
                vod.SetEpisodeTitle(string.Join(" · ", new[] { detailCard?.Title, detail.SelectedSeason?.Title }.Where(x => !string.IsNullOrWhiteSpace(x))), playingEpisode.Title);
            // The captured session is passed along so UpdateVodNext can ignore ticks from a
            // session that has been replaced.
            active.PlaybackUpdated = (position, duration, paused) => UpdateVodNext(active, position, duration);
            // Returning true tells the session a next episode exists, so the card is shown with
            // the current countdown instead of plain end handling.
            active.HandleEnd = () =>
            {
                if (nextEpisode is null) return false;
                vod.ShowNext(nextEpisode, nextRemaining, !nextCancelled, nextCancelled, 10);
                return true;
            };
            if (index >= 0 && nextEpisode is null) _ = FindFollowingEpisode(active);
        }

        /// <summary>
        /// First pages in the rest of the current season while More is visible. If there is still
        /// no next episode, takes the first episode of the following season without adding it to
        /// detailEpisodes. followingSeason records that season so AdvanceVod can load it before
        /// switching.
        /// </summary>
        async Task FindFollowingEpisode(VodSession active)
        {
            SeasonRow season = detail.SelectedSeason;
            if (season is null || playingEpisode is null) return;
            if (detail.More.Visibility == Visibility.Visible)
            {
                while (detail.More.Visibility == Visibility.Visible)
                {
                    int before = detailEpisodes.Count;
                    await LoadDetailEpisodes(season, true);
                    // Stops when a page adds nothing, so a More button that stays visible cannot
                    // loop forever.
                    if (detailEpisodes.Count <= before) break;
                }
                if (ReferenceEquals(active, vodSession))
                {
                    List<EpisodeRow> ordered = EpisodeOrder.Episodes(detailEpisodes);
                    int index = ordered.FindIndex(x => x.Id == playingEpisode.Id);
                    nextEpisode = index < 0 ? null : ordered.ElementAtOrDefault(index + 1);
                }
            }
            // Results are applied only while active is still the current session, because the user
            // may have moved on during the loads.
            if (nextEpisode is not null || !ReferenceEquals(active, vodSession)) return;
            SeasonRow[] seasons = EpisodeOrder.Seasons(detailSeasons);
            int current = Array.FindIndex(seasons, x => x.Id == season.Id);
            SeasonRow following = seasons.ElementAtOrDefault(current + 1);
            if (current < 0 || following is null || detailClient is null || detailLibrary is null || detailDocument is null || detailCard is null || detailScope is null) return;
            try
            {
                EpisodeRow row = (await ReadFollowingSeason(following)).FirstOrDefault();
                if (ReferenceEquals(active, vodSession))
                {
                    nextEpisode = row;
                    followingSeason = following;
                }
            }
            catch { }
        }

        void UpdateVodNext(VodSession active, double position, double duration)
        {
            UpdateNextPreparation(active, position, duration);
            if (!ReferenceEquals(active, vodSession) || nextEpisode is null || duration <= 0) return;
            // The countdown starts at the credits marker if there is one, otherwise 30 s before
            // the end; a 1500 s episode without markers starts at 1470.
            double showAt = playingEpisode?.Markers?.FirstOrDefault(x => x.Type == "credits")?.Start ?? Math.Max(0, duration - 30);
            DateTime now = DateTime.UtcNow;
            // Time since the last tick is capped at 0–1 s, so a long gap between ticks cannot
            // consume the countdown at once.
            double elapsed = Math.Clamp((now - nextTick).TotalSeconds, 0, 1);
            nextTick = now;
            // Moving back before showAt re-arms the countdown and clears a dismissal.
            // nextCancelled is kept.
            if (position < showAt)
            {
                nextEntered = false; nextDismissed = false; nextRemaining = playerPreference.NextCountdown;
                vod.ShowNext(null, 10, true, false, 10);
                return;
            }
            if (!nextEntered)
            {
                nextEntered = true;
                nextRemaining = playerPreference.NextCountdown;
                // A configured countdown of zero or less means the card appears but never advances
                // on its own.
                if (playerPreference.NextCountdown <= 0) nextCancelled = true;
                nextTick = now;
            }
            if (nextDismissed) return;
            // Counts down only when not cancelled and not paused by the user.
            if (!nextCancelled && !active.UserPaused) nextRemaining -= elapsed;
            vod.ShowNext(nextEpisode, nextRemaining, !nextCancelled, false, Math.Max(1, playerPreference.NextCountdown));
            // The advancing check keeps repeated ticks at zero from starting a second AdvanceVod
            // while a switch runs.
            if (!nextCancelled && nextRemaining <= 0 && !advancing) _ = AdvanceVod(1);
        }

        void CancelNext()
        {
            // Dismissal lasts until playback goes back before showAt. Cancellation lasts until
            // ConfigureVodFlow runs for the next session.
            nextCancelled = true; nextDismissed = true;
            vod.ShowNext(null, 10, true, false, 10);
        }

        async Task SwitchVodEpisode(EpisodeRow row)
        {
            // advancing blocks other switches and version changes until this finishes.
            if (advancing || !detailOpen) return;
            advancing = true;
            // The label is read before closing so a version with the same label can be chosen for
            // the new episode.
            string label = (detail.Versions.SelectedItem as VersionRow)?.Label;
            if (nextPrepared?.MetadataId != row.Id) ClearPreparedNext();
            warmupScope?.Cancel();
            try
            {
                await CloseVod(false, "stopped");
                VodPrepared prepared = nextPrepared;
                // A matching prepared result supplies the version list and selected part without
                // fetching versions again.
                if (prepared is not null && prepared.MetadataId == row.Id)
                {
                    versionTarget = row.Id; versionsReceived = true;
                    detail.SetVersions(prepared.Options);
                    detail.Versions.SelectedItem = prepared.Options.First(x => x.PartId == prepared.PartId);
                }
                else
                {
                    await LoadDetailVersions(row.Id);
                    // With no label match, the selection made by LoadDetailVersions stays.
                    VersionRow version = detail.Versions.Items.Cast<VersionRow>().FirstOrDefault(x => x.Label == label);
                    if (version is not null) detail.Versions.SelectedItem = version;
                }
                await StartVod();
            }
            finally { advancing = false; }
        }

        async Task AdvanceVod(int direction)
        {
            // resolvingNeighbor keeps a second AdvanceVod from overlapping while seasons are
            // loading.
            if (advancing || resolvingNeighbor || playingEpisode is null) return;
            resolvingNeighbor = true;
            try
            {
                EpisodeRow target;
                if (direction > 0)
                {
                    target = nextEpisode;
                    // A next episode taken from the following season is not yet in detailEpisodes,
                    // so that season is loaded first and then cleared.
                    if (target is not null && followingSeason is not null && !detailEpisodes.Any(x => x.Id == target.Id))
                    {
                        await LoadDetailEpisodes(followingSeason, false);
                        followingSeason = null;
                    }
                }
                else
                {
                    List<EpisodeRow> ordered = EpisodeOrder.Episodes(detailEpisodes);
                    int index = ordered.FindIndex(x => x.Id == playingEpisode.Id);
                    // At the first episode of the list this is index -1, which gives null and
                    // falls through to the previous season.
                    target = ordered.ElementAtOrDefault(index - 1);
                    if (target is null && detail.SelectedSeason is { } selected)
                    {
                        SeasonRow[] seasons = EpisodeOrder.Seasons(detailSeasons);
                        int current = Array.FindIndex(seasons, x => x.Id == selected.Id);
                        // current > 0 means an earlier season exists. All of its pages are loaded
                        // so the last episode really is its last.
                        if (current > 0)
                        {
                            await LoadDetailEpisodes(seasons[current - 1], false);
                            while (detail.More.Visibility == Visibility.Visible)
                            {
                                int before = detailEpisodes.Count;
                                await LoadDetailEpisodes(seasons[current - 1], true);
                                if (detailEpisodes.Count <= before) break;
                            }
                            target = EpisodeOrder.Episodes(detailEpisodes).LastOrDefault();
                        }
                    }
                }
                if (target is not null) await SwitchVodEpisode(target);
            }
            finally { resolvingNeighbor = false; }
        }

        async Task ChangeVodVersion(VersionRow version)
        {
            VodSession session = vodSession;
            if (session is null || advancing) return;
            advancing = true; ClearPreparedNext(); 
            // Position, pause state, tracks and mute are captured before closing, because CloseVod
            // ends the session they come from.
            double position = session.Position; bool paused = session.Paused;
            VodTrack audio = vod.Audio.SelectedItem as VodTrack, subs = vod.Subs.SelectedItem as VodTrack;
            // A selected subtitle track with Id 0 is treated as subtitles off.
            bool subsOff = subs is { Id: 0 };
            bool muted = session.Native?.Read("mute") == "yes";
            try
            {
                await CloseVod(false, "stopped");
                detail.Versions.SelectedItem = version;
                await StartVod();
                VodSession next = vodSession;
                if (next is not null)
                {
                    await next.Seek(position);
                    if (audio is not null)
                    {
                        // Same matches the old audio track against the new version's list, because
                        // track objects differ between sessions.
                        VodTrack target = vod.Audio.Items.Cast<VodTrack>().FirstOrDefault(x => x.Same(audio));
                        if (target is not null) next.Track(target);
                    }
                    // Selecting a track with Id 0 restores the off state that was detected above.
                    if (subsOff) await next.SelectSubtitle(new VodTrack(0, "sub", "", "", "", null, false, null, false, false, false, false, "", false));
                    if (muted) next.Native?.Command("set", "mute", "yes");
                    // Pause is toggled only when the new session is not already paused, so a
                    // paused session stays paused.
                    if (paused && !next.Paused) next.TogglePause();
                }
            }
            finally { advancing = false; }
        }

        static bool NextPreparationEnabled => true;

        /// <summary>
        /// True only while playback runs steadily: ready and not paused, with the native player not
        /// paused, not waiting for cache, not seeking and not idle. At least 20 s of demuxer cache
        /// must also be present, parsed in invariant culture; a missing or unparsable value gives
        /// false.
        /// </summary>
        static bool PrepareEligible(VodSession active, double position, double duration)
        {
            VodNative native = active.Native;
            return active.Ready && !active.Paused && native is not null && native.Read("pause") != "yes" && native.Read("paused-for-cache") != "yes" && native.Read("seeking") != "yes" && native.Read("core-idle") != "yes" && double.TryParse(native.Read("demuxer-cache-duration"), NumberStyles.Float, CultureInfo.InvariantCulture, out double buffer) && buffer >= 20;
        }

        void UpdateNextPreparation(VodSession active, double position, double duration)
        {
            bool eligible = NextPreparationEnabled && ReferenceEquals(active, vodSession) && PrepareEligible(active, position, duration);
            // Leaving the steady state cancels any warmup in progress.
            if (!eligible) warmupScope?.Cancel();
            double? showAt = playingEpisode?.Markers?.FirstOrDefault(x => x.Type == "credits")?.Start;
            // Runs at most once per episode, when within 90 s of the end or past the credits
            // start. With duration 1500 and position 1415, the 90 s rule alone qualifies.
            if (eligible && !preparedAttempt && nextEpisode is not null && (duration > 0 && duration - position <= 90 || showAt is { } start && position >= start))
            {
                // The current part is recorded before preparation starts.
                preparedAttempt = true; playingPart = (detail.Versions.SelectedItem as VersionRow)?.PartId ?? 0; _ = PrepareNext(nextEpisode);
            }
        }

        Task PrepareNext(EpisodeRow episode)
        {
            if (!NextPreparationEnabled) return Task.CompletedTask;
            // A result for the same episode younger than three minutes is reused.
            if (nextPrepared?.MetadataId == episode.Id && DateTime.UtcNow - nextPrepared.Created < TimeSpan.FromMinutes(3)) return Task.CompletedTask;
            // A preparation still running for the same episode returns its existing task instead
            // of starting another.
            if (preparingMetadata == episode.Id && nextPreparing is { IsCompleted: false }) return nextPreparing;
            ClearPreparedNext();
            preparingMetadata = episode.Id;
            // Linked to detailScope, or to contentScope when there is no detail, so cancelling
            // either one cancels preparation.
            nextPreparingScope = CancellationTokenSource.CreateLinkedTokenSource(detailScope?.Token ?? contentScope.Token);
            long revision = nextPreparationRevision;
            return nextPreparing = PrepareNextCore(episode, revision, nextPreparingScope.Token);
        }
}
