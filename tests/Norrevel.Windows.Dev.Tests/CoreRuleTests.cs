using System.Net;
using System.Text.Json;
using Norrevel.Windows.Dev;
using Xunit;

namespace Norrevel.Windows.Dev.Tests;

public class CoreRuleTests
{
    [Fact]
    public void CatalogCheckPasses()
    {
        // --catalog-check writes this object only when every case holds (Check throws otherwise):
        // the JSON readers on missing/null/wrong kinds, image links, Query, regions, order, initials.
        var json = JsonSerializer.Serialize(CatalogRules.Check());
        Assert.Contains("\"success\":true", json);
        Assert.Contains("\"failed\":[]", json);
    }

    [Fact]
    public void ResizeRewritesEachKnownHostAndLeavesOthers()
    {
        static string R(string raw, int width, bool wide = false) => ImageRequest.Resize(new Uri(raw), width, wide).AbsoluteUri;
        Assert.Equal("https://image.tmdb.org/t/p/w500/a.jpg", R("https://image.tmdb.org/t/p/w92/a.jpg", 400));
        Assert.Equal("https://image.tmdb.org/t/p/w1280/a.jpg", R("https://image.tmdb.org/t/p/original/a.jpg", 1000, true));
        Assert.Equal("https://image.wavve.com/v1/thumbnails/240_360/meta/a.jpg", R("https://image.wavve.com/v1/thumbnails/720_1080/meta/a.jpg", 200));
        Assert.Equal("https://res.cloudinary.com/f/image/upload/w_300,c_fill/a.jpg", R("https://res.cloudinary.com/f/image/upload/w_900,c_fill/a.jpg", 300));
        // Width 0 (no size known) and a proxied unknown host keep the link as it is.
        Assert.Equal("https://image.tmdb.org/t/p/w92/a.jpg", R("https://image.tmdb.org/t/p/w92/a.jpg", 0));
        var proxied = "https://fixture.invalid/media-assets/image?src=" + Uri.EscapeDataString("https://cdn.invalid/a.jpg") + "&ticket=t";
        Assert.Equal(proxied, R(proxied, 384));
        Assert.Equal(["tmdb", "proxy", "other"], new[] { "https://image.tmdb.org/x", proxied, "https://cdn.invalid/a" }.Select(x => ImageRequest.Provider(new Uri(x))));
    }

    [Fact]
    public void OnlyTheServersOwnRejectionCounts()
    {
        Assert.True(AuthRules.IsMeRejection(HttpStatusCode.Unauthorized, """{"detail":"expired"}"""));
        // Other statuses, whitespace bodies and non-object JSON never count.
        Assert.False(AuthRules.IsMeRejection(HttpStatusCode.InternalServerError, """{"detail":"x"}"""));
        Assert.False(AuthRules.IsMeRejection(HttpStatusCode.Forbidden, "  "));
        Assert.False(AuthRules.IsMeRejection(HttpStatusCode.Forbidden, "\"detail\""));
    }
}
