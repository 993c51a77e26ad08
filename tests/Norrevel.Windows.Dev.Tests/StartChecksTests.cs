using System.Text.Json;
using Norrevel.Windows.Dev;
using Xunit;

namespace Norrevel.Windows.Dev.Tests;

public class StartChecksTests
{
    [Fact]
    public async Task Review3ImageChecksPass()
    {
        // --review3-image-check: resizing rules, PosterCache sharing/scoping, spoiler and lazy tickets.
        var json = JsonSerializer.Serialize<object>(await Review3Checks.Run());
        Assert.Contains("\"success\":true", json);
    }
}
