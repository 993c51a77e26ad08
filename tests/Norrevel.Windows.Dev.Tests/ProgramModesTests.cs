/*
 * Runs the built program as a child process through the dotnet host, once per headless mode. It
 * checks the exit code and the success flag in the JSON file that each mode writes to the path it
 * is given.
 */
using System.Diagnostics;
using System.Text.Json;
using Xunit;

namespace Norrevel.Windows.Dev.Tests;

public class ProgramModesTests
{
    // The project reference copies the built program, with its runtimeconfig, next to this assembly.
    static int Start(params string[] args)
    {
        // DOTNET_HOST_PATH, when set, names the host running the tests; otherwise dotnet is looked
        // up on the PATH.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet") { UseShellExecute = false };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Norrevel.Windows.Dev.dll"));
        foreach (var argument in args) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        // Waits with no timeout, so a mode that hangs hangs the test.
        process.WaitForExit();
        return process.ExitCode;
    }

    [Fact]
    public void HeadlessModesWriteTheirResults()
    {
        var folder = Directory.CreateTempSubdirectory("norrevel-modes-").FullName;
        foreach (var mode in new[] { "--catalog-check", "--auth-me-check", "--review3-image-check", "--redesign-date-check", "--music-check", "--people-check" })
        {
            // The result file takes the mode's name, so --music-check writes music-check.json.
            var result = Path.Combine(folder, mode.TrimStart('-') + ".json");
            Assert.True(Start(mode, result) == 0, mode);
            using var json = JsonDocument.Parse(File.ReadAllText(result));
            Assert.True(json.RootElement.GetProperty("success").GetBoolean(), mode);
        }
    }

    [Fact]
    public void UnknownArgumentsExitWithTwo()
    {
        Assert.Equal(2, Start("--no-such-mode"));
        // A known mode given without its output path is also a usage error.
        Assert.Equal(2, Start("--catalog-check"));
    }
}
