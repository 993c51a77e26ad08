/*
 * Runs the live flow end to end against a local LiveFixture that serves a one-segment VOD playlist
 * from a temporary folder. Channels and guide are parsed, a recovery ticket is issued, and a
 * LiveRelay proxies the master playlist, the child playlist and the segment to a plain HttpClient.
 * The fixture counts tickets and media requests and flags any credential leak or request outside
 * scope.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Norrevel.Windows.Dev;
using Xunit;

namespace Norrevel.Windows.Dev.Tests;

public class LiveRelayFixtureTests
{
    [Fact]
    public async Task ChannelsTicketAndMediaGoThroughTheRelayWithoutCredentials()
    {
        var assets = Directory.CreateTempSubdirectory("live-assets").FullName;
        byte[] segment = [0x47, 1, 2, 3, 4];
        // A minimal VOD playlist with one 2-second segment; the relay must drop its ENDLIST so the
        // player treats the stream as live.
        File.WriteAllText(Path.Combine(assets, "index.m3u8"), "#EXTM3U\n#EXT-X-TARGETDURATION:2\n#EXT-X-PLAYLIST-TYPE:VOD\n#EXTINF:2,\nsegment-000.ts\n#EXT-X-ENDLIST\n");
        File.WriteAllBytes(Path.Combine(assets, "segment-000.ts"), segment);
        await using var fixture = new LiveFixture(assets);
        using var api = new HttpClient { BaseAddress = fixture.Origin };
        // Only the API client carries the bearer token; the player client below sends none.
        api.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "fixture-live-token");

        // The listing groups the channels; channel 1 has no guide rows and keeps its own programme.
        using var listing = JsonDocument.Parse(await api.GetStringAsync("schedule/channels"));
        using var guide = JsonDocument.Parse(await api.GetStringAsync("schedule/guide"));
        var channels = LiveWire.Channels(listing.RootElement);
        var programs = LiveWire.Programs(guide.RootElement);
        Assert.Equal(["지상파", "스포츠"], channels.Select(x => x.Group));
        Assert.Equal(channels[0].Programs, LiveWire.Guide(channels[0], programs));
        Assert.Equal(["경기 중계", "하이라이트"], LiveWire.Guide(channels[1], programs).Select(x => x.Title));

        using var issued = await api.PostAsync("schedule/1/ticket", new StringContent("{\"recovery\":true}", Encoding.UTF8, "application/json"));
        using var ticket = JsonDocument.Parse(await issued.Content.ReadAsStringAsync());
        // The entry joins the returned stream endpoint and its ticket query, resolved against the
        // fixture origin.
        var entry = new Uri(fixture.Origin, ticket.RootElement.GetProperty("stream_endpoint").GetString()
            + "?ticket=" + ticket.RootElement.GetProperty("ticket").GetString());
        await using var relay = new LiveRelay(fixture.Origin, 1, entry);
        using var player = new HttpClient();
        var master = await player.GetStringAsync(relay.Url);
        // The master lists the child playlist, and the child lists the segment, each as a single
        // loopback line.
        var child = await player.GetStringAsync(master.Split('\n').Single(x => x.StartsWith("http://127.0.0.1")));
        Assert.Equal(segment, await player.GetByteArrayAsync(child.Split('\n').Single(x => x.StartsWith("http://127.0.0.1"))));
        // The player sees only loopback capabilities, and the stream reads as live.
        Assert.DoesNotContain("ticket", master + child);
        Assert.DoesNotContain("#EXT-X-ENDLIST", child);
        // One ticket, issued as a recovery ticket, and three media fetches: master, child and
        // segment.
        Assert.Equal((1, 1, 3), (fixture.Tickets, fixture.RecoveryTickets, fixture.MediaRequests));
        Assert.False(fixture.CredentialLeak || fixture.ScopeBad);
    }
}
