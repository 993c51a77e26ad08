using Norrevel.Windows.Dev;
using Xunit;

namespace Norrevel.Windows.Dev.Tests;

public class LiveRelayScopeTests
{
    [Fact]
    public async Task RelayMapsOnlyThisChannelsAddressesAndRefusesAPlaylistThatLeavesThem()
    {
        var origin = new Uri("https://live.example/");
        await using var relay = new LiveRelay(origin, 7, new Uri(origin, "schedule/7/playlist.m3u8?ticket=t"));
        // Another channel, an escaped path, another host and a non-playlist are all refused.
        Assert.Throws<InvalidDataException>(() => relay.Validate(new Uri(origin, "schedule/8/a.ts")));
        Assert.Throws<InvalidDataException>(() => relay.Validate(new Uri(origin, "schedule/7/%2e%2e/8/a.ts")));
        Assert.Throws<InvalidDataException>(() => relay.Validate(new Uri("https://other.example/schedule/7/a.ts")));
        var from = new Uri(origin, "schedule/7/index.m3u8");
        Assert.Throws<InvalidDataException>(() => relay.Rewrite("<html>", from));
        // One line outside the channel rejects the whole playlist; inside, every address and
        // URI attribute becomes a loopback capability and the ticketed upstream never shows.
        Assert.Throws<InvalidDataException>(() => relay.Rewrite("#EXTM3U\na.ts\n../../8/b.ts\n", from));
        var text = relay.Rewrite("#EXTM3U\r\n#EXT-X-KEY:METHOD=AES-128,URI=\"key?ticket=t\"\r\na.ts?ticket=t\r\n", from);
        Assert.DoesNotContain("ticket", text);
        Assert.DoesNotContain("live.example", text);
        Assert.Equal(2, text.Split('\n').Count(x => x.Contains(relay.Url[..relay.Url.LastIndexOf('/')])));
    }
}
