/*
 * Models the home screen's bindable data: a HomeRow groups CardRow items under a title, and each
 * CardRow derives its display text, rank badge and progress values from its fields. A card's
 * artwork can be patched in place through UpdatePoster, and Art yields a copy that carries the
 * wide art as its poster.
 */
using Microsoft.UI.Xaml;

namespace Norrevel.Windows.Dev;

/// <summary>A server session for image loading: the HTTP client to fetch with and the server origin it serves.</summary>
internal sealed record ImageSession(System.Net.Http.HttpClient Client, System.Uri Origin);

/// <summary>
/// One card of a row: title, year, sort title, poster and wide art, the item's view and item ids, its image session,
/// plus optional rank, progress and continue data.
/// </summary>
sealed record CardRow(
    string Title,
    string Year,
    string SortTitle,
    string? Poster,
    long ViewId,
    long ItemId,
    ImageSession Images,
    long Generation,
    string? Landscape = null,
    long Rank = 0,
    double Progress = 0.0,
    string Remaining = "",
    string Metadata = "",
    string Description = "",
    long MetadataId = 0,
    long ContinueMetadata = 0,
    long ContinueSeason = 0,
    long ContinueNumber = 0,
    /// <summary>True for TV shows.</summary>
    bool IsShow = false)
{
    /// <summary>Subtitle shown in place of the year when set.</summary>
    internal string? AddedSubtitle { get; init; }

    /// <summary>The saved playback position a resume card was built from, when it has one.</summary>
    internal CardResume? Resume { get; init; }

    /// <summary>Live override for the poster.</summary>
    string? livePoster;

    /// <summary>Live override for the wide art.</summary>
    string? liveLandscape;

    /// <summary>The poster to paint: the live patch when one is set, else the fixed poster.</summary>
    internal string CurrentPoster => livePoster ?? Poster;

    /// <summary>Patch the live artwork of this card. Null restores the fixed art.</summary>
    internal void UpdatePoster(string? poster, string? landscape)
    {
        // These fields count in the record's generated equality and hash code, so a patched card
        // no longer equals an unpatched copy of itself.
        livePoster = poster;
        liveLandscape = landscape;
    }

    /// <summary>The grid's second line: the added-time subtitle, else the year.</summary>
    public string GridSubtitle => AddedSubtitle ?? Year;

    /// <summary>The same card carrying the wide art (live, else fixed, else the current poster) in place of the poster,
    /// with the live patches cleared.</summary>
    public CardRow Art => this with { Poster = liveLandscape ?? Landscape ?? CurrentPoster, livePoster = null, liveLandscape = null };

    /// <summary>
    /// A rank of 0 or below means unranked: the text is empty and the badge collapses.
    /// </summary>
    public string RankText => Rank > 0 ? Rank.ToString() : "";
    public Visibility RankVisibility => Rank > 0 ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Progress is a fraction, so 0.42 gives 42, and values outside 0..1 clamp to 0 or 100.
    /// </summary>
    public double ProgressPercent => Math.Clamp(Progress, 0, 1) * 100.0;
    /// <summary>
    /// An empty year drops the separator, so only the title shows.
    /// </summary>
    public string Caption => Title + (Year.Length > 0 ? $" · {Year}" : "");

    public override string ToString() => Title;
}

/// <summary>A saved position: the share watched in percent (0–100) and the position in seconds.</summary>
internal sealed record CardResume(double Percent, long Seconds);

/// <summary>One Home section: a titled, ready-to-bind item row. `Featured` rows lead with the hero poster of their first item.</summary>
sealed record HomeRow(string Title, IReadOnlyList<CardRow> Items, bool Featured, string Kind = "poster")
{
    /// <summary>
    /// A featured row with no items hides the hero, and HeroItem returns null for it.
    /// </summary>
    public Visibility HeroVisibility => Featured && Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    public CardRow? HeroItem => Featured ? Items.FirstOrDefault() : null;
    public override string ToString() => Title;
}
