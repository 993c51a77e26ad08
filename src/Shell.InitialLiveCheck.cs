/*
 * Runs a one-shot live check from the shell's Loaded handler. Unless the initial-live-only mode
 * cuts it short, it restores the login, records facts about the home rows, renders the root
 * element to an image beside the report, and then searches by the initial consonants of one home
 * title. Each stage sets step before it starts, so an exception is reported with the stage it
 * happened in. Observations collect in one dictionary that both the success and the failure report
 * serialize, so a failed run still shows what was gathered. The window closes in finally on every
 * path.
 */
#pragma warning disable CA1416

using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Timers;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Shapes;

namespace Norrevel.Windows.Dev;

internal sealed partial class Shell
{
    async Task CheckApprovedLive()
    {
        // The catch writes step as stage, so it must change before each stage's first call that
        // can throw.
        string step = "restore";
        var check = new Dictionary<string, object?>();
        try
        {
            // This mode skips every check below; the return still passes through finally, so the
            // window closes.
            if (Program.InitialLiveOnly)
            {
                await CheckInitialLiveOnly();
                return;
            }

            await RestoreLogin();
            // A missing API client or an empty home surface counts as a failed restore and reaches
            // the catch with stage "restore".
            if (api is null || catalog.HomeSurface.Rows.Count == 0)
            {
                throw new InvalidOperationException();
            }

            step = "real-home";
            var rows = catalog.HomeSurface.Rows;
            check["home_rows"] = rows.Count;
            check["home_kinds"] = rows.Select(x => x.Kind).ToArray();
            check["ranked_cards"] = rows.Where(x => x.Kind == "ranking").Sum(x => x.Items.Count);
            check["conditional_supported"] = popularity.ConditionalSupported == true;
            // A null fetch record is replaced by an empty object, so the key serializes as {}
            // instead of null.
            check["home_fetch"] = homeFetch ?? new object();
            check["home_sidebar_hidden"] = sidebarColumn.Width.Value == 0;
            // The delay and the forced layout pass let the home rows render before the rendered
            // titles and the bitmap are read.
            await Task.Delay(1200);
            root.UpdateLayout();
            check["rendered_home_titles"] = catalog.HomeSurface.RenderedTitles;

            // Capture Norrevel's own composition. No desktop or window capture.
            step = "home-native-render";
            var bitmap = new RenderTargetBitmap();
            await bitmap.RenderAsync(root);
            var pixels = await bitmap.GetPixelsAsync();
            // The buffer holds raw pixel bytes copied from the render; the encoder below turns
            // them into PNG data.
            var pixelBytes = new byte[pixels.Length];
            using (var reader = global::Windows.Storage.Streams.DataReader.FromBuffer(pixels))
            {
                reader.ReadBytes(pixelBytes);
            }

            // The image path is the report path plus ".png", so check.json gives check.json.png in
            // the same folder; ReplaceExisting overwrites that file if it already exists.
            string output = Program.LiveCheck + ".png";
            var folder = await global::Windows.Storage.StorageFolder.GetFolderFromPathAsync(System.IO.Path.GetDirectoryName(output));
            var file = await folder.CreateFileAsync(System.IO.Path.GetFileName(output), global::Windows.Storage.CreationCollisionOption.ReplaceExisting);
            using (var stream = await file.OpenAsync(global::Windows.Storage.FileAccessMode.ReadWrite))
            {
                var encoder = await global::Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(
                    global::Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId, stream);
                encoder.SetPixelData(
                    global::Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
                    global::Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied,
                    (uint)bitmap.PixelWidth,
                    (uint)bitmap.PixelHeight,
                    96,
                    96,
                    pixelBytes);
                await encoder.FlushAsync();
            }
            check["rendered_size"] = new
            {
                bitmap.PixelWidth,
                bitmap.PixelHeight,
            };

            // Picks the first home item with a positive view id whose initial-consonant form
            // passes IsInitial and has at least three characters; a form of length 2 is skipped.
            var target = rows.SelectMany(x => x.Items)
                .FirstOrDefault(x => x.ViewId > 0 && KoreanSearch.IsInitial(KoreanSearch.Choseong(x.Title))
                    && KoreanSearch.Choseong(x.Title).Length >= 3);
            if (target is null) throw new InvalidDataException();

            // Only initials derived from the user's own home and title lists.
            step = "real-initial-search";
            await Navigate("검색");
            searchText.Text = KoreanSearch.Choseong(target.Title);
            // The stopwatch spans only SearchAll, so the time excludes navigation and setting the
            // text.
            var watch = Stopwatch.StartNew();
            await SearchAll();
            watch.Stop();
            // The Cast to CardRow throws if the card control holds other item types, and that is
            // reported under this stage.
            var results = catalog.Cards.Items.Cast<CardRow>().ToArray();
            check["initial_search_results"] = results.Length;
            check["known_owned_title_found"] = results.Any(x => x.Title == target.Title);
            check["title_index_views"] = titleIndex.Count;
            check["initial_index_and_search_ms"] = Math.Round(watch.Elapsed.TotalMilliseconds, 1);
            // Only these three observations decide success; the others are recorded but do not
            // change the outcome.
            bool ok = (bool)check["known_owned_title_found"]!
                && (bool)check["home_sidebar_hidden"]!
                && (bool)check["conditional_supported"]!;
            File.WriteAllText(Program.LiveCheck, JsonSerializer.Serialize(new
            {
                performed_by = "Codex",
                success = ok,
                observations = check,
                scope = "one real-account home/rank/continue and one consonant query over allowed title lists; app-owned XAML render, no desktop capture or physical input; no credentials, addresses or raw responses saved",
            }) + "\n");
            if (!ok)
            {
                Environment.ExitCode = 1;
            }
        }
        catch (Exception exception)
        {
            // The exit code is set before the report is written, so the run still fails if that
            // write throws.
            Environment.ExitCode = 1;
            File.WriteAllText(Program.LiveCheck, JsonSerializer.Serialize(new
            {
                performed_by = "Codex",
                success = false,
                stage = step,
                observations = check,
                failure_type = exception.GetType().Name,
                login_form_captured = false,
            }) + "\n");
        }
        finally
        {
            window.Close();
        }
    }
}
