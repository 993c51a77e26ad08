/*
 * Sorts episodes and seasons by number only when every row has a usable number; otherwise the
 * input order is kept unchanged.
 */
namespace Norrevel.Windows.Dev;
static class EpisodeOrder
{
    internal static List<EpisodeRow> Episodes(IEnumerable<EpisodeRow> source)
    {
        var rows = source.ToList();
        return rows.All(x => x.Number > 0) ? rows.OrderBy(x => x.Number).ToList() : rows;
    }
    internal static SeasonRow[] Seasons(IEnumerable<SeasonRow> source)
    {
        var rows = source.ToArray();
        // Season zero is allowed, but one missing number keeps the whole list in its given order.
        return rows.All(x => x.Number is { } number && number >= 0) ? rows.OrderBy(x => x.Number).ToArray() : rows;
    }
}
