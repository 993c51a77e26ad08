/*
 * Builds the app: the constructor loads resources, forces the dark theme, installs crash logging
 * and turns an unhandled exception into a logged failure record and exit. Launch applies the
 * theme, then either runs the episode badge check alone or creates the shell. Each step first
 * updates Program.Stage, so a failure names where startup stopped.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using Windows.Graphics;
using WinRT.Interop;

namespace Norrevel.Windows.Dev;

public sealed partial class App : Application
{
    Shell shell;
    public App()
    {
        Program.Stage = "app-resources";
        InitializeComponent();
        RequestedTheme = ApplicationTheme.Dark;
        CrashLog.Install();
        UnhandledException += (_, e) =>
        {
            // Marking the exception handled lets the log and failure record be written before
            // Exit.
            e.Handled = true;
            CrashLog.Write("unhandled", e.Exception);
            Program.Failed(e.Exception);
            Exit();
        };
    }
    protected override void OnLaunched(LaunchActivatedEventArgs _)
    {
        Program.Stage = "theme-apply";
        Theme.Apply();
        if (EpisodeBadgeChecks.Output is { } badgeOutput)
        {
            new EpisodeBadgeChecks(badgeOutput).Launch();
            return;
        }
        Program.Stage = "shell-fields";
        if (!DevProfile.Testing) DevProfile.Initialize();
        shell = new();
    }
}
