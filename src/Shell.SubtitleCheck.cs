/*
 * Runs a scripted series of subtitle scenarios on the video layer, each under a named
 * Program.Stage. Every assertion is recorded in a shared list, and the first false one throws, so
 * all later stages are skipped. The inner catch then writes a failure report to
 * Program.SubtitleCheck with the current stage, the checks so far and diagnostic state. A full
 * pass writes a success report instead. Either way the window is closed afterwards, and an
 * exception thrown while writing a report is rethrown only after closing.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace Norrevel.Windows.Dev;

internal sealed partial class Shell
{
    private async Task CheckSubtitles()
    {
        // The flags are tested in this order, so if several are set, retention wins over actual,
        // and actual wins over cancellation; none of the main sequence runs then.
        if (Program.SubtitleRetentionOnly) { await CheckSubtitleRetention(); return; }
        if (Program.SubtitleActual) { await CheckSubtitlesActual(); return; }
        if (Program.SubtitleCancelOnly) { await CheckSubtitleCancellation(); return; }
        var checks = new List<string>();
        FixtureServer fixture = null;
        VodSession active = null;
        Exception failure = null;
        // Each stage opens one fixture-backed session through SubtitleRun and settles it again.
        var run = new SubtitleRun(this);
        async Task Open(string mode, string asset = null, int subtitleStatus = 0, int body = 0)
        {
            await run.Start(mode, asset, subtitleStatus, body);
            fixture = run.Fixture; active = run.Active;
        }
        Task Settle() => run.Stop();
        VodSource Source(string generation) => run.Source(generation);
        try
        {
            try
            {
                // The window is hidden, the video layer shown and the body collapsed, then a
                // layout pass is forced so the menu controls are measured before any check reads
                // them.
                window.AppWindow.Hide();
                device = "fixture-device";
                vodLayer.Visibility = Visibility.Visible;
                body.Visibility = Visibility.Collapsed;
                root.UpdateLayout();
                Program.Stage = "subtitle-language-policy";
                // Entries look like "True/name" or "False/name" because bool formats with a
                // capital letter; on failure the list therefore ends with exactly one False entry
                // naming the failed check.
                void Proof(bool ok, string name) { checks.Add(ok + "/" + name); if (!ok) throw new InvalidOperationException(name); }
                // One check covers both sets: all six spellings, including hyphen and underscore
                // region forms, must be accepted, and the five others, the empty string among
                // them, must be rejected.
                Proof(new[] { "ko", "kor", "KO-KR", "ko_KR", "Korean", "한국어" }.All(SubtitlePolicy.Korean) &&
                    new[] { "en", "jpn", "zh", "und", "" }.All(x => !SubtitlePolicy.Korean(x)), "korean-aliases-and-regional-tags-only");
                // Passing Proof lets CheckAssKorean add to the same list and stop the run the same
                // way.
                CheckAssKorean(Proof);
                Program.Stage = "subtitle-embedded-default";
                await Open("embedded");
                // Single throws if there is no Korean embedded subtitle track or more than one,
                // which ends in the failure report without a named check.
                var korean = VodSession.ReadTracks(active.Native).Single(x => x.Type == "sub" && SubtitlePolicy.Korean(x.Language));
                // The native "sid" value is a string, so it is compared against the track Id
                // formatted as text.
                Proof(active.Native.Read("sid") == korean.Id.ToString() && vod.Subs.SelectedItem is VodTrack t && t.ServerDefault, "server-korean-embedded-default-selected");
                Proof(fixture.Ready && vod.Audio.Items.Count == 2 && !vod.Subs.Items.Cast<VodTrack>().Any(x => x.SubtitleId is 93 or 94 or 95),
                    "foreign-unknown-and-other-part-subtitles-hidden-audio-retained");
                // A fresh LiveCanvas reads the same native handle; two items are expected, the Id
                // 0 off entry and one Korean track.
                var live = new LiveCanvas(); live.Tracks(active.Native);
                Proof(live.Subs.Items.Count == 2 && live.Subs.Items.Cast<VodTrack>().All(x => x.Id == 0 || SubtitlePolicy.Korean(x.Language)), "live-subtitle-menu-shares-korean-only-policy");
                await Settle();
                Program.Stage = "subtitle-external-default";
                await Open("external");
                await CaptureWhilePresented(() => CaptureSubtitleMenu("subtitle-menu-light"));
                var externalSelection = vod.Subs.SelectedItem as VodTrack;
                Proof(externalSelection?.External == true && externalSelection.SubtitleId == 91 && externalSelection.ServerDefault &&
                    fixture.ForeignSubtitleRequests == 0 && fixture.Ready, "server-external-korean-default-decoded-with-no-foreign-fetch");
                var second = vod.Subs.Items.Cast<VodTrack>().Single(x => x.SubtitleId == 92);
                // The dark capture follows the switch to sidecar 92, while the light capture
                // showed the server default 91.
                await active.SelectSubtitle(second);
                await CaptureWhilePresented(() => CaptureSubtitleMenu("subtitle-menu-dark"));
                var secondSelection = vod.Subs.SelectedItem as VodTrack;
                Proof(secondSelection?.SubtitleId == 92, "second-korean-sidecar-selection-keeps-exact-server-id");
                await Task.Delay(100);
                // The screenshot file sits beside the report with a ".korean.png" suffix; the
                // success report later checks whether it exists.
                active.Native.Command("screenshot-to-file", Program.SubtitleCheck + ".korean.png", "window");
                Program.Stage = "subtitle-source-replacement";
                await active.Load(Source("subtitle-two"), 6, false, false);
                // Selection is read only after SubtitlesSettled completes, so restoring after the
                // reload has finished.
                await active.SubtitlesSettled;
                await CaptureWhilePresented(() => CaptureSubtitleMenu("subtitle-menu-reload"));
                var selectedAfterReplacement = vod.Subs.SelectedItem as VodTrack;
                Proof(selectedAfterReplacement?.SubtitleId == 92 && fixture.SubtitleRequests == 2,
                    "selected-sidecar-restored-after-native-source-reload-from-memory");
                // A track with Id 0 stands for subtitles off, the same Id the live menu check
                // accepts.
                await active.SelectSubtitle(new VodTrack(0, "sub", "", "", "", null, false, null, false, false, false, false, "", false));
                await active.Load(Source("subtitle-three"), 6, false, false);
                await active.SubtitlesSettled;
                // A native "sid" of "no" means no subtitle is active, and the off choice must
                // survive the new source.
                Proof(active.Native.Read("sid") == "no" && (vod.Subs.SelectedItem as VodTrack)?.Id == 0 &&
                    fixture.SubtitleRequests == 2, "explicit-subtitle-off-survives-source-reload");
                // The English track comes straight from the native track list, bypassing the
                // filtered menu, to test the selection handler directly.
                var english = VodSession.ReadTracks(active.Native).Single(x => x.Type == "sub" && x.Language == "eng");
                await active.SelectSubtitle(english);
                Proof(active.Native.Read("sid") == "no" && !fixture.ScopeBad, "foreign-track-cannot-be-enabled-through-selection-handler");
                await Settle();
                Program.Stage = "subtitle-no-korean";
                await Open("foreign", Path.Combine(Path.GetDirectoryName(Program.SubtitleCheck), "subtitle-assets-20261024", "english-only.mkv"));
                // "time-pos" is read before and after a 300 ms wait; differing values show
                // playback kept running without a subtitle.
                var positionBeforeNoKorean = active.Native.Read("time-pos");
                await Task.Delay(300);
                Proof(active.Native.Read("sid") == "no" && vod.Subs.Items.Count == 1 && active.Native.Read("time-pos") != positionBeforeNoKorean &&
                    fixture.ForeignSubtitleRequests == 0, "no-korean-means-off-with-video-continuing");
                await Settle();
                Program.Stage = "subtitle-und-ass"; await Open("und-ass", Path.Combine(Path.GetDirectoryName(Program.SubtitleCheck), "subtitle-assets-20261024", "english-only.mkv"));
                Proof(vod.Subs.SelectedItem is VodTrack assTrack && assTrack.External && assTrack.SubtitleId == 96 && assTrack.Inferred && fixture.Ready && fixture.ForeignSubtitleRequests == 0,
                    "untagged-korean-ass-auto-and-tagged-english-ass-never-fetched");
                await CaptureWhilePresented(() => CaptureSubtitleMenu("subtitle-menu-ass"));
                await Settle();
                // Same source as the stage before, but the trailing 2 (also used in the size-bound
                // stage) must leave only one menu entry while the video still becomes ready.
                Program.Stage = "subtitle-und-ass-rejected"; await Open("und-ass", Path.Combine(Path.GetDirectoryName(Program.SubtitleCheck), "subtitle-assets-20261024", "english-only.mkv"), 0, 2);
                Proof(vod.Subs.Items.Count == 1 && active.Ready && fixture.SubtitleRequests == 2, "oversize-untagged-ass-hidden-and-video-ready");
                await Settle();
                // A 503 for the sidecar must set SubtitleFailure to "load" and fall back to a
                // Korean selection.
                Program.Stage = "subtitle-unavailable"; await Open("external", subtitleStatus: 503);
                Proof(active.Ready && active.SubtitleFailure == "load" && fixture.Ready &&
                    SubtitlePolicy.Korean((vod.Subs.SelectedItem as VodTrack)?.Language) && fixture.ForeignSubtitleRequests == 0, "sidecar-failure-keeps-video-and-korean-embedded-fallback");
                await Settle();
                Program.Stage = "subtitle-encoding-fallback"; await Open("external", null, 0, 1);
                await CaptureWhilePresented(() => CaptureSubtitleMenu("subtitle-menu-unknown"));
                Proof(fixture.SubtitleVttRequests == 1 && active.Ready && fixture.Ready, "non-utf8-raw-uses-server-utf8-vtt");
                await Settle();
                Program.Stage = "subtitle-size-bound"; await Open("external", null, 0, 2);
                Proof(active.Ready && active.SubtitleFailure == "load" && fixture.SubtitleRequests == 1 && fixture.ForeignSubtitleRequests == 0,
                    "oversize-sidecar-rejected-without-stopping-video");
                await Settle();
                // korean_render is true only if the native screenshot was written; a newline ends
                // the JSON.
                File.WriteAllText(Program.SubtitleCheck, JsonSerializer.Serialize(new { performed_by = "Codex", success = true, checks, korean_render = File.Exists(Program.SubtitleCheck + ".korean.png"), scope = "new Korean subtitle policy/catalog/sidecar native boundaries; synthetic files, no physical input/desktop/audio claim" }) + "\n");
            }
            catch (Exception error)
            {
                // The exit code marks the failure even though the exception is caught here.
                Environment.ExitCode = 1;
                // Null-conditional reads let the report be written even when active or fixture is
                // null.
                File.WriteAllText(Program.SubtitleCheck, JsonSerializer.Serialize(new {
                    performed_by="Codex", success=false, stage=Program.Stage, checks, failure_type=error.GetType().Name,
                    subtitle_failure=active?.SubtitleFailure, native_sid=active?.Native?.Read("sid"), menu_count=vod.Subs.Items.Count,
                    subtitle_requests=fixture?.SubtitleRequests, scope_bad=fixture?.ScopeBad
                }) + "\n");
            }
        }
        catch (Exception error) { failure = error; }
        await Settle();
        // windowCloseReady is set before Close, so the flag is already true when closing begins.
        windowCloseReady = true; window.Close();
        // ExceptionDispatchInfo rethrows with the original stack trace, and only after the window
        // is closed.
        if (failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
    }
}
