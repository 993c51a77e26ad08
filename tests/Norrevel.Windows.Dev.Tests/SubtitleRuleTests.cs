/*
 * Checks AssKorean's test of whether an ASS script's dialogue is Korean enough. It also checks
 * which tracks Shell's private Image_subtitle treats as image subtitles.
 */
using System.Reflection;
using System.Text;
using Norrevel.Windows.Dev;
using Xunit;

namespace Norrevel.Windows.Dev.Tests;

public class SubtitleRuleTests
{
    /// <summary>
    /// Builds a minimal script with a Script Info header and an Events section that holds the given
    /// Format and Dialogue lines.
    /// </summary>
    static byte[] Ass(string format, string dialogue) => Encoding.UTF8.GetBytes(
        "[Script Info]\nTitle: x\n\n[Events]\n" + format + "\n" + dialogue + "\n");

    const string Format = "Format: Layer, Start, End, Style, Name, MarginL, MarginR, MarginV, Effect, Text";

    [Fact]
    public void AssKoreanCountsOnlyDialogueTextAndNeedsTheRatio()
    {
        // The text field starts with an override tag, {\b1}, ahead of the Hangul words.
        var korean = "Dialogue: 0,0:00:01.00,0:00:02.00,Default,,0,0,0,,{\\b1}안녕하세요 오늘은 날씨가 정말 좋네요, 산책하러 갈까요";
        Assert.True(AssKorean.Matches(Ass(Format, korean)));
        // Without a Format line the Dialogue lines are not counted.
        Assert.False(AssKorean.Matches(Ass("", korean)));
        // Too many other letters: under 30% Hangul.
        var mixed = korean + " and a very long english sentence that has many many letters in it for sure";
        Assert.False(AssKorean.Matches(Ass(Format, mixed)));
        // Invalid UTF-8 and empty input both give false rather than throwing.
        Assert.False(AssKorean.Matches([0xC3, 0x28]));
        Assert.False(AssKorean.Matches([]));
    }

    [Fact]
    public void ImageSubtitlesAreTheBitmapCodecsNotTheExternalTracks()
    {
        bool Image(VodTrack track) => (bool)typeof(Shell).GetMethod("Image_subtitle", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [track])!;
        // An embedded PGS stream counts; an external srt track does not.
        Assert.True(Image(new VodTrack(3, "sub", "ko", "", "hdmv_pgs_subtitle", 2)));
        Assert.False(Image(new VodTrack(-1, "sub", "ko", "", "srt", null, External: true)));
    }
}
