/*
 * Rewrites an image link of a known image host so it asks for about the pixel width the card
 * draws, instead of the size the server happened to store. Each host spells the width its own way
 * (a size tier, a /dims/resize/N path, a thumbnails/W_H prefix, a width= or sz=wN query, a w_N
 * transform). A proxied media-assets link has its inner src
 * resized and keeps its ticket. Links on other hosts, and a width of 0, come back unchanged.
 */
using System.Text.RegularExpressions;

namespace Norrevel.Windows.Dev;

internal static class ImageRequest
{
    static readonly int[] tmdbPosters = [92, 154, 185, 342, 500, 780];
    static readonly int[] tmdbBackdrops = [300, 780, 1280];
    static readonly int[] wavveWidths = [240, 360, 480, 720, 1080, 1280, 1920];

    internal static Uri Resize(Uri source, int width, bool wide = false)
    {
        if (width <= 0 || !source.IsAbsoluteUri) return source;
        var text = source.AbsoluteUri;
        string resized;
        switch (Provider(source))
        {
            case "tmdb":
                // The smallest tier at or above the width; above the largest one, the original.
                var tiers = wide ? tmdbBackdrops : tmdbPosters;
                var tier = tiers.Where(x => x >= width).Select(x => "w" + x).FirstOrDefault() ?? "original";
                resized = Regex.Replace(text, @"/t/p/[^/]+/", "/t/p/" + tier + "/");
                break;
            case "tving":
                resized = Regex.Replace(text, @"/dims/resize/\d+", "/dims/resize/" + width);
                break;
            case "wavve":
                // W_H keeps its aspect at the nearest stored width; past the widest, the prefix
                // goes and the original is asked for.
                var match = Regex.Match(text, @"(/v1)?/thumbnails/(\d+)_(\d+)/");
                if (!match.Success) return source;
                var next = wavveWidths.FirstOrDefault(x => x >= width);
                var (w, h) = (int.Parse(match.Groups[2].Value), int.Parse(match.Groups[3].Value));
                resized = text.Remove(match.Index, match.Length).Insert(match.Index, next == 0 || w == 0
                    ? "/" : $"{match.Groups[1].Value}/thumbnails/{next}_{(int)Math.Round((double)h * next / w)}/");
                break;
            case "disney":
                resized = Regex.Replace(text, @"([?&])width=\d+", "${1}width=" + width);
                break;
            case "drive":
                resized = Regex.Replace(text, @"([?&])sz=w\d+", "${1}sz=w" + width);
                break;
            case "cloudinary":
                resized = Regex.Replace(text, @"([/,])w_\d+([,/])", "${1}w_" + width + "${2}");
                break;
            case "proxy":
                // Only the escaped src value changes; ticket and the rest of the query stay.
                var src = Regex.Match(source.Query, @"[?&]src=([^&]*)");
                if (!src.Success || !Uri.TryCreate(Uri.UnescapeDataString(src.Groups[1].Value), UriKind.Absolute, out var inner)) return source;
                var innerResized = Resize(inner, width, wide);
                if (innerResized == inner) return source;
                var group = src.Groups[1];
                var query = source.Query.Remove(group.Index, group.Length).Insert(group.Index, Uri.EscapeDataString(innerResized.AbsoluteUri));
                resized = text[..^source.Query.Length] + query;
                break;
            default:
                return source;
        }
        return resized == text ? source : new Uri(resized);
    }

    /// <summary>The image host's short name for traces; "other" for hosts without a rule.</summary>
    internal static string Provider(Uri uri)
    {
        if (!uri.IsAbsoluteUri) return "other";
        if (uri.AbsolutePath == "/media-assets/image") return "proxy";
        return uri.Host.ToLowerInvariant() switch
        {
            "image.tmdb.org" => "tmdb",
            "image.tving.com" => "tving",
            "image.wavve.com" => "wavve",
            "disney.images.edge.bamgrid.com" => "disney",
            "drive.google.com" => "drive",
            "res.cloudinary.com" => "cloudinary",
            _ => "other",
        };
    }
}
