/*
 * Appends one JSON line per call to the file named by NORREVEL_REVIEW_TRACE. When the variable is
 * unset nothing happens, and write errors are swallowed so tracing never interrupts the app.
 */
using System.Text.Json;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Norrevel.Windows.Dev;

static class ReviewTrace
{
    internal static void Write(string kind, object facts)
    {
        var path = Environment.GetEnvironmentVariable("NORREVEL_REVIEW_TRACE");
        if (string.IsNullOrWhiteSpace(path)) return;
        try
        {
            File.AppendAllText(path, JsonSerializer.Serialize(new { kind, performed_by = "Codex", facts }) + "\n");
        }
        catch
        {
        }
    }
}
