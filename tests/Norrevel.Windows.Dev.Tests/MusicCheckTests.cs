/*
 * Runs the headless music checks into a temporary file and expects an empty failed list, success
 * true and exactly 67 passed checks, so adding or removing a check changes that count.
 */
using System.Text.Json;
using Norrevel.Windows.Dev;
using Xunit;

namespace Norrevel.Windows.Dev.Tests;

public class MusicCheckTests
{
    [Fact]
    public async Task MusicCheckPassesEveryCheckHeadless()
    {
        var path = Path.GetTempFileName();
        await MusicChecks.Run(path);
        using var result = JsonDocument.Parse(File.ReadAllText(path));
        File.Delete(path);
        Assert.Equal("[]", result.RootElement.GetProperty("failed").GetRawText());
        Assert.True(result.RootElement.GetProperty("success").GetBoolean());
        Assert.Equal(67, result.RootElement.GetProperty("passed").GetInt32());
    }
}
