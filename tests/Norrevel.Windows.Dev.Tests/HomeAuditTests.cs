/*
 * Exercises three home-screen pieces. CardBadges batches requests for unknown counts per source
 * and labels cards from the counts it has kept; CatalogView.CardFromTitle turns a saved playback
 * position into a resume card; EpisodeAlert parses alerts and matches them against a library row
 * and a card. Every row and card is built by hand, and the cards share one ImageSession
 * constructed with a null client.
 */
using System.Text.Json;
using Norrevel.Windows.Dev;
using Xunit;

namespace Norrevel.Windows.Dev.Tests;

public class HomeAuditTests
{
    static readonly ImageSession Images = new(null!, new Uri("https://fixture.invalid/"));

    [Fact]
    public async Task BadgeCountsAreAskedAndKeptPerSourceInBatchesOfAtMost200()
    {
        // Two sources with the same view key (the main server and a peer) each get their own
        // request and their own count for item 12.
        var library = new LibraryRow("node", "시리즈", "tv", 4, 3, "node");
        var peer = library with { Peer = 6 };
        var card = new CardRow("시리즈", "", "", null, 4, 12, Images, 1, null, 0, 0, "", "", "", 50, IsShow: true);
        var asked = new List<(LibraryRow Source, int Count)>();
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        using var lifetime = new CancellationTokenSource();
        // The resolver sends view 4 to the main row and any other view to the peer. The fetcher
        // records each batch and answers 7 per id for the main row and 3 for the peer. The last
        // callback completes the wait once three batches have been asked.
        var badges = new CardBadges(lifetime.Token, null!, item => item.ViewId == 4 ? library : peer,
            (source, ids, _) => { asked.Add((source, ids.Length)); return Task.FromResult(ids.ToDictionary(id => id, _ => source == peer ? 3L : 7L)); },
            () => { if (asked.Count == 3) done.TrySetResult(); });
        // One dispatcher-like thread, as on the UI thread: the batch leaves after every Label of the turn.
        var turn = new ConcurrentExclusiveSchedulerPair().ExclusiveScheduler;
        // Unknown counts give no label until their batch is back.
        var labels = await Task.Factory.StartNew(() =>
            new[] { card, card, card with { ViewId = 6 } }.Concat(Enumerable.Range(100, 250).Select(i => card with { ItemId = i }))
                .Select(item => badges.Label(item, true)).ToArray(), CancellationToken.None, TaskCreationOptions.None, turn);
        // None of the counts was known while the turn ran, so every label is null.
        Assert.All(labels, Assert.Null);
        await done.Task.WaitAsync(TimeSpan.FromSeconds(3));
        // Worked split: the main row sees item 12 twice plus items 100 to 349, which is 251
        // distinct ids, so 200 then 51; the peer sees only item 12, so 1.
        Assert.Equal([(library, 200), (library, 51), (peer, 1)], asked);
        Assert.Equal("7화", badges.Label(card, false));
        Assert.Equal("3화", badges.Label(card with { ViewId = 6 }, false));
        lifetime.Cancel();
        // Once the lifetime token is cancelled, the same card gets no label, even though its count
        // was kept.
        Assert.Null(badges.Label(card, false));
    }

    [Fact]
    public void ResumeCardsComeFromSavedPositionsWithATitle()
    {
        var owner = new LibraryRow("spoiler/a/5", "방영 · 유모", "tv", 5, -1, "spoiler-a", null, true);
        using var position = JsonDocument.Parse("""{"depicted_title":"작품","year":2024,"start_sec":600,"duration_sec":2400,"metadata_item_id":77,"show_id":55,"view_item_id":9}""");
        var card = CatalogView.CardFromTitle(owner, position.RootElement, false)!;
        // Start 600 over duration 2400 gives 25 percent and 1800 s left, which is 30 minutes.
        // MetadataId takes show_id, while ContinueMetadata keeps metadata_item_id. Year joins the
        // part of the row name after the dot with the year.
        Assert.True(card is { Title: "작품", Year: "유모 · 2024", ViewId: 5, ItemId: 9, MetadataId: 55, ContinueMetadata: 77, IsShow: true, Remaining: "30분 남음" });
        Assert.Equal(25, card.Resume!.Percent);
        Assert.Equal(0.25, card.Progress);
        using var untitled = JsonDocument.Parse("""{"start_sec":600}""");
        // A position without depicted_title yields no card.
        Assert.Null(CatalogView.CardFromTitle(owner, untitled.RootElement, false));
    }

    [Fact]
    public void AnEpisodeAlertWithoutASourceServerMarksAMainServerSeries()
    {
        using var body = JsonDocument.Parse("""{"items":[{"id":"a","payload":{"kind":"episode","view_id":4,"view_item_id":12}},{"id":"b","payload":{"kind":"episode","source_server_id":0,"view_id":4,"family_id":50}}]}""");
        var alerts = EpisodeAlert.Parse(body.RootElement);
        var main = new LibraryRow("main/4", "시리즈", "tv", 4, null, "main");
        var card = new CardRow("시리즈", "", "", null, 4, 12, Images, 1, MetadataId: 50, IsShow: true);
        // Alert a names view 4 and item 12. Alert b has source_server_id 0 and family_id 50, which
        // equals the card's MetadataId. Both match the main row without a Peer, and neither
        // matches once Peer is 3.
        Assert.True(alerts.Length == 2 && alerts.All(alert => alert.Matches(main, card)));
        Assert.DoesNotContain(alerts, alert => alert.Matches(main with { Peer = 3 }, card));
    }
}
