/*
 * Turns the server's subtitle catalogue for one media part into Korean-only ServerSubtitle rows
 * and merges them with the player's native tracks into a menu. Catalog runs every row through
 * Parse, which drops rows of other parts, non-Korean rows and unsupported sources or formats, and
 * stores the language as "ko". Menu keeps native audio and Korean or inferred-Korean embedded
 * subtitles, linking them to catalogue rows by stream index, then appends the catalogue's external
 * subtitles. Default ranks that menu for the first pick, and Match finds an earlier choice in a
 * rebuilt menu.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using CR = Norrevel.Windows.Dev.CatalogRules;

namespace Norrevel.Windows.Dev;

/// <summary>
/// NeedsKoreanCheck marks external ASS rows kept despite an empty or "und" language.
/// </summary>
internal sealed record ServerSubtitle(long Id, string Source, string Format, string Language, int? StreamIndex, bool Forced, bool Sdh, bool NeedsKoreanCheck = false);

internal static class SubtitlePolicy
{
    internal static bool Korean(string value)
    {
        var n = (value ?? "").Trim().ToLowerInvariant().Replace('_', '-');
        // Underscores become hyphens and only the first segment counts, so "ko_KR" becomes
        // "ko-kr", then "ko", and matches.
        if (n is "korean" or "한국어" || n.Split('-')[0] is "ko" or "kor") return true;
        return false;
    }

    static bool Unknown(string value) => string.IsNullOrWhiteSpace(value) || value.Trim().Equals("und", StringComparison.OrdinalIgnoreCase);
    static bool MissingLanguage(JsonElement row, string language) => (!row.TryGetProperty("lang_code", out var item) || item.ValueKind is JsonValueKind.String or JsonValueKind.Null) && Unknown(language);

    internal static string Format(string value) => (value ?? "").ToLowerInvariant() switch
    {
        "subrip" => "srt", "webvtt" => "vtt", "ssa" => "ass", var x => x
    };

    static bool Flag(JsonElement row, string name) => row.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.True;

    internal static ServerSubtitle? Parse(JsonElement row, long? part = null, bool checkUnknown = false)
    {
        if (row.ValueKind != JsonValueKind.Object || CR.Number(row, "id") is not { } id || id <= 0) return null;
        // Rows without media_part_id are kept; only a differing part is rejected.
        if (part is not null && CR.Number(row, "media_part_id") is { } mediaPart && mediaPart != part) return null;

        var source = CR.String(row, "source") ?? "";
        var format = Format(CR.String(row, "format") ?? "");
        var language = CR.String(row, "lang_code") ?? "";
        // Unlabelled rows are considered only when the caller asks, which Catalog does and a plain
        // Parse call does not.
        var inspect = checkUnknown && source == "external" && format == "ass" && MissingLanguage(row, language);
        var stream = CR.Number(row, "stream_index");
        if (!Korean(language) && !inspect) return null;
        // The stream index must fit in an int before the cast below; external rows must be srt,
        // ass or vtt.
        if (source is not ("embedded" or "external") ||
            (source == "external" && format is not ("srt" or "ass" or "vtt")) ||
            (stream is < 0 or > int.MaxValue))
        {
            return null;
        }

        return new ServerSubtitle(id, source, format, "ko", stream is null ? null : (int)stream.Value, Flag(row, "forced"), Flag(row, "sdh"), inspect);
    }

    internal static ServerSubtitle[] Catalog(JsonElement root, long part)
    {
        // A catalogue over 512 rows throws instead of being truncated.
        if (root.ValueKind != JsonValueKind.Array || root.GetArrayLength() > 512) throw new InvalidDataException();
        // With duplicate IDs, the first valid row wins.
        return [.. root.EnumerateArray().Select(row => Parse(row, part, true)).OfType<ServerSubtitle>().DistinctBy(x => x.Id)];
    }

    internal static VodTrack[] Menu(VodTrack[] native, ServerSubtitle[] catalog, ServerSubtitle? preferred = null, bool vod = false)
    {
        var values = new System.Collections.Generic.List<VodTrack>();
        foreach (var track in native)
        {
            // Native external subtitles are dropped; external entries come only from the catalogue
            // below.
            if (track.Type == "audio") values.Add(track);
            else if (track.Type == "sub" && !track.External)
            {
                // Null stream indexes never match, so such a track gets no SubtitleId.
                var match = catalog.FirstOrDefault(s => s.Source == "embedded" && s.StreamIndex is not null && s.StreamIndex == track.StreamIndex);
                // Inference applies only when vod is set, for example an untagged ASS track titled
                // "Korean"; it is never marked ServerDefault.
                var inferred = vod && Unknown(track.Language) && Format(track.Codec) == "ass" && KoreanTitle.IsMatch(track.Title);
                if (Korean(track.Language) || inferred) values.Add(track with { Language = "ko", SubtitleId = match?.Id, Inferred = inferred, ServerDefault = Korean(track.Language) && preferred?.Source == "embedded" && preferred.StreamIndex is not null && preferred.StreamIndex == track.StreamIndex, Forced = match?.Forced ?? track.Forced, Sdh = match?.Sdh ?? track.Sdh });
            }
        }

        // External entries get IDs -1, -2 and so on in catalogue order.
        var negative = 0;
        foreach (var external in catalog.Where(x => x.Source == "external"))
            values.Add(new VodTrack(--negative, "sub", "ko", "", external.Format, null, true, external.Id, preferred?.Source == "external" && preferred.Id == external.Id, false, external.Forced, external.Sdh, "", external.NeedsKoreanCheck));
        return [.. values];
    }

    // Explicit SDH and probable Korean inference never displace tagged Korean.
    internal static VodTrack? Default(System.Collections.Generic.IEnumerable<VodTrack> values) =>
        values.Where(x => x.Type == "sub" && Korean(x.Language) && (!x.Inferred || x.External)).OrderBy(x => x.Inferred).ThenByDescending(x => x.ServerDefault).ThenBy(x => x.Forced).ThenBy(x => x.Sdh).ThenByDescending(x => x.IsDefault).ThenBy(x => x.External).FirstOrDefault();

    /// <summary>
    /// Letters, marks, digits and underscores may not touch the word, so "Korea" fails while
    /// "kor.ass" matches.
    /// </summary>
    static readonly Regex KoreanTitle = new(@"(?<![\p{L}\p{M}\p{N}_])(?:한글|한국어|한국|korean|kor)(?![\p{L}\p{M}\p{N}_])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    internal static VodTrack? Match(System.Collections.Generic.IEnumerable<VodTrack> values, VodTrack choice)
    {
        // Non-Korean subtitles are never returned, even if the choice had one.
        var korean = values.Where(x => x.Type == "sub" && Korean(x.Language)).ToArray();
        var match = choice.SubtitleId is { } id ? korean.FirstOrDefault(x => x.SubtitleId == id) : null;
        // Server subtitle IDs are authoritative; an external choice whose ID is missing is never substituted.
        if (match is null && !choice.External) match = korean.FirstOrDefault(x => !x.External && x.Same(choice));
        // Null when neither the ID nor the native comparison finds a track.
        return match;
    }
}
