/*
 * Turns encoded cover art into accent colours. Pixels decodes the bytes to a 48×48 BGRA sample,
 * and Hues sorts each opaque, coloured pixel into twelve hue bins weighted by chroma. FromPixels
 * or Palette then take the weighted mean colour of the heaviest bins and pass each through Vivid,
 * which spreads its channels apart and dims it under a luminance ceiling.
 */
using System.Linq;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using Windows.UI;

namespace Norrevel.Windows.Dev;

/// <summary>
/// Sample the dominant colour of cover art — a 12-bin hue histogram
/// weighted by chroma, returning the winning bin's mean colour made vivid.
/// Tuned for dark surfaces: pixels below 128 alpha are skipped and winners are
/// dimmed until light text stays readable on them.
/// </summary>
internal static class MusicCoverColor
{
    private const int Bins = 12;

    /// <summary>
    /// Decodes and then samples in one call; a cover with no coloured, opaque pixels yields
    /// Surface.
    /// </summary>
    internal static async Task<Color> FromBytes(byte[] bytes) => FromPixels(await Pixels(bytes));

    internal static async Task<byte[]> Pixels(byte[] bytes)
    {
        using var stream = new InMemoryRandomAccessStream();
        // The writer is detached before it is disposed so the stream stays usable, and the seek
        // rewinds it so the decoder reads from the first byte.
        using (var writer = new DataWriter(stream))
        {
            writer.WriteBytes(bytes);
            await writer.StoreAsync();
            writer.DetachStream();
        }
        stream.Seek(0);

        var decoder = await BitmapDecoder.CreateAsync(stream);
        // Scaling to 48×48 caps the work at 2304 pixels (9216 bytes) whatever the cover size, and
        // straight alpha leaves the colour channels unpremultiplied.
        var data = await decoder.GetPixelDataAsync(
            BitmapPixelFormat.Bgra8,
            BitmapAlphaMode.Straight,
            new BitmapTransform
            {
                ScaledWidth = 48,
                ScaledHeight = 48,
                InterpolationMode = BitmapInterpolationMode.Linear,
            },
            ExifOrientationMode.IgnoreExifOrientation,
            ColorManagementMode.DoNotColorManage);

        return data.DetachPixelData();
    }

    internal static Color FromPixels(byte[] bgra)
    {
        var (weight, sums) = Hues(bgra);

        // On a tie IndexOf keeps the lowest bin; a zero top weight means nothing passed the chroma
        // and alpha filters, as with an empty or all-grey sample.
        var winner = Array.IndexOf(weight, weight.Max());
        if (weight[winner] == 0) return Surface;

        return Vivid(
            sums[winner, 0] / weight[winner],
            sums[winner, 1] / weight[winner],
            sums[winner, 2] / weight[winner]);
    }

    /// <summary>
    /// Every cover's distinct colours, most used first — the whole sample
    /// grouped by hue, each group pushed through the same vivid step the
    /// single winner uses. A multi-colour logo surfaces each of its hues,
    /// where FromPixels could surface only one.
    /// </summary>
    internal static List<Color> Palette(byte[] bgra, int count)
    {
        var (weight, sums) = Hues(bgra);
        // The result can hold fewer than count colours, and is empty when no pixel passed the
        // filters.
        var total = weight.Sum();

        // A twentieth of the sample is the floor — an accent with a few dozen
        // pixels in it is noise, and counting it would mint a colour that is
        // really dither along two boundaries.
        return Enumerable.Range(0, Bins)
            .Where(bin => weight[bin] > 0 && weight[bin] * 20 >= total)
            .OrderByDescending(bin => weight[bin])
            .Take(count)
            .Select(bin => Vivid(
                sums[bin, 0] / weight[bin],
                sums[bin, 1] / weight[bin],
                sums[bin, 2] / weight[bin]))
            .ToList();
    }

    private static (long[] Weight, double[,] Sums) Hues(byte[] bgra)
    {
        var weight = new long[Bins];
        var sums = new double[Bins, 3];

        // Steps one four-byte pixel at a time, ignoring a trailing partial pixel.
        for (var i = 0; i + 3 < bgra.Length; i += 4)
        {
            var blue = bgra[i];
            var green = bgra[i + 1];
            var red = bgra[i + 2];
            var alpha = bgra[i + 3];

            var max = Math.Max(red, Math.Max(green, blue));
            var min = Math.Min(red, Math.Min(green, blue));
            var chroma = max - min;

            if (chroma < 24 || alpha < 128) continue;

            // Hue runs in sextants from 0 to 6, and doubling and rounding gives bins half a
            // sextant wide: red 250, green 200, blue 100 gives chroma 150, hue 0.67, bin 1.
            var hue = max == red ? (green - blue) / (double)chroma
                : max == green ? 2 + (blue - red) / (double)chroma
                : 4 + (red - green) / (double)chroma;

            // Fold negative hues into the 0–11 range, so a slightly negative
            // hue (-0.4) lands in bin 11 rather than at a negative index.
            var bin = (int)Math.Round(hue * 2) % Bins;
            bin = (bin % Bins + Bins) % Bins;
            // Chroma up to 60 weighs 1, and the weight then grows to a cap of 41 at chroma 100, so
            // chroma 80 weighs 21.
            var weightFactor = 1 + Math.Clamp(chroma - 60, 0, 40);

            weight[bin] += weightFactor;
            sums[bin, 0] += red * weightFactor;
            sums[bin, 1] += green * weightFactor;
            sums[bin, 2] += blue * weightFactor;
        }

        return (weight, sums);
    }

    /// <summary>
    /// WCAG ratio floor: the dimmest standard Norrevel text colours must keep
    /// ≥ 4.5:1 against the sampled colour. Computed at runtime from the WCAG 2.x
    /// relative luminance formula — no hardcoded constant to drift out of sync.
    /// </summary>
    private static readonly double MaxLuminance =
        (Math.Min(Luminance(169, 171, 181), Luminance(217, 144, 155)) + 0.05) / 4.5 - 0.05;

    /// <summary>
    /// Returned by FromPixels when no bin has any weight.
    /// </summary>
    internal static readonly Color Surface = Theme.C(0xFF17191F);

    private static Color Vivid(double red, double green, double blue)
    {
        var max = Math.Max(red, Math.Max(green, blue));
        var chroma = max - Math.Min(red, Math.Min(green, blue));

        // Push mid colours outward from their own maximum channel. The removed
        // amount is proportional to (max - channel), so neutral greys stay
        // neutral and already vivid colours saturate instead of clipping first.
        var spread = Math.Min(1.5, max / Math.Max(chroma, 1));
        // Capping spread at max/chroma keeps the lowest channel at zero or above: red 200, green
        // 100, blue 50 gives spread 1.33, so green becomes 66.7 and blue exactly 0.
        red = max - (max - red) * spread;
        green = max - (max - green) * spread;
        blue = max - (max - blue) * spread;

        // Results start at 60% of the spread colour, and each pass of the loop multiplies by 0.85
        // (0.6, 0.51, 0.43…); the ceiling is the 4.5:1 ratio rearranged for the colour's
        // luminance.
        var scale = 0.6;

        // Dim until the colour's WCAG relative luminance is under the ceiling.
        while (Luminance(red * scale, green * scale, blue * scale) > MaxLuminance)
        {
            scale *= 0.85;
        }

        return Color.FromArgb(
            255,
            Byte(red * scale),
            Byte(green * scale),
            Byte(blue * scale));
    }

    private static byte Byte(double value) =>
        (byte)Math.Clamp(Math.Round(value), 0, 255);

    private static double Luminance(double red, double green, double blue)
    {
        // Channels are rounded to bytes first, so the luminance tested is that of the colour Vivid
        // returns.
        return 0.2126 * Linear(Byte(red))
            + 0.7152 * Linear(Byte(green))
            + 0.0722 * Linear(Byte(blue));
    }

    private static double Linear(byte channel)
    {
        // sRGB decoding to linear light: a straight segment up to 0.04045, then a 2.4 power curve.
        var value = channel / 255.0;

        return value <= 0.04045
            ? value / 12.92
            : Math.Pow((value + 0.055) / 1.055, 2.4);
    }

    /// <summary>
    /// Blends each channel in a straight line, so t 0 gives a, t 1 gives b and 0.5 the midpoint;
    /// the cast truncates and the result is always opaque.
    /// </summary>
    internal static Color Mix(Color a, Color b, double t) =>
        Color.FromArgb(
            255,
            (byte)(a.R + (b.R - a.R) * t),
            (byte)(a.G + (b.G - a.G) * t),
            (byte)(a.B + (b.B - a.B) * t));
}
