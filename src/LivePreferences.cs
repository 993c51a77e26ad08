/*
 * Keeps the chosen live channel group and the favourite channel ids in one JSON file under the
 * profile root. Every getter re-reads the file, and each save first reads the field it is not
 * changing, so saving one field keeps the other. A missing file, a file over 65536 bytes or any
 * parse failure reads as no group and no favourites.
 */
namespace Norrevel.Windows.Dev;
using System.Text.Json;

internal static class LivePreferences {
    private static string Path => System.IO.Path.Combine(DevProfile.Root, "live.json");

    private static (string? Group, long[] Favorites) Read() {
        try {
            if (!File.Exists(Path) || new FileInfo(Path).Length > 65536)
                return (null, []);
            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(Path));
            JsonElement root = document.RootElement;
            string? group = root.TryGetProperty("group", out JsonElement value) && value.ValueKind == JsonValueKind.String
                ? value.GetString() : null;
            long[] favorites = root.TryGetProperty("favorites", out JsonElement list) && list.ValueKind == JsonValueKind.Array
                ? [.. list.EnumerateArray().Where(x => x.TryGetInt64(out _)).Select(x => x.GetInt64())] : [];
            return (group, favorites);
        } catch {
            return (null, []);
        }
    }

    private static void Write(string? group, IEnumerable<long> ids) {
        try {
            Directory.CreateDirectory(DevProfile.Root);
            string temp = Path + ".pending";
            // Ids are stored sorted. The text goes to a .pending file first and only then replaces
            // the live file, so a write that throws partway leaves the previous file in place.
            File.WriteAllText(temp, JsonSerializer.Serialize(new { schema = 1, group, favorites = ids.Order().ToArray() }) + "\n");
            File.Move(temp, Path, true);
        } catch {
            // Live navigation preferences are best-effort and must never affect playback.
        }
    }

    internal static string? Group() => Read().Group;

    internal static HashSet<long> Favorites() {
        HashSet<long> result = [];
        // Duplicate ids in the file collapse into one entry.
        foreach (long id in Read().Favorites) result.Add(id);
        return result;
    }

    internal static void SaveGroup(string? group) => Write(group, Read().Favorites);
    internal static void SaveFavorites(IEnumerable<long> ids) => Write(Read().Group, ids);
}
