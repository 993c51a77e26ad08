/*
 * Builds and drives a video playback screen in code: a black surface holding the video panel, a
 * loading indicator, a fading overlay with header and control dock, skip and next-episode cards,
 * an on-screen readout and a settings panel. The host pushes state in through Update, SetMarkers,
 * SetEpisodes, Tracks and ShowNext, and gets user intent back through the Seek, EpisodeClick,
 * NextRequested, VersionSelected, FullRequested, PauseRequested and WheelVolume callbacks. Shared
 * fields such as dragging, updating, paused and input tie the parts together. The slider is not
 * overwritten mid-drag, programmatic moves raise no readout, and a 200 ms timer hides the overlay
 * after three idle seconds of playback.
 */
using System.Linq;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;

namespace Norrevel.Windows.Dev;

/// <summary>The playback surface with its overlay controls, settings panel and episode rail.</summary>
internal sealed class VodCanvas : UserControl
{
    internal readonly Button Pin = VodCanvas.Icon("📌 항상 위", 40d);
    internal readonly Button Mini = VodCanvas.Icon("⧉ 미니", 40d);
    private readonly Button episodesPill = VodCanvas.Icon("회차 목록", 44d);
    /// <summary>
    /// Delays a single tap by 200 ms so that a double tap, which stops this timer, can claim the
    /// click for full screen instead of pause.
    /// </summary>
    private readonly DispatcherTimer clickTimer =
        new() { Interval = TimeSpan.FromMilliseconds(200d) };
    /// <summary>
    /// Assigned once by InitEpisodeRail from the constructor; the null! only holds until then.
    /// </summary>
    private FrameworkElement episodeRail = null!;
    private Border dockBox = null!;
    /// <summary>
    /// Whether the user has opened the rail with the pill; the rail is shown only when this and the
    /// pill's visibility rule both hold.
    /// </summary>
    private bool railOpen;
    /// <summary>
    /// Set from the mini flag in ShowWindowModes; while true the episode pill and rail stay hidden.
    /// </summary>
    private bool compact;
    /// <summary>
    /// Receives +5 or -5 per wheel event; applying it to the volume is left to the host.
    /// </summary>
    internal Action<double>? WheelVolume;

    internal readonly SwapChainPanel Video = new();
    internal readonly Button Back = VodCanvas.Icon("‹", 44d);
    internal readonly Button Pause = VodCanvas.Icon("Ⅱ", 52d);
    internal readonly Button Full = VodCanvas.Icon("⛶", 44d);
    internal readonly Button Settings = VodCanvas.Icon("⚙", 44d);
    internal readonly Button Next = VodCanvas.Icon("다음 회 ▶", 44d);
    /// <summary>
    /// Shares its glyph with Forward; the constructor mirrors this icon horizontally with a ScaleX
    /// of -1 around its centre so it points the other way.
    /// </summary>
    internal readonly Button Rewind = VodCanvas.Glyph("\uE72C", "10초 뒤로", 44d);
    internal readonly Button Forward = VodCanvas.Glyph("\uE72C", "10초 앞으로", 44d);
    internal readonly Button Mute = VodCanvas.Glyph("\uE767", "음소거", 40d);
    /// <summary>
    /// Range is reset on every Update to the media length in seconds, with a floor of 1, so the
    /// value is a playback position in seconds.
    /// </summary>
    internal readonly Slider Position = new() { Minimum = 0, Maximum = 1, StepFrequency = 1, HorizontalAlignment = HorizontalAlignment.Stretch };
    internal readonly Slider Volume = new() { Width = 90, Minimum = 0, Maximum = 100, Value = 100, StepFrequency = 5 };
    internal readonly ComboBox Audio = new();
    internal readonly ComboBox Subs = new();
    internal readonly ComboBox Speed = new();
    internal readonly TextBlock Status = VodCanvas.Label("재생을 준비하고 있습니다…", 13d);
    internal readonly TextBlock SubtitleNotice = VodCanvas.Label("", 12d);
    internal readonly ComboBox SubtitleSize =
        new() { ItemsSource = new[] { "작게", "보통", "크게", "아주 크게" }, SelectedIndex = 1 };
    internal readonly ComboBox SubtitleHeight =
        new() { ItemsSource = new[] { "맨 아래", "조금 위", "위", "더 위" }, SelectedIndex = 0 };
    internal readonly Button SyncMinus = VodCanvas.Icon("− 0.5초", 36d);
    internal readonly Button SyncPlus = VodCanvas.Icon("+ 0.5초", 36d);
    internal readonly Button SyncReset = VodCanvas.Icon("초기화", 36d);
    internal readonly TextBlock SyncValue = VodCanvas.Label("0.0초", 14d);

    /// <summary>
    /// Where the subtitle sits, in percent of the canvas height (bottom = 100): just above
    /// the dock's top edge, with a 16px gap.
    /// </summary>
    internal int SubtitlePosition =>
        (int)Math.Clamp(
            100d - ((this.dockBox?.ActualHeight ?? 0d) + this.controls.Padding.Bottom + 16d)
            / Math.Max(1d, this.ActualHeight) * 100d, 60d, 100d);

    /// <summary>
    /// Four percent heights, the same count as the SubtitleHeight choices; SubtitleHeightIndex maps
    /// a position onto one of them.
    /// </summary>
    internal static readonly int[] SubtitleHeights = { 100, 95, 90, 85 };

    private readonly TextBlock title = VodCanvas.Label("", 13d);
    private readonly TextBlock episode = VodCanvas.Label("", 22d);
    private readonly TextBlock time = VodCanvas.Label("0:00 / 0:00", 13d);
    private readonly TextBlock osd = VodCanvas.Label("", 28d);
    private readonly TextBlock nextLabel = VodCanvas.Label("", 15d);
    private readonly Grid overlay = new();
    private readonly Grid timeline = new();
    private readonly PlaybackSurface surface = new();
    private readonly StackPanel controls = new() { Spacing = 14, Padding = new Thickness(40, 0, 40, 40) };
    private readonly StackPanel settingsContent = new() { Spacing = 24, Padding = new Thickness(24) };
    private readonly StackPanel episodeItems = new() { Orientation = Orientation.Horizontal, Spacing = 16 };
    private readonly Border settingsPanel = new()
    {
        Width = 400,
        Margin = new Thickness(0, 48, 0, 0),
        HorizontalAlignment = HorizontalAlignment.Right,
        Background = Theme.Surface,
        Visibility = Visibility.Collapsed,
    };
    private readonly Border nextCard = new()
    {
        Width = 410,
        CornerRadius = new CornerRadius(8),
        Background = Theme.Surface,
        HorizontalAlignment = HorizontalAlignment.Left,
        VerticalAlignment = VerticalAlignment.Bottom,
        Margin = new Thickness(48, 0, 0, 200),
        Visibility = Visibility.Collapsed,
    };
    private readonly Button skip = VodCanvas.Icon("인트로 건너뛰기 ▶|", 48d);
    private readonly Button subsPill = VodCanvas.Icon("자막 · 한국어", 40d);
    private readonly Button audioPill = VodCanvas.Icon("음성 · 한국어", 40d);
    private readonly Button speedPill = VodCanvas.Icon("1×", 40d);
    private readonly Button nextNow = VodCanvas.Icon("지금 보기", 40d);
    private readonly Button nextCancel = VodCanvas.Icon("크레딧 계속 보기", 40d);
    private readonly ProgressBar nextProgress = new() { Height = 4d, Foreground = Theme.Accent };
    private readonly PosterImage nextArt = new() { Width = 144, Height = 81 };
    private readonly Canvas markers = new() { IsHitTestVisible = false };
    private readonly Rectangle buffered = new()
    {
        Height = 4d,
        Fill = Theme.Buffer,
        HorizontalAlignment = HorizontalAlignment.Left,
        VerticalAlignment = VerticalAlignment.Center,
        IsHitTestVisible = false,
    };
    /// <summary>
    /// Ticks every 200 ms while loaded, both to expire the readout and to hide the idle overlay.
    /// </summary>
    private readonly DispatcherTimer hideTimer = new() { Interval = TimeSpan.FromMilliseconds(200) };
    /// <summary>
    /// Time of the last Wake; the hide timer measures the three idle seconds from here.
    /// </summary>
    private DateTime input = DateTime.UtcNow;
    /// <summary>
    /// The readout stays up until this moment; ShowOsd pushes it 1.2 s ahead.
    /// </summary>
    private DateTime osdUntil;
    /// <summary>
    /// True only inside Update, so slider value changes made there do not show the seek readout.
    /// </summary>
    private bool updating;
    /// <summary>
    /// True between a press and a release on the slider; while set, Update leaves the slider value
    /// alone and the overlay never hides.
    /// </summary>
    private bool dragging;
    /// <summary>
    /// Starts true so the overlay does not auto-hide before the first Update reports playback.
    /// </summary>
    private bool paused = true;
    internal bool Selecting;
    private double duration;
    /// <summary>
    /// Skippable ranges in seconds, drawn on the timeline and looked up on each Update.
    /// </summary>
    private PlaybackMarker[] segments = [];
    /// <summary>
    /// The segment containing the last reported position, or null; the skip button jumps to its
    /// End.
    /// </summary>
    private PlaybackMarker? currentMarker;
    private VersionRow[] versions = [];
    internal Func<double, Task>? Seek;
    internal Func<EpisodeRow, Task>? EpisodeClick;
    internal Func<Task>? NextRequested;
    internal Action? NextCancelled;
    internal Func<VersionRow, Task>? VersionSelected;
    internal Action? FullRequested;
    internal Action? PauseRequested;
    private Grid? syncRow;
    internal bool AutoSkipIntro;
    internal bool AutoSkipCredits;
    /// <summary>
    /// The marker auto-skip is currently timing, compared by reference, so a new marker array
    /// re-arms it.
    /// </summary>
    private PlaybackMarker? autoMarker;
    /// <summary>
    /// When auto-skip first saw autoMarker; DateTime.MaxValue marks that the skip for that marker
    /// has already been sent.
    /// </summary>
    private DateTime autoEntered;
    private readonly StackPanel waiting = new()
    {
        Spacing = 14,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        IsHitTestVisible = false,
    };

    /// <summary>
    /// Wraps the timeline and button row in a rounded, translucent acrylic card with a solid
    /// fallback colour where acrylic is not drawn.
    /// </summary>
    private static Border Dock(UIElement content) => new()
    {
        Child = content,
        CornerRadius = new CornerRadius(16d),
        Padding = new Thickness(20d, 12d, 20d, 12d),
        Background = new AcrylicBrush
        {
            TintColor = global::Windows.UI.Color.FromArgb(255, 0, 0, 0),
            TintOpacity = 0.45,
            FallbackColor = global::Windows.UI.Color.FromArgb(204, 16, 17, 20),
        },
    };

    /// <summary>
    /// Puts the status text first, then the buttons in the order given, in one horizontal row.
    /// </summary>
    private static StackPanel WindowButtons(UIElement status, params UIElement[] buttons)
    {
        StackPanel row = new() { Orientation = Orientation.Horizontal, Spacing = 10d, VerticalAlignment = VerticalAlignment.Top };
        row.Children.Add(status);
        foreach (UIElement button in buttons) { row.Children.Add(button); }
        return row;
    }

    /// <summary>
    /// Both the rail and its pill start collapsed; the pill only appears once SetEpisodes fills
    /// episodeItems and RefreshRail runs.
    /// </summary>
    private void InitEpisodeRail(FrameworkElement rail)
    {
        this.episodeRail = rail;
        rail.Visibility = Visibility.Collapsed;
        this.episodesPill.Visibility = Visibility.Collapsed;
        // Layout changes of the items also refresh the rail, so its pill tracks the current
        // children.
        this.episodeItems.SizeChanged += (_, _) => RefreshRail();
        this.episodesPill.Click += (_, _) =>
        {
            this.railOpen = !this.railOpen;
            RefreshRail();
        };
    }

    /// <summary>
    /// Single place where pill and rail visibility and the pill's highlight are decided, from item
    /// count, compact mode and railOpen.
    /// </summary>
    private void RefreshRail()
    {
        // Empty lists and mini mode both hide the pill; railOpen is kept, so the rail reopens when
        // either condition clears.
        bool visible = this.episodeItems.Children.Count > 0 && !this.compact;
        this.episodesPill.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        this.episodesPill.Background = this.railOpen && visible ? Theme.Ink : Theme.Glass;
        this.episodesPill.Foreground = this.railOpen && visible ? Theme.PrimaryInk : Theme.Ink;
        if (this.episodeRail != null)
        {
            this.episodeRail.Visibility = this.railOpen && visible ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Highlights the pin and mini buttons by swapping background and foreground, and in mini mode
    /// hides the secondary controls and shrinks the dock padding.
    /// </summary>
    internal void ShowWindowModes(bool pinned, bool mini)
    {
        this.Pin.Background = pinned ? Theme.Ink : Theme.Glass;
        this.Pin.Foreground = pinned ? Theme.PrimaryInk : Theme.Ink;
        this.Mini.Background = mini ? Theme.Ink : Theme.Glass;
        this.Mini.Foreground = mini ? Theme.PrimaryInk : Theme.Ink;
        // Stored so RefreshRail can hide the episode pill while in mini mode.
        this.compact = mini;
        Visibility visibility = mini ? Visibility.Collapsed : Visibility.Visible;
        foreach (UIElement item in new UIElement[]
        {
            this.subsPill, this.audioPill, this.speedPill, this.Volume, this.Status, this.Pin, this.Settings
        })
        {
            item.Visibility = visibility;
        }
        // The bottom padding also feeds SubtitlePosition: with a 120 px dock, 40 px padding, the
        // 16 px gap and an 880 px canvas, 176/880 is 20 percent, giving 80; in mini mode the 8 px
        // padding moves subtitles lower.
        this.controls.Padding = mini ? new Thickness(8d, 0d, 8d, 8d) : new Thickness(40d, 0d, 40d, 40d);
        // Leaving the rail open or the settings visible would not fit the reduced layout, so mini
        // mode closes both.
        if (mini)
        {
            this.railOpen = false;
            CloseSettings();
        }
        RefreshRail();
    }

    /// <summary>
    /// Wires tap, double tap and wheel on the surface; must run after the surface has its children
    /// so OriginalSource checks see the video panel.
    /// </summary>
    private void InitPointer()
    {
        this.clickTimer.Tick += (_, _) =>
        {
            this.clickTimer.Stop();
            // Fires only if no double tap arrived within the 200 ms interval.
            this.PauseRequested?.Invoke();
        };
        // Only a click or double-click on the video itself toggles playback or full screen.
        this.surface.Tapped += (_, e) =>
        {
            if (!OnVideo(e.OriginalSource)) { return; }
            e.Handled = true;
            if (this.SettingsOpen) { CloseSettings(); return; }
            // Restarting the timer here means a second tap inside the interval is handled by
            // DoubleTapped rather than toggling pause twice.
            this.clickTimer.Start();
        };
        this.surface.DoubleTapped += (_, e) =>
        {
            if (!OnVideo(e.OriginalSource)) { return; }
            e.Handled = true;
            // Stops the pending single-tap pause so a double tap only toggles full screen.
            this.clickTimer.Stop();
            this.FullRequested?.Invoke();
        };
        this.surface.PointerWheelChanged += (_, e) =>
        {
            // With the settings panel open the wheel is left to its scroll viewer instead of
            // changing volume.
            if (e.Handled || this.SettingsOpen) { return; }
            int delta = e.GetCurrentPoint(this.surface).Properties.MouseWheelDelta;
            if (delta == 0) { return; }
            e.Handled = true;
            // Only the sign of the delta counts, so any notch size gives a fixed step of 5.
            this.WheelVolume?.Invoke(delta > 0 ? 5d : -5d);
        };
    }

    /// <summary>
    /// Taps whose original source is a button or other overlay element fail this check and are
    /// ignored by the pointer handlers.
    /// </summary>
    private bool OnVideo(object source) => ReferenceEquals(source, this.Video) || ReferenceEquals(source, this.surface);

    /// <summary>
    /// Picks the nearest stored height: for 92 the distances to 100, 95, 90, 85 are 8, 3, 2, 7, so
    /// 90 and index 2; anything at or above 100 gives 0 and anything at or below 85 gives 3.
    /// </summary>
    internal static int SubtitleHeightIndex(int position) =>
        Array.IndexOf(SubtitleHeights, SubtitleHeights.MinBy(h => Math.Abs(h - position)));

    /// <summary>
    /// Snapshot of the next-episode card as an anonymous object with three visibility flags.
    /// </summary>
    internal object NextFacts => new
    {
        visible = this.nextCard.Visibility == Visibility.Visible,
        countdown = this.nextProgress.Visibility == Visibility.Visible,
        cancel = this.nextCancel.Visibility == Visibility.Visible,
    };

    internal bool SettingsOpen => this.settingsPanel.Visibility == Visibility.Visible;

    internal bool ControlsVisible => this.overlay.Visibility == Visibility.Visible;

    /// <summary>
    /// Every label wraps and uses the theme font and ink colour; callers adjust weight or colour
    /// afterwards.
    /// </summary>
    private static TextBlock Label(string s, double n) => new()
    {
        Text = s,
        FontSize = n,
        Foreground = Theme.Ink,
        FontFamily = Theme.Font,
        TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>
    /// A corner radius of half the height turns each button into a pill, and MinWidth equal to the
    /// height keeps short labels at least circular.
    /// </summary>
    internal static Button Icon(string s, double height) => new()
    {
        Content = s,
        Height = height,
        MinWidth = height,
        Padding = new Thickness(12, 0, 12, 0),
        Background = Theme.Glass,
        Foreground = Theme.Ink,
        CornerRadius = new CornerRadius(height / 2),
        BorderThickness = new Thickness(0),
        FontSize = 14d,
    };

    /// <summary>
    /// Builds a square, transparent icon button; its text content is replaced by a FontIcon, so the
    /// name is carried only by the automation name and tooltip.
    /// </summary>
    internal static Button Glyph(string glyph, string name, double size)
    {
        Button button = Icon("", size);
        button.Background = Theme.Clear;
        button.Width = size;
        button.Padding = new Thickness(0);
        button.Content = new FontIcon
        {
            Glyph = glyph,
            FontFamily = new FontFamily("Segoe Fluent Icons"),
            FontSize = 22d,
        };
        // The same name serves screen readers and the hover tooltip.
        AutomationProperties.SetName(button, name);
        ToolTipService.SetToolTip(button, name);
        return button;
    }

    /// <summary>
    /// Swaps the FontIcon glyph in place; does nothing if Mute's content is not a FontIcon.
    /// </summary>
    internal void Muted(bool value)
    {
        if (this.Mute.Content is FontIcon icon) { icon.Glyph = value ? "\uE74F" : "\uE767"; }
    }

    /// <summary>
    /// Vertical fade: the top variant runs from the top video colour to clear, the bottom variant
    /// from clear to the bottom video colour.
    /// </summary>
    internal static LinearGradientBrush OverlayGradient(bool top) => new()
    {
        StartPoint = new Point(0.5, 0),
        EndPoint = new Point(0.5, 1),
        GradientStops =
        {
            new GradientStop { Offset = 0, Color = top ? Theme.VideoTop : Theme.Clear.Color },
            new GradientStop { Offset = 1, Color = top ? Theme.Clear.Color : Theme.VideoBottom },
        },
    };

    internal VodCanvas()
    {
        ((FontIcon)this.Rewind.Content).RenderTransformOrigin = new Point(0.5, 0.5);
        ((FontIcon)this.Rewind.Content).RenderTransform = new ScaleTransform { ScaleX = -1 };
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        VerticalContentAlignment = VerticalAlignment.Stretch;
        Padding = new Thickness(0);
        Margin = new Thickness(0);
        this.surface.Padding = new Thickness(0);
        this.Video.Margin = new Thickness(0);
        this.surface.Background = Theme.Black;
        // Child order sets stacking: video first, then the waiting ring inserted right after it,
        // then overlay, skip button, readout, next card and settings panel on top.
        this.surface.Children.Add(this.Video);
        this.surface.Children.Add(this.overlay);
        AddWaiting();
        Border topFade = new() { Background = OverlayGradient(true), VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false };
        Border bottomFade = new() { Background = OverlayGradient(false), VerticalAlignment = VerticalAlignment.Bottom, IsHitTestVisible = false };
        this.overlay.Children.Add(topFade);
        this.overlay.Children.Add(bottomFade);
        // Recomputed on both events because ActualHeight is zero until layout first runs.
        SizeChanged += (_, _) => SizeFade();
        Loaded += (_, _) => SizeFade();
        void SizeFade()
        {
            // Uses the larger of surface and canvas height; at 1000 px the fades are 180 px at the
            // top and 450 px at the bottom.
            topFade.Height = Math.Max(surface.ActualHeight, ActualHeight) * 0.18d;
            bottomFade.Height = Math.Max(surface.ActualHeight, ActualHeight) * 0.45d;
        }

        Grid header = new()
        {
            Margin = new Thickness(40, 40, 40, 0),
            VerticalAlignment = VerticalAlignment.Top,
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition(),
                new ColumnDefinition { Width = GridLength.Auto },
            },
        };
        header.Children.Add(this.Back);
        StackPanel titleText = new() { Spacing = 4, Margin = new Thickness(16, 0, 0, 0) };
        titleText.Children.Add(this.title);
        this.episode.FontWeight = FontWeights.Bold;
        titleText.Children.Add(this.episode);
        Grid.SetColumn(titleText, 1);
        header.Children.Add(titleText);
        this.Status.VerticalAlignment = VerticalAlignment.Center;
        // Status comes first, then mini and pin, all top-aligned in the header's right column.
        StackPanel window = WindowButtons(this.Status, this.Mini, this.Pin);
        Grid.SetColumn(window, 2);
        header.Children.Add(window);
        this.overlay.Children.Add(header);

        ScrollViewer railScroll = new()
        {
            Content = this.episodeItems,
            HorizontalScrollMode = ScrollMode.Enabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Height = 144d,
        };
        // The rail sits above the dock inside controls, so opening it pushes the dock no lower but
        // grows the controls stack upward.
        Grid rail = CardInteraction.Rail(railScroll, 144d, 216d);
        this.controls.Children.Add(rail);
        // Must run after the rail exists, since it stores it and collapses it until episodes
        // arrive.
        InitEpisodeRail(rail);

        // Timeline layers in order: grey base line, buffered bar, the slider, then the marker
        // canvas, which ignores hit tests so drags reach the slider.
        this.timeline.Children.Add(new Rectangle
        {
            Height = 4d,
            Fill = Theme.Line,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        });
        this.timeline.Children.Add(this.buffered);
        this.timeline.Children.Add(this.Position);
        this.timeline.Children.Add(this.markers);
        StackPanel dockContent = new() { Spacing = 8d };
        dockContent.Children.Add(this.timeline);
        this.dockBox = VodCanvas.Dock(dockContent);
        // Clear the track fill together with its hover and pressed variants.
        foreach (string key in new[] { "SliderTrackFill", "SliderTrackFillPointerOver", "SliderTrackFillPressed" })
        {
            Position.Resources[key] = Theme.Clear;
        }
        // With the slider's own track cleared, only the played part is drawn by the slider; the
        // base line and buffered bar underneath show through for the rest.
        Position.Resources["SliderTrackValueFill"] = Theme.Accent;
        Position.Resources["SliderTrackHeight"] = 4d;
        Position.Resources["SliderThumbWidth"] = 16d;
        Position.Resources["SliderThumbHeight"] = 16d;
        // Marker positions are fractions of the timeline width, so they are redrawn whenever the
        // slider is resized.
        Position.SizeChanged += (_, _) => DrawMarkers();
        // The track thickens from 4 to 6 while hovered and returns on exit.
        Position.PointerEntered += (_, _) => Position.Resources["SliderTrackHeight"] = 6d;
        Position.PointerExited += (_, _) => Position.Resources["SliderTrackHeight"] = 4d;
        this.controls.Children.Add(this.dockBox);
        Grid panel = new()
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition(),
                new ColumnDefinition { Width = GridLength.Auto },
            },
        };
        StackPanel left = new() { Orientation = Orientation.Horizontal, Spacing = 12 };
        left.Children.Add(this.Rewind);
        this.Pause.FontSize = 22d;
        this.Back.Background = Theme.B(0x1FFFFFFFu);
        this.Back.FontSize = 22d;
        this.Full.FontSize = 20d;
        this.Settings.FontSize = 20d;
        this.Pause.Background = Theme.Ink;
        this.Pause.Foreground = Theme.PrimaryInk;
        left.Children.Add(this.Pause);
        left.Children.Add(this.Forward);
        left.Children.Add(this.Mute);
        left.Children.Add(this.Volume);
        this.time.VerticalAlignment = VerticalAlignment.Center;
        this.time.FontFamily = Theme.Font;
        Microsoft.UI.Xaml.Documents.Typography.SetNumeralAlignment(this.time, FontNumeralAlignment.Tabular);
        left.Children.Add(this.time);
        panel.Children.Add(left);
        StackPanel right = new() { Orientation = Orientation.Horizontal, Spacing = 10 };
        right.Children.Add(this.subsPill);
        right.Children.Add(this.audioPill);
        right.Children.Add(this.speedPill);
        right.Children.Add(this.Settings);
        right.Children.Add(this.Next);
        right.Children.Add(this.episodesPill);
        right.Children.Add(this.Full);
        Grid.SetColumn(right, 2);
        panel.Children.Add(right);
        dockContent.Children.Add(panel);
        this.controls.VerticalAlignment = VerticalAlignment.Bottom;
        this.overlay.Children.Add(this.controls);

        // Anchored bottom-right above the dock and shown only by Update when the position falls
        // inside a marker.
        this.skip.HorizontalAlignment = HorizontalAlignment.Right;
        this.skip.VerticalAlignment = VerticalAlignment.Bottom;
        this.skip.Margin = new Thickness(0, 0, 48, 200);
        this.skip.Visibility = Visibility.Collapsed;
        this.skip.Background = Theme.Ink;
        this.skip.Foreground = Theme.PrimaryInk;
        this.surface.Children.Add(this.skip);
        this.skip.Click += async (_, _) =>
        {
            // Seeks to the end of whichever marker is current at click time.
            if (this.currentMarker != null && this.Seek != null) { await this.Seek(this.currentMarker.End); }
        };
        this.osd.HorizontalAlignment = HorizontalAlignment.Center;
        this.osd.VerticalAlignment = VerticalAlignment.Center;
        this.osd.Visibility = Visibility.Collapsed;
        this.surface.Children.Add(this.osd);
        StackPanel nextContent = new() { Spacing = 12, Padding = new Thickness(16) };
        StackPanel titleRow = new() { Orientation = Orientation.Horizontal, Spacing = 12 };
        titleRow.Children.Add(this.nextArt);
        titleRow.Children.Add(this.nextLabel);
        nextContent.Children.Add(titleRow);
        StackPanel nextButtons = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        nextButtons.Children.Add(this.nextNow);
        nextButtons.Children.Add(this.nextCancel);
        nextContent.Children.Add(nextButtons);
        nextContent.Children.Add(this.nextProgress);
        this.nextCard.Child = nextContent;
        this.surface.Children.Add(this.nextCard);
        this.nextNow.Click += async (_, _) =>
        {
            if (this.NextRequested != null) { await this.NextRequested(); }
        };
        this.Next.Click += async (_, _) =>
        {
            if (this.NextRequested != null) { await this.NextRequested(); }
        };
        // Hides the card locally before notifying, so it disappears even without a NextCancelled
        // handler.
        this.nextCancel.Click += (_, _) =>
        {
            this.nextCard.Visibility = Visibility.Collapsed;
            this.NextCancelled?.Invoke();
        };
        this.settingsPanel.Child = new ScrollViewer { Content = this.settingsContent };
        this.surface.Children.Add(this.settingsPanel);
        Content = this.surface;
        // The 1× entry at index 1 is the initial selection.
        this.Speed.ItemsSource = new[] { "0.75×", "1×", "1.25×", "1.5×", "1.75×", "2×" };
        this.Speed.SelectedIndex = 1;
        // Any selection change in the three combo boxes, from the menus, the settings panel or
        // code, relabels the pills.
        this.Audio.SelectionChanged += (_, _) => RefreshPills();
        this.Subs.SelectionChanged += (_, _) => RefreshPills();
        this.Speed.SelectionChanged += (_, _) => RefreshPills();
        this.Settings.Click += (_, _) => ToggleSettings();
        // Each pill names its current choice and opens its own menu.
        this.subsPill.Click += (_, _) => Menu(this.Subs, this.subsPill);
        this.audioPill.Click += (_, _) => Menu(this.Audio, this.audioPill);
        this.speedPill.Click += (_, _) => Menu(this.Speed, this.speedPill);
        // Any pointer movement or press over the surface brings the overlay and cursor back and
        // restarts the idle count.
        this.surface.PointerMoved += (_, _) => Wake();
        this.surface.PointerPressed += (_, _) => Wake();
        InitPointer();
        // Registered with handledEventsToo set, since the slider marks its own pointer events
        // handled and a plain handler would not fire.
        this.Position.AddHandler(PointerPressedEvent, new PointerEventHandler((_, _) =>
        {
            this.dragging = true;
            Wake();
        }), true);
        // Seeks once on release with the final slider value instead of on every value change
        // during the drag.
        this.Position.AddHandler(PointerReleasedEvent, new PointerEventHandler(async (_, _) =>
        {
            if (!this.dragging) { return; }
            this.dragging = false;
            if (this.Seek != null) { await this.Seek(this.Position.Value); }
        }), true);
        // During a drag the readout and the slider tooltip show the target time; moves made by
        // Update are filtered out by the updating flag.
        this.Position.ValueChanged += (_, _) =>
        {
            if (!this.updating && this.dragging)
            {
                ShowOsd(Stamp(this.Position.Value));
                ToolTipService.SetToolTip(this.Position, Stamp(this.Position.Value));
            }
        };
        this.hideTimer.Tick += (_, _) =>
        {
            // Expires the readout once its 1.2 s window from ShowOsd has passed.
            if (DateTime.UtcNow > this.osdUntil) { this.osd.Visibility = Visibility.Collapsed; }
            // The overlay hides only while playing, not dragging, with settings closed and after 3
            // s without Wake.
            if (!this.paused && !this.dragging && !SettingsOpen && DateTime.UtcNow - this.input >= TimeSpan.FromSeconds(3))
            {
                this.overlay.Visibility = Visibility.Collapsed;
                this.surface.CursorVisible(false);
            }
        };
        // The hide timer runs only while the canvas is loaded.
        Loaded += (_, _) =>
        {
            Wake();
            this.hideTimer.Start();
        };
        Unloaded += (_, _) =>
        {
            // Restores the cursor so it is not left hidden after the canvas leaves the tree.
            this.hideTimer.Stop();
            this.surface.CursorVisible(true);
        };
    }

    /// <summary>
    /// Anonymous snapshot of layout values; video_origin calls TransformToVisual on
    /// XamlRoot.Content, so it needs the control to be in a live tree.
    /// </summary>
    internal object ReviewFacts => new
    {
        settings_open = SettingsOpen,
        panel_top = this.settingsPanel.Margin.Top,
        settings_height = this.settingsContent.ActualHeight,
        available = this.settingsPanel.ActualHeight,
        radio_buttons = Descendants(this.settingsContent).OfType<RadioButton>().Count(),
        marker_rectangles = this.markers.Children.Count,
        group_spacing = this.settingsContent.Spacing,
        sync_font = this.SyncValue.FontSize,
        sync_alignment = this.SyncValue.HorizontalAlignment.ToString(),
        label_font = 13,
        label_gap = 10,
        title = this.title.Text,
        canvas_width = ActualWidth,
        canvas_height = ActualHeight,
        video_width = this.Video.ActualWidth,
        video_height = this.Video.ActualHeight,
        video_origin = this.Video.TransformToVisual(XamlRoot.Content).TransformPoint(new Point(0f, 0f)),
    };

    /// <summary>
    /// Depth-first, pre-order walk of the visual tree, yielding each child before its own
    /// descendants.
    /// </summary>
    private static IEnumerable<DependencyObject> Descendants(DependencyObject node)
    {
        for (int i = 0; i < Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(node); i++)
        {
            DependencyObject child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(node, i);
            yield return child;
            foreach (DependencyObject descendant in Descendants(child))
            {
                yield return descendant;
            }
        }
    }

    /// <summary>
    /// Resets the idle clock and shows the overlay and cursor; the hide timer hides them again
    /// after three idle seconds.
    /// </summary>
    internal void Wake()
    {
        this.input = DateTime.UtcNow;
        this.overlay.Visibility = Visibility.Visible;
        this.surface.CursorVisible(true);
    }

    /// <summary>
    /// Also calls Wake, so showing a readout always brings the controls back.
    /// </summary>
    internal void ShowOsd(string value)
    {
        this.osd.Text = value;
        this.osd.Visibility = Visibility.Visible;
        this.osdUntil = DateTime.UtcNow.AddMilliseconds(1200);
        Wake();
    }

    internal void ToggleSettings()
    {
        this.settingsPanel.Visibility = SettingsOpen ? Visibility.Collapsed : Visibility.Visible;
        // Content is rebuilt only on opening, so the panel reflects current selections and tracks.
        if (SettingsOpen) { RefreshSettings(); }
        Wake();
    }

    internal void CloseSettings()
    {
        this.settingsPanel.Visibility = Visibility.Collapsed;
        Wake();
    }

    /// <summary>
    /// A track with Id 0 is the off entry added by Tracks; any other subtitle shows the fixed
    /// Korean label, matching the Korean-only list.
    /// </summary>
    private void RefreshPills()
    {
        this.subsPill.Content = this.Subs.SelectedItem is VodTrack { Id: 0 } ? "자막 · 끄기" : "자막 · 한국어";
        // Audio falls back to an empty language name when nothing is selected.
        this.audioPill.Content = "음성 · " + (this.Audio.SelectedItem is VodTrack track
            ? VodTrack.LanguageName(track.Language) : "");
        this.speedPill.Content = this.Speed.SelectedItem?.ToString() ?? "1×";
    }

    // Opens above the pill that owns the setting.
    private void Menu(ComboBox model, FrameworkElement anchor)
    {
        // A new flyout is built on each click from the combo box items, with the selected item
        // checked.
        MenuFlyout flyout = new();
        foreach (object item in model.Items.Cast<object>())
        {
            ToggleMenuFlyoutItem menu = new()
            {
                Text = item.ToString() ?? "",
                IsChecked = Equals(model.SelectedItem, item),
            };
            menu.Click += (_, _) =>
            {
                // Setting SelectedItem raises SelectionChanged, which relabels the pills through
                // RefreshPills.
                model.SelectedItem = item;
                Wake();
            };
            flyout.Items.Add(menu);
        }
        flyout.Placement = FlyoutPlacementMode.Top;
        flyout.ShowAt(anchor);
        Wake();
    }

    private void RefreshSettings()
    {
        // Clearing detaches SubtitleNotice and the sync controls from the old content so they can
        // be added again below.
        this.settingsContent.Children.Clear();
        Grid heading = new() { ColumnDefinitions = { new ColumnDefinition(), new ColumnDefinition { Width = GridLength.Auto } } };
        heading.Children.Add(VodCanvas.Label("설정", 22d));
        Button close = VodCanvas.Icon("×", 36d);
        close.Click += (_, _) => CloseSettings();
        Grid.SetColumn(close, 1);
        heading.Children.Add(close);
        this.settingsContent.Children.Add(heading);
        // Order of sections: subtitle track, subtitle size and height chips, sync row, optional
        // notice, audio, speed chips, then versions.
        Choice("", this.Subs);
        Choice("", this.SubtitleSize, true);
        Choice("", this.SubtitleHeight, true);
        StackPanel syncCard = Section("자막 싱크");
        // The sync buttons and value label are shared instances, and an element can have only one
        // parent, so they are removed from the previous row before being placed in the new one.
        this.syncRow?.Children.Clear();
        Grid row = this.syncRow = new Grid { ColumnSpacing = 4 };
        for (int i = 0; i < 4; i++) { row.ColumnDefinitions.Add(new ColumnDefinition()); }

        int col = 0;
        foreach (FrameworkElement item in new FrameworkElement[] { this.SyncMinus, this.SyncValue, this.SyncPlus, this.SyncReset })
        {
            // Only the three buttons are restyled to stretch with tight padding; the value label
            // sits in the second of four equal columns.
            if (item is Button sync)
            {
                sync.MinWidth = 0;
                sync.Padding = new Thickness(3, 0, 3, 0);
                sync.HorizontalAlignment = HorizontalAlignment.Stretch;
            }
            Grid.SetColumn(item, col++);
            row.Children.Add(item);
        }
        this.SyncValue.VerticalAlignment = VerticalAlignment.Center;
        this.SyncValue.HorizontalAlignment = HorizontalAlignment.Center;
        this.SyncValue.FontSize = 15d;
        this.SyncValue.FontWeight = FontWeights.Bold;
        syncCard.Children.Add(row);
        // The notice is added only when it has text.
        if (this.SubtitleNotice.Text.Length > 0) { this.settingsContent.Children.Add(this.SubtitleNotice); }

        Choice("", this.Audio);
        Choice("", this.Speed, true);

        // The versions card appears only when SetEpisodes supplied options; each button passes its
        // row to VersionSelected.
        if (this.versions.Length > 0)
        {
            StackPanel versionsCard = Section("화질 / 버전");
            foreach (VersionRow item in this.versions)
            {
                Button button = new() { Content = item.Label, Height = 44d, HorizontalAlignment = HorizontalAlignment.Stretch };
                button.Click += async (_, _) => { if (this.VersionSelected != null) { await this.VersionSelected(item); } };
                versionsCard.Children.Add(button);
            }
        }
        return;

        // Adds a bold, muted heading and returns the card, already attached to the settings
        // content, for callers to fill.
        StackPanel Section(string name)
        {
            StackPanel card = new() { Spacing = 10 };
            TextBlock header = VodCanvas.Label(name, 13d);
            header.FontWeight = FontWeights.Bold;
            header.Foreground = Theme.Sub;
            card.Children.Add(header);
            this.settingsContent.Children.Add(card);
            return card;
        }

        // Chips share one row; other choices stack one per row.
        void Choice(string name, ComboBox model, bool chips = false)
        {
            StackPanel card = Section(name);
            // Chips get one equal column per item; other lists get one 44 px row per item.
            Grid layout = new() { ColumnSpacing = 4 };
            if (chips)
            {
                for (int index = 0; index < model.Items.Count; index++) { layout.ColumnDefinitions.Add(new ColumnDefinition()); }
            }
            else
            {
                for (int index = 0; index < model.Items.Count; index++) { layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(44) }); }
            }
            List<Button> buttons = new();
            for (int i = 0; i < model.Items.Count; i++)
            {
                object choice = model.Items[i];
                // Equality with the combo box selection decides the initial check mark and
                // highlight.
                bool selected = Equals(choice, model.SelectedItem);
                string text = choice.ToString() ?? "";
                Button button = new()
                {
                    Content = chips ? text : (selected ? "✓  " : "    ") + text,
                    Height = 44d,
                    FontSize = chips && ReferenceEquals(model, this.Speed) ? 12d : 14d,
                    Padding = new Thickness(chips ? 3 : 12, 0, chips ? 3 : 12, 0),
                    Background = selected ? Theme.Accent14 : Theme.Clear,
                    BorderThickness = new Thickness(0),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = chips ? HorizontalAlignment.Center : HorizontalAlignment.Left,
                };
                // Chips fill columns left to right and lists fill rows top to bottom, both in item
                // order.
                if (chips) { Grid.SetColumn(button, i); } else { Grid.SetRow(button, i); }
                button.Click += (_, _) =>
                {
                    // Updating the combo box is what the rest of the control reacts to; the
                    // sibling loop only redraws this group.
                    model.SelectedItem = choice;
                    // A single-select group: only this one is checked.
                    foreach (Button sibling in buttons)
                    {
                        // Each sibling is compared through its Tag, which holds its item, so
                        // exactly the clicked item ends up highlighted.
                        bool isSelected = Equals(sibling.Tag, model.SelectedItem);
                        sibling.Background = isSelected ? Theme.Accent14 : Theme.Clear;
                        sibling.Content = chips ? sibling.Tag?.ToString() : (isSelected ? "✓  " : "    ") + sibling.Tag;
                    }
                    Wake();
                };
                // Tag is set before any click can run, so the sibling loop always finds the item.
                button.Tag = choice;
                buttons.Add(button);
                layout.Children.Add(button);
            }
            card.Children.Add(layout);
        }
    }

    /// <summary>
    /// Positions of an hour or more use h:mm:ss, e.g. 3725 gives 1:02:05; shorter ones use m:ss,
    /// e.g. 125 gives 2:05, and negatives are clamped to 0:00.
    /// </summary>
    private static string Stamp(double s) => s >= 3600d ? TimeSpan.FromSeconds(s).ToString(@"h\:mm\:ss") : TimeSpan.FromSeconds(Math.Max(0, s)).ToString(@"m\:ss");

    /// <summary>
    /// Starting a new title clears the episode line, hides any readout and closes settings.
    /// </summary>
    internal void SetTitle(string value)
    {
        this.title.Text = value;
        this.episode.Text = "";
        this.osd.Visibility = Visibility.Collapsed;
        CloseSettings();
        Wake();
    }

    /// <summary>The show title and the episode title render as two lines.</summary>
    internal void SetEpisodeTitle(string show, string value)
    {
        // Strips surrounding spaces and any trailing middle dots, so "Show · " becomes "Show".
        this.title.Text = show.Trim().TrimEnd('·').TrimEnd();
        this.episode.Text = value;
    }

    /// <summary>
    /// Called repeatedly by the host with position and length in seconds; cacheEnd is how far the
    /// buffer reaches.
    /// </summary>
    internal void Update(double position, double total, bool isPaused, double cacheEnd = 0)
    {
        // Set for the whole body and cleared in finally, so ValueChanged ignores these moves even
        // if a step throws.
        this.updating = true;
        try
        {
            this.duration = total;
            // A floor of 1 keeps the slider range valid when the length is still 0.
            this.Position.Maximum = Math.Max(1, total);
            // Skipped while dragging so the host's updates do not pull the thumb away from the
            // user.
            if (!this.dragging) { this.Position.Value = Math.Clamp(position, 0, this.Position.Maximum); }
            this.time.Inlines.Clear();
            this.time.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = Stamp(position) });
            this.time.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = " / " + Stamp(total), Foreground = Theme.Mute });
            this.Pause.Content = isPaused ? "▶" : "Ⅱ";
            // Entering pause wakes the overlay so the controls are visible while paused.
            if (isPaused && !this.paused) { Wake(); }
            this.paused = isPaused;
            // Buffered fraction times timeline width: cacheEnd 300 of 1200 s on an 800 px timeline
            // gives 200 px; a zero length gives 0.
            this.buffered.Width = total > 0d ? Math.Clamp(cacheEnd / total, 0d, 1d) * this.timeline.ActualWidth : 0d;
            // The first marker whose half-open range [Start, End) contains the position becomes
            // current.
            this.currentMarker = this.segments.FirstOrDefault(m => position >= m.Start && position < m.End);
            // Runs after currentMarker is set, since AutoSkip reads it.
            AutoSkip(position);
            this.skip.Visibility = this.currentMarker == null ? Visibility.Collapsed : Visibility.Visible;
            if (this.currentMarker != null)
            {
                // Unknown marker types fall back to the preview label.
                this.skip.Content = (this.currentMarker.Type switch
                {
                    "intro" => "인트로",
                    "credits" => "크레딧",
                    "recap" => "지난 줄거리",
                    _ => "미리보기",
                }) + " 건너뛰기 ▶|";
            }
            DrawMarkers();
        }
        finally
        {
            this.updating = false;
        }
    }

    /// <summary>
    /// Redraws all marker bars from scratch on the clipped canvas; nothing is drawn until the
    /// length is known.
    /// </summary>
    private void DrawMarkers()
    {
        this.markers.Children.Clear();
        if (this.duration <= 0d) { return; }
        // Clipping to the timeline keeps bars that run past the end from drawing outside it.
        this.markers.Clip = new RectangleGeometry
        {
            Rect = new Rect(0d, 0d, this.timeline.ActualWidth, this.timeline.ActualHeight),
        };
        // Markers that start at or after the length are skipped, and ends are capped at the
        // length.
        foreach (PlaybackMarker segment in this.segments.Where(x => x.Start < this.duration))
        {
            // Width is the share of the timeline, at least 1 px: 60 to 150 s of 1200 s on 800 px
            // gives 60 px.
            Rectangle mark = new()
            {
                Width = Math.Max(1d, (Math.Min(segment.End, this.duration) - segment.Start) / this.duration * this.timeline.ActualWidth),
                Height = 4d,
                Fill = Theme.Marker,
            };
            // Left edge at Start over length times width, e.g. 60 of 1200 on 800 px gives 40.
            Canvas.SetLeft(mark, segment.Start / this.duration * this.timeline.ActualWidth);
            // Centres the 4 px bar vertically on the timeline, never above its top.
            Canvas.SetTop(mark, Math.Max(0d, (this.timeline.ActualHeight - 4d) / 2d));
            this.markers.Children.Add(mark);
        }
    }

    internal void SetMarkers(PlaybackMarker[] values)
    {
        this.segments = values;
        DrawMarkers();
    }

    /// <summary>
    /// Rebuilds the episode rail, stores the version options for the settings panel and decides
    /// whether the next button is shown.
    /// </summary>
    internal void SetEpisodes(EpisodeRow[] values, long current, VersionRow[] options)
    {
        this.episodeItems.Children.Clear();
        this.versions = options;
        // Next is shown only when the current id is in the list and is not the last entry, e.g.
        // hidden when current is the last episode or absent.
        this.Next.Visibility = values.Any(x => x.Id == current) && values.Last().Id != current
            ? Visibility.Visible : Visibility.Collapsed;
        foreach (EpisodeRow row in values)
        {
            StackPanel tile = new() { Spacing = 6 };
            Grid art = new() { Width = 196d, Height = 110d };
            // Completed episodes are dimmed to 45 percent, and the bar shows Progress as a
            // percentage.
            art.Children.Add(new PosterImage { DataContext = row.Art, Opacity = row.Completed ? 0.45d : 1d });
            art.Children.Add(new ProgressBar { Value = row.Progress * 100d, Height = 4d, Foreground = Theme.Accent, VerticalAlignment = VerticalAlignment.Bottom });
            tile.Children.Add(new Border
            {
                Child = art,
                BorderBrush = row.Id == current ? Theme.Accent : Theme.Clear,
                BorderThickness = new Thickness(2d),
                CornerRadius = new CornerRadius(8d),
            });
            tile.Children.Add(VodCanvas.Label(row.Title, 13d));
            Button button = new()
            {
                Content = tile,
                Padding = new Thickness(0),
                BorderThickness = new Thickness(0),
                Background = Theme.Clear,
                Template = Theme.PlainButtonTemplate,
            };
            button.Click += async (_, _) =>
            {
                // CardInteraction.AllowActivation is checked before notifying the host.
                if (CardInteraction.AllowActivation(button) && this.EpisodeClick != null)
                    await this.EpisodeClick(row);
            };
            this.episodeItems.Children.Add(button);
        }
        // Refreshes pill and rail visibility for the new item count.
        RefreshRail();
    }

    /// <summary>
    /// Skips an intro or recap when AutoSkipIntro is set, or credits when AutoSkipCredits is set,
    /// three seconds after the position first enters that marker, and only once per marker.
    /// </summary>
    private void AutoSkip(double position)
    {
        PlaybackMarker? marker = this.currentMarker;
        // Intro and recap share the intro flag; credits use the credits flag; any other type is
        // never auto-skipped.
        bool wanted = marker != null && (marker.Type is "intro" or "recap"
            ? this.AutoSkipIntro
            : marker.Type == "credits" && this.AutoSkipCredits);
        if (!wanted)
        {
            // Leaving all markers clears the tracked one, so coming back into the same marker
            // re-arms the delay.
            if (marker == null) { this.autoMarker = null; }
            return;
        }
        // First sighting of a marker only records the time; e.g. entering at 12:00:00 lets the
        // seek fire on the first Update at or after 12:00:03.
        if (!ReferenceEquals(this.autoMarker, marker))
        {
            this.autoMarker = marker;
            this.autoEntered = DateTime.UtcNow;
            return;
        }
        // Nothing is sent once the skip has fired, during the first three seconds or without a
        // Seek callback.
        if (this.autoEntered == DateTime.MaxValue || DateTime.UtcNow - this.autoEntered < TimeSpan.FromSeconds(3) || this.Seek == null)
        {
            return;
        }
        // Marks the marker as done before seeking, so further Updates inside it do not seek again.
        this.autoEntered = DateTime.MaxValue;
        _ = this.Seek(marker.End);
    }

    /// <summary>
    /// Shows or hides the next-episode card; remaining and total are seconds of the countdown.
    /// </summary>
    internal void ShowNext(EpisodeRow? next, double remaining = 10d, bool countdown = true,
        bool onlyNow = false, double total = 10d)
    {
        this.nextCard.Visibility = next == null ? Visibility.Collapsed : Visibility.Visible;
        if (next == null) { return; }
        // A next episode always makes the dock's next button visible and relabels it with that
        // title.
        this.Next.Visibility = Visibility.Visible;
        this.Next.Content = next.Title + " ▶";
        this.nextArt.DataContext = next.Art;
        // The countdown text rounds up and clamps to 1..total: remaining 3.2 of 10 shows 4, and 0
        // shows 1.
        this.nextLabel.Text = "다음 회 · " + next.Title
            + (countdown ? "\n" + Math.Clamp((int)Math.Ceiling(remaining), 1, (int)total) + "초 뒤 재생" : "");
        // Bar fill is the remaining share, e.g. 3.2 of 10 gives 32.
        this.nextProgress.Value = remaining / total * 100d;
        this.nextProgress.Visibility = countdown ? Visibility.Visible : Visibility.Collapsed;
        // With onlyNow the cancel button is hidden and only play now remains.
        this.nextCancel.Visibility = onlyNow ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Fills the audio and subtitle lists from the track list and selects the ids that the native
    /// player reports for aid and sid.
    /// </summary>
    internal void Tracks(VodTrack[] values, VodNative native)
    {
        // Selecting is true during these assignments and reset in finally even if one throws.
        this.Selecting = true;
        try
        {
            // The subtitle list always starts with an off entry of Id 0, followed by subtitle
            // tracks whose language passes SubtitlePolicy.Korean.
            this.Audio.ItemsSource = values.Where(x => x.Type == "audio").ToArray();
            // Only Korean subtitles are offered beside off.
            this.Subs.ItemsSource = new[] { new VodTrack(0, "sub", "", "", "", null, false, null, false, false, false, false, "", false) }
                .Concat(values.Where(x => x.Type == "sub" && SubtitlePolicy.Korean(x.Language))).ToArray();
            // Ids are compared as strings with the player's value; with no match the audio
            // selection becomes null.
            this.Audio.SelectedItem = this.Audio.Items.Cast<VodTrack>().FirstOrDefault(x => x.Id.ToString() == native.Read("aid"));
            // Unlike audio, subtitles fall back to the off entry at index 0 when no id matches.
            this.Subs.SelectedItem = this.Subs.Items.Cast<VodTrack>().FirstOrDefault(x => x.Id.ToString() == native.Read("sid")) ?? this.Subs.Items[0];
        }
        finally
        {
            this.Selecting = false;
        }
        // Rebuilds an open settings panel so it lists the new tracks.
        if (SettingsOpen) { RefreshSettings(); }
    }

    internal bool WaitingVisible => this.waiting.Visibility == Visibility.Visible;

    private void AddWaiting()
    {
        this.waiting.Children.Add(new ProgressRing
        {
            IsActive = true,
            Width = 48,
            Height = 48,
            Foreground = Theme.Ink,
        });
        this.waiting.Children.Add(new TextBlock
        {
            Text = "불러오는 중…",
            FontSize = 14d,
            Foreground = Theme.Sub,
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        // Inserted right after the video, so it draws above the picture but beneath the overlay
        // and cards.
        this.surface.Children.Insert(this.surface.Children.IndexOf(this.Video) + 1, this.waiting);
    }

    internal void Waiting(bool value)
    {
        Visibility visibility = value ? Visibility.Visible : Visibility.Collapsed;
        // Visibility is written only when it actually changes.
        if (this.waiting.Visibility != visibility)
        {
            this.waiting.Visibility = visibility;
        }
    }
}
