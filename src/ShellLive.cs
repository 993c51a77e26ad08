/*
 * Runs Live TV in the window: the live page with its channel list and guide, one playback session
 * at a time, full screen, and the frame facts the live checks read. The 라이브 tab
 * (Navigate → LoadLive) and --open-live reach LoadLivePage, which shows the live layer over the
 * body and fills the page with the channels and the guide. A channel button runs
 * StartLiveChannel: one LiveSession per channel, on its own client (the live peer's when auth/me
 * names one); the previous session ends first. StopLive ends the session and keeps the page;
 * DismissLive leaves the page. liveChoice is the selection stamp: every stop, navigation and exit
 * bumps it, so a start that was overtaken drops its result.
 */
using System.Text.Json;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Graphics.Imaging;
using Windows.Storage;

namespace Norrevel.Windows.Dev;

sealed partial class Shell
{
    LiveCanvas live;
    Grid liveLayer;
    LiveSession? liveSession;
    bool liveOpen, liveAllowed, LiveTestSilent;
    long? livePeer, liveStarting;
    LiveChannel[] liveChannels;
    string? liveGroup, lastLiveFailure;
    int liveChoice;
    Microsoft.UI.Dispatching.DispatcherQueueTimer guideClock;
    LiveFixture? redesignLiveFixture;
    SportEvent[] sportsEvents;
    Dictionary<string, string> sportBookings;
    HashSet<string> sportNotified;
    DateTime sportsLoadedAt;

    /// <summary>
    /// The live layer sits in the body row under the header; the immersive switch moves it over
    /// both rows. LiveHandlers holds the page's handlers; its pointer-pause chain starts completed.
    /// </summary>
    void InitializeLive()
    {
        liveLayer.Children.Add(live);
        Grid.SetRow(liveLayer, 1);
        root.Children.Add(liveLayer);
        var handlers = new LiveHandlers { owner = this, pointerPause = Task.CompletedTask };
        live.Stop.Click += handlers.OnStop;
        live.Pause.Click += handlers.OnPause;
        live.Reconnect.Click += handlers.OnReconnect;
        live.Full.Click += handlers.OnFullScreen;
        live.Volume.ValueChanged += handlers.OnVolume;
        live.Audio.SelectionChanged += handlers.OnAudioChanged;
        live.Subs.SelectionChanged += handlers.OnSubsChanged;
        live.Video.SizeChanged += handlers.OnSizeChanged;
        live.PointerPause = handlers.OnPointerPause;
        live.FullRequested = ToggleLiveFull;
        live.GroupSelected = handlers.SelectGroup;
        live.Play = StartLiveChannel;
        live.Group = liveGroup;
        guideClock.Interval = TimeSpan.FromSeconds(30);
        guideClock.Tick += handlers.OnGuideTick;
    }

    /// <summary>
    /// The live API is the main server's, unless auth/me named a live peer: then a browse token
    /// for that peer opens a client on the peer's origin. The caller owns the returned client.
    /// </summary>
    async Task<HttpClient> LiveClient(CancellationToken cancellation)
    {
        var token = api!.DefaultRequestHeaders.Authorization?.Parameter;
        if (livePeer is not { } peer) return Client(api.BaseAddress!, token);
        using var issued = await api.PostAsync("federation/servers/" + peer + "/browse-token", null, cancellation);
        issued.EnsureSuccessStatusCode();
        using var json = JsonDocument.Parse(await issued.Content.ReadAsStringAsync(cancellation));
        var browse = CatalogRules.String(json.RootElement, "token");
        var origin = CatalogRules.String(json.RootElement, "base_url");
        if (string.IsNullOrWhiteSpace(browse) || string.IsNullOrWhiteSpace(origin)) throw new InvalidDataException();
        return Client(new Uri(VodSource.SafeUri(api.BaseAddress!, origin).GetLeftPart(UriPartial.Authority) + "/"), browse);
    }

    /// <summary>
    /// Shows the live page and fills it from schedule/channels and schedule/guide. A guide that
    /// fails to load leaves each channel with its own programmes. Results are dropped when the
    /// content generation moved on or the page was left meanwhile.
    /// </summary>
    async Task LoadLivePage(long content)
    {
        if (api is null) return;
        liveOpen = true;
        body.Visibility = Visibility.Collapsed;
        liveLayer.Visibility = Visibility.Visible;
        live.SetPlaying(false);
        live.Status.Text = "채널 목록을 불러오고 있습니다…";
        var cancellation = contentScope.Token;
        try
        {
            var client = await LiveClient(cancellation);
            contentClients.Add(client);
            using var listing = await client.GetAsync("schedule/channels", cancellation);
            listing.EnsureSuccessStatusCode();
            using var document = JsonDocument.Parse(await listing.Content.ReadAsStringAsync(cancellation));
            var channels = LiveWire.Channels(document.RootElement);
            LiveProgram[] guide;
            try
            {
                using var response = await client.GetAsync("schedule/guide", cancellation);
                response.EnsureSuccessStatusCode();
                using var programs = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellation));
                guide = LiveWire.Programs(programs.RootElement);
            }
            catch (Exception e) when (e is not OperationCanceledException) { guide = []; }
            if (content != contentGeneration || !liveOpen) return;
            liveChannels = channels;
            live.Card = new LiveChannelCards { content = content, client = client }.ToCard;
            live.Group = liveGroup;
            live.Set(channels, guide, LiveWire.Zone(document.RootElement));
            live.Status.Text = channels.Length == 0 ? "볼 수 있는 채널이 없습니다." : "채널을 고르면 방송이 시작됩니다.";
            guideClock.Start();
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            if (content != contentGeneration || !liveOpen) return;
            lastLiveFailure = "live-catalogue:" + e.GetType().Name;
            live.Status.Text = "채널 목록을 불러오지 못했습니다. 잠시 후 다시 시도해 주세요.";
        }
    }

    /// <summary>
    /// A press on the channel that is still starting only tells the user it is connecting; a press
    /// on the channel already running reopens it at the live edge with a fresh ticket. Any other
    /// channel ends the current session and starts a new one. A failure to reach the live source
    /// leaves the page as it was, with no session and no ticket asked for.
    /// </summary>
    async Task StartLiveChannel(LiveChannel channel)
    {
        if (!liveOpen || api is null) return;
        if (liveStarting == channel.Id)
        {
            live.Status.Text = "방송에 연결하고 있습니다. 잠시만 기다려 주세요.";
            return;
        }
        if (liveSession is { } running && running.ChannelId == channel.Id)
        {
            await running.SafeReconnect(true);
            return;
        }
        var choice = ++liveChoice;
        liveStarting = channel.Id;
        try
        {
            await StopLive(false);
            if (choice != liveChoice) return;
            HttpClient client;
            try { client = await LiveClient(scope.Token); }
            catch (Exception e)
            {
                if (choice != liveChoice) return;
                lastLiveFailure = "live-source-auth:" + e.GetType().Name;
                live.Status.Text = "라이브 서버에 연결하지 못했습니다. 잠시 후 다시 눌러 주세요.";
                return;
            }
            if (choice != liveChoice || !liveOpen) { client.Dispose(); return; }
            var session = new LiveSession(client, live, device, channel.Id, () => liveAllowed && !closed, LiveTestSilent);
            session.StopRequested = reason => { if (liveSession == session) _ = StopLive(true, reason); };
            liveSession = session;
            live.Wake();
            try { await session.Start(); }
            catch (Exception e)
            {
                if (liveSession != session) return;
                lastLiveFailure = session.Stage + ":" + e.GetType().Name;
                await StopLive(false);
                live.Status.Text = "방송을 시작하지 못했습니다. 잠시 후 다시 눌러 주세요.";
            }
        }
        finally
        {
            if (liveStarting == channel.Id) liveStarting = null;
        }
    }

    /// <summary>
    /// Ends the session (which sends its stop presence) and keeps the page open. With sendStop the
    /// page also shows why playback stopped and leaves full screen; without it (switching,
    /// navigation, exit, checks) the session ends quietly. Any reason but "stopped" is kept in
    /// lastLiveFailure.
    /// </summary>
    async Task StopLive(bool sendStop = true, string reason = "stopped")
    {
        var active = liveSession;
        if (active is null) return;
        if (reason != "stopped") lastLiveFailure = reason;
        // liveSession stays set until End has returned, and is cleared only if it still holds this
        // session.
        try { await active.End(); } catch { }
        if (liveSession != active) return;
        liveSession = null;
        if (!sendStop) return;
        live.SetPlaying(false);
        live.Pause.Content = "Ⅱ";
        live.livePaused = false;
        live.Status.Text = reason switch
        {
            "stopped" => "방송을 멈췄습니다. 채널을 고르면 다시 시작합니다.",
            "force-stop" => "서버가 이 방송을 중지했습니다.",
            "live-access" => "라이브 TV를 볼 수 있는 권한이 없습니다.",
            _ => "방송 연결이 끊겼습니다. 채널을 다시 눌러 주세요.",
        };
        if (liveOpen && !closed && window.AppWindow.Presenter.Kind == AppWindowPresenterKind.FullScreen) ToggleLiveFull();
    }

    /// <summary>
    /// Leaves the live page: playback stops without waiting, and a page that was open gives the
    /// header, the body row and the windowed presenter back.
    /// </summary>
    void DismissLive()
    {
        var wasOpen = liveOpen;
        liveOpen = false;
        liveChoice++;
        guideClock.Stop();
        if (liveSession is not null) _ = StopLive(false);
        liveLayer.Visibility = Visibility.Collapsed;
        if (!wasOpen) return;
        if (!closed && window.AppWindow.Presenter.Kind == AppWindowPresenterKind.FullScreen) window.AppWindow.SetPresenter(AppWindowPresenterKind.Default);
        SetLiveImmersive(false);
        body.Visibility = Visibility.Visible;
    }

    void ToggleLiveFull()
    {
        if (!liveOpen) return;
        var full = window.AppWindow.Presenter.Kind == AppWindowPresenterKind.FullScreen;
        window.AppWindow.SetPresenter(full ? AppWindowPresenterKind.Default : AppWindowPresenterKind.FullScreen);
        SetLiveImmersive(!full);
        ToolTipService.SetToolTip(live.Full, full ? "전체 화면" : "전체 화면 종료");
    }

    /// <summary>
    /// Immersive hides the header and the guide and spreads the live layer over both rows; leaving
    /// it puts the layer back in the body row.
    /// </summary>
    void SetLiveImmersive(bool value)
    {
        if (windowChrome is not null) windowChrome.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
        Grid.SetRow(liveLayer, value ? 0 : 1);
        Grid.SetRowSpan(liveLayer, value ? 2 : 1);
        live.Immersive(value);
    }

    /// <summary>
    /// Size and brightness of a screenshot the engine wrote: mean luma (0-255) and the share of
    /// pixels brighter than near-black, so an all-black frame is told apart from a picture.
    /// </summary>
    async Task<object> LiveFrameFacts(string png)
    {
        if (!File.Exists(png)) return new { exists = false };
        var file = await StorageFile.GetFileFromPathAsync(png);
        using var stream = await file.OpenReadAsync();
        var decoder = await BitmapDecoder.CreateAsync(stream);
        var pixels = (await decoder.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore, new BitmapTransform(),
            ExifOrientationMode.IgnoreExifOrientation, ColorManagementMode.DoNotColorManage)).DetachPixelData();
        double sum = 0;
        long lit = 0;
        for (var i = 0; i + 2 < pixels.Length; i += 4)
        {
            var luma = 0.114 * pixels[i] + 0.587 * pixels[i + 1] + 0.299 * pixels[i + 2];
            sum += luma;
            if (luma > 16) lit++;
        }
        var count = Math.Max(1, pixels.Length / 4);
        return new { exists = true, width = decoder.PixelWidth, height = decoder.PixelHeight, bytes = new FileInfo(png).Length, mean_luma = sum / count, lit_ratio = (double)lit / count };
    }
}
