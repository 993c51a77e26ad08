/*
 * The shared rules for reading catalogue replies: typed readers for JSON fields (a field that is
 * absent, null or of another kind reads as null), the image-link rules (which links may be drawn
 * and which may carry the account's credentials), the browse query a library list is fetched
 * with, the region groups of the country filter, and title order and initials for the
 * initial-consonant jump. Check() runs the self-check written by --catalog-check.
 */
using System.Globalization;
using System.Text.Json;

namespace Norrevel.Windows.Dev;

internal static class CatalogRules
{
    static bool Field(JsonElement element, string key, JsonValueKind kind, out JsonElement value)
    {
        value = default;
        return element.ValueKind == JsonValueKind.Object && element.TryGetProperty(key, out value) && value.ValueKind == kind;
    }

    internal static string? String(JsonElement element, string key) =>
        Field(element, key, JsonValueKind.String, out var value) ? value.GetString() : null;

    internal static long? Number(JsonElement element, string key) =>
        Field(element, key, JsonValueKind.Number, out var value) && value.TryGetInt64(out var number) ? number : null;

    internal static int? Integer(JsonElement element, string key) =>
        Field(element, key, JsonValueKind.Number, out var value) && value.TryGetInt32(out var number) ? number : null;

    internal static bool Bool(JsonElement element, string key) => Field(element, key, JsonValueKind.True, out _);

    /// <summary>
    /// A link relative to origin is resolved against it. The result must be https, or http on
    /// origin's own scheme, host and port, and may not carry user info; anything else is null.
    /// </summary>
    internal static Uri? ImageUri(Uri origin, string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        raw = raw.Trim();
        // A rooted path is a path on origin, never a local file (which "/x" would be on Unix).
        Uri? uri;
        if (raw.StartsWith('/') && !raw.StartsWith("//", StringComparison.Ordinal))
        {
            if (!Uri.TryCreate(origin, raw, out uri)) return null;
        }
        else if (!Uri.TryCreate(raw, UriKind.Absolute, out uri) && !Uri.TryCreate(origin, raw, out uri)) return null;
        if (uri.UserInfo.Length > 0) return null;
        if (uri.Scheme == Uri.UriSchemeHttps) return uri;
        return uri.Scheme == Uri.UriSchemeHttp && SameOrigin(origin, uri) ? uri : null;
    }

    /// <summary>
    /// The account's client is used only for the origin it was opened for; every other host is
    /// fetched without credentials.
    /// </summary>
    internal static bool ImageCredentials(Uri origin, Uri target) => SameOrigin(origin, target);

    internal static bool SameOrigin(Uri a, Uri b) =>
        a.IsAbsoluteUri && b.IsAbsoluteUri
        && Uri.Compare(a, b, UriComponents.SchemeAndServer, UriFormat.UriEscaped, StringComparison.OrdinalIgnoreCase) == 0;

    /// <summary>
    /// The list resource below libraries/{id}/: tv views list shows, others movies. Title sorts
    /// ascend, every other sort descends; each country and genre is one more parameter. Example:
    /// ("tv", "title", ["JP"], []) gives "shows?sort=title&amp;sort_dir=asc&amp;country=JP".
    /// </summary>
    internal static string Query(string kind, string sort, string[] countries, string[] genres) =>
        (kind == "tv" ? "shows" : "movies") + "?sort=" + Uri.EscapeDataString(sort)
        + "&sort_dir=" + (sort == "title" ? "asc" : "desc")
        + string.Concat(countries.Select(x => "&country=" + Uri.EscapeDataString(x)))
        + string.Concat(genres.Select(x => "&genre=" + Uri.EscapeDataString(x)));

    static readonly (string Label, string[] Values)[] regions =
    [
        ("영미권", ["US", "GB", "UK", "CA", "AU", "NZ", "IE", "미국", "영국", "캐나다", "호주", "뉴질랜드", "아일랜드"]),
        ("일본", ["JP", "일본"]),
        ("중화권", ["CN", "HK", "TW", "MO", "중국", "홍콩", "대만", "마카오"]),
    ];

    /// <summary>The server's country values that belong to the region label, in server order.</summary>
    internal static string[] RegionValues(string label, string[] values) =>
        regions.FirstOrDefault(x => x.Label == label).Values is { } members
            ? values.Where(x => members.Contains(x.Trim(), StringComparer.OrdinalIgnoreCase)).ToArray()
            : [];

    /// <summary>The server's country values that belong to no region, except Korea.</summary>
    internal static string[] OtherValues(string[] values) =>
        values.Where(x => x.Trim() is var value && value is not ("KR" or "kr" or "한국" or "대한민국")
            && !regions.Any(region => region.Values.Contains(value, StringComparer.OrdinalIgnoreCase))).ToArray();

    static readonly CompareInfo korean = CultureInfo.GetCultureInfo("ko-KR").CompareInfo;

    /// <summary>Korean title order, case ignored; equal titles fall back to ordinal order.</summary>
    internal static int CompareTitle(string a, string b)
    {
        var order = korean.Compare(a, b, CompareOptions.IgnoreCase | CompareOptions.IgnoreWidth);
        return order != 0 ? order : string.CompareOrdinal(a, b);
    }

    const string Consonants = "ㄱㄲㄴㄷㄸㄹㅁㅂㅃㅅㅆㅇㅈㅉㅊㅋㅌㅍㅎ";

    /// <summary>
    /// The jump-index entry of a title: the initial consonant of a leading Hangul syllable, with
    /// doubled consonants under their plain one (까 → ㄱ), "A" for any Latin letter, or "#" for
    /// anything else. Leading spaces and punctuation are skipped.
    /// </summary>
    internal static string Initial(string title)
    {
        foreach (var c in title ?? "")
        {
            if (!char.IsLetterOrDigit(c)) continue;
            var consonant = c is >= '가' and <= '힣' ? Consonants[(c - '가') / 588] : c;
            if (consonant is >= 'ㄱ' and <= 'ㅎ')
                return (consonant switch { 'ㄲ' => 'ㄱ', 'ㄸ' => 'ㄷ', 'ㅃ' => 'ㅂ', 'ㅆ' => 'ㅅ', 'ㅉ' => 'ㅈ', _ => consonant }).ToString();
            return char.ToUpperInvariant(consonant) is >= 'A' and <= 'Z' ? "A" : "#";
        }
        return "#";
    }

    /// <summary>
    /// The folder above path, without a trailing separator: "/media/tv/Show/" gives "/media/tv";
    /// a top-level folder gives "/", a bare name "".
    /// </summary>
    internal static string ParentPath(string path)
    {
        var trimmed = path.TrimEnd('/', '\\');
        var cut = trimmed.LastIndexOfAny(['/', '\\']);
        return cut < 0 ? "" : cut == 0 ? trimmed[..1] : trimmed[..cut];
    }

    /// <summary>
    /// The self-check of these rules. Returns the summary when every case holds and throws naming
    /// the failed cases otherwise, so --catalog-check writes a file only for a pass.
    /// </summary>
    internal static object Check()
    {
        var results = new Dictionary<string, bool>();
        void Case(string name, bool ok) => results[name] = ok;
        using var document = JsonDocument.Parse("""{"s":"text","n":42,"big":9999999999,"f":1.5,"t":true,"no":false,"z":null,"o":{},"a":[1]}""");
        var e = document.RootElement;
        Case("string-read", String(e, "s") == "text");
        Case("string-missing-null-wrong-kind", String(e, "x") == null && String(e, "z") == null && String(e, "n") == null && String(e.GetProperty("a"), "s") == null);
        Case("number-read", Number(e, "n") == 42 && Number(e, "big") == 9999999999);
        Case("number-missing-null-wrong-kind", Number(e, "x") == null && Number(e, "z") == null && Number(e, "s") == null && Number(e, "f") == null && Number(default, "n") == null);
        Case("integer-range", Integer(e, "n") == 42 && Integer(e, "big") == null);
        Case("bool-only-true", Bool(e, "t") && !Bool(e, "no") && !Bool(e, "s") && !Bool(e, "x"));
        var origin = new Uri("https://fixture.invalid/");
        Case("image-relative", ImageUri(origin, "/image-proxy/local/a?ticket=t")?.AbsoluteUri == "https://fixture.invalid/image-proxy/local/a?ticket=t");
        Case("image-https-kept", ImageUri(origin, "https://images.fixture.invalid/a.jpg")?.Host == "images.fixture.invalid");
        Case("image-rejected", ImageUri(origin, "http://other.invalid/a.jpg") == null && ImageUri(origin, "https://user:pw@x.invalid/a.jpg") == null
            && ImageUri(origin, "file:///etc/passwd") == null && ImageUri(origin, "javascript:alert(1)") == null && ImageUri(origin, " ") == null);
        Case("image-local-http", ImageUri(new Uri("http://localhost:8080/"), "http://localhost:8080/a.jpg") != null);
        Case("credentials-same-origin-only", ImageCredentials(origin, new Uri("https://FIXTURE.invalid/a")) && !ImageCredentials(origin, new Uri("https://fixture.invalid:444/a"))
            && !ImageCredentials(origin, new Uri("http://fixture.invalid/a")) && !ImageCredentials(origin, new Uri("https://cdn.fixture.invalid/a")));
        Case("query", Query("tv", "title", ["JP"], []) == "shows?sort=title&sort_dir=asc&country=JP"
            && Query("movie", "added", [], ["SF 액션"]) == "movies?sort=added&sort_dir=desc&genre=SF%20%EC%95%A1%EC%85%98");
        Case("regions", RegionValues("일본", ["KR", "JP", "US"]).SequenceEqual(["JP"]) && RegionValues("영미권", ["US", "GB"]).Length == 2
            && OtherValues(["KR", "JP", "FR"]).SequenceEqual(["FR"]));
        Case("title-order", CompareTitle("가나", "나다") < 0 && CompareTitle("abc", "ABD") < 0 && CompareTitle("a", "a") == 0);
        Case("initials", Initial("까치") == "ㄱ" && Initial("나무") == "ㄴ" && Initial(" [4K] 하늘") == "#" && Initial("zebra") == "A" && Initial("") == "#");
        Case("parent-path", ParentPath("/media/tv/Show/") == "/media/tv" && ParentPath("/Show") == "/" && ParentPath("Show") == "");
        var failed = results.Where(x => !x.Value).Select(x => x.Key).ToArray();
        if (failed.Length > 0) throw new InvalidDataException(string.Join(", ", failed));
        return new { success = true, passed = results.Count, total = results.Count, failed };
    }
}
