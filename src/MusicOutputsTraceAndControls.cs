/*
 * Lists audio outputs by asking the native engine for a JSON device list and keeping only names
 * that start with "wasapi/". It appends timestamped trace lines to a file named by an environment
 * variable, and the first write starts a listener that counts TLS handshakes. It also builds two
 * controls: a chip that opens one saved card and hides itself when unbound, and a side menu of
 * fixed pages plus playlist rows that are reused across refreshes and highlighted by key.
 * MusicSlotLease uses an injected millisecond clock to decide when a part needs its ticket checked
 * again and when progress is due; only TicketChecked, Reported and Release change its state.
 */
using System;
using System.Linq;
using System.Net.Http;
using Microsoft.UI.Xaml.Controls;

namespace Norrevel.Windows.Dev;

internal sealed record MusicOutput(string Device = "", bool BitPerfect = false);

internal sealed record MusicOutputDevice(string Name, string Label)
{
    /// <summary>
    /// Controls that display an item through ToString show the description rather than the engine's
    /// device name.
    /// </summary>
    public override string ToString() => Label;
}

internal static class MusicOutputs
{
    /// <summary>
    /// Creates an engine for this single read and disposes it afterwards. When no root is given,
    /// the engine folder beside the application is used.
    /// </summary>
    internal static System.Collections.Generic.IReadOnlyList<MusicOutputDevice> List(string? root = null)
    {
        using var engine = new VodNative(root ?? System.IO.Path.Combine(
            AppContext.BaseDirectory,
            "engine"), false, false, true);
        return Parse(engine.Read("audio-device-list"));
    }

    /// <summary>
    /// Never throws on malformed JSON and never returns null. Empty or whitespace input, a root
    /// that isn't an array, or text that fails to parse all give an empty list.
    /// </summary>
    internal static System.Collections.Generic.IReadOnlyList<MusicOutputDevice> Parse(string json)
    {
        var devices = new System.Collections.Generic.List<MusicOutputDevice>();
        if (string.IsNullOrWhiteSpace(json)) return devices;
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != System.Text.Json.JsonValueKind.Array) return devices;
            foreach (var device in document.RootElement.EnumerateArray())
            {
                var name = CatalogRules.String(device, "name");
                // Entries with no name, or whose name lacks the case-sensitive "wasapi/" prefix,
                // are skipped. For example, "wasapi/x" is kept and "auto" is dropped.
                if (name is null || !name.StartsWith("wasapi/", StringComparison.Ordinal)) continue;
                var label = CatalogRules.String(device, "description");
                // A blank description falls back to the name, so {"name":"wasapi/x"} yields the
                // Label "wasapi/x".
                devices.Add(new(name, string.IsNullOrWhiteSpace(label) ? name : label));
            }
        }
        catch (System.Text.Json.JsonException)
        {
        }
        return devices;
    }
}

internal static class MusicTrace
{
    /// <summary>
    /// Read once when the class first loads, so changing the variable later has no effect in a
    /// running process. Tracing is on whenever the variable exists.
    /// </summary>
    private static readonly string? path = Environment.GetEnvironmentVariable("NORREVEL_PERF_TRACE");
    /// <summary>
    /// Serializes appends from different threads so lines don't interleave.
    /// </summary>
    private static readonly object sync = new();
    internal static bool On => path is not null;

    internal static void Write(string text)
    {
        if (path is null) return;
        // Called on every write, but Start creates the listener only while none exists.
        MusicNetTrace.Start();
        // Any exception from the append is swallowed, so a failed trace write never reaches the
        // caller.
        try
        {
            // Each line is local time with milliseconds, a tab, "music " and the text, e.g.
            // "14:03:07.250\tmusic open".
            lock (sync) System.IO.File.AppendAllText(path,
                $"{DateTime.Now:HH:mm:ss.fff}\tmusic {text}\n");
        }
        catch
        {
        }
    }
}

internal sealed class MusicNetTrace : System.Diagnostics.Tracing.EventListener
{
    /// <summary>
    /// The static reference keeps the single listener alive for the life of the process.
    /// </summary>
    private static MusicNetTrace? listener;
    private static readonly object startSync = new();
    /// <summary>
    /// Counts HandshakeStart events. The increment is interlocked because events can arrive on any
    /// thread.
    /// </summary>
    internal static int Handshakes;

    internal static void Start()
    {
        lock (startSync) if (listener is null && MusicTrace.On) listener = new();
    }

    protected override void OnEventSourceCreated(System.Diagnostics.Tracing.EventSource source)
    {
        // Only the System.Net.Security source is enabled, at Informational level, so no other
        // source reaches OnEventWritten.
        if (source.Name == "System.Net.Security") EnableEvents(source,
            System.Diagnostics.Tracing.EventLevel.Informational);
    }

    protected override void OnEventWritten(System.Diagnostics.Tracing.EventWrittenEventArgs e)
    {
        if (e.EventName == "HandshakeStart") System.Threading.Interlocked.Increment(ref Handshakes);
    }
}

// 빠른 실행 칸: 저장한 항목 하나를 바로 연다
internal sealed class MusicShortcutChip : Button
{
    /// <summary>
    /// The currently bound card. Clicks do nothing while it is null.
    /// </summary>
    private MusicSavedCard? card;
    private readonly MusicCover cover = new(40, 80, 8, true);
    private readonly TextBlock name;

    internal MusicShortcutChip(System.Action<object> open)
    {
        // Starts hidden; only Bind with a card makes it visible.
        Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        Template = Theme.PlainButtonTemplate;
        Background = Theme.Surface;
        CornerRadius = new(12);
        BorderThickness = new(0);
        Padding = new(8, 0, 12, 0);
        Height = 56;
        HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch;
        HorizontalContentAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch;

        var row = new Grid { ColumnSpacing = 10 };
        row.ColumnDefinitions.Add(
            new() { Width = Microsoft.UI.Xaml.GridLength.Auto });
        row.ColumnDefinitions.Add(new() { Width = new(1, Microsoft.UI.Xaml.GridUnitType.Star) });
        cover.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center;
        row.Children.Add(cover);
        name = new()
        {
            FontSize = 14,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = Theme.Ink,
            TextTrimming = Microsoft.UI.Xaml.TextTrimming.CharacterEllipsis,
            MaxLines = 1,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center
        };
        Grid.SetColumn(name, 1);
        row.Children.Add(name);
        Content = row;
        // Reads card at click time, so a later Bind changes what the next click opens.
        Click += (_, _) => { if (card is not null) open(card); };
    }

    /// <summary>
    /// Binding null only hides the chip and leaves the old title and cover in place. A card sets
    /// the title, the accessible name, 0.45 opacity when dimmed, a round cover for artists, and the
    /// cover image.
    /// </summary>
    internal void Bind(MusicSavedCard? value)
    {
        card = value;
        Visibility = value is null ? Microsoft.UI.Xaml.Visibility.Collapsed
            : Microsoft.UI.Xaml.Visibility.Visible;
        if (value is null) return;
        name.Text = value.Item.Title;
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(this, value.Item.Title);
        Opacity = value.Dim ? 0.45 : 1;
        cover.Round(MusicSavedApi.IsArtist(value));
        // Passes 0 as the id when the card has no View.
        cover.Show(value.Client, value.View?.Id ?? 0, value.Item.Thumb);
    }
}

// 왼쪽 메뉴: 고정 항목과 내 플리 목록
internal sealed class MusicSideMenu : Grid
{
    internal const double FullWidth = 220, IconWidth = 72;
    /// <summary>
    /// Kept apart from fixedItems so Compact can hide this label together with the fixed labels.
    /// </summary>
    private readonly (Button Button, TextBlock Label) create;
    private readonly System.Action<MusicPlaylist> openPlaylist;
    /// <summary>
    /// Keyed by the same page key that is passed to go and compared in Mark.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, (Button Button, TextBlock Label)> fixedItems = new();
    /// <summary>
    /// Only ever grows; rows beyond the current list are collapsed, not removed.
    /// </summary>
    private readonly System.Collections.Generic.List<(Button Button, TextBlock Label)> playlistItems = new();
    private readonly StackPanel playlistPanel = new() { Spacing = 2 };
    private readonly TextBlock listsHeading = new()
    {
        Text = "내 플리",
        FontSize = 13,
        FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
        Foreground = Theme.Mute,
        Margin = new(12, 18, 0, 6)
    };
    /// <summary>
    /// Indexed in step with playlistItems, so row i shows shown[i].
    /// </summary>
    private readonly System.Collections.Generic.List<MusicPlaylist> shown = new();
    /// <summary>
    /// Remembers the last key so Lists can reapply the highlight after rows change.
    /// </summary>
    private string marked = "";

    internal MusicSideMenu(System.Action<string> go,
        System.Action<MusicPlaylist> openPlaylist, System.Action createPlaylist)
    {
        this.openPlaylist = openPlaylist;
        Width = FullWidth;
        Padding = new(0, 0, 16, 0);
        // Row 0 sizes to the fixed items; row 1 takes the remaining height for the scrolling
        // playlists.
        RowDefinitions.Add(new() { Height = Microsoft.UI.Xaml.GridLength.Auto });
        RowDefinitions.Add(new() { Height = new(1, Microsoft.UI.Xaml.GridUnitType.Star) });
        var fixedPanel = new StackPanel { Spacing = 2 };
        (string Key, string Icon, string Label)[] entries =
        [
            ("home", "\uE80F", "홈"),
            ("search", "\uE721", "검색"),
            ("favorites", "\uEB51", "애창곡"),
            ("saved", "\uE8F1", "찜"),
            ("recent", "\uE81C", "최근 재생")
        ];
        foreach (var entry in entries)
        {
            // Each iteration has its own entry variable, so every button passes its own key to go.
            var row = Item(entry.Icon, entry.Label, () => go(entry.Key));
            fixedItems[entry.Key] = row;
            fixedPanel.Children.Add(row.Button);
        }
        fixedPanel.Children.Add(listsHeading);
        create = Item("\uE710", "만들기", createPlaylist);
        create.Button.Foreground = Theme.Sub;
        fixedPanel.Children.Add(create.Button);
        Children.Add(fixedPanel);
        // 목록이 늘어도 고정 항목은 화면에 남아 있다
        var scroll = new ScrollViewer
        {
            HorizontalScrollMode = Microsoft.UI.Xaml.Controls.ScrollMode.Disabled,
            VerticalScrollBarVisibility = Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Auto,
            Content = playlistPanel
        };
        Grid.SetRow(scroll, 1);
        Children.Add(scroll);
    }

    private static (Button Button, TextBlock Label) Item(string glyph, string text, System.Action click)
    {
        var label = new TextBlock
        {
            Text = text,
            FontSize = 15,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
            TextTrimming = Microsoft.UI.Xaml.TextTrimming.CharacterEllipsis,
            MaxLines = 1
        };
        var row = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 14 };
        row.Children.Add(MusicLists.Glyph(glyph, 17));
        row.Children.Add(label);
        var button = new Button
        {
            Content = row,
            Template = Theme.PlainButtonTemplate,
            Background = Theme.Clear,
            Foreground = Theme.Ink,
            BorderThickness = new(0),
            CornerRadius = new(8),
            Height = 44,
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
            HorizontalContentAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left,
            Padding = new(14, 0, 10, 0)
        };
        // 접힌 모드는 글자가 사라지므로, 무엇을 누르는지 말로 남긴다
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(button, text);
        Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(button, text);
        button.Click += (_, _) => click();
        return (button, label);
    }

    /// <summary>
    /// Switches between 72 and 220 width. Compact mode hides every label, the heading and the whole
    /// playlist panel, leaving only the fixed icons and the create icon.
    /// </summary>
    internal void Compact(bool on)
    {
        Width = on ? IconWidth : FullWidth;
        foreach (var item in fixedItems.Values.Append(create))
        {
            item.Label.Visibility = on ? Microsoft.UI.Xaml.Visibility.Collapsed
                : Microsoft.UI.Xaml.Visibility.Visible;
        }
        listsHeading.Visibility = playlistPanel.Visibility = on
            ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
    }

    /// <summary>
    /// Copies the list, then adds rows only when there are more playlists than rows. For example, 5
    /// playlists followed by 3 collapses rows 3 and 4; a later list of 6 reuses rows 0 to 4 and
    /// creates one new row.
    /// </summary>
    internal void Lists(System.Collections.Generic.IReadOnlyList<MusicPlaylist> playlists)
    {
        shown.Clear();
        shown.AddRange(playlists);
        while (playlistItems.Count < shown.Count)
        {
            // The row index is captured rather than the playlist, so a click opens whatever
            // playlist currently sits at that index.
            var slot = playlistItems.Count;
            var created = Item("\uE8FD", "", () =>
            {
                // 목록이 줄어든 뒤 남은 슬롯은 누르면 무시한다
                if (slot < shown.Count) openPlaylist(shown[slot]);
            });
            created.Button.Foreground = Theme.Sub;
            playlistItems.Add(created);
            playlistPanel.Children.Add(created.Button);
        }
        for (var i = 0; i < playlistItems.Count; i++)
        {
            var (button, label) = playlistItems[i];
            button.Visibility = i < shown.Count ? Microsoft.UI.Xaml.Visibility.Visible
                : Microsoft.UI.Xaml.Visibility.Collapsed;
            if (i >= shown.Count) continue;
            label.Text = shown[i].Name;
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(button, shown[i].Name);
            Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(button, shown[i].Name);
        }
        // Rows may now show different playlists, so the saved key is painted again.
        Mark(marked);
    }

    /// <summary>
    /// A key matches either a fixed page key or "playlist:" plus an Id. For example, "playlist:42"
    /// highlights the row whose playlist Id is 42; an unknown key clears every highlight.
    /// </summary>
    internal void Mark(string key)
    {
        marked = key;
        foreach (var (entry, item) in fixedItems) Paint(item.Button, entry == key);
        for (var i = 0; i < playlistItems.Count; i++)
        {
            Paint(playlistItems[i].Button,
                i < shown.Count && key == "playlist:" + shown[i].Id);
        }
    }

    private static void Paint(Button button, bool on)
    {
        button.Background = on ? Theme.Glass : Theme.Clear;
        button.FontWeight = on ? Microsoft.UI.Text.FontWeights.Bold
            : Microsoft.UI.Text.FontWeights.Normal;
    }
}

internal sealed record MusicSlotSample(MusicPart Part, long PositionMs, long DurationMs);

/// <summary>
/// Tracks one claimed part against a clock. A ticket check grants a short reservation, and each
/// report grants a longer lease and restarts the progress interval.
/// </summary>
internal sealed class MusicSlotLease
{
    private System.Func<long> nowMs;
    /// <summary>
    /// Validity window after TicketChecked. LeaseMs is the window after Reported, and ProgressMs is
    /// the minimum gap between reports.
    /// </summary>
    private const long ReservationMs = 20000;
    private const long LeaseMs = 40000;
    private const long ProgressMs = 5000;
    private long? renewedAt;
    private long? reportedAt;
    private MusicPart? claimed;
    private bool reservation;

    public MusicSlotLease(System.Func<long> nowMs)
    {
        this.nowMs = nowMs;
    }

    /// <summary>
    /// With renewedAt cleared, Expired is true, so the next NeedsTicket returns true whatever part
    /// is passed.
    /// </summary>
    internal void Release()
    {
        renewedAt = null;
        reportedAt = null;
        claimed = null;
        reservation = false;
    }

    /// <summary>
    /// True for a different part or an expired window. For example, TicketChecked at 1000 makes
    /// NeedsTicket false at 20999 and true at 21000.
    /// </summary>
    internal bool NeedsTicket(MusicPart part)
    {
        return claimed != part || Expired();
    }

    private bool Expired()
    {
        // Expired when never renewed, or once elapsed time reaches 20000 ms after a ticket check
        // or 40000 ms after a report.
        return renewedAt is not { } renewed
            || nowMs() - renewed >= (reservation ? ReservationMs : LeaseMs);
    }

    internal void TicketChecked(MusicPart part)
    {
        claimed = part;
        renewedAt = nowMs();
        reservation = true;
    }

    // 보고 한 번은 임대를 갱신한다. 별도 연장 호출이 필요하지 않다
    internal void Reported(MusicPart part)
    {
        claimed = part;
        // For example, a report at 5000 keeps the lease valid until 45000 and makes progress due
        // again at 10000.
        renewedAt = reportedAt = nowMs();
        reservation = false;
    }

    internal bool ProgressDue()
    {
        // True before any report and after Release; otherwise true once 5000 ms have passed since
        // the last report.
        return reportedAt is not { } reported || nowMs() - reported >= ProgressMs;
    }
}
