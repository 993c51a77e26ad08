/*
 * Runs badge checks inside a live WinUI window once its host panel has loaded. Parsing and
 * labelling checks run first, then a batching check with a fake stats fetch. Last, a poster grid
 * card and a home tile are realized and badges are shown on both. Each check that passes appends
 * its name to passed. The first failure throws, is caught, and writes a failing report with the
 * exception text and exit code 1. Either way a JSON report goes to outputPath and the application
 * exits.
 */
namespace Norrevel.Windows.Dev;

using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

/// <summary>Badge checks in a live window: source-scoped badges, live realization and overlay geometry.</summary>
internal sealed class EpisodeBadgeChecks(string output) {
    internal static string? Output { get; set; }
    private readonly string outputPath = output;
    private Window? window;
    private readonly List<string> passed = new();

    internal void Launch() {
        var host = new StackPanel { Orientation = Orientation.Horizontal };
        window = new Window { Content = host };
        // Checks wait for Loaded so the templates can be measured. Check catches its own
        // exceptions, so the async lambda cannot end the app with an unhandled failure.
        host.Loaded += async (_, _) => await Check(host);
        window.Activate();
    }
    private async Task Check(StackPanel host) {
        // Initialized to null! because the local BadgeBounds function captures both; they are
        // assigned before it is first called.
        FrameworkElement gridCard = null!;
        HomeTile homeCard = null!;
        try {
            using var client = new PooledClient();
            // The image base uses the reserved .invalid domain, so no image request can reach a
            // real host.
            var card = new CardRow("시리즈", "", "", null, 4, 12, new ImageSession(client, new Uri("https://fixture.invalid/")), 1, null,
                                   1, 0, "", "", "", 50, 0, 0, 0, true);
            var library = new LibraryRow("node", "시리즈", "tv", 4, 3, "node", null, false);
            CheckWire(card, library);
            await CheckBatches(client, card, library);
            gridCard = (FrameworkElement)((DataTemplate)Application.Current.Resources["PosterGridCard"]).LoadContent();
            gridCard.DataContext = card;
            homeCard = new HomeTile { DataContext = card };
            host.Children.Add(gridCard); host.Children.Add(homeCard);
            // The delay gives the templated card time to load before layout, so ActualWidth and
            // ActualHeight are no longer zero.
            await Task.Delay(80); host.UpdateLayout();
            var gridBadge = (EpisodeBadge)gridCard.FindName("Episodes");
            // Single throws unless the tile's artwork grid holds exactly one EpisodeBadge.
            var homeBadge = ((Grid)homeCard.ArtworkFrame.Child).Children.OfType<EpisodeBadge>().Single();
            // Sizes are captured before the badges get text, so the check proves that showing a
            // badge changes no card or frame bounds.
            var before = BadgeBounds();
            gridBadge.Show("123화"); homeBadge.Show("새 회차");
            host.UpdateLayout();
            // Requiring every bound to be positive stops a never-measured, all-zero layout from
            // passing as unchanged.
            Require(before.SequenceEqual(BadgeBounds()) && before.All(value => value > 0) &&
                    gridBadge.Visibility == Visibility.Visible && homeBadge.Visibility == Visibility.Visible,
                    "grid-and-ranked-home-poster-bounds-stay-fixed");
            File.WriteAllText(outputPath, JsonSerializer.Serialize(new { success = true, performed_by = "Codex", passed }));
        } catch (Exception ex) {
            Environment.ExitCode = 1;
            File.WriteAllText(outputPath, JsonSerializer.Serialize(new { success = false, performed_by = "Codex", passed, reason = ex.ToString() }));
        }
        Application.Current.Exit();
        return;
        double[] BadgeBounds() => new double[] {
            gridCard.ActualWidth, gridCard.ActualHeight,
            homeCard.ActualWidth, homeCard.ActualHeight,
            homeCard.ArtworkFrame.ActualWidth, homeCard.ArtworkFrame.ActualHeight
        };
    }
    private void CheckWire(CardRow card, LibraryRow library) {
        // The input is 0, -5, 1, 1, then 2 through 221. Dropping non-positive ids and the
        // duplicate leaves 1 to 221, which is 221 ids. The cap keeps the first 200 in order, so
        // the result is 1 to 200.
        using var requestDocument = JsonDocument.Parse(ShowStats.Request([0, -5, 1, 1, .. Enumerable.Range(2, 220).Select(x => (long)x)]));
        var identifiers = requestDocument.RootElement.GetProperty("view_item_ids")
            .EnumerateArray().Select(x => x.GetInt64());
        Require(identifiers.SequenceEqual(Enumerable.Range(1, 200).Select(x => (long)x)),
                "positive-unique-ids-capped-at-200");
        // Of the five entries only 12→7 and 13→0 survive. A zero count is kept, while id 0, a
        // string count and a null entry are dropped. An object or an empty array yields an empty
        // map.
        var stats = ShowStats.Parse(Json("[{\"view_item_id\":12,\"episode_count\":7}, {\"view_item_id\":13,\"episode_count\":0},\r\n {\"view_item_id\":0,\"episode_count\":1}, {\"view_item_id\":14,\"episode_count\":\"bad\"}, null]"));
        Require(stats.Count == 2 && stats[12] == 7 && stats[13] == 0 &&
                ShowStats.Parse(Json("{}")).Count == 0 && ShowStats.Parse(Json("[]")).Count == 0,
                "stats-response-validation");
        // The new-episode flag outranks the count. A zero count with no alert gives null, so no
        // badge is shown.
        Require(ShowStats.Label(7, true) == "새 회차" && ShowStats.Label(7, false) == "7화" &&
                ShowStats.Label(0, false) == null, "label-priority-and-zero");
        // Four alerts go in: an unread one for item 12, a family-level one (item 0, family 50), a
        // read one, and an admin notice. Only the first two should parse, in that order.
        var alerts = EpisodeAlert.Parse(Json("{\"items\":[\r\n  {\"id\":\"item\",\"read_at\":null,\"payload\":{\"kind\":\"episode\",\"source_server_id\":3,\"view_id\":4,\"view_item_id\":12,\"family_id\":99}},\r\n  {\"id\":\"family\",\"payload\":{\"kind\":\"episode\",\"source_server_id\":3,\"view_id\":4,\"view_item_id\":0,\"family_id\":50}},\r\n  {\"id\":\"read\",\"read_at\":\"now\",\"payload\":{\"kind\":\"episode\",\"source_server_id\":3,\"view_id\":4,\"view_item_id\":12,\"family_id\":50}},\r\n  {\"id\":\"notice\",\"payload\":{\"kind\":\"admin_notice\",\"view_id\":4,\"family_id\":50}}\r\n]}"));
        // Both alerts fail when the library's Peer is cleared, its Id becomes 5 or Spoiler is set.
        // The item alert fails for item 11 and the family alert fails for MetadataId 49.
        Require(alerts.Length == 2 && alerts.All(alert => alert.Matches(library, card)) &&
                alerts.All(alert => !alert.Matches(library with { Peer = null }, card) &&
                    !alert.Matches(library with { Id = 5 }, card) && !alert.Matches(library with { Spoiler = true }, card)) &&
                !alerts[0].Matches(library, card with { ItemId = 11 }) && !alerts[1].Matches(library, card with { MetadataId = 49 }),
                "only-unread-episode-alerts-match-source-view-and-card");
        // Only an explicit item_type of show counts; a missing item_type is treated as not a show.
        Require(CatalogView.Parse(Json("{\"item_type\":\"show\"}"), card.Images, 1, true).IsShow &&
                !CatalogView.Parse(Json("{\"item_type\":\"episode\"}"), card.Images, 1, true).IsShow &&
                !CatalogView.Parse(Json("{}"), card.Images, 1, true).IsShow, "home-only-identifies-explicit-shows");
    }
    /// <summary>
    /// The fake fetch records each batch and signals sent on the second call. It returns a task the
    /// test holds open, so the stats arrive only after the badge owner has been cancelled.
    /// </summary>
    private async Task CheckBatches(HttpClient client, CardRow card, LibraryRow library) {
        using var lifetime = new CancellationTokenSource();
        var sent = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var released = new TaskCompletionSource<Dictionary<long, long>>(TaskCreationOptions.RunContinuationsAsynchronously);
        var calls = new List<(LibraryRow Source, long[] Ids)>();
        var painted = 0;
        var peer = library with { Peer = 6 };
        // ViewId 4 resolves to library and every other view resolves to peer, which is the same
        // row with Peer 6.
        var badges = new CardBadges(lifetime.Token, client, item => item.ViewId == 4 ? library : peer,
            (source, ids, _) => { calls.Add((source, ids)); if (calls.Count == 2) sent.SetResult(); return released.Task; },
            () => painted++);
        // Four requests: card 12 twice, card 13 in the same view, and card 12 in view 6. They
        // should become two batches, library {12, 13} and peer {12}. The first batch's order is
        // not fixed, hence Order() below.
        badges.Label(card, true); badges.Label(card, true);
        badges.Label(card with { ItemId = 13 }, true); badges.Label(card with { ViewId = 6 }, true);
        // The timeout makes a missing second batch fail with TimeoutException instead of hanging
        // the window.
        await sent.Task.WaitAsync(TimeSpan.FromSeconds(3));
        Require(calls[0].Source == library && calls[0].Ids.Order().SequenceEqual(new long[] { 12, 13 }) &&
                calls[1].Source == peer && calls[1].Ids.SequenceEqual(new long[] { 12 }),
                "realized-ids-group-by-source-and-deduplicate");
        // Cancel comes before the stats 12→7 are delivered. After the delay, nothing must have
        // painted, and Label must still return null, so the late result was not stored.
        lifetime.Cancel(); released.SetResult(new Dictionary<long, long> { [12] = 7 });
        await Task.Delay(80);
        Require(painted == 0 && badges.Label(card, false) == null, "late-stats-cannot-paint-retired-grid");
    }
    /// <summary>
    /// The check name becomes the exception message, so a failing report's reason names the check.
    /// </summary>
    private void Require(bool value, string name) { if (!value) throw new InvalidDataException(name); passed.Add(name); }
    /// <summary>
    /// Clone lets the element outlive the disposed document.
    /// </summary>
    private static JsonElement Json(string text) { using var document = JsonDocument.Parse(text); return document.RootElement.Clone(); }
}
