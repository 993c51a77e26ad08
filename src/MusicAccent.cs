/*
 * The music accent: the pink of the theme, or a cover's tint made bright at its own hue and
 * saturation. Alpha and Hsv build colours, Brightness moves the lyrics' current-line level with the
 * audio RMS, and Window gives the lines around the current lyric. Pure colour arithmetic: no XAML
 * object, so the headless checks can use it.
 */
using Windows.UI;

namespace Norrevel.Windows;

internal static class MusicAccent
{
    /// <summary>The theme accent (Theme.Accent, 0xFFD9909B).</summary>
    internal static readonly Color Pink = Color.FromArgb(255, 0xD9, 0x90, 0x9B);

    private const double Value = 0.88;
    private const double GreySaturation = 0.3;
    private const double Rest = 0.83;
    private const double Lift = 0.11;
    private const double Follow = 0.3;

    /// <summary>
    /// Grey or nearly grey tints (saturation under 0.3) give Pink; any other tint keeps its hue
    /// and saturation at value 0.88, so 0xFF8A2020 gives 224, 52, 52.
    /// </summary>
    internal static Color Of(Color tint)
    {
        var max = Math.Max(tint.R, Math.Max(tint.G, tint.B));
        var min = Math.Min(tint.R, Math.Min(tint.G, tint.B));
        if (max == 0 || (max - min) / (double)max < GreySaturation) return Pink;
        double chroma = max - min;
        var hue = max == tint.R ? (tint.G - tint.B) / chroma
            : max == tint.G ? 2 + (tint.B - tint.R) / chroma
            : 4 + (tint.R - tint.G) / chroma;
        return Hsv((hue * 60 + 360) % 360, chroma / max, Value);
    }

    internal static Color Alpha(Color color, double alpha) =>
        Color.FromArgb(Byte(alpha * 255), color.R, color.G, color.B);

    /// <summary>Hue in degrees, saturation and value from 0 to 1; the result is opaque.</summary>
    internal static Color Hsv(double hue, double saturation, double value)
    {
        var h = (hue % 360 + 360) % 360 / 60;
        var c = value * saturation;
        var x = c * (1 - Math.Abs(h % 2 - 1));
        var m = value - c;
        var (r, g, b) = (int)h switch
        {
            0 => (c, x, 0.0),
            1 => (x, c, 0.0),
            2 => (0.0, c, x),
            3 => (0.0, x, c),
            4 => (x, 0.0, c),
            _ => (c, 0.0, x),
        };
        return Color.FromArgb(255, Byte((r + m) * 255), Byte((g + m) * 255), Byte((b + m) * 255));
    }

    /// <summary>
    /// One metering step: the level moves 30% of the way to its target, which is 0.83 at silence
    /// and up to 0.94 at full scale (linear RMS 1), so level 0.83 stays 0.83 in silence and
    /// becomes 0.863 at full scale.
    /// </summary>
    internal static double Brightness(double level, double linearRms) =>
        level + (Rest + Lift * Math.Clamp(linearRms, 0, 1) - level) * Follow;

    /// <summary>
    /// The indexes of the lines before, at and after index, each null when outside 0..count-1:
    /// index -1 (before the first stamp) gives only the first line as next.
    /// </summary>
    internal static (int? Previous, int? Current, int? Next) Window(int count, int index)
    {
        int? In(int i) => i >= 0 && i < count ? i : null;
        return (In(index - 1), In(index), In(index + 1));
    }

    private static byte Byte(double value) => (byte)Math.Clamp(Math.Round(value), 0, 255);
}
