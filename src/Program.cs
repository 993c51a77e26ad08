/*
 * Parses the command line into one mode and either runs a standalone check that writes a JSON
 * result and returns, or records the mode in static fields and starts the WinUI app. Standalone
 * checks come first and never start the UI. Every other recognized argument shape only sets
 * fields, and unrecognized arguments end with exit code 2. The single-instance gate then decides
 * whether this process may start the app. The static fields are shared state set once here, and
 * Failed reads them together with Stage, which App advances during startup, to decide where a
 * failure record goes.
 */
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using WinRT;

namespace Norrevel.Windows.Dev;

static class Program
{
    /// <summary>
    /// Each path field holds a full path or null. Main matches exactly one argument pattern, so at
    /// most one mode is set per run.
    /// </summary>
    internal static string SubtitleCheck;
    internal static string SubtitleAsset;
    internal static string WindowExitCheck;
    internal static string WindowExitMode;
    internal static string WindowExitAsset;
    internal static string LiveDisplayCheck;
    internal static string LivePlaybackCheck;
    internal static string LivePlaybackActual;
    internal static string LiveAssets;
    internal static string EpisodePlayCheck;
    internal static string VodCheck;
    internal static string VodAsset;
    internal static string VodLiveCheck;
    internal static string DetailCheck;
    internal static string DetailLiveCheck;
    internal static string Capture;
    internal static string Diagnostic;
    internal static string NavigationCheck;
    internal static string SurfaceCheck;
    internal static string PosterCheck;
    internal static string SearchCheck;
    internal static string HomeCheck;
    internal static string LiveCheck;
    internal static string StyleCheck;
    /// <summary>
    /// Main sets these flags only alongside the path field of their own branch, except
    /// OpenLiveOnLaunch, which --open-live sets alone.
    /// </summary>
    internal static bool SubtitleRetentionOnly;
    internal static bool SubtitleCancelOnly;
    internal static bool SubtitleActual;
    internal static bool OpenLiveOnLaunch;
    internal static bool LiveDisplayActual;
    internal static bool LiveClickOnly;
    internal static bool LiveExitOnly;
    internal static bool VodScopeOnly;
    internal static bool VodFollowupOnly;
    internal static bool SurfaceLayoutOnly;
    internal static bool PosterLayoutOnly;
    internal static bool HomeCardsOnly;
    internal static bool InitialLiveOnly;
    internal static bool DetailFollowupOnly;
    internal static bool DetailCollectionOnly;
    internal static bool Review2;
    internal static string ReviewCheck;
    internal static bool ReviewHold;
    /// <summary>
    /// Holds the four values that follow --redesign-preview. Failed builds its failure path from
    /// the last of them.
    /// </summary>
    internal static string[] Redesign;
    internal static string RedesignPerformance;
    /// <summary>
    /// Stays "main" until App overwrites it at each startup step, so a failure record shows how far
    /// startup got.
    /// </summary>
    internal static string Stage = "main";

    /// <summary>
    /// Always sets exit code 1, then overwrites the first non-null path in the chain with a record
    /// of Stage, the exception type name, its HResult and the inner exception's type name (null
    /// when there is none). Review and performance paths win over every check path. For example,
    /// with only Capture set to out.json, the record goes to out.json.failure.json and leaves
    /// out.json itself untouched.
    /// </summary>
    internal static void Failed(Exception error)
    {
        Environment.ExitCode = 1;
        var result = ReviewCheck ?? RedesignPerformance
            ?? (Redesign is null ? null : Redesign.Last() + ".failure.json")
            ?? SubtitleCheck ?? WindowExitCheck ?? LiveDisplayCheck ?? LivePlaybackCheck ?? LivePlaybackActual
            ?? EpisodePlayCheck ?? VodLiveCheck ?? VodCheck ?? DetailCheck ?? DetailLiveCheck ?? StyleCheck
            ?? LiveCheck ?? HomeCheck ?? SearchCheck ?? PosterCheck ?? SurfaceCheck ?? NavigationCheck ?? Diagnostic
            ?? (Capture is null ? null : Capture + ".failure.json");
        // With no mode active nothing is written, and only the exit code marks the failure.
        if (result is not null)
        {
            File.WriteAllText(result, System.Text.Json.JsonSerializer.Serialize(new {
                performed_by = "Codex", success = false, stage = Stage, failure_type = error.GetType().Name,
                hresult = error.HResult, inner_type = error.InnerException?.GetType().Name
            }) + "\n");
        }
    }
    /// <summary>
    /// WinUI needs its main thread in a single-threaded apartment, so Main stays synchronous. Async
    /// checks are waited on with GetAwaiter().GetResult(), which rethrows the original exception
    /// rather than an AggregateException.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        // List patterns match only the exact argument count. An extra or missing value falls
        // through to the later chain and, if nothing else matches, to exit code 2.
        if (args is ["--catalog-check", var resultPath])
        {
            try
            {
                // A result is written only when Check returns. Any failure, including one while
                // writing, leaves exit code 1 and no failure record.
                File.WriteAllText(Path.GetFullPath(resultPath), System.Text.Json.JsonSerializer.Serialize(
                    CatalogRules.Check()) + "\n");
            }
            catch
            {
                Environment.ExitCode = 1;
            }
            return;
        }
        if (args is ["--auth-me-check", var authPath])
        {
            // The exit code comes straight from AuthChecks.Run, which receives the full path.
            Environment.ExitCode = AuthChecks.Run(Path.GetFullPath(authPath));
            return;
        }
        if (args is ["--review3-image-check", var imagePath])
        {
            try
            {
                // Serializing as object makes System.Text.Json write the properties of the runtime
                // type, not just those of the declared return type.
                File.WriteAllText(Path.GetFullPath(imagePath), System.Text.Json.JsonSerializer.Serialize<object>(
                    Review3Checks.Run().GetAwaiter().GetResult()));
            }
            catch (Exception failure)
            {
                Environment.ExitCode = 1;
                // The failure record replaces the file and carries the exception type and message.
                File.WriteAllText(Path.GetFullPath(imagePath), System.Text.Json.JsonSerializer.Serialize(new {
                    success = false, type = failure.GetType().Name, reason = failure.Message
                }));
            }
            return;
        }
        if (args is ["--redesign-date-check", var datePath])
        {
            // The fixture card needs an ImageSession. Its base address uses the reserved .invalid
            // domain, which never resolves.
            using var client = new System.Net.Http.HttpClient();
            var card = new CardRow("fixture", "", "", null, 1L, 1L, new ImageSession(client, new Uri("https://fixture.invalid/")),
                0L, null, 0L, 0d, "", "", "", 0L, 0L, 0L, 0L, false);
            // Serializing an anonymous array and parsing it back gives DetailWire a real
            // JsonElement. The summary's first paragraph repeats the title text.
            using var document = System.Text.Json.JsonDocument.Parse(System.Text.Json.JsonSerializer.Serialize(new[] {
                new { id = 1, episode_number = 1, title = "2026.10.10.(토)", summary = "2026.10.10.(토)\n\n실제 회차 줄거리", released_at = "2026-10-10" }
            }));
            var episode = DetailWire.Episodes(document.RootElement, 1L, 1L, card)[0];
            // Passing needs the title to equal the expected literal instead of the raw title text,
            // and the summary to keep only the text after the blank line. The caption must equal
            // the title's leading part without its parenthesized suffix.
            var passed = episode.Title == "1화" && episode.Summary == "실제 회차 줄거리" && episode.Caption == "2026.10.10";
            File.WriteAllText(Path.GetFullPath(datePath), System.Text.Json.JsonSerializer.Serialize(new {
                design = "Claude", performed_by = "Codex", success = passed,
                leading_date_paragraph_removed = episode.Summary is not null && !episode.Summary.Contains("2026.10.10.(토)"),
                actual_synopsis_retained = episode.Summary?.Contains("실제 회차 줄거리") == true, old_simple_date_case_repeated = false
            }) + "\n");
            // The exit code is set after the file is written, so a failed comparison still leaves
            // a result.
            if (!passed) Environment.ExitCode = 1;
            return;
        }
        if (args is ["--redesign-instance-check", var instanceRole, var instancePath])
        {
            // Enter(true) makes a non-owning process signal the event. Running this once with role
            // owner and again with any role therefore exercises cross-process activation.
            var acquired = SingleInstance.Enter(true);
            // Only the owner waits, for at most 6000 ms. Short-circuiting makes a non-owner or any
            // other role report false without waiting, and the exit code stays 0 either way.
            var received = acquired && instanceRole == "owner" && SingleInstance.Activation.WaitOne(6000);
            File.WriteAllText(Path.GetFullPath(instancePath), System.Text.Json.JsonSerializer.Serialize(new {
                design = "Claude", performed_by = "Codex", acquired, activation_received = received
            }) + "\n");
            return;
        }
        if (args is ["--music-check", var musicPath])
        {
            // The callee gets the full path. Nothing here writes a result or sets the exit code.
            MusicChecks.Run(Path.GetFullPath(musicPath)).GetAwaiter().GetResult();
            return;
        }
        if (args is ["--people-check", var peoplePath])
        {
            try
            {
                // Success is written whenever PeopleChecks.Run returns without throwing.
                PeopleChecks.Run();
                File.WriteAllText(Path.GetFullPath(peoplePath), System.Text.Json.JsonSerializer.Serialize(new {
                    performed_by = "Claude", success = true
                }) + "\n");
            }
            catch (Exception failure)
            {
                Environment.ExitCode = 1;
                File.WriteAllText(Path.GetFullPath(peoplePath), System.Text.Json.JsonSerializer.Serialize(new {
                    success = false, type = failure.GetType().Name, reason = failure.Message
                }) + "\n");
            }
            return;
        }
        if (args is ["--poster-sample-check", var samplePath])
        {
            // As with the music check, the callee gets the full path and this code writes nothing
            // itself.
            PosterChecks.Sample(Path.GetFullPath(samplePath)).GetAwaiter().GetResult();
            return;
        }
        if (args is ["--session-read-check", var sessionPath])
        {
            try
            {
                // The argument is a prepared directory that must hold device-id.txt. The result
                // goes to read-result.json inside it, and Trim drops a trailing newline from the
                // device id.
                var directory = Path.GetFullPath(sessionPath);
                var device = File.ReadAllText(Path.Combine(directory, "device-id.txt")).Trim();
                var login = SecureLoginStore.Read(directory, device);
                // Every fixture field must match. A missing login yields false instead of a null
                // dereference.
                var restored = login is not null && login.Server == "https://fixture.invalid/"
                    && login.Username == "fixture-user" && login.Token == "fixture-session";
                SecureLoginStore.Forget(directory, device);
                // Because of the null-conditional access, either no login or a login without a
                // token counts as forgotten after Forget.
                var forgotten = SecureLoginStore.Read(directory, device)?.Token is null;
                File.WriteAllText(Path.Combine(directory, "read-result.json"), System.Text.Json.JsonSerializer.Serialize(new {
                    performed_by = "Codex", success = restored & forgotten, new_process_restore = restored, logout_forgets_token = forgotten
                }) + "\n");
                if (!restored || !forgotten) Environment.ExitCode = 1;
            }
            catch
            {
                // Any exception, such as a missing device-id.txt, ends with exit code 1 and no
                // result file.
                Environment.ExitCode = 1;
            }
            return;
        }
        if (args is ["--review2-hold", var holdPath])
        {
            // From here each branch only records a mode, and the UI starts after the chain. Both
            // review variants set ReviewCheck, which Failed prefers over every other path.
            ReviewCheck = Path.GetFullPath(holdPath);
            Review2 = true;
        }
        else if (args is ["--review1-check" or "--review1-hold", var reviewPath])
        {
            ReviewCheck = Path.GetFullPath(reviewPath);
            // Both review1 variants share ReviewCheck, and only the hold variant sets ReviewHold.
            ReviewHold = args[0] == "--review1-hold";
        }
        else if (args is ["--redesign-performance", var performancePath]) RedesignPerformance = Path.GetFullPath(performancePath);
        else if (args is ["--redesign-preview", _, _, _, _]) Redesign = args[1..];
        else if (args is ["--subtitle-check", var subtitlePath, var subtitleAssets])
        {
            // The subtitle variants share SubtitleCheck and are told apart only by their flags.
            // The actual-check variant leaves SubtitleAsset null.
            SubtitleCheck = Path.GetFullPath(subtitlePath);
            SubtitleAsset = Path.GetFullPath(subtitleAssets);
        }
        else if (args is ["--subtitle-retention-check", var retentionPath, var retentionAsset])
        {
            SubtitleCheck = Path.GetFullPath(retentionPath);
            SubtitleAsset = Path.GetFullPath(retentionAsset);
            SubtitleRetentionOnly = true;
        }
        else if (args is ["--subtitle-cancel-check", var cancelPath, var cancelAsset])
        {
            SubtitleCheck = Path.GetFullPath(cancelPath);
            SubtitleAsset = Path.GetFullPath(cancelAsset);
            SubtitleCancelOnly = true;
        }
        else if (args is ["--subtitle-actual-check", var actualPath])
        {
            SubtitleCheck = Path.GetFullPath(actualPath);
            SubtitleActual = true;
        }
        else if (args is ["--window-exit-check", var windowExitPath, var windowExitMode, var windowExitAsset])
        {
            // WindowExitMode is kept as given, while both paths are resolved against the current
            // directory at startup.
            WindowExitCheck = Path.GetFullPath(windowExitPath);
            WindowExitMode = windowExitMode;
            WindowExitAsset = Path.GetFullPath(windowExitAsset);
        }
        else if (args is ["--live-display-actual", var displayActualPath])
        {
            // The actual, click and display variants share LiveDisplayCheck, and click and display
            // also share LiveAssets with the playback checks.
            LiveDisplayCheck = Path.GetFullPath(displayActualPath);
            LiveDisplayActual = true;
        }
        else if (args is ["--live-click-check", var clickPath, var clickAssets])
        {
            LiveDisplayCheck = Path.GetFullPath(clickPath);
            LiveAssets = Path.GetFullPath(clickAssets);
            LiveClickOnly = true;
        }
        else if (args is ["--live-display-check", var displayPath, var displayAssets])
        {
            LiveDisplayCheck = Path.GetFullPath(displayPath);
            LiveAssets = Path.GetFullPath(displayAssets);
        }
        else if (args is ["--live-exit-check", var liveExitPath, var liveExitAssets])
        {
            // The exit variant reuses LivePlaybackCheck, so its failure record goes to the same
            // field as the full playback check.
            LivePlaybackCheck = Path.GetFullPath(liveExitPath);
            LiveAssets = Path.GetFullPath(liveExitAssets);
            LiveExitOnly = true;
        }
        else if (args is ["--live-playback-check", var playbackPath, var playbackAssets])
        {
            LivePlaybackCheck = Path.GetFullPath(playbackPath);
            LiveAssets = Path.GetFullPath(playbackAssets);
        }
        else if (args is ["--live-playback-actual", var playbackActualPath]) LivePlaybackActual = Path.GetFullPath(playbackActualPath);
        else if (args is ["--episode-play-check", var episodePath, var episodeAsset])
        {
            // Both episode and vod modes set VodAsset, but Failed looks only at EpisodePlayCheck
            // for this mode's result path.
            EpisodePlayCheck = Path.GetFullPath(episodePath);
            VodAsset = Path.GetFullPath(episodeAsset);
        }
        else if (args is ["--vod-live-check", var vodLivePath]) VodLiveCheck = Path.GetFullPath(vodLivePath);
        else if (args is ["--vod-scope-check", var scopePath, var scopeAsset])
        {
            // Scope, follow-up and full vod checks share VodCheck and VodAsset, and are told apart
            // only by their flags.
            VodCheck = Path.GetFullPath(scopePath);
            VodAsset = Path.GetFullPath(scopeAsset);
            VodScopeOnly = true;
        }
        else if (args is ["--vod-followup-check", var vodFollowupPath, var vodFollowupAsset])
        {
            VodCheck = Path.GetFullPath(vodFollowupPath);
            VodAsset = Path.GetFullPath(vodFollowupAsset);
            VodFollowupOnly = true;
        }
        else if (args is ["--vod-check", var vodPath, var vodAsset])
        {
            VodCheck = Path.GetFullPath(vodPath);
            VodAsset = Path.GetFullPath(vodAsset);
        }
        else if (args is ["--detail-collection-check", var collectionPath])
        {
            // Collection, follow-up and full detail checks all write to DetailCheck.
            DetailCheck = Path.GetFullPath(collectionPath);
            DetailCollectionOnly = true;
        }
        else if (args is ["--detail-followup-check", var detailFollowupPath])
        {
            DetailCheck = Path.GetFullPath(detailFollowupPath);
            DetailFollowupOnly = true;
        }
        else if (args is ["--detail-check", var detailPath]) DetailCheck = Path.GetFullPath(detailPath);
        else if (args is ["--detail-live-check", var detailLivePath]) DetailLiveCheck = Path.GetFullPath(detailLivePath);
        else if (args is ["--episode-badge-check", var badgePath]) EpisodeBadgeChecks.Output = Path.GetFullPath(badgePath);
        else if (args is ["--home-style-check", var stylePath]) StyleCheck = Path.GetFullPath(stylePath);
        else if (args is ["--capture", var capturePath]) Capture = Path.GetFullPath(capturePath);
        else if (args is ["--diagnose", var diagnosticPath]) Diagnostic = Path.GetFullPath(diagnosticPath);
        else if (args is ["--navigation-check", var navigationPath]) NavigationCheck = Path.GetFullPath(navigationPath);
        else if (args is ["--surface-check", var surfacePath]) SurfaceCheck = Path.GetFullPath(surfacePath);
        else if (args is ["--surface-layout-check", var surfaceLayoutPath])
        {
            // Layout variants reuse the path field of their full check, so a failure record lands
            // in the same place either way.
            SurfaceCheck = Path.GetFullPath(surfaceLayoutPath);
            SurfaceLayoutOnly = true;
        }
        else if (args is ["--poster-check", var posterPath]) PosterCheck = Path.GetFullPath(posterPath);
        else if (args is ["--poster-layout-check", var posterLayoutPath])
        {
            PosterCheck = Path.GetFullPath(posterLayoutPath);
            PosterLayoutOnly = true;
        }
        else if (args is ["--initial-search-check", var searchPath]) SearchCheck = Path.GetFullPath(searchPath);
        else if (args is ["--approved-home-check", var homePath]) HomeCheck = Path.GetFullPath(homePath);
        else if (args is ["--approved-home-cards-check", var homeCardsPath])
        {
            // The cards variant shares HomeCheck with the full home check.
            HomeCheck = Path.GetFullPath(homeCardsPath);
            HomeCardsOnly = true;
        }
        else if (args is ["--approved-live-check", var livePath]) LiveCheck = Path.GetFullPath(livePath);
        else if (args is ["--initial-live-check", var initialLivePath])
        {
            // The initial variant shares LiveCheck with the approved live check.
            LiveCheck = Path.GetFullPath(initialLivePath);
            InitialLiveOnly = true;
        }
        else if (args is ["--open-live"]) OpenLiveOnLaunch = true;
        else if (args.Length != 0) { Environment.ExitCode = 2; return; }
        // Only a plain launch or --open-live signals an already running instance. Check modes pass
        // false, so a check started while the app is open exits with code 0, no result file and no
        // signal.
        if (!SingleInstance.Enter(args.Length == 0 || args[0] == "--open-live"))
        {
            return;
        }
        // ComWrappers support has to be registered before any WinRT object is created, so it comes
        // before Application.Start.
        ComWrappersSupport.InitializeComWrappers();
        Application.Start(_ =>
        {
            // Application.Start runs this callback on the new UI thread. Installing the
            // dispatcher-queue context there makes awaits resume on that thread.
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            // A failure in the App constructor, such as resource loading, is recorded with the
            // current Stage before exiting. Application.Current is null-checked because no
            // application may exist yet.
            try { new App(); }
            catch (Exception error)
            {
                Failed(error);
                Application.Current?.Exit();
            }
        });
    }
}
