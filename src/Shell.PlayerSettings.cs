/*
 * Shell methods called from the other partial files: the player settings pages behind the
 * tabs of PlayerSettings (each page is one section of the PlayerSettingsPage settings builder), the "나" page
 * refresh after a PIN change, and the other small joins listed below.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Norrevel.Windows.Dev;

/// <summary>
/// The kinds of media track a settings page can be about.
/// </summary>
internal static class MediaTrack
{
    internal enum Kind { Subtitle, Audio }
}

internal sealed partial class Shell
{
    UIElement PlaybackChoices() => SettingsSection(0);

    UIElement TrackChoices(MediaTrack.Kind kind) => SettingsSection(kind == MediaTrack.Kind.Subtitle ? 1 : 2);

    UIElement MusicChoices() => SettingsSection(3);

    /// <summary>
    /// Builds one section of the player settings (0 playback, 1 subtitles, 2 audio, 3 output
    /// device) into a fresh panel; every control in it saves through SavePlayerPreference.
    /// </summary>
    UIElement SettingsSection(int index)
    {
        var page = new PlayerSettingsPage { owner = this, body = new StackPanel { Spacing = 8 }, buttons = [] };
        page.ShowSettingsSection(index);
        return page.body;
    }

    /// <summary>
    /// After a PIN was created, changed or removed: restyles the hidden-section entry and rebuilds
    /// the "나" page, so its buttons match whether a PIN is now set.
    /// </summary>
    void RefreshSpoiler()
    {
        RefreshSpoilerEntry();
        if (tab == "나") _ = Navigate("나");
    }
}

internal sealed partial class Shell
{
    /// <summary>
    /// The header of the signed-in window: the NavigationHeader (brand, section tabs and tools,
    /// registered in tabs and navigating through Navigate) on a host grid inside a border that
    /// draws the bottom line outside overlay mode. It stays collapsed until ShowConnected.
    /// </summary>
    Border BuildApprovedHeader()
    {
        var header = new NavigationHeader(navigation, tabs, Navigate);
        headerBrand = header.Brand;
        var host = new Grid { Background = Theme.Bg };
        host.Children.Add(header);
        approvedHeader = new Border
        {
            Child = host,
            BorderBrush = Theme.Line,
            BorderThickness = new(0, 0, 0, 1),
            Visibility = Visibility.Collapsed
        };
        return approvedHeader;
    }

    /// <summary>
    /// Underlines the chosen tab of the header and clears the underline of every other one.
    /// </summary>
    void SelectTopTab(string name)
    {
        foreach (var (key, button) in tabs)
            button.BorderBrush = key == name ? Theme.Accent : Theme.Clear;
    }

    /// <summary>
    /// What the header measures as laid out: the number of tools, the gap right of them, the
    /// brand mark's size, the header height and whether the 홈 tab is underlined.
    /// </summary>
    object HeaderStyleEvidence
    {
        get
        {
            var header = (approvedHeader?.Child as Grid)?.Children.OfType<NavigationHeader>().FirstOrDefault();
            double rightInset = 0;
            if (header is not null && header.Tools.ActualWidth > 0)
            {
                var tools = header.Tools.TransformToVisual(header).TransformPoint(new(header.Tools.ActualWidth, 0));
                rightInset = header.ActualWidth - tools.X;
            }
            var home = tabs.GetValueOrDefault("홈");
            return new
            {
                tools = header?.Tools.Children.Count ?? 0,
                right_inset = rightInset,
                brand_mark = headerBrand?.Children.OfType<Viewbox>().FirstOrDefault()?.ActualWidth ?? 0,
                height = approvedHeader?.ActualHeight ?? 0,
                home_underline = home is { BorderThickness.Bottom: > 0 } && ReferenceEquals(home.BorderBrush, Theme.Accent)
            };
        }
    }

    /// <summary>
    /// Builds the music surfaces that live as long as the window: the full player and the compact
    /// bar, whose buttons act on the current session, then the wide layout, the artist links and
    /// the resume, history and network records.
    /// </summary>
    void InitializeMusic()
    {
        var controls = new MusicControls(
            () => WithMusic(x => x.Toggle()),
            () => WithMusic(x => x.Previous()),
            () => WithMusic(x => x.Next()),
            seconds => WithMusic(x => x.Seek(seconds)),
            on => WithMusic(x => x.SetShuffle(on)),
            () => WithMusic(x => x.CycleRepeat()),
            index => WithMusic(x => x.Select(index)));
        // Music covers fetch their art through the shell's poster cache.
        MusicCover.Fetch = (client, view, thumb, pixels, ct) => posters.Get(client, client.BaseAddress!, view, thumb, ct, pixels);
        var extras = MusicExtras();
        // The player covers the page row; it joins the root before the body, so it is raised
        // above it.
        musicPlayer = new MusicNowPlaying(controls, extras, CloseMusicPlayer);
        Grid.SetRow(musicPlayer, 1);
        Canvas.SetZIndex(musicPlayer, 1);
        root.Children.Add(musicPlayer);
        musicBar = new MusicMiniPlayer(controls.Toggle, controls.Next, controls.Seek, OpenMusicPlayer);
        Grid.SetRow(musicBar, 2);
        root.Children.Add(musicBar);
        InitializeMusicWide(controls, extras);
        InitializeMusicGo();
        InitializeMusicRecord();
    }

    /// <summary>
    /// Runs the action on the current music session; without one there is nothing to control.
    /// </summary>
    Task WithMusic(Func<MusicSession, Task> action) => music is { } session ? action(session) : Task.CompletedTask;

    /// <summary>
    /// Like UpdateLiveTab: the 음악 tab is offered only while a music library is registered.
    /// </summary>
    void UpdateMusicTab()
    {
        var available = api is not null && registry.Any(MusicRepository.IsMusicView);
        tabs["음악"].IsEnabled = available;
        tabs["음악"].Visibility = available ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Any tab but 음악 puts the catalog back in place of the music page; playback goes on and the
    /// bar follows.
    /// </summary>
    void LeaveMusic(string tab)
    {
        if (tab == "음악") return;
        musicFrame.Visibility = Visibility.Collapsed;
        catalog.Root.Visibility = Visibility.Visible;
        MusicSpin();
        ShowMusicPanel();
        UpdateMusicBar();
    }
}

internal sealed partial class Shell
{
    /// <summary>
    /// Removes one public favourite from the main server; true when the server took the change.
    /// </summary>
    async Task<bool> DeleteVaultFavorite(HttpClient main, VaultFavorite target, CancellationToken cancellation)
    {
        using var response = await ChangeVideoFavorite(main, target, false, true, cancellation);
        return response.IsSuccessStatusCode;
    }

    /// <summary>
    /// Saves public favourites on the main server one by one; true when every one was taken.
    /// </summary>
    async Task<bool> SaveVaultFavorite(HttpClient main, VaultFavorite[] targets, CancellationToken cancellation)
    {
        foreach (var target in targets)
        {
            using var response = await ChangeVideoFavorite(main, target, false, false, cancellation);
            if (!response.IsSuccessStatusCode) return false;
        }
        return true;
    }
}

internal sealed partial class Shell
{
    /// <summary>
    /// The check-report form of Check: the condition, its name, then the list it is added to.
    /// </summary>
    static void Check(bool ok, string name, List<string> checks) => Check(checks, ok, name);

    /// <summary>
    /// A generated PNG for the style and detail checks: a portrait image shades from top to
    /// bottom, a landscape one from left to right, so posters and stills tell apart in captures.
    /// </summary>
    static async Task<byte[]> StyleImage(int width, int height, bool portrait = true)
    {
        var pixels = new byte[width * height * 4];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                var shade = (byte)(portrait ? 40 + 160 * y / Math.Max(1, height - 1) : 40 + 160 * x / Math.Max(1, width - 1));
                var at = (y * width + x) * 4;
                pixels[at] = (byte)(shade / 2);
                pixels[at + 1] = (byte)(shade * 2 / 3);
                pixels[at + 2] = shade;
                pixels[at + 3] = 255;
            }
        using var stream = new global::Windows.Storage.Streams.InMemoryRandomAccessStream();
        var encoder = await global::Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(global::Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId, stream);
        encoder.SetPixelData(global::Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, global::Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied, (uint)width, (uint)height, 96, 96, pixels);
        await encoder.FlushAsync();
        var bytes = new byte[stream.Size];
        using var reader = new global::Windows.Storage.Streams.DataReader(stream.GetInputStreamAt(0));
        await reader.LoadAsync((uint)stream.Size);
        reader.ReadBytes(bytes);
        return bytes;
    }

    /// <summary>
    /// Writes the window as rendered to path, replacing an earlier capture of the same check.
    /// </summary>
    async Task SaveDetailCapture(string path)
    {
        await SaveRootPng(path);
    }
}

internal sealed partial class Shell
{
    /// <summary>
    /// Runs a capture with the window shown, hiding it again afterwards when it was hidden, since
    /// a hidden window renders nothing.
    /// </summary>
    async Task CaptureWhilePresented(Func<Task> work)
    {
        var hidden = !window.AppWindow.IsVisible;
        if (hidden) window.AppWindow.Show();
        try
        {
            await Task.Delay(150);
            root.UpdateLayout();
            await work();
        }
        finally { if (hidden) window.AppWindow.Hide(); }
    }

    /// <summary>
    /// Opens the player's subtitle menu and saves the window beside the subtitle report as
    /// "&lt;report&gt;.&lt;name&gt;.png".
    /// </summary>
    async Task CaptureSubtitleMenu(string name)
    {
        vod.Wake();
        vod.Subs.IsDropDownOpen = true;
        await Task.Delay(200);
        try { await SaveDetailCapture(Program.SubtitleCheck + "." + name + ".png"); }
        finally { vod.Subs.IsDropDownOpen = false; }
    }
}
