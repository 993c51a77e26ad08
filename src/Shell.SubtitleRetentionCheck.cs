/*
 * Runs a subtitle-selection self-test against a local fixture with the main window hidden, then
 * writes a JSON verdict and closes the window. The method starts a playback session in
 * external-subtitle mode and selects subtitle ids 92, 91 and 92. After each selection it requires
 * exactly one native external subtitle track and a matching selected item. It then turns subtitles
 * off and requires zero external tracks, a native "sid" of "no", and no foreign subtitle requests.
 * Any exception produces a failure report instead, and the finally block always releases what is
 * still held.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Storage.Pickers;
using Windows.UI;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using WinRT.Interop;

namespace Norrevel.Windows.Dev;

internal sealed partial class Shell
{
    private async Task CheckSubtitleRetention()
    {
        // Both start null and are nulled again after cleanup on the success path, so the finally
        // block only ends or disposes what was not already released.
        VodFixture? fixture = null;
        VodSession? session = null;
        try
        {
            try
            {
                window.AppWindow.Hide();
                device = "fixture-device";
                vodLayer.Visibility = Visibility.Visible;
                body.Visibility = Visibility.Collapsed;
                root.UpdateLayout();
                fixture = new VodFixture(Program.SubtitleAsset)
                {
                    InitialReady = true,
                    SubtitleMode = "external"
                };
                var client = Client(fixture.Origin, "fixture-api-token");
                session = new VodSession(
                    client,
                    vod,
                    device,
                    7,
                    3,
                    41,
                    5,
                    new ProgressScope("fixture", "home", Guid.NewGuid().ToString("N")),
                    () => !closed,
                    silent: true,
                    controlEnabled: true,
                    journal: Program.SubtitleCheck + ".journal");
                // Published in the shared vodSession field, which every exit path clears again.
                vodSession = session;
                await session.Start();
                // Selections begin only once SubtitlesSettled has completed.
                await session.SubtitlesSettled;
                var evidence = new List<int>();
                // Returning to 92 after 91 checks that the earlier track does not stay loaded, so
                // a passing run records evidence as 1, 1, 1.
                var selections = new long[] { 92, 91, 92 };
                for (var index = 0; index < selections.Length; index++)
                {
                    var wanted = selections[index];
                    await session.SelectSubtitle(vod.Subs.Items.Cast<VodTrack>()
                        .Single(value => value.SubtitleId == wanted));
                    var active = VodSession.ReadTracks(session.Native);
                    evidence.Add(active.Count(value => value.Type == "sub" && value.External));
                    var selected = vod.Subs.SelectedItem as VodTrack;
                    // A count other than 1, or a selected id that differs from the wanted one,
                    // throws and sends control to the failure report.
                    if (evidence.Last() != 1 || selected?.SubtitleId != wanted)
                        throw new InvalidDataException();
                }
                // A track with SubtitleId 0 and empty fields turns subtitles off, as the checks
                // below confirm.
                await session.SelectSubtitle(new VodTrack(
                    0, "sub", "", "", "", null, false, null, false, false, false, false, "", false));
                var final = VodSession.ReadTracks(session.Native);
                var remaining = final.Count(value => value.Type == "sub" && value.External);
                if (remaining != 0 || session.Native.Read("sid") != "no" ||
                    fixture.ForeignSubtitleRequests != 0)
                    throw new InvalidDataException();
                // Ending and disposing before the report lets it read session.Ended, and nulling
                // the locals keeps the finally block from repeating this cleanup.
                await session.End("stopped");
                vodSession = null;
                await fixture.DisposeAsync();
                fixture = null;
                File.WriteAllText(Program.SubtitleCheck, JsonSerializer.Serialize(new
                {
                    performed_by = "Codex",
                    success = true,
                    native_external_counts_after_three_switches = evidence,
                    off_native_external_count = remaining,
                    engine_disposed = session.Ended,
                    scope = "new old-sidecar native-track retention boundary only; " +
                        "previous 14/cancel/actual suites not repeated"
                }) + "\n");
                session = null;
            }
            catch (Exception error)
            {
                // A non-zero exit code marks the run as failed to whatever launched it.
                Environment.ExitCode = 1;
                File.WriteAllText(Program.SubtitleCheck, JsonSerializer.Serialize(new
                {
                    performed_by = "Codex",
                    success = false,
                    failure_type = error.GetType().Name,
                    subtitle_failure = session?.SubtitleFailure
                }) + "\n");
            }
        }
        finally
        {
            if (session != null)
                await session.End("stopped");
            vodSession = null;
            if (fixture != null)
                await fixture.DisposeAsync();
            // Set just before Close, which runs on every path.
            windowCloseReady = true;
            window.Close();
        }
    }
}
