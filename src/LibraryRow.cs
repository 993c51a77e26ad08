/*
 * One library view the account can browse: Key identifies it across servers, Name is its label
 * ("group · title"), Kind is tv, movie or music, Id is the view id on its server, Peer is null for
 * the main server and otherwise the peer server id, SourceId names the source server, BaseUrl is
 * where a peer is reached, and Spoiler marks a hidden library opened through SpoilerAccess.
 */
namespace Norrevel.Windows.Dev;

internal sealed record LibraryRow(string Key, string Name, string Kind, long Id, long? Peer, string SourceId, string? BaseUrl = null, bool Spoiler = false)
{
    static readonly string[] separators = [" · ", " - ", "|", "｜", "⏐"];

    int Separator(out int length)
    {
        foreach (var separator in separators)
            if (Name.IndexOf(separator, StringComparison.Ordinal) is var index and >= 0) { length = separator.Length; return index; }
        length = 0;
        return -1;
    }

    /// <summary>The group part of Name ("방영 · 시리즈" gives "방영"), or null without a group.</summary>
    internal string? GroupLabel => Separator(out _) is var index and >= 0 ? Name[..index].Trim() : null;

    /// <summary>The title part of Name ("방영 · 유모" gives "유모"), or the whole name.</summary>
    string Label => Separator(out var length) is var index and >= 0 ? Name[(index + length)..].Trim() : Name;

    /// <summary>A peer server's library, reached through its own BaseUrl.</summary>
    internal bool External => Peer > 0;

    /// <summary>The unlocked client of a spoiler view, or null (see SpoilerAccess.For).</summary>
    internal HttpClient? For() => SpoilerAccess.For(this);

    /// <summary>
    /// A spoiler view's card caption joins its label and the year ("유모 · 2024"), or is the label
    /// alone without a year; other views show the year.
    /// </summary>
    internal string VaultCaption(string year) =>
        !Spoiler ? year : string.IsNullOrWhiteSpace(year) ? Label : Label + " · " + year;

    /// <summary>Whether this view browses the kind: "series" is a tv view, any other kind itself.</summary>
    internal bool CanBrowse(string kind) => Kind == (kind == "series" ? "tv" : kind);

    /// <summary>
    /// Whether a saved position (its depicted title and content key) belongs to this view: it needs
    /// a content key, and its title must be the title part of Name, compared as KoreanSearch
    /// normalizes titles ("방영 · 유모" holds "유모").
    /// </summary>
    internal bool Contains(string? title, string? key) =>
        !string.IsNullOrEmpty(key) && title is not null && KoreanSearch.Normalize(title) == KoreanSearch.Normalize(Label);

    /// <summary>The reverse of VaultCaption: the bare year, or "" when the caption holds none.</summary>
    internal string VaultYear(string caption)
    {
        if (!Spoiler || caption is null) return caption ?? "";
        if (caption == Label) return "";
        return caption.StartsWith(Label + " · ", StringComparison.Ordinal) ? caption[(Label.Length + 3)..] : caption;
    }
}
