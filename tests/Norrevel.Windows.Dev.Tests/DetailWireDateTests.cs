/*
 * Feeds DetailWire.Episodes one episode whose title is only a date, and whose summary repeats that
 * date before a blank line, then checks the title, synopsis and caption it derives.
 */
using System.Text.Json;
using Norrevel.Windows.Dev;
using Xunit;

namespace Norrevel.Windows.Dev.Tests;

public class DetailWireDateTests
{
    [Fact]
    public void DateTitledEpisodeKeepsNumberSynopsisAndCaption()
    {
        // The case --redesign-date-check runs: a date-only title and a summary opening with it.
        using var client = new HttpClient();
        var card = new CardRow("fixture", "", "", null, 1L, 1L, new ImageSession(client, new Uri("https://fixture.invalid/")),
            0L, null, 0L, 0d, "", "", "", 0L, 0L, 0L, 0L, false);
        using var document = JsonDocument.Parse("""
            [{"id":1,"episode_number":1,"title":"2026.10.10.(토)","summary":"2026.10.10.(토)\n\n실제 회차 줄거리","released_at":"2026-10-10"}]
            """);
        // The expected tuple shows the date title replaced by a numbered label, the leading date
        // and blank line cut from the synopsis, and a caption holding the date alone, without the
        // bracketed part.
        var episode = DetailWire.Episodes(document.RootElement, 1L, 1L, card)[0];
        Assert.Equal(("1화", "실제 회차 줄거리", "2026.10.10"), (episode.Title, episode.Summary, episode.Caption));
    }
}
