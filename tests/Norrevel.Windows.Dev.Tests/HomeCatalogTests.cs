/*
 * Checks catalog parsing, episode and season ordering, and the home snapshot cache. Parse gets
 * JSON objects for a show, a dated movie and a home episode. EpisodeOrder gets lists with missing,
 * zero or null numbers. HomeSnapshot is saved and read under a profile root that follows
 * Program.HomeCheck, so the class runs in the CoreInfraTests collection and restores the previous
 * path in finally.
 */
using System.Text.Json;
using Norrevel.Windows.Dev;
using Xunit;

namespace Norrevel.Windows.Dev.Tests;

// Sets Program's check paths (and so DevProfile.Root): runs alone, with CoreInfraTests.
[Collection(nameof(CoreInfraTests))]
public class HomeCatalogTests
{
    static readonly ImageSession Images = new(null!, new Uri("https://fixture.invalid/"));

    /// <summary>
    /// Cloning the root keeps the element valid after the document is disposed when the method
    /// returns.
    /// </summary>
    static JsonElement Json(string text) { using var document = JsonDocument.Parse(text); return document.RootElement.Clone(); }

    [Fact]
    public void PeopleCheckPasses() => PeopleChecks.Run();

    [Fact]
    public void ParseReadsShowsMoviesAndEpisodes()
    {
        // Generation echoes the numeric argument, item_type show sets IsShow, id becomes
        // MetadataId, and view_item_id and library_view_id fill ItemId and ViewId.
        var show = CatalogView.Parse(Json("""{"item_type":"show","id":55,"view_item_id":101,"library_view_id":7,"title":"달의 기록","year":2026,"thumb_url":"/p"}"""), Images, 3, false);
        Assert.True(show is { IsShow: true, MetadataId: 55, ItemId: 101, ViewId: 7, Year: "2026", Poster: "/p", Generation: 3 });
        // A movie in a list sorted by date added tells when it was added instead of the year.
        var now = DateTimeOffset.Parse("2026-03-10T00:00:00Z");
        var movie = CatalogView.Parse(Json("""{"item_type":"movie","id":9,"title":"영화","year":2020,"added_at":"2026-03-07T00:00:00Z"}"""), Images, 1, false, now);
        // now is three days after added_at (10 March against 7 March), so the subtitle counts 3
        // days rather than showing the year 2020.
        Assert.True(movie is { IsShow: false, MetadataId: 9, GridSubtitle: "3일 전 추가" });
        // A home episode shows its series poster and keeps the still as wide art; its ids point at
        // the show, and the episode itself is what continues.
        var episode = CatalogView.Parse(Json("""{"type":"episode","id":999,"show_id":55,"card_title":"시리즈","card_subtitle":"3화","show_thumb_url":"/poster","thumb_url":"/still","percent":55,"episode_number":3}"""), Images, 1, true);
        Assert.True(episode is { IsShow: false, MetadataId: 55, ContinueMetadata: 999, ContinueNumber: 3, Poster: "/poster", Landscape: "/still", Metadata: "3화", Title: "시리즈" });
        // percent 55 becomes a Progress fraction of 0.55, compared to three decimal places.
        Assert.Equal(0.55, episode.Progress, 3);
        // Without show_thumb_url an episode has no poster, even though thumb_url is set.
        Assert.Null(CatalogView.Parse(Json("""{"item_type":"episode","thumb_url":"/still"}"""), Images, 1, true).Poster);
    }

    [Fact]
    public void EpisodeOrderKeepsInputOrderWhenANumberIsMissing()
    {
        var card = new CardRow("t", "", "", null, 1, 1, Images, 1);
        EpisodeRow Episode(long id, long number) => new(id, "", "", "", card, number);
        // Numbers 2 and 1 are both positive, so sorting puts id 2 first.
        Assert.Equal(new long[] { 2, 1 }, EpisodeOrder.Episodes([Episode(1, 2), Episode(2, 1)]).Select(x => x.Id));
        // Episode 2 has number 0, which counts as missing, so the input order 1, 2, 3 is kept.
        Assert.Equal(new long[] { 1, 2, 3 }, EpisodeOrder.Episodes([Episode(1, 2), Episode(2, 0), Episode(3, 1)]).Select(x => x.Id));
        // A null season number keeps the input order 5, 6.
        Assert.Equal(new long[] { 5, 6 }, EpisodeOrder.Seasons([new SeasonRow(5, "", null, 2), new SeasonRow(6, "", null, null)]).Select(x => x.Id));
        // Season number 0 is a real number here: 0 sorts before 2, giving 6, 5.
        Assert.Equal(new long[] { 6, 5 }, EpisodeOrder.Seasons([new SeasonRow(5, "", null, 2), new SeasonRow(6, "", null, 0)]).Select(x => x.Id));
    }

    [Fact]
    public async Task SnapshotLoadsOnlySmallWellFormedCurrentFilesOfTheSameAccount()
    {
        var directory = Path.Combine(Path.GetTempPath(), "home-snapshot-" + Guid.NewGuid().ToString("N"));
        var previous = Program.HomeCheck;
        // Pointing HomeCheck into a fresh directory moves DevProfile.Root beside it, so the
        // snapshot file lands in the temporary folder and not in the real profile.
        Program.HomeCheck = Path.Combine(directory, "home.json");
        try
        {
            var card = new SnapshotCard("local", "작품", "2026", "작품", "/p", 7, 1, "", 0, 0, "", "", "", 9, 0, 0, 0);
            SnapshotRow[] rows = [new("이어 볼 이야기", false, "continue", [card])];
            await HomeSnapshot.Save("key", rows);
            var read = await HomeSnapshot.Read("key");
            // The title read back differs from the saved text; the expected value is the fixed
            // title for a continue row.
            Assert.Equal("이어보기", read!.Rows.Single().Title);
            // Another account key reads as no snapshot.
            Assert.Null(await HomeSnapshot.Read("other"));
            var file = Path.Combine(DevProfile.Root, "home-snapshot.json");
            void Write(object value) => File.WriteAllText(file, JsonSerializer.Serialize(value));
            // Too old, saved in the future, a wrong schema, a row without a title, and a file over 8 MB.
            Write(new HomeSnapshot(1, "key", DateTime.UtcNow.AddDays(-8), rows));
            Assert.Null(await HomeSnapshot.Read("key"));
            Write(new HomeSnapshot(1, "key", DateTime.UtcNow.AddHours(1), rows));
            Assert.Null(await HomeSnapshot.Read("key"));
            Write(new HomeSnapshot(2, "key", DateTime.UtcNow, rows));
            Assert.Null(await HomeSnapshot.Read("key"));
            Write(new HomeSnapshot(1, "key", DateTime.UtcNow, [rows[0] with { Title = null! }]));
            Assert.Null(await HomeSnapshot.Read("key"));
            // 8,000,001 spaces is one byte past 8,000,000.
            File.WriteAllText(file, new string(' ', 8_000_001));
            Assert.Null(await HomeSnapshot.Read("key"));
        }
        finally
        {
            // The previous path is put back before the folder is deleted, so later tests in the
            // collection see their own root.
            Program.HomeCheck = previous;
            Directory.Delete(directory, true);
        }
    }
}
