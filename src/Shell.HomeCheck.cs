/*
 * Runs a self-check of the home screen inside the shell window and writes the outcome as JSON to
 * the path in Program.HomeCheck. Unless Program.HomeCardsOnly is set, it first runs
 * ApprovedHomeChecks.Core against a fixture folder next to that file. It then switches to the home
 * layout, gives catalog four synthetic rows and reads back layout metrics, the featured card and
 * the row kinds. Next it renders the root element to a PNG beside the result file and switches
 * layouts again to check the restored sidebar and insets. Finally it replays row snapshots to test
 * how the featured item is chosen; Program.Stage marks progress, and the window closes on every
 * path.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Imaging;

namespace Norrevel.Windows.Dev;

internal sealed partial class Shell
{
    private async Task CheckApprovedHome()
    {
        var checks = new List<string>();
        // Both evidence values start as null so the failure report can still serialize whatever
        // was gathered before an exception.
        object? layoutEvidence = null;
        object? captureEvidence = null;
        try
        {
            Program.Stage = "approved-home-cache";
            if (!Program.HomeCardsOnly) await ApprovedHomeChecks.Core(checks,
                Path.Combine(Path.GetDirectoryName(Program.HomeCheck)!, "popularity-fixture"));

            Program.Stage = "approved-home-layout";
            ShowConnected(); ApplyPageLayout("시리즈");
            // The margin is captured while the non-home layout is applied, so the check after
            // leaving home can compare against the pre-home value.
            var restoredMargin = pageFrame.Margin; ApplyPageLayout("홈");
            var stamp = BeginContent();
            using var http = new HttpClient();
            // Every card shares the same HttpClient and fixture base address; the trailing
            // arguments carry progress and caption values used by the resume row.
            var basic = new CardRow("합성 디자인 작품", "2026", "", null, 1, 1,
                new ImageSession(http, new Uri("https://fixture.invalid/")), stamp, null, 0, .55, "23분 남음",
                "시리즈 · 2026");
            // banner differs from basic only by title and ItemId 2. It heads the first row whose
            // kind is neither continue nor ranking, which is the card the hero checks expect to
            // see featured.
            var banner = basic with { Title = "배너 작품", ItemId = 2 };
            var rows = new[]
            {
                new HomeRow("이어보기", [basic, basic with { Title = "합성 두 작품" }, basic with { Title = "합성 세 작품" }], false, "continue"),
                new HomeRow("인기 TOP 10", [.. Enumerable.Range(1, 10).Select(index =>
                new CardRow("합성 인기 " + index, "2026", "", null, index, index,
                    new ImageSession(http, new Uri("https://fixture.invalid/")), stamp, "ranking-" + index))], false, "ranking"),
                new HomeRow("최근 추가된 회차", [banner], false, "wide"),
                new HomeRow("새로 들어온 영화", [basic], false, "wide")
            };
            catalog.Home(rows);
            // The 450 ms wait and the forced layout pass let measurements settle before
            // LayoutEvidence is read.
            await Task.Delay(450); root.UpdateLayout(); layoutEvidence = catalog.HomeSurface.LayoutEvidence;
            if (!Program.HomeCardsOnly)
            {
                Check(sidebarColumn.Width.Value == 0 && sidebarPanel.Visibility == Visibility.Collapsed &&
                    pageHeader.Visibility == Visibility.Collapsed, "home-is-full-width-without-library-sidebar-or-duplicate-heading", checks);
                Check(catalog.HomeSurface.ActualWidth > 1000 && catalog.HomeSurface.Featured == banner,
                    "cinematic-hero-uses-first-work-outside-resume-and-ranking", checks);
                Check(catalog.HomeSurface.Rows.Select(row => row.Kind).SequenceEqual(
                    new[] { "continue", "ranking", "wide", "wide" }), "approved-resume-popularity-and-landscape-row-sequence", checks);
                // The shared HomeMetrics resource is read to compare card sizes directly rather
                // than through rendered elements.
                var home = (HomeMetrics)Application.Current.Resources["HomeMetrics"];
                Check(home.ContinueWidth == home.PosterWidth &&
                    home.WideHeight < home.PosterHeight, "continue-is-poster-and-wide-episode-row-is-separate", checks);
            }
            else Check(catalog.HomeSurface.RenderedTitles >= 15, "home-card-labels-and-dimensions-are-populated", checks);
            try
            {
                var target = new RenderTargetBitmap(); await target.RenderAsync(root);
                // The pixel buffer is copied into a managed array because SetPixelData takes
                // bytes.
                var buffer = await target.GetPixelsAsync(); var bytes = new byte[buffer.Length];
                using (var reader = DataReader.FromBuffer(buffer)) reader.ReadBytes(bytes);
                var png = Program.HomeCheck + ".png";
                var folder = await StorageFolder.GetFolderFromPathAsync(Path.GetDirectoryName(png)!);
                // ReplaceExisting overwrites a leftover PNG here. The inner catch records any error
                // as a failed capture without failing the whole run.
                var image = await folder.CreateFileAsync(Path.GetFileName(png), CreationCollisionOption.ReplaceExisting);
                IRandomAccessStream? stream = await image.OpenAsync(FileAccessMode.ReadWrite);
                try
                {
                    var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
                    // Bgra8 with premultiplied alpha is the format
                    // RenderTargetBitmap.GetPixelsAsync returns, so the bytes are encoded
                    // unchanged.
                    encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
                        (uint)target.PixelWidth, (uint)target.PixelHeight, 96, 96, bytes);
                    await encoder.FlushAsync(); captureEvidence = new { success = true, target.PixelWidth,
                        target.PixelHeight };
                }
                finally { stream?.Dispose(); }
            }
            catch (Exception error) { captureEvidence = new { success = false, failure_type = error.GetType().Name }; }
            ApplyPageLayout("시리즈");
            // The expected values are sidebar width 248, visible panel and header, and insets 40,
            // 28, 40, 24.
            if (!Program.HomeCardsOnly) Check(sidebarColumn.Width.Value == 248 &&
                sidebarPanel.Visibility == Visibility.Visible && pageHeader.Visibility == Visibility.Visible &&
                restoredMargin == new Thickness(40, 28, 40, 24) && pageFrame.Margin == restoredMargin,
                "leaving-home-restores-approved-browse-sidebar-and-insets", checks);
            if (!Program.HomeCardsOnly) {
                // Clearing first makes the snapshot checks start with no featured item left over
                // from the earlier home render.
                var canvas = catalog.HomeSurface; canvas.Clear();
                // rows[..2] holds only the continue and ranking rows, neither of which may supply
                // the hero.
                canvas.SnapshotRows(rows[..2], null);
                Check(canvas.Featured is null, "no-snapshot-hero-with-only-resume-and-ranking", checks);
                canvas.SnapshotRows(rows, null); Check(canvas.Featured == banner, "snapshot-hero-starts-with-first-eligible-work", checks);
                var changed = banner with { Description = "서버 응답" };
                // changed differs from banner only in Description, so this equality passes only if
                // the hero picks up the new copy.
                canvas.SnapshotRows([rows[0], rows[1], rows[2] with { Items = [changed] }, rows[3]], null);
                Check(canvas.Featured == changed, "snapshot-keeps-the-same-featured-work-with-updated-copy", checks);
                canvas.SnapshotRows(rows[..2], null);
                Check(canvas.Featured is null, "snapshot-clears-a-hero-when-only-excluded-rows-remain", checks);
                await Task.Delay(200);
            }
            // The report is written only after every step returns, and a trailing newline is
            // appended.
            File.WriteAllText(Program.HomeCheck, JsonSerializer.Serialize(new { performed_by = "Codex", success = true, checks,
                layout = layoutEvidence, capture = captureEvidence, server_requests = 0,
                scope = "mock conditional feed/protected cache and native approved-home UI-thread geometry; no physical input or desktop screenshot" }) + "\n");
            }
        catch (Exception error)
        {
            // A nonzero exit code lets the launching process detect failure without parsing the
            // JSON.
            Environment.ExitCode = 1;
            File.WriteAllText(Program.HomeCheck, JsonSerializer.Serialize(new
            {
                performed_by = "Codex", success = false, stage = Program.Stage, completed_checks = checks, layout = layoutEvidence,
                capture = captureEvidence, failure_type = error.GetType().Name
            }) + "\n");
        }
        finally { window.Close(); }
    }
}
