/*
 * Runs the sign-in lifecycle for the window: it builds the login or connected layout, signs in
 * with a password or restores a stored token, and checks `auth/me` to decide between the library,
 * an approval wait screen, the update prompt or a reconnect prompt. Each sign-in or restore
 * increments `epoch` and replaces `scope`, and every await is followed by `Current(stamp)`, so a
 * superseded or closed operation returns without touching the UI. Login writes the stored record
 * before the request, and `CheckAccess` rewrites it with the token once the server answers. Search
 * focus and back navigation share the same window state fields.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.System;

namespace Norrevel.Windows.Dev;

internal sealed partial class Shell
{
    /// <summary>
    /// Uses the logical parent when there is one and falls back to the visual parent; only a
    /// `Panel` owner is detached, so an element hosted by any other container is left where it is.
    /// </summary>
    private static void Detach(UIElement element)
    {
        if (((element as FrameworkElement)?.Parent ?? VisualTreeHelper.GetParent(element)) is Panel owner)
            owner.Children.Remove(element);
    }

    /// <summary>
    /// Every client carries the same identifying headers, and the bearer token is added only when
    /// one is passed in. `Login` creates a client without a token and sets the header after a
    /// successful response.
    /// </summary>
    private HttpClient Client(Uri endpoint, string? token = null)
    {
        // A request that runs past the 20-second timeout surfaces as an
        // `OperationCanceledException`, which `Login` reports with its timeout message.
        var client = new PooledClient
        {
            BaseAddress = endpoint,
            Timeout = TimeSpan.FromSeconds(20),
        };
        client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", AppUpdate.UserAgent);
        client.DefaultRequestHeaders.TryAddWithoutValidation("X-Norrevel-Client", "windows");
        client.DefaultRequestHeaders.TryAddWithoutValidation("X-Norrevel-Form", DeviceForm.Current);
        client.DefaultRequestHeaders.TryAddWithoutValidation("X-Device-Id", device);
        client.DefaultRequestHeaders.TryAddWithoutValidation("X-Client-Platform", "general");
        if (token is not null) client.DefaultRequestHeaders.Authorization = new("Bearer", token);
        return client;
    }

    /// <summary>
    /// True only while the window is open and no newer operation has incremented `epoch`. For
    /// example, if `Login` holds stamp 4 and a restore raises `epoch` to 5, `Current(4)` turns
    /// false and the login response is dropped.
    /// </summary>
    private bool Current(long stamp) => !closed && stamp == epoch;

    /// <summary>
    /// Searches, then polls every 50 ms for up to 200 rounds (about 10 seconds) while
    /// `activeSearchQuery` still equals the query. It gives up if the window closed, the tab
    /// changed or the text was edited in the meantime.
    /// </summary>
    private async Task SearchAndFocusResult()
    {
        var query = searchText.Text.Trim();
        await SearchAll();
        for (var wait = 0; wait < 200 && !closed && activeSearchQuery == query; wait++) await Task.Delay(50);
        if (closed || tab != "검색" || query != searchText.Text.Trim()) return;
        // Forces a layout pass so that item containers and person targets exist in the visual tree
        // before they are looked up.
        catalog.Root.UpdateLayout();
        Control? target = FirstVisible<PersonTarget>(catalog.Root);
        // Focus goes first to a visible person target, then to the first card container, and
        // finally falls back to the search button, so keyboard focus always lands somewhere.
        if (target is null && catalog.Cards is { Visibility: Visibility.Visible, Items.Count: > 0 })
            target = catalog.Cards.ContainerFromIndex(0) as Control;
        (target ?? searchButton).Focus(FocusState.Keyboard);
    }

    /// <summary>
    /// Depth-first pre-order walk in child order that skips collapsed elements together with their
    /// whole subtree, so a match inside a hidden section is never returned.
    /// </summary>
    private static T? FirstVisible<T>(DependencyObject node) where T : UIElement
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
        {
            var child = VisualTreeHelper.GetChild(node, i) as UIElement;
            if (child is not { Visibility: Visibility.Visible }) continue;
            if (child is T wanted) return wanted;
            if (FirstVisible<T>(child) is { } nested) return nested;
        }
        return null;
    }

    /// <summary>
    /// The layout is built once and cached in `loginLayout`. The shared `server`, `username`,
    /// `password` and `login` controls can have only one parent, so later calls re-add the cached
    /// grid instead of building a new one.
    /// </summary>
    private void ShowLogin()
    {
        if (approvedHeader is not null) approvedHeader.Visibility = Visibility.Collapsed;
        body.Children.Clear();
        body.ColumnDefinitions.Clear();
        if (loginLayout is not null) { body.Children.Add(loginLayout); return; }
        var root = new Grid();
        var panel = new StackPanel { Spacing = 16, Width = 320, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 0, 88) };
        var mark = BrandMark.Create();
        mark.HorizontalAlignment = HorizontalAlignment.Center;
        mark.Margin = new(0, 0, 0, 24);
        panel.Children.Add(mark);
        username.Header = null;
        username.PlaceholderText = "아이디";
        password.Header = null;
        password.PlaceholderText = "비밀번호";
        username.Height = password.Height = 40;
        panel.Children.Add(server);
        panel.Children.Add(username);
        panel.Children.Add(password);
        login.Background = Theme.Accent;
        login.Foreground = Theme.AccentInk;
        login.CornerRadius = new(20);
        login.Height = 42;
        login.Margin = new(0, 8, 0, 0);
        panel.Children.Add(login);
        reconnect.HorizontalAlignment = HorizontalAlignment.Stretch;
        panel.Children.Add(reconnect);
        message.HorizontalAlignment = HorizontalAlignment.Center;
        message.TextAlignment = TextAlignment.Center;
        message.Foreground = Theme.Sub;
        panel.Children.Add(message);
        root.Children.Add(panel);
        loginLayout = root;
        body.Children.Add(root);
    }

    private static string Device() => DevProfile.Device();

    internal static string DeviceLabel
    {
        get
        {
            // Trimmed to 64 characters. A machine name that pushes the label to 70 characters
            // keeps only the first 64.
            var label = $"NORREVEL Windows · {Environment.MachineName}";
            return label[..Math.Min(64, label.Length)];
        }
    }

    /// <summary>
    /// Normalizes the address so relative paths such as `auth/login` resolve under the root:
    /// surrounding spaces and trailing slashes are removed and exactly one slash is added. Anything
    /// with user info, a query, a fragment or a non-root path (a typed `/app` becomes `/app/`) is
    /// rejected. Plain http is accepted only for loopback hosts.
    /// </summary>
    private static Uri Endpoint(string raw)
    {
        var uri = new Uri(raw.Trim().TrimEnd('/') + "/", UriKind.Absolute);
        if (uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0 || uri.AbsolutePath != "/" ||
            (uri.Scheme != "https" && !(uri.Scheme == "http" && uri.IsLoopback)))
            throw new InvalidDataException();
        return uri;
    }

    private async Task Login()
    {
        if (busy || closed) return;
        busy = true;
        // Clears the saved home snapshot and the caches before any network work, so rows from a
        // previous account never show after this sign-in.
        await HomeSnapshot.Clear();
        ResetCaches();
        login.IsEnabled = false;
        message.Text = "연결하고 있습니다…";
        // Taking a new stamp and cancelling the old scope stops any earlier login, restore or
        // access check still in flight.
        var stamp = ++epoch;
        scope.Cancel();
        scope.Dispose();
        scope = new();
        var cancellation = scope.Token;
        api?.Dispose();
        api = null;
        HttpClient? attempt = null;
        try
        {
            if (username.Text.Trim().Length == 0 || password.Password.Length == 0) throw new InvalidDataException();
            device = Device();
            // The old stored record is removed, and a token-less record with server and username
            // is written before the request. After a failed sign-in, `RestoreLogin` can still
            // prefill the fields but stops at its empty-token check.
            SecureLoginStore.Forget(DevProfile.Root, device);
            attempt = Client(Endpoint(server.Text));
            remembered = new(1, attempt.BaseAddress!.AbsoluteUri, username.Text.Trim(), device, null);
            SecureLoginStore.Write(DevProfile.Root, device, remembered);
            using var body = new StringContent(JsonSerializer.Serialize(new { username = username.Text.Trim(), password = password.Password, app_name = "norrevel-windows-dev", device_name = DeviceLabel }), Encoding.UTF8, "application/json");
            using var response = await attempt.PostAsync("auth/login", body, cancellation);
            if (!Current(stamp)) return;
            if (response.StatusCode == HttpStatusCode.Unauthorized) { message.Text = "아이디와 비밀번호를 확인해 주세요."; return; }
            if (response.StatusCode == HttpStatusCode.UpgradeRequired) return;
            if (!response.IsSuccessStatusCode) { message.Text = "이 계정으로 연결할 수 없습니다. 서버와 계정 상태를 확인해 주세요."; return; }
            var json = await response.Content.ReadAsStringAsync(cancellation);
            using var document = JsonDocument.Parse(json);
            if (!Current(stamp)) return;
            if (document.RootElement.TryGetProperty("require_totp", out var totpRequired) && totpRequired.ValueKind == JsonValueKind.True)
            {
                message.Text = "추가 인증이 필요한 계정입니다. 이 개발판에는 인증 코드 입력이 아직 연결되지 않았습니다.";
                return;
            }
            var token = document.RootElement.GetProperty("token").GetString();
            if (string.IsNullOrWhiteSpace(token)) throw new InvalidDataException();
            attempt.DefaultRequestHeaders.Authorization = new("Bearer", token);
            // Ownership of the client moves to `api`. Nulling `attempt` keeps the `finally` block
            // from disposing the live session client.
            api = attempt;
            attempt = null;
            // The password is cleared only after a token was received; on every failure path it
            // stays in the box for a retry.
            password.Password = "";
            await CheckAccess(stamp, cancellation);
        }
        catch (OperationCanceledException) { if (Current(stamp)) message.Text = "연결 시간이 지났습니다. 다시 시도해 주세요."; }
        catch (Exception) { if (Current(stamp)) message.Text = "연결할 수 없습니다. 인터넷 연결과 아이디·비밀번호를 확인해 주세요."; }
        finally { attempt?.Dispose(); busy = false; if (!closed) login.IsEnabled = true; }
    }

    private async Task CheckAccess(long stamp, CancellationToken cancellation, bool restoreHome = false)
    {
        // The `auth/me` request is started before the saved startup home is awaited, so both run
        // at the same time during restore.
        var session = api ?? throw new InvalidOperationException();
        var auth = new AuthCheck { session = session, cancellation = cancellation, restoreHome = restoreHome, owner = this };
        var authentication = auth.RequestMe();
        if (restoreHome) heading.Text = "추천";
        var saved = restoreHome ? await ShowStartupHome(stamp, session) : null;
        using var response = await authentication;
        if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
        {
            var authBody = await response.Content.ReadAsStringAsync(cancellation);
            if (!Current(stamp)) return;
            // Only an authoritative server rejection removes the approved session and protected content.
            // Rejection or an unavailable answer from an intermediate intercepting stream does not confirm that the server rejected it, and proceeds to the
            // Connection button so completely protected credentials are not destroyed.
            if (!AuthRules.IsMeRejection(response.StatusCode, authBody))
            {
                // The token is kept in memory, so the reconnect button can retry it through
                // `RestoreLogin` without reading the store again.
                if (remembered is { Token: null })
                    remembered = remembered with { Token = session.DefaultRequestHeaders.Authorization?.Parameter };
                ShowReconnect();
                return;
            }
            // A confirmed rejection drops the caches and the stored login. The thrown exception
            // sends `RestoreLogin` back to the login form; in `Login` it is handled by the general
            // catch.
            ResetCaches();
            SecureLoginStore.Forget(DevProfile.Root, device);
            throw new UnauthorizedAccessException();
        }
        // Any other non-success status throws here and reaches the caller's catch blocks.
        response.EnsureSuccessStatusCode();
        var json = await response.Content.ReadAsStringAsync(cancellation);
        using var document = JsonDocument.Parse(json);
        if (!Current(stamp)) return;
        if (document.RootElement.TryGetProperty("norrevel_update_required", out var updateRequired) && updateRequired.ValueKind == JsonValueKind.True)
        {
            await ShowUpdateRequired(CatalogRules.String(document.RootElement, "min_version"));
            return;
        }
        // `GetProperty` throws when `norrevel_access` is absent, which the caller treats as a
        // connection failure.
        var access = document.RootElement.GetProperty("norrevel_access").GetString();
        isAdmin = document.RootElement.TryGetProperty("is_admin", out var admin) && admin.ValueKind == JsonValueKind.True;
        // Live access is reset before parsing, so a response without a `live_tv` object leaves the
        // Live TV tab disabled.
        liveAllowed = false;
        livePeer = null;
        if (document.RootElement.TryGetProperty("live_tv", out var live) && live.ValueKind == JsonValueKind.Object)
        {
            liveAllowed = live.TryGetProperty("enabled", out var enabled) && enabled.ValueKind == JsonValueKind.True;
            livePeer = CatalogRules.Number(live, "server_id");
        }
        remembered = new(1, session.BaseAddress!.AbsoluteUri,
            CatalogRules.String(document.RootElement, "username") ?? username.Text.Trim(), device,
            session.DefaultRequestHeaders.Authorization?.Parameter);
        // The record is rewritten with the server-reported username when present, and with the
        // token now in use.
        loginSaved = SecureLoginStore.Write(DevProfile.Root, device, remembered);
        reconnect.Visibility = Visibility.Collapsed;
        // Any access value other than "ok" keeps the library locked. "device_pending" selects the
        // device message, and every other value selects the account-approval message.
        if (access != "ok")
        {
            ResetCaches();
            // `saved` is non-null only when a startup home was shown, so the view switches back to
            // the login layout before the wait panel is considered.
            if (saved is not null) ShowLogin();
            message.Text = access == "device_pending" ? "기기 승인을 기다리고 있습니다." : "계정 승인을 기다리고 있습니다.";
            // The wait panel is the only `StackPanel` placed directly in `body`, so this check
            // avoids building a second one when a recheck lands here again.
            if (!body.Children.OfType<StackPanel>().Any())
            {
                var wait = new StackPanel { Spacing = 20, MaxWidth = 480, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                wait.Children.Add(Text("승인을 기다리고 있어요", 30));
                wait.Children.Add(Text(message.Text, 17));
                // The recheck runs under the busy flag, and a failure shows as a message instead of
                // escaping the click handler.
                var check = new Button { Content = "승인 확인" }; check.Click += auth.OnRecheck;
                wait.Children.Add(check);
                var logout = new Button { Content = "로그아웃" }; logout.Click += auth.OnLogout; wait.Children.Add(logout);
                body.Children.Clear();
                body.Children.Add(wait);
            }
            return;
        }
        if (saved is null) ShowConnected();
        var librariesStarted = Stopwatch.GetTimestamp();
        await LoadLibraries(stamp, cancellation);
        if (restoreHome) PerfTrace.Duration("시작 라이브러리 조회", librariesStarted);
        if (!Current(stamp)) return;
        tabs["홈"].IsEnabled = tabs["시리즈"].IsEnabled = tabs["영화"].IsEnabled = tabs["나"].IsEnabled = tabs["검색"].IsEnabled = true;
        UpdateLiveTab();
        CheckSpoiler(stamp);
        // A fresh sign-in goes straight to the home tab; only a restore with a saved startup home
        // continues to the snapshot path below.
        if (saved is null) { await Navigate("홈"); return; }
        UpdateMusicTab();
        var compareStarted = Stopwatch.GetTimestamp();
        var generation = contentGeneration;
        // Saved rows are reused only when the snapshot's account key matches this server and
        // username; otherwise an empty list is used.
        var savedHome = saved.Account == HomeSnapshot.Key(session.BaseAddress!, remembered.Username)
            ? SnapshotHomeRows(saved, session, generation, false)
            : [];
        homeMemory = savedHome.Count == 0 ? null : savedHome;
        homeGeneration = generation;
        if (catalog.HomeSurface.Visibility != Visibility.Visible) catalog.ShowHome();
        catalog.HomeSurface.SnapshotRows(savedHome, row => HomeCurrent(row));
        PerfTrace.Duration("저장본 라이브러리 확인 반영", compareStarted);
        // Completes the pending startup signal with whether rows exist. Nulling it afterwards
        // makes the `TrySetResult(false)` in `RestoreLogin`'s `finally` block skip.
        startupHomeAccess?.TrySetResult(savedHome.Count > 0);
        startupHomeAccess = null;
        await LoadApprovedHome(generation, false);
    }

    private void UpdateLiveTab()
    {
        // Without permission the tab is collapsed as well as disabled, so it is not shown at all.
        tabs["Live TV"].IsEnabled = liveAllowed;
        tabs["Live TV"].Visibility = liveAllowed ? Visibility.Visible : Visibility.Collapsed;
    }

    private async Task RestoreLogin()
    {
        if (busy || closed) return;
        // If the device id cannot be read, the method stops before touching the stored login, so
        // that login stays intact for a later start.
        try { device = Device(); }
        catch { message.Text = "기기 정보를 읽을 수 없습니다. 기존 정보를 보존했습니다."; return; }
        // The store is read again unless the reconnect prompt is showing with an in-memory token
        // for this same device, which is the token kept by `CheckAccess` when the server's
        // rejection was not confirmed.
        if (reconnect.Visibility != Visibility.Visible || remembered?.Token is null || remembered.DeviceId != device)
            remembered = SecureLoginStore.Read(DevProfile.Root, device);
        if (remembered is null) return;
        server.Text = remembered.Server; username.Text = remembered.Username;
        // A record without a token only prefills the server and username fields and leaves the
        // user on the login form.
        if (string.IsNullOrWhiteSpace(remembered.Token)) return;
        PerfTrace.Begin("앱 시작");
        busy = true;
        login.IsEnabled = false;
        reconnect.Visibility = Visibility.Collapsed;
        message.Text = "로그인 상태를 확인하고 있습니다…";
        var stamp = ++epoch;
        scope.Cancel();
        scope.Dispose();
        scope = new();
        api?.Dispose();
        api = Client(Endpoint(remembered.Server), remembered.Token);
        try
        {
            await CheckAccess(stamp, scope.Token, true);
        }
        catch (UnauthorizedAccessException)
        {
            if (!Current(stamp)) return;
            api?.Dispose();
            api = null;
            foreach (var tabButton in tabs.Values) tabButton.IsEnabled = false;
            ShowLogin();
            message.Text = "로그인이 만료되거나 해제됐습니다. 다시 로그인해 주세요.";
        }
        catch (Exception startError)
        {
            // The type name and an eight-digit hex `HResult` are traced, and then the stored login
            // is kept behind the reconnect prompt rather than erased.
            PerfTrace.Event($"시작 복원 실패 {startError.GetType().Name} {startError.HResult:X8}");
            if (Current(stamp)) ShowReconnect();
        }
        finally
        {
            startupHomeAccess?.TrySetResult(false);
            startupHomeAccess = null;
            busy = false;
            if (!closed) login.IsEnabled = true;
        }
    }

    private void ShowReconnect()
    {
        // The caches are cleared only while the startup home signal is still pending, that is,
        // during a restore that may already have shown saved rows.
        if (startupHomeAccess is not null) ResetCaches();
        api?.Dispose();
        api = null;
        foreach (var tabButton in tabs.Values) tabButton.IsEnabled = false;
        ShowLogin();
        message.Text = "지금 연결할 수 없습니다. 다시 연결을 누르면 보관된 로그인으로 확인합니다.";
        reconnect.Visibility = Visibility.Visible;
    }

    private void ShowConnected()
    {
        // Like `ShowLogin`, the grid is built once and cached. `sidebarColumn`, `sidebarPanel`,
        // `pageHeader` and `pageFrame` keep references to its parts for use by other code in the
        // class.
        if (approvedHeader is not null) approvedHeader.Visibility = Visibility.Visible;
        body.Children.Clear();
        body.ColumnDefinitions.Clear();
        if (connectedLayout is not null) { body.Children.Add(connectedLayout); return; }
        var grid = new Grid();
        sidebarColumn = new() { Width = new(248) };
        grid.ColumnDefinitions.Add(sidebarColumn);
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        var sidebar = new Grid { Margin = new(18, 26, 12, 18) };
        sidebar.RowDefinitions.Add(new() { Height = GridLength.Auto });
        sidebar.RowDefinitions.Add(new() { Height = GridLength.Auto });
        sidebar.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        homeButton.Visibility = Visibility.Collapsed;
        sidebar.BorderBrush = Theme.Line;
        sidebar.BorderThickness = new(0, 0, 1, 0);
        Grid.SetRow(libraries, 2);
        sidebar.Children.Add(libraries);
        grid.Children.Add(sidebar);
        sidebarPanel = sidebar;
        var main = new Grid { Margin = new(40, 28, 40, 24) };
        main.RowDefinitions.Add(new() { Height = GridLength.Auto });
        main.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        var header = new StackPanel { Spacing = 8, Margin = new(0, 0, 0, 24) };
        header.Children.Add(heading);
        header.Children.Add(subtitle);
        header.Children.Add(searchPanel);
        main.Children.Add(header);
        Grid.SetRow(catalog.Root, 1);
        main.Children.Add(catalog.Root);
        Grid.SetColumn(main, 1);
        grid.Children.Add(main);
        connectedLayout = grid;
        pageHeader = header;
        pageFrame = main;
        body.Children.Add(grid);
    }

    /// <summary>
    /// Back is handled in strict priority order: the VOD player first (close its settings, then
    /// leave full screen, then close), then a live session, then full-screen live, and only then
    /// the person, detail and collection views. Each step handles one press and returns.
    /// </summary>
    private async Task GoBackAsync()
    {
        var fullscreen = window!.AppWindow.Presenter.Kind == AppWindowPresenterKind.FullScreen;
        if (vodSession is not null) { if (vod.SettingsOpen) vod.CloseSettings(); else if (fullscreen) ToggleVodFull(); else await CloseVod(true); return; }
        // Leaving full screen takes priority over stopping. The stop path increments `liveChoice`
        // before awaiting `StopLive`.
        if (liveSession is not null) { if (fullscreen) ToggleLiveFull(); else { liveChoice++; await StopLive(true); } return; }
        if (liveOpen && fullscreen) { ToggleLiveFull(); return; }
        // When no overlay is open, the press falls through to the music navigation.
        if (PersonVisible) await ClosePerson();
        else if (detailOpen) await CloseDetails();
        else if (collectionOpen) await CloseCollection();
        else MusicBack();
    }

    private void ClearCards()
    {
        catalog.Clear();
    }
}
