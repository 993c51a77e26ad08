/*
 * Turns channels and their programmes into a timetable window that begins at the half-hour
 * boundary at or before a given instant. Each row keeps only programmes that overlap the window,
 * clips them to it, and places them in whole minutes from its start. Tick labels and cell times
 * are shown in the given zone.
 */
namespace Norrevel.Windows.Dev;

internal sealed record LiveGridCell(string Title, string Time, int Start, int Length, bool OnAir);
internal sealed record LiveGridRow(LiveChannel Channel, LiveGridCell[] Cells);

internal sealed record LiveGridData(DateTimeOffset From, int Minutes, int Now,
    (int Offset, string Label)[] Ticks, LiveGridRow[] Rows);

internal static class LiveGridModel {
    private const int Step = 30;

    internal static DateTimeOffset Start(DateTimeOffset at) {
        long minute = at.ToUnixTimeSeconds() / 60;
        // Floors to a multiple of 30 Unix minutes, so 10:47 gives 10:30. The result carries a zero
        // offset.
        return DateTimeOffset.FromUnixTimeSeconds((minute - minute % Step) * 60);
    }

    internal static LiveGridData Build(IEnumerable<LiveChannel> channels, LiveProgram[] programs,
        DateTimeOffset at, int minutes, TimeZoneInfo zone) {
        DateTimeOffset from = Start(at);
        DateTimeOffset to = from.AddMinutes(minutes);
        string clock(DateTimeOffset t) => TimeZoneInfo.ConvertTime(t, zone).ToString("HH:mm");
        (int Offset, string Label)[] ticks = [.. Enumerable.Range(0, minutes / Step)
            .Select(i => (Offset: i * Step, Label: clock(from.AddMinutes(i * Step))))];
        LiveGridRow[] rows = [.. channels.Select(channel => new LiveGridRow(channel, [..
            LiveWire.Guide(channel, programs).Where(p => p.End > from && p.Start < to).Select(p => {
                DateTimeOffset clippedStart = p.Start > from ? p.Start : from;
                DateTimeOffset clippedEnd = p.End < to ? p.End : to;
                return new LiveGridCell(p.Title, $"{clock(p.Start)}–{clock(p.End)}",
                    Minutes(from, clippedStart), Math.Max(1, Minutes(clippedStart, clippedEnd)), p.Start <= at && p.End > at);
            })]))];
        return new LiveGridData(from, minutes, Math.Clamp(Minutes(from, at), 0, minutes), ticks, rows);
    }

    internal static int Minutes(DateTimeOffset a, DateTimeOffset b)
        => (int)Math.Floor((b - a).TotalMinutes);
}
