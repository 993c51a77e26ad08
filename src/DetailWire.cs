/*
 * Converts JSON elements from the server into detail-screen records: a title document with meta
 * line, artwork and metadata sections, season rows, episode rows with progress and skip markers,
 * and playable version labels. Every entry point first calls Context, so any element that names a
 * different library view or view item is rejected. Missing values fall back to the caller's card
 * or to fixed Korean labels. Malformed required fields throw InvalidDataException and fail the
 * whole call.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
namespace Norrevel.Windows.Dev;
internal sealed record DetailDocument(long MediaId, long ViewItemId, string Title, string Meta,
    string Summary, string? Art, SeasonRow[] Seasons, MetadataSection[] Sections, string[]? Genres = null);
internal static class DetailWire
{
    internal const int PageSize = 100;
    internal static string String(JsonElement e, string k) => CatalogRules.String(e, k) ?? "";
    internal static long? Number(JsonElement e, string k) => CatalogRules.Number(e, k);
    internal static JsonElement[] Array(JsonElement e, string key) =>
        e.TryGetProperty(key, out var a) && a.ValueKind == JsonValueKind.Array ? a.EnumerateArray().ToArray() : [];
    /// <summary>
    /// Rejects only a mismatch: a missing library_view_id or view_item_id passes, and a present one
    /// must equal the expected value.
    /// </summary>
    internal static void Context(JsonElement e, long view, long item)
    {
        if (Number(e, "library_view_id") is { } libraryView && libraryView != view ||
            Number(e, "view_item_id") is { } itemId && itemId != item)
            throw new InvalidDataException();
    }
    internal static DetailDocument Document(JsonElement e, LibraryRow library, CardRow card)
    {
        Context(e, library.Id, card.ItemId);
        if (Number(e, "id") is not { } id || id <= 0) throw new InvalidDataException();
        // The meta line is joined with " · ", e.g. tv, year 2023, rating "15", 12 episodes gives
        // "시리즈 · 2023 · 15 · 12화까지 공개".
        var parts = new List<string> { library.Kind == "tv" ? "시리즈" : "영화" };
        if (Number(e, "year") is { } y) parts.Add(y.ToString());
        var rating = String(e, "content_rating");
        if (rating.Length > 0) parts.Add(rating);
        if (library.Kind == "tv" && Number(e, "episode_count") is { } n) parts.Add(n + "화까지 공개");
        var title = String(e, "title");
        if (title.Length == 0) title = card.Title;
        var sections = Array(e, "metadata_sections").Select(s => new MetadataSection(
            String(s, "label"), String(s, "presentation"), ReadMetadata(s))).ToArray();
        // Seasons stay empty here and are filled separately; genres may be plain strings or
        // objects with a name, and anything else is dropped.
        return new DetailDocument(id, Number(e, "view_item_id") ?? card.ItemId, title,
            string.Join(" · ", parts), String(e, "summary"), CatalogRules.String(e, "art_url") ?? card.Landscape, [],
            sections, Array(e, "genres").Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() :
                CatalogRules.String(x, "name")).OfType<string>().ToArray());
    }
    /// <summary>
    /// When groups exist, only their items are read, each tagged with the group id, and top-level
    /// items are ignored; otherwise the flat items get an empty group.
    /// </summary>
    private static MetadataItem[] ReadMetadata(JsonElement section)
    {
        var groups = Array(section, "groups");
        if (groups.Length == 0) return Array(section, "items").Select(i => ReadMetadataItem(i, "")).ToArray();
        return groups.SelectMany(g => Array(g, "items").Select(i => ReadMetadataItem(i, String(g, "id")))).ToArray();
    }
    /// <summary>
    /// Only the four known types are kept; milliseconds become seconds, e.g. 5000–90000 gives 5–90.
    /// A missing start becomes -1 and is filtered out, as is any marker whose end is not after its
    /// start.
    /// </summary>
    internal static PlaybackMarker[] Markers(JsonElement s) =>
        Array(s, "markers").Where(x => String(x, "type") is "intro" or "credits" or "recap" or "preview")
            .Select(x => new PlaybackMarker(String(x, "type"),
                Number(x, "start_ms") is { } start ? start / 1000d : -1,
                Number(x, "end_ms") is { } end ? end / 1000d : -1))
            .Where(x => x.Start >= 0 && x.End > x.Start)
            .OrderBy(x => x.Start)
            .ToArray();
    /// <summary>
    /// Strips a leading date with an optional weekday from each line, e.g. "2024.3.5. (화) 첫 만남"
    /// becomes "첫 만남", then drops empty lines and exact duplicates.
    /// </summary>
    internal static string EpisodeText(string text)
    {
        const string prefix = @"^\s*\d{4}\s*[-./]\s*\d{1,2}\s*[-./]\s*\d{1,2}\s*\.?\s*(?:[（(]\s*[월화수목금토일](?:요일)?\s*[）)]\s*)?";
        return string.Join("\n", text.Replace("\r\n", "\n").Split('\n')
            .Select(line => Regex.Replace(line, prefix, "").Trim())
            .Where(line => line.Length > 0)
            .Distinct());
    }
    /// <summary>
    /// Title lines come before summary lines, and a line is kept only the first time its
    /// whitespace-collapsed form appears, so a summary repeating the title adds nothing.
    /// </summary>
    internal static string EpisodeDescription(string title, string summary)
    {
        var seen = new HashSet<string>();
        return string.Join("\n", EpisodeText(title).Split('\n').Concat(EpisodeText(summary).Split('\n'))
            .Where(x => x.Length > 0).Where(line => seen.Add(Regex.Replace(line, @"\s+", " "))));
    }
    internal static SeasonRow[] Seasons(JsonElement e, long view, long item) => e.ValueKind == JsonValueKind.Array
        ? e.EnumerateArray().Select(s =>
        {
            Context(s, view, item);
            if (Number(s, "id") is not { } n || n <= 0) throw new InvalidDataException();
            var title = String(s, "title");
            // base_season_no wins over index_; the label falls back to "시즌 2" for index 2, or to
            // "시즌" when neither exists.
            var index = Number(s, "base_season_no") is { } season ? season : Number(s, "index_");
            return new SeasonRow(n, title.Length > 0 ? title : index is { } value
                ? "시즌 " + value : "시즌", Number(s, "episode_count"), index);
        }).ToArray() : throw new InvalidDataException();
    internal static EpisodeRow[] Episodes(JsonElement e, long view, long item, CardRow card) =>
        e.ValueKind == JsonValueKind.Array ? e.EnumerateArray().Select(s =>
        {
            Context(s, view, item);
            long n = Number(s, "id") ?? 0;
            if (n <= 0) throw new InvalidDataException();
            var synopsis = EpisodeDescription(String(s, "title"), String(s, "summary"));
            long ep = Number(s, "episode_number") ?? 0;
            // Only the date part is kept and reformatted when parsable, e.g.
            // "2024-03-05T12:00:00Z" gives "2024.03.05"; otherwise the raw text stays.
            var date = String(s, "released_at").Split('T')[0];
            if (DateTime.TryParse(date, out var dt)) date = dt.ToString("yyyy.MM.dd");
            var title = ep > 0 ? ep + "화" : "회차";
            var duration = (Number(s, "duration_ms") ?? 0) / 1000d;
            // Only a JSON true counts as completed; strings or numbers do not.
            bool complete = s.TryGetProperty("completed", out var done) && done.ValueKind == JsonValueKind.True;
            // Position 600000 ms over 2400000 ms gives 0.25; the value is clamped to 0–1 and is 0
            // when the duration is unknown.
            double progress = duration > 0 ? Math.Clamp((Number(s, "position_ms") ?? 0) / 1000d / duration, 0, 1) : 0;
            return new EpisodeRow(n, title, synopsis, date,
                card with { Title = title, Poster = CatalogRules.String(s, "thumb_url"), Landscape = null },
                ep, duration, progress, complete, Markers(s), CatalogRules.String(s, "released_at") ??
                    CatalogRules.String(s, "added_at") ?? CatalogRules.String(s, "ep_added_at"),
                EpisodeFreshness.Flag(s), false);
        }).ToArray() : throw new InvalidDataException();
    internal static VersionRow[] Versions(JsonElement e)
    {
        // A missing or non-array options field throws rather than yielding an empty list.
        if (!e.TryGetProperty("options", out var a) || a.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException();
        return Array(e, "options").Select(s =>
        {
            long p = Number(s, "part_id") ?? 0;
            if (p <= 0) throw new InvalidDataException();
            var parts = new List<string>();
            var resolution = String(s, "resolution_label");
            if (resolution.Length > 0) parts.Add(resolution);
            if (s.TryGetProperty("selected_audio", out var audio) && audio.ValueKind == JsonValueKind.Object)
            {
                // The language source is tried in order: code, then name, then display name.
                var language = String(audio, "lang_code");
                if (language.Length == 0) language = String(audio, "language");
                if (language.Length == 0) language = String(audio, "display_name");
                if (language.Length > 0)
                {
                    var label = language.Contains("한국") ? "한국어" : language.Contains("영어") ? "영어"
                        : VodTrack.LanguageName(language);
                    // Avoids doubling the suffix when the label already ends with it.
                    parts.Add(label.EndsWith("음성") ? label : label + " 음성");
                }
            }
            if (s.TryGetProperty("selected_subtitle", out var subtitle) && subtitle.ValueKind == JsonValueKind.Object)
                parts.Add("한국어 자막");
            // An option with no resolution or tracks gets the generic label, and a missing
            // metadata item id becomes 0.
            return new VersionRow(p, parts.Count > 0 ? string.Join(" · ", parts) : "제공 버전",
                Number(s, "metadata_item_id") ?? 0);
        }).ToArray();
    }
    /// <summary>
    /// Action type and value are read only when action is an object; otherwise both are null.
    /// </summary>
    internal static MetadataItem ReadMetadataItem(JsonElement i, string group) => new(String(i, "title"),
        String(i, "subtitle"), CatalogRules.String(i, "image_url"),
        i.TryGetProperty("action", out var a) && a.ValueKind == JsonValueKind.Object ? String(a, "type") : null,
        i.TryGetProperty("action", out a) && a.ValueKind == JsonValueKind.Object ? String(a, "value") : null, group);
}
