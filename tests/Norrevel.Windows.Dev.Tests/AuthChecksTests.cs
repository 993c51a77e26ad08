/*
 * Runs AuthChecks against a fresh temporary JSON path, then expects exit code zero and a success
 * flag in the written file, deleting the file whether or not the asserts pass.
 */
using Norrevel.Windows.Dev;
using Xunit;

namespace Norrevel.Windows.Dev.Tests;

public class AuthChecksTests
{
    [Fact]
    public void AuthMeCheckPasses()
    {
        // --auth-me-check: the truth table of AuthRules.IsMeRejection, written as JSON.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
        try
        {
            Assert.Equal(0, AuthChecks.Run(path));
            Assert.Contains("\"success\":true", File.ReadAllText(path));
        }
        finally { File.Delete(path); }
    }
}
