/*
 * Pins SubtitlePolicy and VodSource.Parse. Catalog keeps one part's Korean, or possibly Korean,
 * server subtitles, and Menu merges them with the player's native tracks. Default and Match pick
 * from that menu. Parse accepts a playback source only when its address and headers pass its
 * checks.
 */
using System.Text.Json;
using Norrevel.Windows.Dev;
using Xunit;

namespace Norrevel.Windows.Dev.Tests;

public class VodRuleTests
{
    [Fact]
    public void CatalogAndMenuKeepOnlyKoreanChoices()
    {
        using var rows = JsonDocument.Parse("""
            [{"id":1,"media_part_id":7,"source":"embedded","format":"subrip","lang_code":"kor","stream_index":4,"forced":true},
             {"id":1,"media_part_id":7,"source":"external","format":"srt","lang_code":"ko"},
             {"id":2,"media_part_id":8,"source":"external","format":"srt","lang_code":"ko"},
             {"id":3,"media_part_id":7,"source":"external","format":"srt","lang_code":"eng"},
             {"id":4,"media_part_id":7,"source":"external","format":"pgs","lang_code":"ko"},
             {"id":5,"media_part_id":7,"source":"external","format":"ssa","lang_code":"und"},
             {"id":6,"media_part_id":7,"source":"external","format":"srt","lang_code":"ko_KR"}]
            """);
        // Only part 7 is kept, and within it id 3 is English and id 4 is a pgs image track; the
        // repeated id 1 keeps its embedded row.
        var catalog = SubtitlePolicy.Catalog(rows.RootElement, 7);
        Assert.Equal([1L, 5L, 6L], catalog.Select(x => x.Id));
        // The undetermined ssa row needs a Korean check, and subrip is reported as srt.
        Assert.True(catalog[1].NeedsKoreanCheck && catalog[0].Forced && catalog[0].Format == "srt");
        using var many = JsonDocument.Parse("[" + string.Join(",", Enumerable.Repeat("{}", 513)) + "]");
        // 513 rows are refused outright.
        Assert.Throws<InvalidDataException>(() => SubtitlePolicy.Catalog(many.RootElement, 7));

        VodTrack[] native = [
            new(1, "audio", "eng", "", "aac", 1),
            new(2, "sub", "kor", "", "subrip", 4),
            new(3, "sub", "eng", "", "subrip", 5),
            new(4, "sub", "", "Korean", "ass", 6),
            new(5, "sub", "ko", "", "subrip", 7, External: true)];
        // Live passes no preference and no VOD inference.
        var live = SubtitlePolicy.Menu(native, []);
        // Live keeps the audio track and the track tagged kor; the untagged track titled Korean
        // would need inference, which live does not do.
        Assert.Equal([1, 2], live.Select(x => x.Id));
        var menu = SubtitlePolicy.Menu(native, catalog, catalog[2], true);
        // With the catalog, track 4 is kept by inference and catalog rows join as -1 and -2. The
        // English track and the native external track are left out.
        Assert.Equal([1, 2, 4, -1, -2], menu.Select(x => x.Id));
        // Track 2 takes the embedded catalog row's id 1 and its forced flag; both point at stream
        // 4.
        Assert.Equal((1L, true), (menu[1].SubtitleId!.Value, menu[1].Forced));
        Assert.True(menu[2].Inferred && menu[2].SubtitleId is null);
        Assert.True(menu[4] is { External: true, SubtitleId: 6, ServerDefault: true });
        // The server default outranks the forced embedded track; a choice is found again by id.
        Assert.Equal(-2, SubtitlePolicy.Default(menu)!.Id);
        // Match finds a choice by its subtitle id even when the menu id differs.
        Assert.Equal(-1, SubtitlePolicy.Match(menu, menu[3] with { Id = 9 })!.Id);
        Assert.Null(SubtitlePolicy.Match(menu, new VodTrack(9, "sub", "ko", "", "srt", null, true, 77)));
    }

    [Fact]
    public void SourceParseRejectsUnsafeSources()
    {
        var origin = new Uri("https://owner.invalid/");
        VodSource Parse(string json, VodSource? previous = null)
        {
            using var document = JsonDocument.Parse(json);
            return VodSource.Parse(document.RootElement, origin, previous);
        }
        var first = Parse("""{"status":"ready","url":"https://cdn.invalid/a","headers":{"X-Key":"k"},"credential_generation":"one","refresh_after_sec":99999}""");
        // refresh_after_sec is capped at 3600, and header names are looked up without regard to
        // case.
        Assert.Equal((3600, "k"), (first.RefreshAfter, first.Headers["x-key"]));
        // A refresh with the same credential_generation and no headers keeps the previous headers.
        Assert.Equal("k", Parse("""{"status":"ready","url":"https://cdn.invalid/b","credential_generation":"one"}""", first).Headers["X-Key"]);
        // The refused cases include a changed credential generation without headers, a Range
        // header, a header value with a line break, plain http, user info and a missing url.
        string[] rejected = [
            """{"status":"transcode","url":"https://owner.invalid/a","headers":{}}""",
            """{"status":"ready","url":"https://cdn.invalid/b","credential_generation":"two"}""",
            """{"status":"ready","url":"https://cdn.invalid/b","headers":{"Range":"bytes=0-"}}""",
            """{"status":"ready","url":"https://cdn.invalid/b","headers":{"X-Key":"a\nb"}}""",
            """{"status":"proxy","url":"https://cdn.invalid/b","headers":{}}""",
            """{"status":"ready","url":"http://cdn.invalid/b","headers":{}}""",
            """{"status":"ready","url":"https://user@cdn.invalid/b","headers":{}}""",
            """{"status":"ready","headers":{}}"""];
        foreach (var json in rejected)
            Assert.Throws<InvalidDataException>(() => Parse(json, first));
    }
}
