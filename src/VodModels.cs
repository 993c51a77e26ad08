/*
 * Gives Korean display labels to audio and subtitle tracks and ranks title search results. Search
 * text is normalized to lowercase Latin letters and digits, Hangul, kana and CJK ideographs.
 * Queries made only of Hangul initials are matched against each title's initials. Both match
 * methods score the title first and the original title as a fallback, then remove duplicates per
 * library, kind, normalized title and year, keeping the first after sorting.
 */
namespace Norrevel.Windows.Dev;

internal sealed record VodTrack(int Id, string Type, string Language, string Title, string Codec, int? StreamIndex,
    bool External = false, long? SubtitleId = null, bool ServerDefault = false, bool IsDefault = false, bool Forced = false, bool Sdh = false,
    string Channels = "", bool Inferred = false)
{
    /// <summary>
    /// Only the part before the first '-' or '_' is matched, so "en-US" gives "en" and then "영어".
    /// Unknown codes of up to three characters get a generic label, and longer ones are returned as
    /// passed in.
    /// </summary>
    internal static string LanguageName(string value) => value.Trim().ToLowerInvariant().Split('-', '_')[0] switch
    {
        "ko" or "kor" or "korean" => "한국어",
        "en" or "eng" or "english" => "영어",
        "ja" or "jpn" or "japanese" => "일본어",
        "zh" or "zho" or "chi" => "중국어",
        "fr" or "fra" or "fre" => "프랑스어",
        "es" or "spa" => "스페인어",
        "de" or "deu" or "ger" => "독일어",
        "it" or "ita" => "이탈리아어",
        "ru" or "rus" => "러시아어",
        "pt" or "por" => "포르투갈어",
        "th" or "tha" => "태국어",
        "vi" or "vie" => "베트남어",
        "hi" or "hin" => "힌디어",
        "ar" or "ara" => "아랍어",
        "und" or "" => "언어 정보 없음",
        _ => value.Length <= 3 ? "기타 언어" : value
    };

    /// <summary>
    /// Every subtitle track except an inferred one is labelled Korean. An audio track with "eng",
    /// "aac" and "5.1" reads "영어 · AAC 5.1".
    /// </summary>
    public override string ToString() => Id == 0 ? "자막 끄기"
        : Type == "sub" && ServerDefault ? "한국어 (서버 기본)"
        : Type == "sub" && External ? "한국어 · 외부 자막"
        : Type == "sub" && Inferred ? Title
        : Type == "sub" ? "한국어 · 내장 자막"
        : LanguageName(Language) + (Codec.Length > 0 ? " · " + Codec.ToUpperInvariant() : "") + (Channels.Length > 0 ? " " + Channels : "");

    /// <summary>
    /// Id, stream index and flags are ignored, so the same track from two sources compares equal.
    /// </summary>
    internal bool Same(VodTrack other) => Type == other.Type && Language == other.Language && Title == other.Title && Codec == other.Codec;
}

internal static class KoreanSearch
{
    private const string Initials = "ㄱㄲㄴㄷㄸㄹㅁㅂㅃㅅㅆㅇㅈㅉㅊㅋㅌㅍㅎ";

    /// <summary>
    /// Spaces and punctuation are dropped, so "Spider-Man 2" becomes "spiderman2".
    /// </summary>
    internal static string Normalize(string value) => new(value.Normalize(System.Text.NormalizationForm.FormC).ToLowerInvariant().Where(
        c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or >= '가' and <= '힣' or >= 'ㄱ' and <= 'ㅎ' or >= 'ぁ' and <= 'ん' or >= 'ァ' and <= 'ン' or >= '一' and <= '龥').ToArray());

    /// <summary>
    /// Each initial spans 588 syllables (21 vowels × 28 finals). For example '나' is offset 1176,
    /// which gives index 2, which is 'ㄴ'.
    /// </summary>
    internal static string Choseong(string value) => new(Normalize(value).Select(
        c => c is >= '가' and <= '힣' ? Initials[(c - '가') / 588] : c).ToArray());

    internal static bool IsInitial(string value)
    {
        var query = Normalize(value);
        return query.Length > 0 && query.All(c => c is >= 'ㄱ' and <= 'ㅎ');
    }

    internal static int? Score(string title, string query)
    {
        var needle = Normalize(query);
        if (needle.Length == 0) return null;
        var hay = IsInitial(needle) ? Choseong(title) : Normalize(title);
        if (hay == needle) return 0;
        // Ranks are 0 for an exact match, 1 for a prefix, 2 for a substring and null for no match.
        return hay.StartsWith(needle, StringComparison.Ordinal) ? 1 : hay.Contains(needle, StringComparison.Ordinal) ? 2 : null;
    }

    internal static IReadOnlyList<SearchTitle> MatchMeili(IEnumerable<SearchTitle> titles, string query)
    {
        var seen = new HashSet<string>();
        // Unmatched titles are kept at rank 3. OrderBy is stable, so input order is preserved
        // within a rank.
        return titles.OrderBy(x => Score(x.Title, query) ?? Score(x.Original, query) ?? 3)
            .Where(x => seen.Add(x.Library.Key + "\n" + x.Library.Kind + "\n" + Normalize(x.Title) + "\n" + x.Year)).Take(80).ToArray();
    }

    internal static IReadOnlyList<SearchTitle> Match(IEnumerable<SearchTitle> titles, string query)
    {
        var seen = new HashSet<string>();
        return titles.Select(x =>
                (Title: x, Rank: Score(x.Title, query) ?? Score(x.Original, query)))
            .Where(x => x.Rank is not null)
            .OrderBy(x => x.Rank)
            .ThenByDescending(x => x.Title.Year)
            .Where(x => seen.Add(x.Title.Library.Key + "\n" + x.Title.Library.Kind + "\n" + Normalize(x.Title.Title) + "\n" + x.Title.Year))
            .Take(80)
            .Select(x => x.Title)
            .ToArray();
    }
}

internal sealed record SearchTitle(LibraryRow Library, string Title, string Original, string Subtitle, long Year, string Poster, long Item, long Metadata = 0);
