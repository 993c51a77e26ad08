/*
 * Maps poster size levels 0–8 to card widths and saves the level in view.json, where level 4 (174)
 * is used for a missing, over 1 KiB, unreadable or out-of-range file.
 */
using System.Text.Json;

namespace Norrevel.Windows.Dev;

internal static class PosterSizing
{
	static readonly double[] Widths = { 110, 126, 142, 158, 174, 198, 222, 250, 282 };
	internal static double Width(int level) =>
		Widths[Math.Clamp(level, 0, Widths.Length - 1)];
	internal static int Load(string directory)
	{
		try
		{
			var path = Path.Combine(directory, "view.json");
			if (!File.Exists(path) || new FileInfo(path).Length > 1024) return 4;
			using var document = JsonDocument.Parse(File.ReadAllText(path));
			return document.RootElement.TryGetProperty("poster_size", out var value) &&
				value.TryGetInt32(out var level) && level is >= 0 and <= 8 ? level : 4;
		}
		catch { return 4; }
	}
	internal static bool Save(string directory, int level)
	{
		if (level is < 0 or > 8) return false;
		try
		{
			Directory.CreateDirectory(directory);
			var path = Path.Combine(directory, "view.json");
			var pending = path + ".pending";
			// Writes a pending file and moves it over view.json, so a failed write leaves the old
			// file in place.
			File.WriteAllText(pending, JsonSerializer.Serialize(new { schema = 1, poster_size = level }) + "\n");
			File.Move(pending, path, true);
			return true;
		}
		catch { return false; }
	}
}
