/*
 * Builds the music side panel: a queue entry record, a clock formatter for playback seconds, and a
 * panel that switches between a now-playing view and a full-queue list. Show is the entry point.
 * It stores each snapshot and then either rebuilds the queue rows or refreshes the cover, title,
 * artist, lyrics preview and upcoming songs. Queue swaps which view is visible, clears the row
 * cache and replays the stored snapshot, so the newly shown view catches up at once. Lyrics
 * requests are keyed by the part's text, and a result is dropped if another song was requested
 * while it loaded.
 */
using System.Net.Http;
using System.Text.Json;
using Windows.UI;
// 음악 — 지금 재생 패널과 대기열
namespace Norrevel.Windows.Dev
{
  using Button = Microsoft.UI.Xaml.Controls.Button;
  using DispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue;
  using DispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;
  using FrameworkElement = Microsoft.UI.Xaml.FrameworkElement;
  using Grid = Microsoft.UI.Xaml.Controls.Grid;
  using Orientation = Microsoft.UI.Xaml.Controls.Orientation;
  using ScrollViewer = Microsoft.UI.Xaml.Controls.ScrollViewer;
  using StackPanel = Microsoft.UI.Xaml.Controls.StackPanel;
  using TextBlock = Microsoft.UI.Xaml.Controls.TextBlock;
  /// <summary>대기열의 한 곡 — 화면 행, 앨범, 트랙, 파트를 함께 담는다.</summary>
  internal sealed record MusicQueueItem(LibraryRow View, MusicAlbum Album, MusicTrack Track, MusicPart Part)
  {
    /// <summary>곡 목록·대기열의 한 줄에 쓰는 부가문 — 트랙 아티스트가 있으면 그것을, 없으면 앨범 아티스트를 쓴다.</summary>
    internal string Artist => Track.Artist ?? Album.ArtistTitle ?? "";
    public override string ToString() => Track.Title;
  }
  /// <summary>초를 재생 시계로 — 1분 미만이어도 0:05 꼴을 지키는 우리 음악의 서법.</summary>
  internal static class MusicTime
  {
    internal static string Clock(double seconds)
    {
      // Drops the fraction and clamps negatives to zero, so 65.9 becomes 65 and -3 becomes 0.
      var whole = (long)Math.Max(0, Math.Floor(seconds));
      // Below an hour, minutes are not padded but seconds are: 65 gives "1:05" and 5 gives "0:05".
      // From 3600 up, hours are added and minutes are padded: 3725 gives "1:02:05".
      return whole < 3600 ? $"{whole / 60}:{whole % 60:00}" : $"{whole / 3600}:{whole / 60 % 60:00}:{whole % 60:00}";
    }
  }
  /// <summary>지금 재생 패널 — 표지, 제목, 아티스트, 가사 미리보기, 다음 곡, 그리고 '대기열 전체' 목록.</summary>
  internal sealed class MusicNowPanel : Microsoft.UI.Xaml.Controls.Grid
  {
    internal const double PanelWidth = 340;
    private readonly MusicCover cover = new(292, 600, 16, true);
    private readonly TextBlock heading = new()
    {
      Text = "지금 재생",
      FontSize = 17,
      FontWeight = Microsoft.UI.Text.FontWeights.Bold,
      Foreground = Theme.Ink,
      VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center
    };
    private readonly TextBlock title = new()
    {
      FontSize = 20,
      FontWeight = Microsoft.UI.Text.FontWeights.Bold,
      Foreground = Theme.Ink,
      TextTrimming = Microsoft.UI.Xaml.TextTrimming.CharacterEllipsis,
      MaxLines = 1
    };
    private readonly TextBlock artist = new()
    {
      FontSize = 14,
      Foreground = Theme.Sub,
      TextTrimming = Microsoft.UI.Xaml.TextTrimming.CharacterEllipsis,
      MaxLines = 1
    };
    /// <summary>
    /// A single brush instance is shared by the lyrics preview and the queue button, so setting its
    /// Color when the cover is tinted recolors both.
    /// </summary>
    private readonly Microsoft.UI.Xaml.Media.SolidColorBrush accent = new(MusicAccent.Pink);
    private readonly MusicLyricsPreview preview;
    private readonly MusicUpNext upNext;
    private readonly ScrollViewer nowView = new() { HorizontalScrollMode = Microsoft.UI.Xaml.Controls.ScrollMode.Disabled, VerticalScrollBarVisibility = Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Auto };
    /// <summary>오른쪽 열의 '대기열 전체' 목록 — 누른 곡을 바로 재생한다.</summary>
    private readonly LeanListView queueView = MusicLists.Column();
    /// <summary>
    /// Bound as the queue list's ItemsSource. Show clears and refills it in place instead of
    /// replacing it.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<object> queueRows = [];
    private readonly Microsoft.UI.Xaml.Controls.Button queueButton;
    /// <summary>
    /// Together with rowsIndex, records which queue instance and index the current rows were built
    /// from.
    /// </summary>
    private IReadOnlyList<MusicQueueItem>? rowsQueue;
    /// <summary>
    /// -2 never equals a snapshot index, not even -1, so after a reset the next Show always
    /// rebuilds the rows.
    /// </summary>
    private int rowsIndex = -2;
    private readonly Func<MusicQueueItem, HttpClient, Task<MusicLyricsResult>> lyrics;
    /// <summary>
    /// Holds the part text of the last lyrics request. Clearing it to null makes LoadLyrics fetch
    /// again for the same song.
    /// </summary>
    private string? lyricsKey;
    /// <summary>
    /// Holds the last snapshot, so Queue and the lyrics code can reuse it without waiting for a new
    /// one.
    /// </summary>
    private MusicSnapshot? state;
    internal bool QueueOpen => queueView.Visibility == Microsoft.UI.Xaml.Visibility.Visible;
    internal MusicNowPanel(MusicControls controls, MusicExtras extras, Action open, Action collapse)
    {
      Width = PanelWidth;
      Background = Theme.Surface;
      CornerRadius = new Microsoft.UI.Xaml.CornerRadius(16);
      Padding = new(20, 14, 20, 16);
      RowDefinitions.Add(new Microsoft.UI.Xaml.Controls.RowDefinition { Height = Microsoft.UI.Xaml.GridLength.Auto });
      RowDefinitions.Add(new Microsoft.UI.Xaml.Controls.RowDefinition { Height = new(1, Microsoft.UI.Xaml.GridUnitType.Star) });
      lyrics = extras.Lyrics;
      var header = new Grid { Margin = new(0, 0, 0, 12) };
      header.ColumnDefinitions.Add(new() { Width = new(1, Microsoft.UI.Xaml.GridUnitType.Star) });
      header.ColumnDefinitions.Add(new() { Width = Microsoft.UI.Xaml.GridLength.Auto });
      header.Children.Add(heading);
      var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
      // Each click inverts the current visibility, so the same button both opens and closes the
      // queue list.
      queueButton = MusicLists.Icon("\uE8FD", "대기열 전체", 36, 15, () => Queue(!QueueOpen));
      actions.Children.Add(queueButton);
      actions.Children.Add(MusicLists.Icon("\uE89F", "지금 재생 패널 접기", 36, 15, collapse));
      Microsoft.UI.Xaml.Controls.Grid.SetColumn(actions, 1);
      header.Children.Add(actions);
      Children.Add(header);
      // 가사 미리보기 — 재생 화면을 여는 수단과, 가사를 다시 불러오는 수단.
      preview = new(accent, open, () => { lyricsKey = null; LoadLyrics(); });
      upNext = new(5, index => controls.Select(index)) { Margin = new(-4, 18, -4, 0) };
      var nowStack = new StackPanel { Spacing = 4 };
      var coverButton = new Button { Content = cover, Template = Theme.PlainButtonTemplate, Background = Theme.Clear, Padding = new(0), BorderThickness = new(0), HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center };
      Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(coverButton, "재생 화면 열기");
      coverButton.Click += (_, _) => open();
      nowStack.Children.Add(coverButton);
      title.Margin = new(0, 14, 0, 0);
      nowStack.Children.Add(title);
      nowStack.Children.Add(artist);
      preview.Margin = new(0, 10, 0, 0);
      nowStack.Children.Add(preview);
      nowStack.Children.Add(upNext);
      nowView.Content = nowStack;
      Microsoft.UI.Xaml.Controls.Grid.SetRow(nowView, 1);
      Children.Add(nowView);
      // 차례 숫자 대신 지금 재생 곡에만 ♪.
      MusicLists.Tiles(queueView, _ => new MusicTopRowView(null), (tile, item) =>
      {
        // A row at index 3 that is not current shows "4". The current row shows ♪ instead of its
        // number.
        var row = (MusicQueueRow)item;
        ((MusicTopRowView)tile).Bind(new(new(null, row.Item.Track.Title, row.Item.Artist, row.Item.Album.Title, row.Item.Album.Thumb, null, null, row.Item.View, row.Item.Part) { RankText = row.Current ? "♪" : $"{row.Index + 1}" }, row.Index, state?.Node));
      });
      // 클릭은 한 번의 Invoke로 끝낸다.
      queueView.ItemClick += (_, e) => { if (e.ClickedItem is MusicQueueRow row) controls.Select(row.Index); };
      queueView.ItemsSource = queueRows;
      queueView.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
      Microsoft.UI.Xaml.Controls.Grid.SetRow(queueView, 1);
      Children.Add(queueView);
      // Whenever the cover reports a color, it is mapped through MusicAccent.Of into the shared
      // accent brush.
      cover.Tinted = color => accent.Color = MusicAccent.Of(color);
    }
    /// <summary>오른쪽 열을 '대기열 전체'로 바꾸거나 지금 재생으로 되돌린다.</summary>
    internal void Queue(bool on)
    {
      queueView.Visibility = on ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
      nowView.Visibility = on ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
      heading.Text = on ? "대기열 전체" : "지금 재생";
      queueButton.Foreground = on ? accent : Theme.Ink;
      // Without this reset, Show could return early and keep rows built before the list was
      // hidden.
      rowsIndex = -2;
      // Before the first snapshot arrives there is nothing to replay, so the view only changes its
      // visibility.
      if (state is not null) Show(state);
    }
    private void LoadLyrics()
    {
      // Nothing is fetched while the panel is hidden, when there is no current item, or when this
      // part was already requested.
      if (Visibility != Microsoft.UI.Xaml.Visibility.Visible || state?.Item is not { } item || lyricsKey == item.Part.ToString()) return;
      _ = Lyrics(item);
    }
    private async Task Lyrics(MusicQueueItem item)
    {
      // The key is set before awaiting, so a newer request made during the await changes
      // lyricsKey.
      var key = lyricsKey = item.Part.ToString();
      preview.Show(MusicLyricsResult.Loading, 0);
      var result = await lyrics(item, state?.Node);
      // The result is shown only if no other song was requested meanwhile. Position is read after
      // the await, so the preview starts at the current time.
      if (key == lyricsKey) preview.Show(result, (long)((state?.Position ?? 0) * 1000));
    }
    internal void Show(MusicSnapshot value)
    {
      state = value;
      // A snapshot without an item is still stored, but the visible content stays as it was.
      if (value.Item is not { } item) return;
      if (QueueOpen)
      {
        // 지난 곡은 생략하고 지금 곡부터만 담고, 대기열이 바뀌거나 곡이 넘어갈 때만 다시 채운다.
        if (ReferenceEquals(value.Queue, rowsQueue) && value.Index == rowsIndex) return;
        rowsQueue = value.Queue;
        rowsIndex = value.Index;
        queueRows.Clear();
        // With Index 2 in a queue of 6, rows 2 to 5 are added and only row 2 is current. With
        // Index -1, the rows start at 0 and none is current.
        for (var index = Math.Max(0, value.Index); index < value.Queue.Count; index++) queueRows.Add(new MusicQueueRow(value.Queue[index], index, index == value.Index));
        return;
      }
      // These updates run only while the queue list is closed. Queue(false) replays the stored
      // snapshot so they catch up.
      cover.Show(value.Node, item.View.Id, item.Album.Thumb);
      title.Text = item.Track.Title;
      artist.Text = item.Artist;
      LoadLyrics();
      // Snapshot positions are in seconds, while the preview takes milliseconds: 12.5 becomes
      // 12500.
      preview.Position((long)(value.Position * 1000));
      upNext.Show(value);
    }
  }
  /// <summary>'대기열 전체' 목록의 한 줄 — 곡, 대기열 속 차례, 지금 재생 여부.</summary>
  internal sealed record MusicQueueRow(MusicQueueItem Item, int Index, bool Current)
  {
    public override string ToString() => Item.Track.Title;
  }
}
