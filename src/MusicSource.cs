/*
 * Immutable records carry albums, album pages, tracks and playable parts, and expose text
 * properties that turn missing values into empty strings for display.
 */
namespace Norrevel.Windows.Dev;

internal sealed record MusicAlbum(long Id, string Title, string SortTitle, int? Year, string Thumb,
    long? ArtistId, string ArtistTitle, DateTimeOffset? Added = null)
{
    /// <summary>
    /// Joins artist and year with a middle dot, e.g. "A · 1999"; otherwise shows whichever exists,
    /// or an empty string.
    /// </summary>
    public string Caption => ArtistTitle is { Length: > 0 } a ? Year is { } y ? $"{a} · {y}" : a : Year?.ToString() ?? "";

    public override string ToString() => Title;
}

internal sealed record MusicAlbumPage(IReadOnlyList<MusicAlbum> Albums, long? NextOffset);

internal sealed record MusicTrack(long Id, string Title, string Code, long? Disc, long? Number,
    long? PartId, double? DurationSec, string Artist)
{
    public string NumberText => Number?.ToString() ?? "";
    public string DurationText => DurationSec is { } sec ? MusicTime.Clock(sec) : "";
    public string ArtistText => Artist ?? "";

    public override string ToString() => Title;
}

internal sealed record MusicPart(long ViewId, long TrackId, long PartId)
{
    /// <summary>
    /// Joins the three ids with colons, e.g. 1:2:3.
    /// </summary>
    public override string ToString() => $"{ViewId}:{TrackId}:{PartId}";
}
