using Norrevel.Windows.Dev;
using Xunit;

namespace Norrevel.Windows.Dev.Tests;

public class MusicHomeTests
{
    [Fact]
    public void RecentPlaysHideOnlyTheTrackNowPlaying()
    {
        var view = new LibraryRow("v1", "음악", "music", 7, null, "s");
        var other = view with { Key = "v2" };
        MusicTopEntry Entry(LibraryRow row, long part) =>
            new(null, "곡" + part, null, null, null, null, null, row, row is null ? null : new MusicPart(row.Id, part, part * 10));
        var (a, b, c, d) = (Entry(view, 1), Entry(view, 2), Entry(other, 1), Entry(null, 1));

        // Same view key and part as the playing item: hidden. Same part on another view, or no view: kept.
        Assert.Equal([b, c, d], MusicHome.RecentShown([a, b, c, d], a.QueueItem()));
        Assert.Equal([a, b, c, d], MusicHome.RecentShown([a, b, c, d], null));
    }

    [Fact]
    public void PlaylistRowMenuMovesUpAndDownAndRemovesOnlyOnRemove()
    {
        // Every label RowMenu offers maps to its own action: up, down, then remove.
        Assert.Equal([-1, 1, 0], MusicPlaylistApi.RowMenu(1, 3).Select(MusicHome.RowDelta));
    }
}
