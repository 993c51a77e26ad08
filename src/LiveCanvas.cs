/*
 * The Live TV page, built in code like the other canvases. The upper part is the player: the
 * video SwapChainPanel with an overlay holding the status, pause, stop, reconnect, volume, the
 * audio and subtitle menus and full screen; the overlay hides 3 s after the last input while a
 * channel plays. The lower part is the guide: the channel groups, a time ruler and one row per
 * channel, made of its LiveChannelButton (name, programme on air, ChannelProgress) and its
 * timetable cells from LiveGridModel. Favourite channels (LivePreferences) are listed first and
 * marked with a star that toggles them. Set builds one row per channel; the group choice only
 * changes which rows are listed, and UpdateGuide refreshes the rows in place.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace Norrevel.Windows.Dev;

internal sealed class LiveCanvas : UserControl
{
    /// <summary>
    /// The timetable shows three hours at 4 pixels a minute.
    /// </summary>
    private const int Minutes = 180, Scale = 4;
    private const string All = "전체";
    internal readonly SwapChainPanel Video = new();
    internal readonly Button Pause = VodCanvas.Icon("Ⅱ", 44d);
    internal readonly Button Stop = VodCanvas.Icon("■ 정지", 44d);
    internal readonly Button Reconnect = VodCanvas.Icon("⟳ 다시 연결", 44d);
    internal readonly Button Full = VodCanvas.Icon("⛶", 44d);
    internal readonly Slider Volume = new() { Width = 110, Minimum = 0, Maximum = 100, Value = 100, StepFrequency = 5, VerticalAlignment = VerticalAlignment.Center };
    internal readonly ComboBox Audio = new() { PlaceholderText = "음성", MinWidth = 120 };
    internal readonly ComboBox Subs = new() { PlaceholderText = "자막", MinWidth = 120 };
    internal readonly TextBlock Status = Label("채널을 고르면 방송이 시작됩니다.", 13d);
    internal readonly ListView Groups = new() { SelectionMode = ListViewSelectionMode.Single, Height = 48 };
    internal readonly ListView Channels = new() { SelectionMode = ListViewSelectionMode.None, IsItemClickEnabled = false };
    internal IReadOnlyDictionary<long, LiveChannelButton> ChannelButtons => buttons;
    /// <summary>
    /// Set while the menus are filled from code, so their SelectionChanged handlers ignore it.
    /// </summary>
    internal bool Selecting;
    internal bool livePaused;
    internal bool ControlsVisible => overlay.Visibility == Visibility.Visible;
    /// <summary>
    /// Play runs a channel (the button's action), GroupSelected receives a group the user picked,
    /// PointerPause a tap on the video, FullRequested a double tap, and Card gives a channel's
    /// logo card; Group is the group Set selects when it is listed.
    /// </summary>
    internal Func<LiveChannel, Task>? Play;
    internal Action<string>? GroupSelected;
    internal Action? PointerPause, FullRequested;
    internal Func<LiveChannel, CardRow>? Card;
    internal string? Group;

    private sealed record Row(LiveChannel Channel, ListViewItem Element, LiveChannelButton Button, TextBlock Now, ChannelProgress Progress, Canvas Cells, Button Star);

    private readonly Dictionary<long, LiveChannelButton> buttons = [];
    private readonly List<Row> rows = [];
    private readonly PlaybackSurface stage = new() { Background = Theme.Black };
    private readonly Grid overlay = new();
    private readonly Grid guidePanel = new() { Padding = new Thickness(24, 12, 24, 0), RowSpacing = 8 };
    private readonly RowDefinition guideRow = new() { Height = new GridLength(5, GridUnitType.Star) };
    private readonly Canvas ruler = new() { Height = 20, Width = Minutes * Scale };
    private readonly TextBlock osd = Label("", 28d);
    private readonly DispatcherTimer hideTimer = new() { Interval = TimeSpan.FromMilliseconds(200) };
    private LiveProgram[] guide = [];
    private TimeZoneInfo zone = TimeZoneInfo.Local;
    private HashSet<long> favorites = [];
    private DateTime input = DateTime.UtcNow, osdUntil;
    private bool playing;

    private static TextBlock Label(string text, double size) => new()
    {
        Text = text,
        FontSize = size,
        Foreground = Theme.Ink,
        FontFamily = Theme.Font,
        TextTrimming = TextTrimming.CharacterEllipsis,
    };

    internal LiveCanvas()
    {
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        VerticalContentAlignment = VerticalAlignment.Stretch;
        var page = new Grid { Background = Theme.Bg };
        page.RowDefinitions.Add(new() { Height = new GridLength(6, GridUnitType.Star) });
        page.RowDefinitions.Add(guideRow);

        stage.Children.Add(Video);
        overlay.Children.Add(new Border { Background = VodCanvas.OverlayGradient(false), VerticalAlignment = VerticalAlignment.Bottom, Height = 120, IsHitTestVisible = false });
        Status.Margin = new Thickness(24, 20, 24, 0);
        Status.VerticalAlignment = VerticalAlignment.Top;
        overlay.Children.Add(Status);
        Pause.Background = Theme.Ink;
        Pause.Foreground = Theme.PrimaryInk;
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new Thickness(24, 0, 24, 20), VerticalAlignment = VerticalAlignment.Bottom };
        foreach (var item in new FrameworkElement[] { Pause, Stop, Reconnect, Volume, Audio, Subs, Full }) bar.Children.Add(item);
        overlay.Children.Add(bar);
        stage.Children.Add(overlay);
        osd.HorizontalAlignment = HorizontalAlignment.Center;
        osd.VerticalAlignment = VerticalAlignment.Center;
        osd.Visibility = Visibility.Collapsed;
        stage.Children.Add(osd);
        page.Children.Add(stage);

        guidePanel.RowDefinitions.Add(new() { Height = GridLength.Auto });
        guidePanel.RowDefinitions.Add(new() { Height = GridLength.Auto });
        guidePanel.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        Groups.ItemsPanel = (ItemsPanelTemplate)Microsoft.UI.Xaml.Markup.XamlReader.Load(
            "<ItemsPanelTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"><ItemsStackPanel Orientation=\"Horizontal\"/></ItemsPanelTemplate>");
        guidePanel.Children.Add(Groups);
        ruler.Margin = new Thickness(280, 0, 0, 0);
        ruler.HorizontalAlignment = HorizontalAlignment.Left;
        Grid.SetRow(ruler, 1);
        guidePanel.Children.Add(ruler);
        Grid.SetRow(Channels, 2);
        guidePanel.Children.Add(Channels);
        Grid.SetRow(guidePanel, 1);
        page.Children.Add(guidePanel);
        Content = page;

        Groups.SelectionChanged += (_, _) =>
        {
            if (Selecting || Groups.SelectedItem is not string group) return;
            Group = group;
            List();
            GroupSelected?.Invoke(group);
        };
        stage.PointerMoved += (_, _) => Wake();
        stage.Tapped += (_, e) => { if (e.OriginalSource == stage || e.OriginalSource == Video || e.OriginalSource == overlay) PointerPause?.Invoke(); Wake(); };
        stage.DoubleTapped += (_, e) => { if (e.OriginalSource == stage || e.OriginalSource == Video || e.OriginalSource == overlay) FullRequested?.Invoke(); };
        hideTimer.Tick += (_, _) =>
        {
            if (DateTime.UtcNow > osdUntil) osd.Visibility = Visibility.Collapsed;
            if (playing && !livePaused && DateTime.UtcNow - input >= TimeSpan.FromSeconds(3))
            {
                overlay.Visibility = Visibility.Collapsed;
                stage.CursorVisible(false);
            }
        };
        Loaded += (_, _) => { Wake(); hideTimer.Start(); };
        Unloaded += (_, _) => { hideTimer.Stop(); stage.CursorVisible(true); };
        SetPlaying(false);
    }

    internal void Wake()
    {
        input = DateTime.UtcNow;
        overlay.Visibility = Visibility.Visible;
        stage.CursorVisible(true);
    }

    internal void ShowOsd(string value)
    {
        osd.Text = value;
        osd.Visibility = Visibility.Visible;
        osdUntil = DateTime.UtcNow.AddMilliseconds(1200);
        Wake();
    }

    /// <summary>
    /// The playback buttons and menus work only while a channel is attached; stopping shows the
    /// controls again.
    /// </summary>
    internal void SetPlaying(bool value)
    {
        playing = value;
        foreach (var item in new Control[] { Pause, Audio, Subs }) item.IsEnabled = value;
        if (!value) Wake();
    }

    /// <summary>
    /// In full screen the guide is hidden, so the video fills the window.
    /// </summary>
    internal void Immersive(bool value)
    {
        guidePanel.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
        guideRow.Height = value ? new GridLength(0) : new GridLength(5, GridUnitType.Star);
    }

    /// <summary>
    /// Audio lists the engine's audio tracks; subtitles offer "off" and the Korean tracks only.
    /// </summary>
    internal void Tracks(VodNative native)
    {
        var values = VodSession.ReadTracks(native);
        Selecting = true;
        try
        {
            Audio.ItemsSource = values.Where(x => x.Type == "audio").ToArray();
            Subs.ItemsSource = new[] { new VodTrack(0, "sub", "", "", "", null) }
                .Concat(values.Where(x => x.Type == "sub" && SubtitlePolicy.Korean(x.Language))).ToArray();
            Audio.SelectedItem = Audio.Items.Cast<VodTrack>().FirstOrDefault(x => x.Id.ToString() == native.Read("aid"));
            Subs.SelectedItem = Subs.Items.Cast<VodTrack>().FirstOrDefault(x => x.Id.ToString() == native.Read("sid")) ?? Subs.Items[0];
        }
        finally { Selecting = false; }
    }

    /// <summary>
    /// Builds the group list ("전체" and each channel group in order) and one row per channel,
    /// then lists the rows of the selected group. An unknown zone id falls back to local time.
    /// </summary>
    internal void Set(LiveChannel[] channels, LiveProgram[] programs, string timeZoneId)
    {
        guide = programs;
        zone = TimeZoneInfo.TryFindSystemTimeZoneById(timeZoneId, out var found) ? found : TimeZoneInfo.Local;
        favorites = LivePreferences.Favorites();
        buttons.Clear();
        rows.Clear();
        foreach (var channel in channels) rows.Add(BuildRow(channel));
        string[] groups = [All, .. channels.Select(x => x.Group).Distinct()];
        Selecting = true;
        try
        {
            Groups.ItemsSource = groups;
            Groups.SelectedItem = groups.Contains(Group) ? Group : All;
        }
        finally { Selecting = false; }
        List();
        UpdateGuide();
    }

    private Row BuildRow(LiveChannel channel)
    {
        var name = Label(channel.Name, 15d);
        var now = Label("", 12d);
        now.Foreground = Theme.Sub;
        var progress = new ChannelProgress();
        var text = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(name);
        text.Children.Add(now);
        text.Children.Add(progress);
        var content = new Grid { ColumnSpacing = 10 };
        content.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new());
        if (Card?.Invoke(channel) is { Poster: not null } card)
            content.Children.Add(new PosterImage { Width = 40, Height = 40, DataContext = card });
        Grid.SetColumn(text, 1);
        content.Children.Add(text);
        var button = new LiveChannelButton(channel, () => Play?.Invoke(channel) ?? Task.CompletedTask)
        {
            Content = content,
            Width = 220,
            Height = 64,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = Theme.Surface,
            Foreground = Theme.Ink,
        };
        buttons[channel.Id] = button;
        var star = VodCanvas.Icon(favorites.Contains(channel.Id) ? "★" : "☆", 36d);
        star.Click += (_, _) =>
        {
            if (!favorites.Remove(channel.Id)) favorites.Add(channel.Id);
            LivePreferences.SaveFavorites(favorites);
            star.Content = favorites.Contains(channel.Id) ? "★" : "☆";
            List();
        };
        var cells = new Canvas { Width = Minutes * Scale, Height = 64, HorizontalAlignment = HorizontalAlignment.Left };
        var element = new Grid { ColumnSpacing = 8, Margin = new Thickness(0, 2, 0, 2) };
        element.ColumnDefinitions.Add(new() { Width = new GridLength(40) });
        element.ColumnDefinitions.Add(new() { Width = new GridLength(224) });
        element.ColumnDefinitions.Add(new());
        star.VerticalAlignment = VerticalAlignment.Center;
        element.Children.Add(star);
        Grid.SetColumn(button, 1);
        element.Children.Add(button);
        Grid.SetColumn(cells, 2);
        element.Children.Add(cells);
        return new(channel, new ListViewItem { Content = element, HorizontalContentAlignment = HorizontalAlignment.Stretch }, button, now, progress, cells, star);
    }

    /// <summary>
    /// Lists the rows of the selected group, favourites first, otherwise in the server's order.
    /// </summary>
    private void List()
    {
        var group = Groups.SelectedItem as string ?? All;
        Channels.Items.Clear();
        foreach (var row in rows.Where(x => group == All || x.Channel.Group == group).OrderBy(x => !favorites.Contains(x.Channel.Id)))
            Channels.Items.Add(row.Element);
    }

    /// <summary>
    /// Redraws the ruler and every row for the current time: the programme on air with its
    /// progress, and the timetable cells with a line at now.
    /// </summary>
    internal void UpdateGuide()
    {
        var at = DateTimeOffset.UtcNow;
        var data = LiveGridModel.Build(rows.Select(x => x.Channel), guide, at, Minutes, zone);
        ruler.Children.Clear();
        foreach (var (offset, label) in data.Ticks)
        {
            var tick = Label(label, 11d);
            tick.Foreground = Theme.Mute;
            Canvas.SetLeft(tick, offset * Scale);
            ruler.Children.Add(tick);
        }
        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            var current = LiveWire.Guide(row.Channel, guide).FirstOrDefault(x => x.Start <= at && x.End > at);
            row.Now.Text = current?.Title ?? "편성 정보 없음";
            row.Progress.Value = current is null ? 0 : (at - current.Start) / (current.End - current.Start) * 100;
            row.Cells.Children.Clear();
            foreach (var cell in data.Rows[i].Cells)
            {
                var box = new Border
                {
                    Width = Math.Max(1, cell.Length * Scale - 2),
                    Height = 60,
                    Padding = new Thickness(8, 6, 8, 6),
                    CornerRadius = new CornerRadius(4),
                    Background = cell.OnAir ? Theme.Surface2 : Theme.Surface,
                    BorderBrush = cell.OnAir ? Theme.Accent : Theme.Line,
                    BorderThickness = new Thickness(1),
                };
                var text = new StackPanel();
                text.Children.Add(Label(cell.Title, 13d));
                var time = Label(cell.Time, 11d);
                time.Foreground = Theme.Mute;
                text.Children.Add(time);
                box.Child = text;
                ToolTipService.SetToolTip(box, cell.Title + " · " + cell.Time);
                Canvas.SetLeft(box, cell.Start * Scale);
                Canvas.SetTop(box, 2);
                row.Cells.Children.Add(box);
            }
            var line = new Rectangle { Width = 2, Height = 64, Fill = Theme.Accent, IsHitTestVisible = false };
            Canvas.SetLeft(line, data.Now * Scale);
            row.Cells.Children.Add(line);
        }
    }
}
