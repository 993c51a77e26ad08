/*
 * Drives the shell's top-level tabs, the PIN-locked hidden library section and the in-app update
 * flow. Navigate handles every tab change: it stops playback, calls BeginContent to tear down the
 * previous page and bump the generation counters, then builds or loads the chosen page. Async
 * loaders receive the returned stamp so that results for an older page can be recognised and
 * dropped. Access to the hidden section comes from CheckSpoiler, a five-tap gesture on the header
 * brand, a PIN dialog and a timer that refreshes or relocks it. Updates are checked in the
 * background, downloaded, and launched on restart or at exit, with ShowUpdate moving status text
 * onto the UI thread.
 */
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using WinRT.Interop;

namespace Norrevel.Windows.Dev;

internal sealed partial class Shell
{
    /// <summary>
    /// Resets all per-page state and returns the new content generation, which callers keep as a
    /// stamp for their async work.
    /// </summary>
    long BeginContent()
    {
        // Live playback is dismissed, and any VOD session is closed without awaiting, before the
        // page state below is discarded.
        DismissLive(); if (vodSession is not null) _ = CloseVod(false);
        DismissContentPages();
        // The generations are bumped before cancelling, so any continuation that resumes because
        // of the cancel already sees a mismatch.
        contentGeneration++; jumpGeneration++; titlesOrdered = false;
        // Cancelling before disposing the clients lets in-flight requests observe cancellation.
        // The replacement source is linked to scope.Token, so closing the shell still cancels the
        // next page's work.
        contentScope.Cancel();
        foreach (var client in contentClients) client.Dispose();
        contentClients.Clear();
        contentScope.Dispose(); contentScope = CancellationTokenSource.CreateLinkedTokenSource(scope.Token);
        catalog.Suspend();
        activeBrowseImages = null;
        // A pending browse wait is completed with null rather than left hanging, so whatever
        // awaits it can return.
        browseSource?.TrySetResult(null); browseSource = null;
        // viewClient comes from SourceAccess.Open, which shares it: it is let go, not disposed.
        viewClient = null;
        visibleRows = [];
        return contentGeneration;
    }

    async Task Navigate(string name)
    {
        // This tab is handled entirely by OpenVaultTab and skips the revision counter, playback
        // stop and teardown below.
        if (name == "인강") { await OpenVaultTab(); return; }
        // A later Navigate call supersedes this one. For example, a click on "영화" while this "시리즈"
        // call awaits StopLive bumps the revision, so this call returns at the check below before
        // touching layout.
        var navigation = ++navigationRevision;
        PerfTrace.Begin("탭 " + name);
        // Timing starts before any await, so the span includes stopping playback and the teardown.
        if (name is "시리즈" or "영화") browseClock = Stopwatch.StartNew();
        if (api is null) return;
        UpdateMusicTab();
        await StopLive(sendStop: false); await CloseVod(restore: false);
        searchDelay?.Stop();
        if (navigation != navigationRevision || closed) return;
        ApplyPageLayout(name);
        LeaveMusic(name);
        // The stamp goes to the loaders below so that they can ignore results once another
        // navigation has started.
        var stamp = BeginContent();
        selectedView = null; tab = name; SelectTopTab(name); FilterLibraries();
        heading.Text = name; subtitle.Text = "";
        searchPanel.Visibility = Visibility.Collapsed;
        if (name == "찜 목록") { await OpenFavorites(stamp); return; }
        if (name == "나")
        {
            subtitle.Text = loginSaved
                ? "Windows 사용자 보호 저장으로 로그인을 유지합니다. 비밀번호는 저장하지 않습니다."
                : "로그인 유지 정보를 저장하지 못했습니다. 현재 실행에서만 연결합니다.";
            var logout = new Button { Content = "로그아웃" };
            logout.Click += async (_, _) => await Logout();
            var settings = new StackPanel();
            settings.Children.Add(logout);
            // PinSettings returns null when the hidden section is unavailable, and the pattern
            // then adds nothing.
            if (PinSettings() is { } pin) settings.Children.Add(pin);
            settings.Children.Add(PlayerSettings());
            settings.Children.Add(AppVersionSettings());
            catalog.Notice(settings);
            return;
        }
        if (name == "검색")
        {
            searchPanel.Visibility = Visibility.Visible;
            subtitle.Text = "제목을 입력하고 찾기를 누르세요.";
            searchText.Focus(FocusState.Programmatic);
            BeginSearchWarm();
            return;
        }
        if (name == "Live TV") { await LoadLive(stamp); return; }
        if (name == "음악") { ShowMusic(); return; }
        if (name != "홈")
        {
            // Every name not matched above except "홈" is treated as a library tab. Libraries
            // marked Spoiler are never offered here. The saved key wins only if it is still among
            // the choices; otherwise the first matching library is used.
            var kind = name == "시리즈" ? "tv" : "movie";
            var choices = registry.Where(x => !x.Spoiler && x.Kind == kind).ToArray();
            var saved = LastLibrary(name);
            var chosen = choices.FirstOrDefault(x => x.Key == saved) ?? choices.FirstOrDefault();
            if (chosen is not null) await Browse(chosen);
            else subtitle.Text = "제공되는 라이브러리가 없습니다.";
            return;
        }
        // Only "홈" reaches this line, and it always forces a refresh.
        await LoadApprovedHome(stamp, restoreSnapshot: true);
    }

    /// <summary>
    /// Builds a row of four tab buttons above a body panel. Switch recolours the buttons and
    /// replaces the body with the chosen builder's output; any index above 2 falls to MusicChoices.
    /// Switch(0) selects the playback page initially.
    /// </summary>
    UIElement PlayerSettings()
    {
        ReadPlayerPreference();
        var panel = new StackPanel { Spacing = 10, Margin = new(0, 28, 0, 0), MaxWidth = 720,
            HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(new TextBlock { Text = "플레이어", FontSize = 18, FontWeight = FontWeights.Bold });
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var body = new StackPanel { Spacing = 8 };
        panel.Children.Add(row);
        panel.Children.Add(body);
        var buttons = new List<Button>();
        (string label, int index)[] names = [("재생", 0), ("자막", 1), ("오디오", 2), ("음악", 3)];
        for (var n = 0; n < names.Length; n++)
        {
            var (label, index) = names[n];
            var tab = new Button { Content = label,
                BorderThickness = new(0, 0, 0, 2) };
            // The deconstructed index is a fresh variable on each iteration, so each button
            // switches to its own page.
            tab.Click += (_, _) => Switch(index);
            buttons.Add(tab);
            row.Children.Add(tab);
        }
        void Switch(int index)
        {
            for (var i = 0; i < buttons.Count; i++)
                buttons[i].Foreground = i == index ? Theme.Accent : Theme.Sub;
            body.Children.Clear();
            body.Children.Add(index switch
            {
                0 => PlaybackChoices(),
                1 => TrackChoices(MediaTrack.Kind.Subtitle),
                2 => TrackChoices(MediaTrack.Kind.Audio),
                _ => MusicChoices()
            });
        }
        Switch(0);
        return panel;
    }

    /// <summary>
    /// Asks the server whether the hidden section exists and has a PIN. Results are applied only
    /// when Current accepts the stamp taken before the request, then the brand hook and entry
    /// styling are refreshed.
    /// </summary>
    async Task CheckSpoiler(long stamp)
    {
        if (api is null) return;
        var (available, pinSet) = await SpoilerAccess.Available(api, scope.Token);
        if (!Current(stamp)) return;
        spoilerPinSet = pinSet; spoilerAvailable = available;
        HookSpoilerBrand(); RefreshSpoilerEntry();
    }

    /// <summary>
    /// Runs its body once, guarded by spoilerHooked, so repeated CheckSpoiler calls don't stack
    /// handlers. Minimising the window locks access and notifies the servers; closing the window
    /// only locks locally.
    /// </summary>
    void HookSpoilerBrand()
    {
        if (spoilerHooked || headerBrand is null) return;
        spoilerHooked = true;
        headerBrand.Background = Theme.Clear; headerBrand.CornerRadius = new(10);
        headerBrand.PointerPressed += async (_, _) => await BrandTapped();
        window.AppWindow.Changed += async (sender, _) =>
        {
            if (sender.Presenter is OverlappedPresenter p
                && p.State == OverlappedPresenterState.Minimized && SpoilerAccess.IsOpen)
                await LockSpoiler(tellServers: true);
        };
        window.Closed += (_, _) => { if (SpoilerAccess.IsOpen) SpoilerAccess.Lock(); };
    }

    void RefreshSpoilerEntry()
    {
        if (headerBrand is not null)
            headerBrand.Background = SpoilerAccess.IsOpen ? Theme.B(0x1AD9909B) : Theme.Clear;
        FilterLibraries();
    }

    /// <summary>
    /// Opens the PIN dialog after five taps that all fall within 2.5 seconds. For example, taps at
    /// 0, 0.5, 1, 1.5 and 2 s leave five entries and open it; if the fifth tap comes at 3 s, the 0
    /// s entry is pruned first and the count stays at four. While access is open, a single tap
    /// locks it.
    /// </summary>
    async Task BrandTapped()
    {
        if (!spoilerAvailable || !spoilerPinSet) return;
        if (SpoilerAccess.IsOpen)
        {
            brandTaps.Clear();
            await LockSpoiler(tellServers: true);
            return;
        }
        var now = DateTime.UtcNow;
        brandTaps.RemoveAll(x => now - x > TimeSpan.FromSeconds(2.5));
        brandTaps.Add(now);
        if (brandTaps.Count < 5) return;
        brandTaps.Clear();
        // This flag stops a second tap burst from stacking another dialog. The finally block
        // clears it even if OpenSpoiler throws.
        if (spoilerDialogOpen) return;
        spoilerDialogOpen = true;
        try { await OpenSpoiler(); }
        finally { spoilerDialogOpen = false; }
    }

    async Task OpenSpoiler()
    {
        var dialog = new ContentDialog
        {
            Title = "잠금 해제", PrimaryButtonText = "확인", CloseButtonText = "취소", DefaultButton = ContentDialogButton.Primary,
            XamlRoot = window.Content.XamlRoot,
            Content = new PasswordBox { PlaceholderText = "시크릿 PIN" }
        };
        // The dialog is shown again after each failed primary attempt; success, cancellation, rate
        // limiting or another error ends the loop.
        while (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            var pin = ((PasswordBox)dialog.Content).Password;
            try
            {
                // Buttons are disabled while the unlock request is in flight.
                dialog.IsPrimaryButtonEnabled = dialog.IsSecondaryButtonEnabled = false;
                var rows = (await SpoilerAccess.Unlock(api, pin, Client, scope.Token)).Rows;
                // The unlocked views replace any earlier spoiler rows, so unlocking twice leaves no
                // duplicates.
                registry.RemoveAll(x => x.Spoiler);
                registry.AddRange(rows);
                // The timer is created once and reused; removing SpoilerTick before adding it stops
                // the handler from being attached twice when a PIN is accepted again.
                spoilerClock ??= window.DispatcherQueue.CreateTimer();
                spoilerClock.Interval = TimeSpan.FromSeconds(30);
                spoilerClock.Tick -= SpoilerTick;
                spoilerClock.Tick += SpoilerTick;
                spoilerClock.Start();
                RefreshSpoilerEntry(); return;
            }
            catch (OperationCanceledException) { return; }
            catch (TokenException)
            {
                // With no authorization header the dialog simply ends. Otherwise the loop shows
                // the dialog again for another try.
                if (api?.DefaultRequestHeaders.Authorization is null) return;
            }
            catch (ApiException error) when (error.RetryAfter is not null)
            {
                // The wait is rounded up to whole seconds, so a RetryAfter of 2.1 s is shown as 3.
                var wholeSeconds = (int)Math.Ceiling(error.RetryAfter.Value.TotalSeconds);
                dialog.Content = $"너무 많이 시도했습니다.\n{wholeSeconds}초 뒤 다시 시도하세요.";
                // The dialog shows again with the message. An empty primary text hides that button,
                // leaving only cancel while the message is shown until CloseLater dismisses it.
                dialog.PrimaryButtonText = "";
                _ = CloseLater(dialog);
                await dialog.ShowAsync();
                return;
            }
            // The server signs the account out after too many wrong PINs; the window follows it.
            catch (SpoilerException signedOut) when (signedOut.Logout) { await Logout(); return; }
            catch(Exception error){
                dialog.Content=$"PIN을 확인하지 못했습니다.\n{error.GetType().Name}: {error.Message}".Trim();dialog.PrimaryButtonText="";_=CloseLater(dialog);await dialog.ShowAsync();return;
            }
        }
    }

    /// <summary>
    /// Keeps the message visible for 1.5 seconds before hiding the dialog.
    /// </summary>
    static async Task CloseLater(ContentDialog dialog)
    {
        await Task.Delay(1500);
        dialog.Hide();
    }

    /// <summary>
    /// Offers change and remove when a PIN exists, and create otherwise. It returns null when the
    /// section is unavailable.
    /// </summary>
    UIElement PinSettings()
    {
        if (!spoilerAvailable) return null;
        var panel = new StackPanel { Spacing = 10, Margin = new(0, 28, 0, 0) };
        panel.Children.Add(new TextBlock { Text = "계정 PIN", FontSize = 18, FontWeight = FontWeights.Bold });
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        Button Make(string text, string mode)
        {
            var button = new Button { Content = text };
            button.Click += async (_, _) => await EditPin(mode);
            return button;
        }
        if (spoilerPinSet)
        {
            actions.Children.Add(Make("PIN 바꾸기", "change"));
            actions.Children.Add(Make("PIN 지우기", "remove"));
        }
        else actions.Children.Add(Make("PIN 만들기", "create"));
        panel.Children.Add(actions);
        return panel;
    }

    /// <summary>
    /// Timer handler. When a refresh is due, a false result locks locally; cancellation ends the
    /// tick silently. Then access that is no longer open is locked, and open access just has its
    /// styling refreshed.
    /// </summary>
    async void SpoilerTick(Microsoft.UI.Dispatching.DispatcherQueueTimer sender, object args)
    {
        if (SpoilerAccess.RefreshDue)
        {
            try
            {
                if (!await SpoilerAccess.Refresh(scope.Token)) { await LockSpoiler(false); return; }
            }
            catch (OperationCanceledException) { return; }
        }
        if (!SpoilerAccess.IsOpen) await LockSpoiler(false); else RefreshSpoilerEntry();
    }

    /// <summary>
    /// Sets or clears the update badge on the "나" tab's avatar and updates its accessible name to
    /// match.
    /// </summary>
    void SetUpdateReady(UpdateArtifact artifact)
    {
        updateReady = artifact;
        var button = tabs["나"]; var avatar = (NavigationHeader.AccountAvatar)button.Content;
        avatar.SetUpdateAvailable(artifact is not null);
        AutomationProperties.SetName(button, artifact is null ? "내 설정" : "내 설정, 업데이트 있음");
    }

    void StartUpdateCheck()
    {
        // Subscribed before the early return, so the minimum-version gate still works in testing
        // or unsupported builds. The handler is enqueued so ShowUpdateRequired runs on the
        // window's dispatcher.
        UpdateGate.Required += min => window.DispatcherQueue.TryEnqueue(() => ShowUpdateRequired(min));
        if (DevProfile.Testing || !AppUpdate.Supported) return;
        _ = Task.Run(AppUpdate.RemoveFlutterLeftovers);
        _ = CheckForUpdate(true);
    }
    /// <summary>
    /// updateBusy prevents overlapping checks, and automatic checks are skipped once an update is
    /// ready. Automatic checks wait 8 seconds and show no status text, since null hides it.
    /// </summary>
    async Task CheckForUpdate(bool automatic)
    {
        if (updateBusy || (updateReady is not null && automatic)) return;
        updateBusy = true; ShowUpdate(automatic ? null : "새 버전을 확인하는 중…");
        try
        {
            if (automatic) await Task.Delay(TimeSpan.FromSeconds(8), updateLife.Token);
            var artifact = await Task.Run(() => AppUpdate.Check(updateLife.Token));
            // The check stops when there is no artifact or it isn't newer. The recent-failure rule
            // applies only to automatic checks, because && binds tighter than ||.
            if (artifact is null || !AppUpdate.IsNewer(artifact) || automatic && AppUpdate.FailedRecently(artifact))
            {
                ShowUpdate(automatic ? null : "최신 버전입니다."); return;
            }
            // Progress reports a fraction, so 0.42 is displayed as 42%.
            var progress = new Progress<double>(value => ShowUpdate($"새 버전 {artifact.Version} 받는 중… {value:P0}"));
            await Task.Run(() => AppUpdate.Download(artifact, progress, updateLife.Token));
            SetUpdateReady(artifact);
            ShowUpdate("새 버전 " + artifact.Version + "이 준비됐습니다. 앱을 닫으면 설치됩니다.");
            // Manual checks always offer a restart. Automatic ones offer it only when neither a
            // VOD nor a live session exists.
            if (!automatic || vodSession is null && liveSession is null) await AskRestart();
        }
        catch (OperationCanceledException) { }
        catch { ShowUpdate(automatic ? null : "업데이트를 확인하지 못했습니다. 잠시 뒤 다시 시도해 주세요."); }
        finally { updateBusy = false; }
    }
    async Task AskRestart()
    {
        var dialog = new ContentDialog
        {
            Title = "업데이트 준비 완료",
            Content = "지금 다시 시작하면 준비된 버전을 설치해 줍니다. 나중에 앱을 종료할 때도 설치됩니다.",
            PrimaryButtonText = "다시 시작", CloseButtonText = "나중에",
            DefaultButton = ContentDialogButton.Primary, XamlRoot = window.Content.XamlRoot
        };
        if (await dialog.ShowAsync() == ContentDialogResult.Primary) await RestartForUpdate();
    }
    async Task RestartForUpdate()
    {
        // The artifact is launched off the UI thread. On success, updateReady is cleared before
        // closing, so a later InstallUpdateOnExit finds nothing and does not launch it again.
        if (updateReady is not {} artifact) return;
        ShowUpdate("설치를 준비하는 중…");
        if (await Task.Run(() => AppUpdate.Launch(artifact, true)))
        {
            SetUpdateReady(null); window.Close();
        }
        else ShowUpdate("설치를 시작하지 못했습니다. 앱을 닫으면 다시 시도합니다.");
    }
    /// <summary>
    /// Runs synchronously, and any launch error is caught so it doesn't escape from the exit path.
    /// </summary>
    void InstallUpdateOnExit()
    {
        if (AppUpdate.Supported && updateReady is { } artifact)
        {
            try { AppUpdate.Launch(artifact, false); }
            catch { }
        }
    }

    UIElement AppVersionSettings()
    {
        var panel = new StackPanel { Spacing = 10, Margin = new(0, 28, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(new TextBlock { Text = "앱 정보", FontSize = 18, FontWeight = FontWeights.Bold });
        panel.Children.Add(new TextBlock { Text = "버전 " + AppUpdate.Display, Foreground = Theme.Sub });
        // The status and button fields are replaced each time this page is built, so ShowUpdate
        // always writes to the newest controls. The button is disabled where updates aren't
        // supported.
        updateStatus = new() { Foreground = Theme.Sub, Visibility = Visibility.Collapsed,
            TextWrapping = TextWrapping.Wrap, MaxWidth = 520 };
        updateButton = new()
        {
            Content = updateReady is null ? "업데이트 확인" : "지금 다시 시작해서 설치",
            IsEnabled = AppUpdate.Supported
        };
        updateButton.Click += async (_, _) => { if (updateReady is not null) await RestartForUpdate(); else await CheckForUpdate(false); };
        if (!AppUpdate.Supported) ToolTipService.SetToolTip(updateButton, "설치된 SIKON에서만 업데이트할 수 있습니다.");
        panel.Children.Add(updateButton);
        panel.Children.Add(updateStatus);
        if (updateReady is { } artifact)
            ShowUpdate("새 버전 " + artifact.Version + "이 준비됐습니다. 앱을 닫으면 설치됩니다.");
        return panel;
    }

    async Task ShowUpdateRequired(string min)
    {
        // Runs at most once per session. It stops playback and music, returns to the login screen
        // and replaces the body with an update prompt.
        if (closed || updateRequired) return; updateRequired = true;
        await StopLive(false); await CloseVod(false);
        await LogoutMusic();
        ShowLogin();
        var panel = new StackPanel { Spacing = 20, MaxWidth = 480, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(Text("업데이트가 필요합니다", 30));
        panel.Children.Add(Text(UpdateGate.Message(min), 17));
        var update = new Button { Content = "업데이트" };
        // Clearing updateButton leaves ShowUpdate updating only this prompt's status text.
        updateButton = null;
        updateStatus = new TextBlock { Foreground = Theme.Sub, Visibility = Visibility.Collapsed, TextWrapping = TextWrapping.Wrap, MaxWidth = 480 };
        // Unsupported installs get only a message. A ready update restarts; otherwise a manual
        // check runs, and if it leaves nothing ready, the message is shown.
        update.Click += async (_, _) =>
        {
            if (!AppUpdate.Supported) { ShowUpdate("다운로드 페이지에서 받아 주세요."); return; }
            if (updateReady is not null) await RestartForUpdate();
            else { await CheckForUpdate(false); if (updateReady is null) ShowUpdate("다운로드 페이지에서 받아 주세요."); }
        }; panel.Children.Add(update); panel.Children.Add(updateStatus);
        body.Children.Clear(); body.Children.Add(panel); update.Focus(FocusState.Programmatic);
    }
    void ShowUpdate(string text)
    {
        // Enqueued so that callers on any thread, including download progress, can use it. A null
        // text hides the status, and the button label follows updateReady at the moment the queued
        // action runs.
        window.DispatcherQueue.TryEnqueue(() =>
        {
            if (updateButton is not null) updateButton.Content = updateReady is null ? "업데이트 확인" : "지금 다시 시작해서 설치";
            if (updateStatus is null) return;
            updateStatus.Text = text ?? "";
            updateStatus.Visibility = text is null ? Visibility.Collapsed : Visibility.Visible;
        });
    }
    List<SourceJob> SourceJobs()
    {
        // One local job covers all non-external libraries. External libraries are grouped by
        // BaseUrl: an admin gets one job per server, and other users get one job per library. For
        // example, two external libraries on the same server make one job for an admin and two
        // otherwise.
        var jobs=new List<SourceJob>{new("local", registry.Where(x => !x.External).ToArray(), true)};
        foreach (var group in registry.Where(x => x.External).GroupBy(x => x.BaseUrl))
            if (isAdmin) jobs.Add(new(group.Key, [.. group], false));
            else foreach (var library in group) jobs.Add(new(group.Key, [library], false));
        return jobs;
    }
    /// <summary>
    /// Runs every source job with at most six in flight, and the replies come back in SourceJobs
    /// order. Each job is one Fetch_source call, which turns any failure into a failed reply.
    /// </summary>
    async Task<SourceReply[]> QuerySources(long content, bool home, string query, CancellationToken cancellation)
    {
        var main = api ?? throw new InvalidOperationException();
        using var slots = new SemaphoreSlim(6);
        return await Task.WhenAll(SourceJobs().Select(job => Fetch_source(job, main, slots, content, home, query, cancellation)));
    }
}
