using System.Security.Cryptography;
using System.Text.Json;
using Norrevel.Windows.Dev;
using Xunit;

namespace Norrevel.Windows.Dev.Tests;

// One class, so its tests (which point the profile folder at a temporary directory) run one after
// the other; and alone, since other tests set Program's check paths, which move DevProfile.Root.
[CollectionDefinition(nameof(CoreInfraTests), DisableParallelization = true)]
[Collection(nameof(CoreInfraTests))]
public class CoreInfraTests
{
    static void InProfile(Action<string> test)
    {
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        var root = Directory.CreateTempSubdirectory("coreb-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
        try { test(Path.Combine(root, "NORREVEL", "Windows.Dev")); }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous); Directory.Delete(root, true); }
    }

    [Fact]
    public void UpdateIsNewerOnlyByVersionThenBuild()
    {
        // The test build runs as 1.0.0, build 0.
        static UpdateArtifact Offer(string version, int build) =>
            new(version, build, new Uri("https://fixture.invalid/setup.exe"), 0, "");
        Assert.True(AppUpdate.IsNewer(Offer("1.0.1", 0)));
        Assert.True(AppUpdate.IsNewer(Offer("1.0.0", 3)));
        Assert.True(AppUpdate.IsNewer(Offer("1.10", 0)));
        Assert.False(AppUpdate.IsNewer(Offer("1.0.0", 0)));
        Assert.False(AppUpdate.IsNewer(Offer("0.9.9", 9)));
        Assert.False(AppUpdate.IsNewer(Offer("latest", 9)));
    }

    [Fact]
    public void LaunchRefusesAChangedDownloadAndFailedRecentlyReadsTheMarker()
    {
        InProfile(profile =>
        {
            var installer = "MZ installer"u8.ToArray();
            var artifact = new UpdateArtifact("9.0.0", 1, new Uri("https://fixture.invalid/setup.exe"), installer.Length,
                Convert.ToHexString(SHA256.HashData(installer)));
            var updates = Directory.CreateDirectory(Path.Combine(profile, "updates")).FullName;
            var path = Path.Combine(updates, "9.0.0-1-setup.exe");
            // A file changed after the download, then the right file under a signature that is not
            // the publisher's: neither starts, and no launch is recorded.
            File.WriteAllBytes(path, "MZ installes"u8.ToArray());
            File.WriteAllBytes(path + ".sig", new byte[64]);
            Assert.False(AppUpdate.Launch(artifact, true));
            File.WriteAllBytes(path, installer);
            Assert.False(AppUpdate.Launch(artifact, false));
            Assert.False(AppUpdate.FailedRecently(artifact));

            // A launch of this artifact an hour ago counts; one two days ago or of another build does not.
            void Launched(int build, TimeSpan ago) => File.WriteAllText(Path.Combine(updates, "launched.json"),
                JsonSerializer.Serialize(new { version = "9.0.0", build, at = DateTimeOffset.UtcNow - ago }));
            Launched(1, TimeSpan.FromHours(1));
            Assert.True(AppUpdate.FailedRecently(artifact));
            Launched(2, TimeSpan.FromHours(1));
            Assert.False(AppUpdate.FailedRecently(artifact));
            Launched(1, TimeSpan.FromDays(2));
            Assert.False(AppUpdate.FailedRecently(artifact));
        });
    }

    [Fact]
    public void CrashLogAppendsOneRecordPerCrash()
    {
        InProfile(profile =>
        {
            CrashLog.Write("unhandled", new InvalidOperationException("boom"));
            CrashLog.Write("task", new TimeoutException("late"));
            var lines = File.ReadAllLines(Path.Combine(profile, "crash.log"));
            Assert.Equal(2, lines.Length);
            using var first = JsonDocument.Parse(lines[0]);
            Assert.Equal(("unhandled", "System.InvalidOperationException", "boom"),
                (first.RootElement.GetProperty("kind").GetString(), first.RootElement.GetProperty("type").GetString(),
                 first.RootElement.GetProperty("message").GetString()));
        });
    }
}
