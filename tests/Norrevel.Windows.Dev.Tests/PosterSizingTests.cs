/*
 * Checks that PosterSizing saves a poster level to view.json in a folder, refuses a level it will
 * not save, and loads 4 when the file is missing, out of range or malformed. It also checks that
 * LazyImageTickets still answers a waiting Resolve when Clear runs while that batch is gathering.
 */
using Norrevel.Windows.Dev;
using Xunit;

namespace Norrevel.Windows.Dev.Tests;

public class PosterSizingTests
{
    [Fact]
    public void SavesALevelAndFallsBackToFourOnBadFiles()
    {
        var dir = Path.Combine(Path.GetTempPath(), "poster-sizing-" + Guid.NewGuid().ToString("N"));
        try
        {
            Assert.Equal(4, PosterSizing.Load(dir));
            Assert.True(PosterSizing.Save(dir, 7));
            Assert.Equal(7, PosterSizing.Load(dir));
            // Save reports false for 9.
            Assert.False(PosterSizing.Save(dir, 9));
            File.WriteAllText(Path.Combine(dir, "view.json"), "{\"poster_size\": 12}");
            Assert.Equal(4, PosterSizing.Load(dir));
            File.WriteAllText(Path.Combine(dir, "view.json"), "{broken");
            Assert.Equal(4, PosterSizing.Load(dir));
            // Width accepts a level outside the saved range, and the test pins its result at 282.
            Assert.Equal(282, PosterSizing.Width(99));
        }
        finally { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
    }

    [Fact]
    public async Task ClearWhileABatchGathersStillAnswersItsCallers()
    {
        // The fake post answers every URL in a batch with the same proxy path; Posts counts how
        // many batches were posted.
        var tickets = new LazyImageTickets((_, urls, _) => Task.FromResult<Dictionary<string, string?>?>(urls.ToDictionary(x => x, _ => (string?)"/image-proxy/local/t")));
        using var client = new HttpClient();
        var origin = new Uri("https://node.invalid/");
        var waiting = tickets.Resolve(client, origin, new Uri(origin, "/media/1?lazy=1"), CancellationToken.None);
        tickets.Clear();
        Assert.Equal(new Uri(origin, "/image-proxy/local/t"), await waiting.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.Equal(1, tickets.Posts);
    }
}
