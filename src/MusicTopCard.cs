/*
 * Ranked-track grid cells and a page of them. The page displays as TOP plus the first entry's rank
 * text.
 */
namespace Norrevel.Windows.Dev;

// One TOP grid cell — one ranked track.
internal sealed record MusicTopCard(MusicTopEntry Entry, int Index, HttpClient Client) {
    public override string ToString() => Entry.Title;
}

internal sealed record MusicTopPage(IReadOnlyList<MusicTopCard> Rows) {
    public override string ToString() => "TOP " + Rows.FirstOrDefault()?.Entry.RankText;
}
