using Norrevel.Windows.Dev;
using Xunit;

namespace Norrevel.Windows.Dev.Tests;

public class VodRecoveryTests
{
    // Relay, reconnect rules, immediate progress and the parked-response fixture, as the
    // --vod-check run drives them; Run throws with the name of the first check that fails.
    [Fact]
    public async Task RecoveryChecksAllHold()
    {
        var dir = Path.Combine(Path.GetTempPath(), "vod-recovery-" + Guid.NewGuid().ToString("N"));
        try
        {
            var passed = await VodRecoveryChecks.Run(new Journal(dir));
            Assert.Equal(34, passed.Length);
        }
        finally { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
    }
}
