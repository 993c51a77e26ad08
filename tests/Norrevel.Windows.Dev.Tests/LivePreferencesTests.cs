/*
 * Saves and reads the live-channel group and the favourite list in a single live.json under a
 * temporary profile root. It checks that saving one field leaves the other in place, and that
 * oversized or truncated files read as empty.
 */
using Norrevel.Windows.Dev;
using Xunit;

namespace Norrevel.Windows.Dev.Tests;

// Sets Program's check paths (and so DevProfile.Root): runs alone, with CoreInfraTests.
[Collection(nameof(CoreInfraTests))]
public class LivePreferencesTests
{
    [Fact]
    public void SavingOneFieldKeepsTheOtherAndBadFilesReadAsEmpty()
    {
        var folder = Directory.CreateTempSubdirectory("live-prefs").FullName;
        var previous = Program.Diagnostic;
        // A check path makes DevProfile.Root the fixture folder beside it.
        Program.Diagnostic = Path.Combine(folder, "check.json");
        try
        {
            LivePreferences.SaveGroup("스포츠");
            LivePreferences.SaveFavorites([7, 3, 7]);
            LivePreferences.SaveGroup("지상파");
            Assert.Equal("지상파", LivePreferences.Group());
            // Favourites 7, 3, 7 come back as 3 and 7 with the duplicate gone. Order() sorts them,
            // so the check does not depend on the stored order.
            Assert.Equal([3L, 7L], LivePreferences.Favorites().Order());
            LivePreferences.SaveFavorites([5]);
            Assert.Equal("지상파", LivePreferences.Group());

            var file = Path.Combine(DevProfile.Root, "live.json");
            // The JSON is valid but padded with 65,536 spaces, so only its size makes both fields
            // read as empty.
            File.WriteAllText(file, "{\"group\":\"x\",\"favorites\":[1]}" + new string(' ', 65536));
            Assert.True(LivePreferences.Group() is null && LivePreferences.Favorites().Count == 0);
            // A truncated object reads as empty too, not as an error.
            File.WriteAllText(file, "{\"group\":");
            Assert.True(LivePreferences.Group() is null && LivePreferences.Favorites().Count == 0);
        }
        finally
        {
            Program.Diagnostic = previous;
            Directory.Delete(folder, true);
        }
    }
}
