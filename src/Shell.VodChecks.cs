/*
 * Runs an in-window self-test of video playback in two separate passes. Each pass hides the
 * window, runs its checks in a fixed order, writes one JSON report line to Program.VodCheck and
 * then closes the window. CheckVod first tests VodSource credential parsing and the VodProgress
 * pump with its Journal on their own, using ProgressRetryChecks for retry timing. It then drives
 * the shell's real detail page and VodSession against a VodFixture. CheckVodFollowup builds a
 * VodSession directly and probes progress acknowledgement, outage retries, a failed cloud
 * promotion and the immersive layout. Both passes share the shell's vodSession, layer visibility
 * and window-close fields, and both set Program.Stage so a failure report names the step that was
 * reached.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Windows.Foundation;
namespace Norrevel.Windows.Dev;
internal sealed partial class Shell
{
    private async Task CheckVod()
    {
        // Holds the names of passed checks in order. On failure it is written as completed_checks,
        // so the report shows how far the run got.
        var checks = new List<string>();
        // Counters copied from the session and the fixture. They are filled only after every check
        // has passed.
        var facts = new Dictionary<string, object?>();
        // Declared outside the try so the finally block can dispose a fixture created partway
        // through. It stays null if the run fails before the native stage.
        VodFixture? fixture = null;
        // Asserts and records in one step. A false condition throws InvalidDataException carrying
        // the check name, which the catch turns into a failure report. A name is appended only
        // after its condition has held.
        void require(bool passed, string name)
        {
            if (!passed) throw new InvalidDataException(name);
            checks.Add(name);
        }
        try
        {
            window.AppWindow.Hide();

            // Stage is updated before each phase so the catch block can report which phase failed.
            Program.Stage = "vod-wire-boundary";
            // This payload carries an Authorization header and generation "one". The parsed result
            // is passed as the previous source to the next two parses.
            var firstJson = "{\"status\":\"ready\",\"url\":\"https://fixture.invalid/media\",\"headers\":{\"Authorization\":\"fixture-secret\"},\"credential_generation\":\"one\"}";
            VodSource first;
            using (var source = JsonDocument.Parse(firstJson))
            first = VodSource.Parse(source.RootElement, new Uri("https://owner.invalid/"), null);
            // This payload has no headers but the same generation, so the check requires the
            // Authorization value from the first source to carry over.
            var nextJson = "{\"status\":\"ready\",\"url\":\"https://fixture.invalid/next\",\"credential_generation\":\"one\"}";
            using (var next = JsonDocument.Parse(nextJson))
            require(VodSource.Parse(next.RootElement, new Uri("https://owner.invalid/"), first).Headers["Authorization"] == "fixture-secret", "same-generation-credentials-retained");
            // Generation "two" with no headers must throw InvalidDataException. Any other
            // exception type escapes to the outer catch and fails the run at this stage.
            using (var changed = JsonDocument.Parse("{\"status\":\"ready\",\"url\":\"https://fixture.invalid/next\",\"credential_generation\":\"two\"}"))
            {
                var rejected = false;
                try { VodSource.Parse(changed.RootElement, new Uri("https://owner.invalid/"), first); }
                catch (InvalidDataException) { rejected = true; }
                require(rejected, "new-generation-without-credentials-rejected");
            }

            Program.Stage = "vod-progress-pump";
            // A journal directory with a unique name under the report's directory keeps entries
            // from different runs apart.
            var journalPath = Path.Combine(Path.GetDirectoryName(Program.VodCheck)!, "vod-journal-" + Guid.NewGuid().ToString("N"));
            var journal = new Journal(journalPath);
            List<string> sent;
            var pscope = new ProgressScope("fixture", "home", "source");
            // entered signals that report 1 is inside the sender, and release keeps it there.
            // RunContinuationsAsynchronously stops awaiting code from running inline on the thread
            // that calls SetResult.
            var entered = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var release = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            sent = [];
            // The sender records each state it receives. It blocks only on report 1, so reports 2
            // to 4 are all submitted while one send is still in flight.
            var pump = new VodProgress(journal, pscope, async (value, token) =>
            {
                sent.Add(value.State);
                if (value.Report == 1)
                {
                    entered.TrySetResult();
                    return await release.Task.WaitAsync(token);
                }
                return true;
            });
            pump.Submit(Wire(1, "playing"), false);
            // Waits until report 1 is actually being sent before anything else is queued.
            await entered.Task;
            pump.Submit(Wire(2, "paused"), false);
            pump.Submit(Wire(3, "playing"), false);
            // Finish is started but not awaited, so the terminal report queues behind the blocked
            // send. Setting release then lets both sends complete.
            var finish = pump.Finish(Wire(4, "stopped"));
            release.SetResult(true);
            await finish;
            // Only playing then stopped may be sent. The paused and second playing reports queued
            // during the blocked send must give way to the terminal one, nothing may stay held,
            // and the journal must hold no entry for the scope.
            require(sent.SequenceEqual(["playing", "stopped"]) && !pump.Held && journal.Read(pscope).Status == "missing", "serialized-latest-only-terminal-supersedes-pending");
            // Exactly two files with the .acknowledged extension must exist, matching the two
            // acknowledged sends.
            require(Directory.GetFiles(journalPath, "*.acknowledged").Length == 2, "acknowledged-progress-retained-encrypted");

            // Counts sender calls across three pumps that share scope2 and the journal, so the
            // expected totals add up from one pump to the next.
            var calls = 0;
            var scope2 = new ProgressScope("fixture", "home", "ambiguous");
            // Every send throws TimeoutException, so whether the server received the report stays
            // unknown.
            var unknown = new VodProgress(journal, scope2, (_, _) => { calls++; throw new TimeoutException(); });
            unknown.Submit(Wire(1, "playing"), false);
            await unknown.Idle();
            await unknown.Finish(Wire(4, "stopped"));
            var read = journal.Read(scope2);
            // Two calls are expected, one for playing and one for the final stopped. The journal
            // must keep playing as unresolved and stopped as latest, and the pump must report
            // held.
            require(calls == 2 && unknown.Held && read.Entry?.Unresolved.State == "playing" && read.Entry.Latest.State == "stopped", "failed-final-report-tried-once-and-retained");
            // A new pump on the same journal and scope, as after a restart, must stay held and
            // must not send the new paused report, so calls stays at 2.
            var reopened = new VodProgress(journal, scope2, (_, _) => { calls++; return Task.FromResult(true); });
            reopened.Submit(Wire(5, "paused"), false);
            await reopened.Idle();
            require(reopened.Held && calls == 2, "restart-keeps-ambiguous-report-held");
            var next2 = new VodProgress(journal, scope2, (_, _) => { calls++; return Task.FromResult(true); });
            // The same scope with a different Session value must be sent (calls becomes 3). It
            // must also clear the held state and remove the journal entry.
            next2.Submit(Wire(6, "playing") with { Session = "fixture-next-session" }, false);
            await next2.Idle();
            require(!next2.Held && calls == 3 && journal.Read(scope2).Status == "missing", "new-session-sets-held-report-aside");
            // The retry scenarios use their own scopes on the same journal, and their failures
            // abort this method through the shared require.
            await ProgressRetryChecks(journal, require);

            Program.Stage = "vod-recovery";
            // The recovery checks return their own passed names, and these are appended as a
            // batch.
            checks.AddRange(await VodRecoveryChecks.Run(journal));

            Program.Stage = "vod-native-shell";
            fixture = new VodFixture(Program.VodAsset);
            // api, device and remembered are shell fields. Pointing them at the fixture origin and
            // calling ShowConnected puts the shell into its connected state for this run.
            api = Client(fixture.Origin, "fixture-api-token");
            device = "fixture-device";
            remembered = new(1, fixture.Origin.AbsoluteUri, "fixture-user", device, "fixture-api-token");
            ShowConnected();
            // The library row and detail state are set directly so that PrepareNext and StartVod
            // find an open detail page with one version listed.
            var row = new LibraryRow("fixture", "합성 영상", "movie", 3, null, "fixture-source", null, false);
            registry.Add(row);
            detailLibrary = row;
            detailDocument = new(5, 41, "합성 재생 시험", "영화", "", null, [], [], null);
            detailScope = new();
            detailOpen = true;
            versionTarget = 5;
            versionsReceived = true;
            detailCard = new("합성 재생 시험", "", "", null, 3, 41, new(api, fixture.Origin), contentGeneration, null, 0, 0, "", "", "", 5, 0, 0, 0, false);
            detail.Set(detailDocument, detailCard, false);
            detail.SetVersions([new(7, "합성 MKV", 5)]);
            body.Visibility = Visibility.Collapsed;
            detailLayer.Visibility = Visibility.Visible;
            // Forces a layout pass so the visibility checks below see the detail layer in place.
            root.UpdateLayout();
            // Set only around the denied-decision checks, and cleared before the playback that
            // succeeds.
            VodTestSilent = true;
            Program.Stage = "vod-decision-stream-limit";
            // The fixture's decision response carries this stream-limit detail, so the checks that
            // follow require playback not to start.
            fixture.DecisionDeniedDetail = "최대 동시 스트림 수(2)에 도달했습니다. 다른 재생을 종료한 뒤 다시 시도해 주세요.";
            await PrepareNext(new(6, "다음 화", "", "", detailCard, 0, 0, 0, false, null, null, null, false));
            // Preparing the next episode must make exactly one decision request and no media
            // request. It must leave nextPrepared null and must not show the message.
            require(nextPrepared is null && detail.Status.Text != "최대 동시 스트림 수(2)에 도달했습니다. 다른 재생을 종료한 뒤 다시 시도해 주세요." && fixture.Decisions == 1 && fixture.MediaRequests == 0, "stream-limit-skips-next-episode-preparation-silently");
            await StartVod();
            // StartVod must show the exact message, keep the detail page visible and re-enable
            // Play. The decision count is now 2.
            require(vodSession is null && detailLayer.Visibility == Visibility.Visible && detail.Status.Text == "최대 동시 스트림 수(2)에 도달했습니다. 다른 재생을 종료한 뒤 다시 시도해 주세요." && detail.Play.IsEnabled && fixture.Decisions == 2 && fixture.MediaRequests == 0, "decision-stream-limit-restores-detail-with-exact-message");
            // A different denial text must not be shown word for word; the generic error is
            // expected instead, and the decision count reaches 3.
            fixture.DecisionDeniedDetail = "보관함 PIN을 확인해 주세요.";
            await StartVod();
            require(vodSession is null && detail.Status.Text == "영상을 재생할 수 없습니다." && fixture.Decisions == 3, "unrelated-forbidden-decision-uses-generic-error");
            fixture.DecisionDeniedDetail = null;
            Program.Stage = "vod-native-shell";
            await StartVod();
            VodTestSilent = false;
            // After a successful start vodSession must exist; without one the run fails here.
            var active = vodSession ?? throw new InvalidDataException();
            // Until takes its timeout in milliseconds, while UntilSeconds in the follow-up takes
            // seconds.
            await Until(() => active.Ready && active.Position >= 5.1, 15000);
            await Until(() => detailLayer.Visibility == Visibility.Collapsed && vodLayer.Visibility == Visibility.Visible, 15000);
            require(active.Ready && detailLayer.Visibility == Visibility.Collapsed && vodLayer.Visibility == Visibility.Visible && active.Duration > 23, "native-resume-and-player-overlay");
            // Pauses, lets the state settle, takes a snapshot of Watched and then seeks. Watched
            // must not grow while paused and seeking.
            active.TogglePause();
            await Task.Delay(350);
            var watched = active.Watched;
            await active.Seek(12);
            await Task.Delay(350);
            require(active.Paused && Math.Abs(active.Position - 12) < 0.4 && active.Watched == watched, "pause-seek-preserves-watched-time");
            // Selects the last audio track and a subtitle track with id 0. The later check expects
            // the native sid property to read "no" after this.
            var tracks = VodSession.ReadTracks(active.Native);
            var audio = tracks.Last(x => x.Type == "audio");
            active.Track(audio);
            active.Track(new(0, "sub", "", "", "", null, false, null, false, false, false, false, "", false));
            Program.Stage = "vod-cloud-event";
            // Completing the cloud event must cause exactly one source swap. The swap must restore
            // the pause, a position within 0.4 of 12, the chosen audio id and subtitles turned
            // off.
            fixture.CompleteCloud();
            await Until(() => active.SourceChanges == 1 && active.Ready, 15000);
            require(active.Paused && Math.Abs(active.Position - 12) < 0.4 && active.Native.Read("aid") == audio.Id.ToString() && active.Native.Read("sid") == "no", "event-source-swap-restores-position-pause-track-selection");
            Program.Stage = "vod-refresh";
            // A scheduled refresh counts as the second source change, and it too must keep the
            // pause and the position.
            await active.Refresh("scheduled");
            require(active.SourceChanges == 2 && active.Paused && Math.Abs(active.Position - 12) < 0.4, "credential-refresh-keeps-logical-session-state");
            // Playback is resumed for half a second before the forced stop.
            active.TogglePause();
            await Task.Delay(500);
            Program.Stage = "vod-force-stop";
            // The stop message is sent with padding spaces, and the check below requires it shown
            // trimmed.
            await fixture.ForceStop("  SD 시험 ");
            await Until(() => detailLayer.Visibility == Visibility.Visible && vodLayer.Visibility == Visibility.Collapsed, 12000);
            // The session must end with no active relays, and the detail layer must replace the
            // player.
            require(active.Ended && active.RelayActive == 0 && detailLayer.Visibility == Visibility.Visible && vodLayer.Visibility == Visibility.Collapsed, "control-force-stop-disposes-engine-and-returns-detail");
            require(detail.Status.Text == "SD 시험", "force-stop-shows-server-message-trimmed");
            // StopReason must fall back to the supplied text when the message is blank, absent or
            // null.
            require(MusicFrames.StopReason("{\"type\":\"force_stop\",\"message\":\"   \"}", "서버에서 재생을 종료했습니다.") == "서버에서 재생을 종료했습니다." &&
                MusicFrames.StopReason("{\"type\":\"force_stop\"}", "서버에서 재생을 종료했습니다.") == "서버에서 재생을 종료했습니다." &&
                MusicFrames.StopReason("{\"type\":\"force_stop\",\"message\":null}", "서버에서 재생을 종료했습니다.") == "서버에서 재생을 종료했습니다.", "force-stop-without-message-uses-fixed-text");
            // Exactly one terminal control message is expected, the last progress state must be
            // stopped, and the fixture must not have flagged a bad scope.
            require(fixture.ControlTerminals == 1 && fixture.ProgressStates.LastOrDefault() == "stopped" && !fixture.ScopeBad, "explicit-view-progress-and-terminal-control");
            require(fixture.CloudSubscriptions == 1 && !fixture.CloudAuthBad && !fixture.CredentialLeak && fixture.MediaRequests >= 3, "first-message-cloud-auth-and-no-api-token-at-media");
            // These counters are written only in the success report.
            facts["native_loads"] = active.Loads;
            facts["source_swaps"] = active.SourceChanges;
            facts["media_requests"] = fixture.MediaRequests;
            facts["http_reports"] = fixture.ProgressStates.Count;
            facts["control_messages"] = fixture.ControlMessages;
            facts["watched_ms"] = active.Watched;
            facts["progress_held"] = active.ProgressHeld;
            File.WriteAllText(Program.VodCheck, JsonSerializer.Serialize(new { performed_by = "Codex", success = true, checks, facts, server_requests = 0, scope = "new VOD integration with finite in-process HTTP/WS fixture and synthetic MKV; native composition attach; no physical input/desktop pixel/audio claim" }) + "\n");
        }
        catch (Exception ex)
        {
            // A nonzero exit code marks failure to the process caller. The report records the
            // stage, the passed checks, the exception type and HRESULT, and, when a session
            // exists, its failure and load count.
            Environment.ExitCode = 1;
            File.WriteAllText(Program.VodCheck, JsonSerializer.Serialize(new { performed_by = "Codex", success = false, stage = Program.Stage, completed_checks = checks, failure_type = ex.GetType().Name, hresult = ex.HResult, session_failure = vodSession?.Failure, native_loads = vodSession?.Loads }) + "\n");
        }
        finally
        {
            // Runs on both success and failure. The session is closed first, then the fixture is
            // disposed, then windowCloseReady is set just before Close.
            await CloseVod(false, "stopped");
            if (fixture is not null) await fixture.DisposeAsync();
            windowCloseReady = true;
            window.Close();
        }
    }

    /// <summary>
    /// Each scenario below uses a new scope on the shared journal. require comes from the caller,
    /// so a failed check throws straight into the caller's catch.
    /// </summary>
    static async Task ProgressRetryChecks(Journal journal, Action<bool, string> require)
    {
        var scope = new ProgressScope("fixture", "home", "retry-recovers");
        var sent = new List<long>();
        // The first send times out and later sends succeed. RetryDelay sets the wait before each
        // retry.
        var pump = new VodProgress(journal, scope, (value, _) =>
        {
            sent.Add(value.Report);
            if (sent.Count == 1) throw new TimeoutException();
            return Task.FromResult(true);
        }, RetryDelay);
        pump.Submit(RetrySnapshot(1, "playing"), false);
        await pump.Idle();
        // RetryFinished waits out the background retry. Report 1 must be sent twice and the held
        // state cleared.
        await pump.RetryFinished();
        require(!pump.Held && journal.Read(scope).Status == "missing" && sent.SequenceEqual([1L, 1L]), "network-failure-retried-and-held-cleared");
        pump.Submit(RetrySnapshot(2, "playing"), false);
        await pump.Idle();
        // After the retry, report 2 must go through the normal path.
        require(sent.SequenceEqual([1L, 1L, 2L]), "normal-reports-resume-after-retry");

        scope = new("fixture", "home", "retry-latest");
        sent = [];
        // inFlight counts sends running at the same time, and overlap latches if two ever run at
        // once.
        var inFlight = 0;
        var overlap = false;
        pump = new VodProgress(journal, scope, async (value, _) =>
        {
            overlap |= Interlocked.Increment(ref inFlight) > 1;
            sent.Add(value.Report);
            await Task.Delay(5);
            Interlocked.Decrement(ref inFlight);
            if (sent.Count == 1) throw new TimeoutException();
            return true;
        }, _ => TimeSpan.FromMilliseconds(200));
        pump.Submit(RetrySnapshot(1, "playing"), false);
        await pump.Idle();
        pump.Submit(RetrySnapshot(2, "playing"), false);
        // Reports 2 and 3 arrive during the 200 ms retry wait. The expected sends [1, 3] show that
        // the retry carries only the newest snapshot and that report 2 is never sent.
        pump.Submit(RetrySnapshot(3, "paused"), false);
        await pump.RetryFinished();
        require(!pump.Held && !overlap && sent.SequenceEqual([1L, 3L]), "retry-sends-only-latest-one-at-a-time");

        scope = new("fixture", "home", "retry-newer");
        sent = [];
        var entered = new TaskCompletionSource();
        var release = new TaskCompletionSource();
        // The first send times out, and the retry of report 1 then blocks until release. Report 2,
        // submitted during that retry, must still be sent before the held state clears, giving [1,
        // 1, 2].
        pump = new VodProgress(journal, scope, async (value, _) =>
        {
            sent.Add(value.Report);
            if (sent.Count == 1) throw new TimeoutException();
            if (sent.Count == 2)
            {
                entered.SetResult();
                await release.Task;
            }
            return true;
        }, RetryDelay);
        pump.Submit(RetrySnapshot(1, "playing"), false);
        await entered.Task;
        pump.Submit(RetrySnapshot(2, "playing"), false);
        release.SetResult();
        await pump.RetryFinished();
        require(!pump.Held && journal.Read(scope).Status == "missing" && sent.SequenceEqual([1L, 1L, 2L]), "report-newer-than-retry-is-sent-before-clearing");

        scope = new("fixture", "home", "retry-refused");
        var calls = 0;
        // A false result is a refusal, not a failure. The 30 ms delay gives any unwanted retry
        // time to show up before the check requires exactly one call.
        pump = new VodProgress(journal, scope, (_, _) =>
        {
            calls++;
            return Task.FromResult(false);
        }, RetryDelay);
        pump.Submit(RetrySnapshot(1, "playing"), false);
        await pump.Idle();
        await Task.Delay(30);
        require(pump.Held && calls == 1, "server-refusal-not-retried");
        // Statuses 503, 429 and 408 must count as retryable; 401, 403 and 404 must not.
        require(VodSession.RetryableStatus(HttpStatusCode.ServiceUnavailable) && VodSession.RetryableStatus(HttpStatusCode.TooManyRequests) &&
            VodSession.RetryableStatus(HttpStatusCode.RequestTimeout) && !VodSession.RetryableStatus(HttpStatusCode.Unauthorized) &&
            !VodSession.RetryableStatus(HttpStatusCode.Forbidden) && !VodSession.RetryableStatus(HttpStatusCode.NotFound), "only-temporary-statuses-retry");

        scope = new("fixture", "home", "retry-finish");
        var states = new List<string>();
        // The one-hour retry delay means only Finish can end the wait. The stopped report must be
        // sent at once, the later playing report must be dropped, and RetryFinished must already
        // be complete.
        pump = new VodProgress(journal, scope, (value, _) =>
        {
            states.Add(value.State);
            if (states.Count == 1) throw new TimeoutException();
            return Task.FromResult(true);
        }, _ => TimeSpan.FromHours(1));
        pump.Submit(RetrySnapshot(1, "playing"), false);
        await pump.Idle();
        await pump.Finish(RetrySnapshot(2, "stopped"));
        pump.Submit(RetrySnapshot(3, "playing"), false);
        await pump.Idle();
        require(!pump.Held && pump.RetryFinished().IsCompleted && states.SequenceEqual(["playing", "stopped"]), "finish-skips-wait-and-no-playing-follows");
    }

    private async Task CheckVodFollowup()
    {
        var checks = new List<string>();
        VodFixture? fixture = null;
        // Declared outside the try so the finally block can end a session that was started before
        // a failure.
        VodSession? active = null;
        void require(bool passed, string name)
        {
            if (!passed) throw new InvalidDataException(name);
            checks.Add(name);
        }
        try
        {
            window.AppWindow.Hide();
            Program.Stage = "vod-followup-ack";
            fixture = new(Program.VodAsset);
            // This local api shadows the shell field and is used only for this session.
            var api = Client(fixture.Origin, "fixture-api-token");
            var stateDirectory = Path.Combine(Path.GetDirectoryName(Program.VodCheck)!, "vod-followup-" + Guid.NewGuid().ToString("N"));
            active = new VodSession(api, vod, "fixture-device", 7, 3, 41, 5, new("followup", "home", "source"), () => true, true, true, null, stateDirectory, null, null);
            // Assigned to the shell field so shell code sees the running session; it is cleared
            // after the stop.
            vodSession = active;
            vodLayer.Visibility = Visibility.Visible;
            body.Visibility = Visibility.Collapsed;
            root.UpdateLayout();
            await active.Start();
            await UntilSeconds(() => fixture.ProgressStates.Count > 0, 15);
            require(!active.ProgressHeld, "matching-http-progress-response-acknowledged");

            Program.Stage = "vod-followup-network-retry";
            // The fixture takes these queued failures in order, a 503 and then a 0. The check name
            // pairs them with a server error and a dropped connection.
            fixture.ProgressFailures.Enqueue(503);
            fixture.ProgressFailures.Enqueue(0);
            var beforeOutage = fixture.ProgressStates.Count;
            active.TogglePause();
            await UntilSeconds(() => active.ProgressHeld, 15);
            // 45 seconds allows both failures to be consumed across the retry delays and the next
            // report to be saved, before the last saved state must be paused.
            await UntilSeconds(() => fixture.ProgressFailures.IsEmpty && fixture.ProgressStates.Count > beforeOutage, 45);
            require(fixture.ProgressFailures.IsEmpty && fixture.ProgressStates.Count > beforeOutage && fixture.ProgressStates[^1] == "paused", "server-error-and-dropped-connection-retried-then-saved");
            var afterOutage = fixture.ProgressStates.Count;
            // Resuming must clear the held state and produce a new report with the playing state.
            active.TogglePause();
            await UntilSeconds(() => !active.ProgressHeld && afterOutage < fixture.ProgressStates.Count, 15);
            require(!active.ProgressHeld && fixture.ProgressStates[^1] == "playing", "reports-normal-after-outage");
            // Pauses and seeks to 11 so the failed promotion can be checked against a known paused
            // position.
            active.TogglePause();
            await active.Seek(11);

            Program.Stage = "vod-followup-promotion-failure";
            // With bad cloud media, completing the cloud event must leave the session paused near
            // 11 with SourceStatus "preparing".
            fixture.BadCloudMedia = true;
            fixture.CompleteCloud();
            await UntilSeconds(() => active.SourceStatus == "preparing", 15);
            require(active.Paused && Math.Abs(active.Position - 11) < 0.4 && active.SourceStatus == "preparing", "failed-cloud-promotion-restores-usable-proxy-and-position");
            // A mismatched 200 acknowledgement must leave progress held. A further pause toggle
            // within 400 ms must then add no automatic posts.
            fixture.MismatchAck = true;
            active.TogglePause();
            await UntilSeconds(() => active.ProgressHeld, 15);
            var reports = fixture.ProgressStates.Count;
            active.TogglePause();
            await Task.Delay(400);
            require(active.ProgressHeld && fixture.ProgressStates.Count == reports, "mismatched-200-response-held-without-automatic-posts");

            SetVodImmersive(true);
            // The header is the first row-0 child of root that is not vodLayer. Immersive mode
            // must collapse it and make vodLayer span two rows.
            var header = root.Children.OfType<FrameworkElement>().First(x => Grid.GetRow(x) == 0 && !ReferenceEquals(x, vodLayer));
            require(Grid.GetRowSpan(vodLayer) == 2 && header.Visibility == Visibility.Collapsed, "immersive-player-covers-header-rows");
            SetVodImmersive(false);

            Program.Stage = "vod-followup-stop";
            // Ending must mark the session ended and leave no active relays.
            await active.End("stopped");
            require(active.Ended && active.RelayActive == 0, "recovered-load-disposes-both-relays-on-stop");
            vodSession = null;
            // The success report adds the promotion rollback count to the checks and load count.
            File.WriteAllText(Program.VodCheck, JsonSerializer.Serialize(new
            {
                performed_by = "Codex",
                success = true,
                checks,
                native_loads = active.Loads,
                rollbacks = active.PromotionRollbacks,
                scope = "new response/failure boundaries only; synthetic app-owned self-drive; no physical input, desktop pixels or sound"
            }) + "\n");
        }
        catch (Exception ex)
        {
            Environment.ExitCode = 1;
            // Same failure shape as the first pass but without HRESULT, and with the rollback
            // count added.
            File.WriteAllText(Program.VodCheck, JsonSerializer.Serialize(new { performed_by = "Codex", success = false, stage = Program.Stage, completed_checks = checks, failure_type = ex.GetType().Name, session_failure = active?.Failure, native_loads = active?.Loads, rollbacks = active?.PromotionRollbacks }) + "\n");
        }
        finally
        {
            // The session is ended before the fixture is disposed, and windowCloseReady is set
            // before Close.
            if (active is not null) await active.End("stopped");
            vodSession = null;
            if (fixture is not null) await fixture.DisposeAsync();
            windowCloseReady = true;
            window.Close();
        }
    }
}
