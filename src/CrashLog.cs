/*
 * Appends a record of each crash to crash.log in the profile folder (DevProfile.Root): one JSON line with the time, the kind, the exception type,
 * HResult, message and stack. Install hooks the exceptions that never reach the XAML handler:
 * those escaping any thread, and faulted tasks nobody observed. Writing never throws.
 */
using System.Text.Json;

namespace Norrevel.Windows.Dev;

internal static class CrashLog
{
    static readonly object Gate = new();
    static int installed;

    internal static void Install()
    {
        // App's constructor calls this once; a second call would log every crash twice.
        if (Interlocked.Exchange(ref installed, 1) == 1) return;
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception error) Write("domain", error);
        };
        TaskScheduler.UnobservedTaskException += (_, e) => Write("task", e.Exception);
    }

    internal static void Write(string kind, Exception error)
    {
        try
        {
            var directory = DevProfile.Root;
            Directory.CreateDirectory(directory);
            var record = JsonSerializer.Serialize(new
            {
                time = DateTimeOffset.Now.ToString("O"), kind, type = error.GetType().FullName,
                hresult = error.HResult, message = error.Message, stack = error.ToString()
            });
            lock (Gate) File.AppendAllText(Path.Combine(directory, "crash.log"), record + "\n");
        }
        catch { }
    }
}
