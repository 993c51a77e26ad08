/*
 * Turns LRC text into time-coded cues and finds the cue playing at a track position. Parse runs
 * two passes over the same trimmed lines: the first settles the offset, and the second subtracts
 * it from every timestamp it reads. It then sorts the cues, and CurrentIndex relies on that order
 * for its binary search. MusicLyricsResult carries a load state plus optional synced lines or
 * plain text, and it counts as synced only when the line list is non-empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Norrevel.Windows.Dev;

/// <summary>
/// A single LRC cue — one lyric line and the position it starts at.
/// </summary>
/// <param name="PositionMs">Track position (ms) at which this line becomes current.</param>
/// <param name="Text">The lyric text. May be empty — LRC marks instrumental breaks with a bare timestamp.</param>
internal sealed record MusicLrcLine(long PositionMs, string Text);

/// <summary>
/// What the Lyrics surface knows about one track: its load state plus, when there are
/// lyrics, the most precise body available — time-coded lines when the source provided
/// LRC, the plain text otherwise. Carrying the body inside the state keeps the
/// still-loading / missing / failed distinction the page needs to render its fallbacks.
/// </summary>
internal sealed record MusicLyricsResult(
    MusicLyricsLoad Load,
    IReadOnlyList<MusicLrcLine>? Lines = null,
    string? Text = null)
{
    /// <summary>
    /// Shared instances for the states with no body, so their Lines and Text stay null.
    /// </summary>
    internal static readonly MusicLyricsResult Loading = new(MusicLyricsLoad.Loading);
    internal static readonly MusicLyricsResult Missing = new(MusicLyricsLoad.Missing);
    internal static readonly MusicLyricsResult Failed = new(MusicLyricsLoad.Failed);

    /// <summary>
    /// Null or an empty list both give false, so an empty Parse result sends the page to Text.
    /// </summary>
    internal bool Synced => Lines is { Count: > 0 };
}

/// <summary>
/// Parses LRC documents into time-coded lines, so the Lyrics surface can follow
/// playback line by line instead of settling for a paragraph.
/// </summary>
internal static partial class MusicLrc
{
    // \G is deliberate, not decorative: each match must start exactly where the
    // previous one ended. A multi-stamp header such as [00:12.00][00:34.56]line
    // yields one timestamp per occurrence, and the text after the last bracket
    // belongs to every one of them — anchoring keeps a bracket inside the lyric
    // text from being read as a timestamp.
    [GeneratedRegex(@"\G[ \t]*\[(\d{1,6}):([0-5]\d)\.(\d{2,3})\]")]
    private static partial Regex Timestamp();

    /// <summary>
    /// Matches only a whole trimmed line, and the value must be a signed integer.
    /// </summary>
    [GeneratedRegex(@"^\[offset:\s*([+-]?\d+)\s*\]$", RegexOptions.IgnoreCase)]
    private static partial Regex OffsetTag();

    /// <summary>
    /// Lines sorted by position, ready for <see cref="CurrentIndex"/>. Empty when
    /// the document carries no timestamps at all (some distributors ship plain
    /// text as .lrc) — the caller falls back to the unsynced body then.
    /// </summary>
    internal static List<MusicLrcLine> Parse(string data)
    {
        // The byte-order mark is stripped so the first line can start with a bracket. Trimming the
        // trailing '\r' handles CRLF files.
        var raw = data.TrimStart('\uFEFF').Split('\n').Select(x => x.TrimEnd('\r').TrimStart()).ToList();

        // The last `[offset:±ms]` tag wins; it is subtracted from every timestamp.
        var offset = 0;
        foreach (var line in raw)
        {
            // If the value is out of int range, TryParse fails and the previous offset stays.
            if (OffsetTag().Match(line.TrimEnd()) is { Success: true } match
                && int.TryParse(match.Groups[1].Value, out var ms))
            {
                offset = ms;
            }
        }

        var lines = new List<MusicLrcLine>();
        foreach (var line in raw)
        {
            var pos = 0;
            var stamps = new List<long>();
            // The trailing `is var ms` always succeeds; it only binds the computed value. For
            // example, [01:02.50] gives 60000 + 2000 + 500 (the "50" padded to "500") = 62500.
            while (Timestamp().Match(line, pos) is { Success: true } stamp
                   && long.Parse(stamp.Groups[1].Value) * 60_000
                      + long.Parse(stamp.Groups[2].Value) * 1_000
                      + long.Parse(stamp.Groups[3].Value.PadRight(3, '0')) is var ms)
            {
                // With an offset of 500, 62500 becomes 62000; early cues can go negative.
                stamps.Add(ms - offset);
                // Moving pos to the end of the match lets \G anchor the next stamp there.
                pos = stamp.Index + stamp.Length;
            }

            // No timestamp means `ID:` metadata, which yields no cue:
            // `[ar:Queen]` would otherwise read as a lyric line.
            var text = line[pos..].Trim();
            lines.AddRange(stamps.Select(x => new MusicLrcLine(x, text)));
        }

        // OrderBy is stable, so cues with equal positions keep document order.
        return [.. lines.OrderBy(x => x.PositionMs)];
    }

    /// <summary>
    /// The index of the cue playback is in, found by binary search over
    /// <see cref="Parse"/>'s already-sorted lines. <c>-1</c> before the first cue —
    /// nothing sings until then.
    /// </summary>
    internal static int CurrentIndex(IReadOnlyList<MusicLrcLine> lines, long positionMs)
    {
        var lo = 0;
        var hi = lines.Count;
        while (lo < hi)
        {
            // This form cannot overflow, unlike (lo + hi) / 2.
            var mid = lo + ((hi - lo) / 2);
            if (lines[mid].PositionMs <= positionMs)
            {
                lo = mid + 1;
            }
            else
            {
                hi = mid;
            }
        }

        // lo ends at the first cue starting after positionMs. With cues at 0, 5000 and 9000 and a
        // position of 6000, lo is 2 and the result is 1. An empty list gives -1.
        return lo - 1;
    }
}
