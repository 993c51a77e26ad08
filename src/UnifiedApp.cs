/*
 * Builds the top bar as a three-column grid: the logo and wordmark on the left, a caller-supplied
 * panel of section tabs in the middle, and search, favourites and account buttons on the right.
 * Every button is made by one local helper, which registers it in the caller's dictionary under
 * its name and awaits the navigate delegate with that name on click. The account button holds an
 * avatar whose initial and update dot the caller sets later. PerfTrace is active only when an
 * environment variable names a log file. It times an action from Begin until the data is ready and
 * until the second rendered frame, and a watcher thread logs dispatcher stalls.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Win32;
using Windows.Foundation;

namespace Norrevel.Windows.Dev;

sealed class NavigationHeader : UserControl
{
    internal readonly StackPanel Brand;
    internal readonly StackPanel Tools;

    internal NavigationHeader(StackPanel navigation, Dictionary<string, Button> tabs, Func<string, Task> navigate)
    {
        // Buttons start disabled, so nothing navigates until other code enables them. Reusing a
        // name replaces the earlier entry in tabs.
        Button Tab(string name)
        {
            var button = new Button
            {
                UseSystemFocusVisuals = false,
                IsEnabled = false,
                MinWidth = 0,
                MinHeight = 0,
                Height = 34,
                FontSize = 15,
                FontWeight = FontWeights.Medium,
                Background = Theme.Clear,
                BorderThickness = new(0),
                CornerRadius = new(8),
                Template = Theme.PlainButtonTemplate
            };
            button.Click += async (_, _) => await navigate(name);
            tabs[name] = button;
            return button;
        }
        var root = new Grid
        {
            Padding = new(48, 0, 48, 0),
            MinHeight = 56,
            Background = Theme.Clear
        };
        // The middle star column takes all width left over by the two auto-sized columns, which
        // pushes the tools to the right edge.
        root.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        root.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        root.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        Brand = BrandMark.Create();
        Brand.Margin = new(0, 0, 24, 0);
        root.Children.Add(Brand);

        foreach (var name in new[] { "홈", "시리즈", "영화", "인강", "Live TV", "음악" })
        {
            var button = Tab(name);
            // Only the label changes. The dictionary key and the navigate argument stay the
            // original name.
            button.Content = name is "홈" ? "추천" : name is "Live TV" ? "라이브" : name;
            if (name == "홈") AutomationProperties.SetName(button, "추천");
            // These tabs are still registered in tabs and can be navigated to by name, but they
            // take no space in the bar.
            if (name is "Live TV" or "인강") button.Visibility = Visibility.Collapsed;
            // This replaces the PlainButtonTemplate that Tab assigned. Only the bottom border is
            // given a thickness.
            button.Template = Theme.NavigationButtonTemplate;
            button.Padding = new(1, 7, 1, 7);
            button.CornerRadius = new(8);
            button.BorderThickness = new(0, 0, 0, 2);
            navigation.Children.Add(button);
        }
        // The caller owns this panel. A WinUI element can have only one parent, so it must not
        // already sit in another tree.
        Grid.SetColumn(navigation, 1);
        root.Children.Add(navigation);
        Tools = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The tool buttons go through Tab too, so they register and navigate under "검색", "찜 목록"
        // and "나" exactly like section tabs.
        var search = Tab("검색");
        search.Content = new FontIcon { Glyph = "\uE721", FontFamily = new("Segoe Fluent Icons"), FontSize = 17 };
        search.Width = 34;
        search.Height = 34;
        search.Padding = new(0);
        search.CornerRadius = new(17);
        AutomationProperties.SetName(search, "통합 검색");
        var favorites = Tab("찜 목록");
        favorites.Content = Shell.FavoriteHeart(true, 17);
        // Favourites follows every change to search's enabled state, so enabling search is enough
        // to enable both. The handler fires only on a change.
        search.IsEnabledChanged += (_, _) => favorites.IsEnabled = search.IsEnabled;
        favorites.Width = 34;
        favorites.Padding = new(0);
        favorites.CornerRadius = new(17);
        AutomationProperties.SetName(favorites, "찜 목록");
        ToolTipService.SetToolTip(favorites, "찜 목록");
        var settings = Tab("나");
        settings.Content = new AccountAvatar();
        settings.FontSize = 12;
        settings.Width = 36;
        settings.Height = 36;
        settings.Padding = new(0);
        settings.Background = Theme.Accent;
        settings.Foreground = Theme.AccentInk;
        settings.CornerRadius = new(17);
        AutomationProperties.SetName(settings, "내 설정");
        Tools.Children.Add(search);
        Tools.Children.Add(favorites);
        Tools.Children.Add(settings);
        Grid.SetColumn(Tools, 2);
        root.Children.Add(Tools);
        Content = root;
    }

    /// <summary>
    /// Null, empty or whitespace input gives "나". Otherwise the first text element is taken, so a
    /// surrogate pair or a combining sequence stays whole, and it is upper-cased invariantly. For
    /// example, "  ana " becomes "A".
    /// </summary>
    internal static string Initial(string? user)
    {
        var value = user?.Trim() ?? "";
        return value.Length == 0 ? "나" : StringInfo.GetNextTextElement(value).ToUpperInvariant();
    }

    internal sealed class AccountAvatar : Grid
    {
        private readonly TextBlock initial;
        private readonly Ellipse updateDot;

        internal AccountAvatar()
        {
            initial = new()
            {
                Text = Initial(null),
                FontSize = 12,
                Foreground = Theme.AccentInk,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            updateDot = new()
            {
                Width = 9,
                Height = 9,
                Fill = Theme.Ink,
                Stroke = Theme.Bg,
                StrokeThickness = 1,
                Margin = new(0, 1, 1, 0),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Visibility = Visibility.Collapsed
            };
            Width = Height = 36;
            // Hit testing is off, so clicks reach the enclosing button instead of stopping at the
            // avatar.
            IsHitTestVisible = false;
            Children.Add(initial);
            Children.Add(updateDot);
        }

        internal void SetInitial(string? user) => initial.Text = Initial(user);
        internal void SetUpdateAvailable(bool available) => updateDot.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
    }
}

static class PerfTrace
{
    /// <summary>
    /// Read once at type initialisation. When it is unset, every method returns without doing
    /// anything.
    /// </summary>
    static readonly string? path = Environment.GetEnvironmentVariable("NORREVEL_PERF_TRACE");
    static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
    static string last = "-";
    static string? action;
    static long started;
    static bool waiting;
    /// <summary>
    /// A failing write is dropped instead of throwing into the UI code that called the trace.
    /// </summary>
    static void Write(string text) { try { File.AppendAllText(path!, text + "\n"); } catch { } }
    /// <summary>
    /// Begin replaces any pending action. last keeps the name for stall lines even after the action
    /// is finished.
    /// </summary>
    internal static void Begin(string name) { if (path is null) return; action = name; last = name; started = clock.ElapsedMilliseconds; }
    /// <summary>
    /// Steps are logged only while an action is pending, and show the milliseconds since Begin.
    /// </summary>
    internal static void Step(string what) { if (path is null || action is null) return; Write($"{DateTime.Now:HH:mm:ss.fff}\t  · {what} +{clock.ElapsedMilliseconds - started}ms"); }
    internal static void Event(string what) { if (path is not null) Write($"{DateTime.Now:HH:mm:ss.fff}\t  · {what}"); }
    /// <summary>
    /// timestamp must come from Stopwatch.GetTimestamp, because GetElapsedTime measures from that
    /// raw tick value.
    /// </summary>
    internal static void Duration(string what, long timestamp) { if (path is not null) Write($"{DateTime.Now:HH:mm:ss.fff}\t  · {what} {System.Diagnostics.Stopwatch.GetElapsedTime(timestamp).TotalMilliseconds:F0}ms"); }
    /// <summary>
    /// HomeShown clears the action at once and ignores waiting, so it always schedules its own
    /// line. For example, Begin at 1000 ms and a call at 1120 ms give "data 120ms", and a second
    /// frame at 1170 ms gives "frame 170ms".
    /// </summary>
    internal static void HomeShown(string what)
    {
        if (path is null || action is null) return;
        var name = action;
        var start = started;
        var ready = clock.ElapsedMilliseconds - start;
        action = null;
        var frames = 0;
        Microsoft.UI.Xaml.Media.CompositionTarget.Rendering += OnRendering;

        void OnRendering(object? sender, object e)
        {
            // Nothing is logged on the first Rendering callback. On the second the handler
            // detaches itself, so each call writes exactly one line.
            if (++frames < 2) return;
            Microsoft.UI.Xaml.Media.CompositionTarget.Rendering -= OnRendering;
            Write($"{DateTime.Now:HH:mm:ss.fff}\t{name}\t{what}\tdata {ready}ms\tframe {clock.ElapsedMilliseconds - start}ms");
        }
    }
    internal static void Shown(string what)
    {
        // waiting allows only one pending frame handler at a time. Unlike HomeShown, the action
        // stays set until the frame arrives.
        if (path is null || action is null || waiting) return;
        var name = action;
        var ready = clock.ElapsedMilliseconds - started;
        waiting = true;
        var frames = 0;
        Microsoft.UI.Xaml.Media.CompositionTarget.Rendering += OnRendering;

        void OnRendering(object? sender, object e)
        {
            if (++frames < 2) return;
            Microsoft.UI.Xaml.Media.CompositionTarget.Rendering -= OnRendering;
            waiting = false;
            // The comparison is by reference. If Begin stored a different string in the meantime,
            // the measurement is dropped and the newer action is left pending.
            if (!ReferenceEquals(name, action)) return;
            action = null;
            Write($"{DateTime.Now:HH:mm:ss.fff}\t{name}\t{what}\tdata {ready}ms\tframe {clock.ElapsedMilliseconds - started}ms");
        }
    }
    /// <summary>
    /// Every 50 ms the thread posts a no-op at High priority and blocks until the UI thread runs
    /// it. A wait over 150 ms is logged with the last action name, so a post at 2000 ms that runs
    /// at 2230 ms logs "UI stall 230ms". The loop ends once TryEnqueue returns false, and the
    /// thread is marked as background so it never keeps the process alive.
    /// </summary>
    internal static void Watch(DispatcherQueue queue)
    {
        if (path is null) return;
        new Thread(() =>
        {
            while (true)
            {
                Thread.Sleep(50);
                var before = clock.ElapsedMilliseconds;
                using var done = new ManualResetEventSlim();
                if (!queue.TryEnqueue(DispatcherQueuePriority.High, () => done.Set())) break;
                done.Wait();
                var delay = clock.ElapsedMilliseconds - before;
                if (delay > 150) Write($"{DateTime.Now:HH:mm:ss.fff}\t  UI stall {delay}ms (after {last})");
            }
        }) { IsBackground = true }.Start();
    }
}
