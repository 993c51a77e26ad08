/*
 * Decodes subtitle bytes as strict UTF-8, then scans them line by line, tracking whether the
 * current section is [Events] and how many columns its Format line declares. The text field of
 * each usable Dialogue line is stripped of decorations and added to running Hangul and letter
 * counts, which decide the match at the end.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Norrevel.Windows.Dev;

/// Decides whether an ASS/SSA subtitle file carries Korean dialogue.
internal static class AssKorean
{
  /// <summary>
  /// Invalid bytes throw here instead of becoming replacement characters, and Matches turns that
  /// into a false result.
  /// </summary>
  private static readonly UTF8Encoding Utf8 = new(false, throwOnInvalidBytes: true);
  private static readonly Regex Decorations = new(@"\{[^{}]*}|\\[Nnh]");

  /// Empty files, files over the size limit and files that are not valid UTF-8 never match.
  internal static bool Matches(byte[] bytes)
  {
    if (bytes.Length > SubtitleMemory.Maximum || bytes.Length == 0)
      return false;
    string text;
    try
    {
      // A leading byte order mark is removed so that it cannot stop the first section header from
      // starting with '['.
      text = Utf8.GetString(bytes).TrimStart('\uFEFF');
    }
    catch (DecoderFallbackException)
    {
      return false;
    }
    return HasKoreanDialogue(text);
  }

  /// Only the text field of Dialogue lines in [Events] is counted, split by the columns of the Format line.
  /// Override tags and \N, \n, \h escapes are removed before counting.
  /// Matches when there are at least 20 Hangul syllables and they make up at least 30% of all letters.
  private static bool HasKoreanDialogue(string text)
  {
    using var reader = new StringReader(text);
    var events = false;
    var columns = 0;
    var hangul = 0;
    var letters = 0;
    while (reader.ReadLine() is { } raw)
    {
      var line = raw.TrimStart();
      if (line.StartsWith('['))
      {
        events = line.TrimEnd().Equals("[Events]", StringComparison.OrdinalIgnoreCase);
        // Any new header resets columns, so Dialogue lines count only after a Format line in the
        // same [Events] section.
        columns = 0;
        continue;
      }
      if (events && line.StartsWith("Format:", StringComparison.OrdinalIgnoreCase))
      {
        columns = Columns(line["Format:".Length..]);
        continue;
      }
      if (!events || columns == 0
                  || !line.StartsWith("Dialogue:", StringComparison.OrdinalIgnoreCase)) continue;
      // Limiting the split to columns parts keeps any commas inside the last field, the text,
      // intact.
      var fields = line["Dialogue:".Length..].Split(',', columns);
      if (fields.Length != columns) continue;
      var dialogue = fields[^1];
      dialogue = Decorations.Replace(dialogue, "");
      foreach (var rune in dialogue.EnumerateRunes())
      {
        // Every letter is counted here, Hangul included, so the final ratio compares Hangul
        // syllables with all letters.
        if (Rune.IsLetter(rune))
          letters++;
        var value = rune.Value;
        if (value is >= 0xAC00 and <= 0xD7A3)
          hangul++;
      }
    }
    // For example, 25 syllables among 80 letters match because 250 >= 240, while 25 among 90
    // letters do not.
    return hangul >= 20 && hangul * 10 >= letters * 3;
  }

  /// Number of columns of a Format line, or 0 unless text is the last column
  /// and both start and end are present.
  private static int Columns(string format)
  {
    var fields = format.Split(',').Select(field => field.Trim().ToLowerInvariant()).ToArray();
    return fields[^1] == "text" && fields.Contains("start") && fields.Contains("end")
      ? fields.Length
      : 0;
  }
}
