/*
 * Caches parsed catalogue titles per library for thirty minutes, keyed by the library's key, kind
 * and base URL, and ranks or matches people search hits. Get serves a fresh cached snapshot or
 * fetches and parses a new one, and a shared generation counter makes it drop results from fetches
 * that began before a Clear. PeopleHit.Merge folds hits sharing a key across libraries into one
 * ranked row, and ForCast picks the single cast hit matching a cast entry.
 */
using System.Text.Json;

namespace Norrevel.Windows.Dev;

internal sealed class TitleSearchIndex
{
    private readonly Dictionary<string, Snapshot> cache = [];
    /// <summary>
    /// Incremented only by Clear; Get compares it across its await so a fetch begun before a Clear
    /// never refills the cache.
    /// </summary>
    private long generation;
    private static string Key(LibraryRow row) => $"{row.Key}\n{row.Kind}\n{row.BaseUrl}"; private sealed record Snapshot(DateTime Created, SearchTitle[] Titles);
    /// <summary>
    /// Throws InvalidDataException unless rows is an array. Fallbacks: card_title, then title, then
    /// a fixed placeholder; card_subtitle, else the year as text, blank when the year is missing or
    /// 0; metadata_item_id, then id, else 0.
    /// </summary>
    internal static SearchTitle[] Parse(LibraryRow library, JsonElement rows)
    { if (rows.ValueKind != JsonValueKind.Array) throw new InvalidDataException(); return [.. rows.EnumerateArray().Select(item => new SearchTitle(library, CatalogRules.String(item, "card_title") ?? CatalogRules.String(item, "title") ?? "작품", CatalogRules.String(item, "original_title") ?? "", CatalogRules.String(item, "card_subtitle") ?? (CatalogRules.Number(item, "year") is not { } year || year == 0 ? "" : year.ToString()), CatalogRules.Number(item, "year") ?? 0, CatalogRules.String(item, "thumb_url"), CatalogRules.Number(item, "view_item_id") ?? 0, CatalogRules.Number(item, "metadata_item_id") ?? (CatalogRules.Number(item, "id") ?? 0)))]; }
    /// <summary>
    /// Snapshots older than thirty minutes count as misses but stay stored until the next Remember
    /// or Get overwrites them.
    /// </summary>
    internal bool Try(LibraryRow row, out SearchTitle[] titles) { if (cache.TryGetValue(Key(row), out var snapshot) && DateTime.UtcNow - snapshot.Created < TimeSpan.FromMinutes(30)) { titles = snapshot.Titles; return true; } titles = []; return false; }
    internal void Remember(LibraryRow row, JsonElement rows) => Remember(row, Parse(row, rows)); internal void Remember(LibraryRow row, SearchTitle[] titles) => cache[Key(row)] = new(DateTime.UtcNow, titles);
    /// <summary>
    /// A changed stamp means Clear ran during the fetch, so the titles are thrown away rather than
    /// cached or returned.
    /// </summary>
    internal async Task<SearchTitle[]> Get(LibraryRow row, Func<CancellationToken, Task<JsonElement>> fetch, CancellationToken cancellation)
    { cancellation.ThrowIfCancellationRequested(); if (Try(row, out var cached)) return cached; var stamp = generation; var rows = await fetch(cancellation); cancellation.ThrowIfCancellationRequested(); if (stamp != generation) throw new OperationCanceledException(); var titles = Parse(row, rows); cache[Key(row)] = new(DateTime.UtcNow, titles); return titles; }
    internal void Clear() { generation++; cache.Clear(); }
    internal void Forget(LibraryRow row) => cache.Remove(Key(row));
    /// <summary>
    /// Keys are copied to an array first because removing from the dictionary while enumerating it
    /// would throw.
    /// </summary>
    internal void Reconcile(IEnumerable<LibraryRow> allowed) { var keys = allowed.Select(Key).ToHashSet(); foreach (var key in cache.Keys.Where(k => !keys.Contains(k)).ToArray()) cache.Remove(key); }
    internal int Count => cache.Count;
    /// <summary>
    /// Includes expired snapshots, since only Try checks age.
    /// </summary>
    internal SearchTitle[] Entries => [.. cache.Values.SelectMany(x => x.Titles)];
}
/// <summary>
/// Subtitle joins job and alternate name, e.g. Job "Director" with empty Alt gives "Director", both
/// set give "Director · Alt". TmdbId is the key after a "tmdb:" prefix, else empty.
/// </summary>
internal sealed record PeopleHit(string Key, string Name, string Alt, string Job, string Thumb, CardRow Portrait, long Count, LibraryRow[] Views, bool Cast)
{ internal string Subtitle => Job.Length == 0 ? Alt : Alt.Length == 0 ? Job : $"{Job} · {Alt}"; internal string FavoriteSubtitle => Alt.Length > 0 ? Alt : Job; internal string TmdbId => Key.StartsWith("tmdb:", StringComparison.Ordinal) ? Key[5..] : ""; public override string ToString() => Name;
    /// <summary>
    /// The merged hit takes the first poster-bearing portrait, first non-empty job, summed counts
    /// and views unique by key. Lower name score, then alternate score, else 3, ranks first; ties
    /// go to higher count.
    /// </summary>
    internal static PeopleHit[] Merge(IEnumerable<PeopleHit> hits, string query) => [.. hits.GroupBy(hit => hit.Key, StringComparer.Ordinal).Select(group => { var first = group.First(); return first with { Portrait = group.FirstOrDefault(hit => hit.Portrait.Poster is not null)?.Portrait ?? first.Portrait, Count = group.Sum(hit => hit.Count), Job = group.FirstOrDefault(hit => hit.Job.Length > 0)?.Job ?? first.Job, Views = [.. group.SelectMany(hit => hit.Views).DistinctBy(view => view.Key)] }; }).OrderBy(hit => KoreanSearch.Score(hit.Name, query) ?? KoreanSearch.Score(hit.Alt, query) ?? 3).ThenByDescending(hit => hit.Count)];
    internal static PeopleHit? ForCast(IEnumerable<PeopleHit> hits, MetadataItem item)
    {
        var name = KoreanSearch.Normalize(item.Title); var role = Shell.NormalizeVaultRole(item.Subtitle);
        // Taking two distinct keys is enough to tell a unique match from an ambiguous one, which
        // returns null.
        var group = hits.Where(hit => hit.Cast && (hit.TmdbId.Length > 0 ? KoreanSearch.Normalize(hit.Name) == name : MatchesNameKey(hit.Key, name, role))).DistinctBy(hit => hit.Key).Take(2).ToArray();
        return group.Length == 1 ? group[0] : null;
    }
    private static bool MatchesNameKey(string key, string name, string role)
    {
        // Skips the five-character prefix; a key without a '|' role part matches any role,
        // otherwise roles compare ignoring case.
        var parts = key[5..].Split('|', 2);
        return parts[0] == name && (parts.Length == 1 || string.Equals(parts[1], role, StringComparison.OrdinalIgnoreCase));
    }
}
internal sealed record VaultActor(string Key, string Name, string Alt, CardRow Portrait, long Count, LibraryRow[] Views, string Thumb) { public override string ToString() => Name; }
