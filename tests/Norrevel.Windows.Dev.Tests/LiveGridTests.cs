using Norrevel.Windows.Dev;
using Xunit;

namespace Norrevel.Windows.Dev.Tests;

public class LiveGridTests
{
    static readonly DateTimeOffset Base = new(2025, 3, 1, 10, 0, 0, TimeSpan.Zero);
    static LiveProgram P(long channel, string title, int from, int to) => new(channel, title, Base.AddMinutes(from), Base.AddMinutes(to));

    [Fact]
    public void WindowStartsAtTheHalfHourAndClipsProgrammesToIt()
    {
        // Channel 1 has guide rows, so its own programme is not shown; channel 2 has none and
        // falls back to its own list.
        var one = new LiveChannel(1, "하나", null, "지상파", [P(1, "own", 0, 120)]);
        var two = new LiveChannel(2, "둘", null, "스포츠", [P(2, "before", -60, 30), P(2, "edge", 110, 130), P(2, "after", 120, 150)]);
        LiveProgram[] guide = [P(1, "now", 0, 60), P(1, "late", 110, 200)];
        var seoul = TimeZoneInfo.CreateCustomTimeZone("KST", TimeSpan.FromHours(9), "KST", "KST");
        var data = LiveGridModel.Build([one, two], guide, Base.AddMinutes(47), 90, seoul);

        Assert.Equal(Base.AddMinutes(30), data.From);
        Assert.Equal(17, data.Now);
        Assert.Equal([(0, "19:30"), (30, "20:00"), (60, "20:30")], data.Ticks);
        // 10:00-11:00 is cut to 10:30-11:00 and is on air; 11:50-13:20 is cut at 12:00.
        Assert.Equal([new LiveGridCell("now", "19:00–20:00", 0, 30, true), new LiveGridCell("late", "20:50–22:20", 80, 10, false)], data.Rows[0].Cells);
        // A programme ending at the window start and one starting at its end are left out.
        Assert.Equal(["edge"], data.Rows[1].Cells.Select(x => x.Title));
    }
}
