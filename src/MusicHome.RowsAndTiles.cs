/*
 * Home screen helpers for the music player. When a saved favourite can no longer be opened, a
 * dialog asks whether to drop it; if the user agrees, the app leaves the page showing it and then
 * removes it off the UI thread. Small records carry search labels, results, notes and playlist
 * rows, and their ToString gives the text a list shows. Two tile controls build their visual tree
 * once and are refreshed later through Set or Bind.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Windows.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using static Norrevel.Windows.MusicAccent;

namespace Norrevel.Windows.Dev;

internal sealed partial class MusicHome : Grid
{
    /// <summary>
    /// Shows a confirm dialog and forgets the item only when the user picks the primary button; any
    /// notice that comes back is shown afterwards.
    /// </summary>
    private async Task ForgetSaved(MusicSavedItem item)
    {
        // A WinUI 3 ContentDialog needs a XamlRoot to show, so while this grid is not in a live
        // tree the whole request is skipped.
        if (XamlRoot is null) return;
        // DefaultButton is Close, so pressing Enter dismisses the dialog rather than dropping the
        // favourite.
        var confirm = await new ContentDialog
        {
            Title = "찾을 수 없어요",
            Content = $"「{item.Title}」을(를) 지금 열 수 없어요.",
            PrimaryButtonText = "찜 빼기", CloseButtonText = "닫기",
            DefaultButton = ContentDialogButton.Close, XamlRoot = XamlRoot,
        }.ShowAsync();
        // The pattern copies Saved into a local, so the later Remove call uses the same store that
        // was checked here, even if the property changes during the await.
        if (confirm != ContentDialogResult.Primary || Saved is not { } saved) return;
        // If a page is open and it shows this very item, the app goes back first so that page does
        // not stay on an entry that is being removed.
        if (pages.Count > 0 && ShownSavedKey() == item.Key) Back();
        // Remove runs on a pool thread, and its result is either a notice for the user or null.
        var notice = await Task.Run(() => saved.Remove(item));
        if (notice is not null) Notice(notice);
    }
}

/// <summary>검색 — 라벨 한 줄.</summary>
internal sealed record MusicSearchLabel(string Text)
{
    /// <summary>
    /// ToString returns the label text, so a list that shows items by their string shows the label
    /// itself.
    /// </summary>
    public override string ToString() => Text;
}

/// <summary>
/// 검색 결과 한 장 — Hit 은 받은 그대로, Client 는 표지를 받아 낼 손, Best 는 맨 위 장.
/// </summary>
internal sealed record MusicSearchCard(MusicSearchHit Hit, HttpClient Client, bool Best = false)
{
    public override string ToString() => Hit.Title;
}

/// <summary>
/// 검색 안내 한 줄 — Retry 일 때만 '다시 해 보기' 가 붙는다.
/// </summary>
internal sealed record MusicSearchNote(string Text, bool Retry = false)
{
    public override string ToString() => Text;
}

/// <summary>재생목록 칸.</summary>
internal sealed record MusicPlaylistCard(MusicPlaylist Playlist)
{
    public override string ToString() => Playlist.Name;
}

/// <summary>재생목록의 곡 한 줄 — 몇 번째인지와 전체 곡 수.</summary>
internal sealed record MusicPlaylistLine(MusicPlaylistTrack Track, int Index, int Count, HttpClient Client)
{
    public override string ToString() => Track.Entry.Title;
}

/// <summary>
/// 홈의 칸 하나 — 색 그라데이션 배경 위에 아이콘과 제목.
/// </summary>
internal sealed class MusicHomeTile : Button
{
    /// <summary>
    /// The stops are fields so Set can recolour the gradient in place, and the brush runs from
    /// offset 0 at the top-left to offset 1 at the bottom-right.
    /// </summary>
    private readonly GradientStop strong = new() { Offset = 0 },
                                  weak = new() { Offset = 1 };
    private readonly FontIcon icon;
    private readonly TextBlock title = new()
    {
        FontSize = 15, FontWeight = FontWeights.Bold, Foreground = Theme.Ink,
        TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1,
    };
    private readonly TextBlock line = new()
    {
        FontSize = 12, Foreground = Theme.Ink, Opacity = 0.70,
        TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1,
    };
    /// <summary>
    /// An empty top-right overlay that callers can fill, for example with a badge.
    /// </summary>
    internal readonly Grid Corner = new() { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top };

    internal MusicHomeTile(string glyph, Action click)
    {
        Template = Theme.PlainButtonTemplate; Background = Theme.Surface2;
        BorderThickness = new Thickness(0); Padding = new Thickness(0);
        CornerRadius = new CornerRadius(16); Height = 96;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        VerticalContentAlignment = VerticalAlignment.Stretch;
        icon = MusicLists.Glyph(glyph, 22);
        icon.HorizontalAlignment = HorizontalAlignment.Left;
        icon.VerticalAlignment = VerticalAlignment.Top;
        icon.Margin = new Thickness(14);

        var surface = new Grid
        {
            Background = new LinearGradientBrush
            {
                StartPoint = new global::Windows.Foundation.Point(0, 0),
                EndPoint = new global::Windows.Foundation.Point(1, 1),
                GradientStops = { strong, weak },
            },
            Children =
            {
                icon,
                new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(14),
                    Children = { title, line },
                },
                Corner,
            },
        };
        Content = new Border { CornerRadius = new CornerRadius(16), Height = 96, Child = surface };
        // A click only invokes the callback given to the constructor.
        Click += (_, _) => click();
    }

    /// <summary>색과 글을 받는다.</summary>
    internal void Set(Color color, string titleText, string lineText)
    {
        // Both stops come from one colour through Alpha, at 0.42 and 0.12, so the tile fades from
        // strong to faint along its diagonal while the icon keeps the full colour.
        strong.Color = Alpha(color, 0.42);
        weak.Color = Alpha(color, 0.12);
        icon.Foreground = new SolidColorBrush(color);
        title.Text = titleText;
        line.Text = lineText;
        // Screen readers announce the tile by its title, not by its subtitle line.
        AutomationProperties.SetName(this, titleText);
    }
}

/// <summary>재생목록 칸 — 표제와 곡 수.</summary>
internal sealed class MusicPlaylistTile : Grid
{
    private readonly TextBlock name = new() { FontWeight = FontWeights.Bold, Foreground = Theme.Ink, TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 2 };
    private readonly TextBlock count = new() { FontSize = 12, Foreground = Theme.Sub };
    /// <summary>
    /// A fixed 120 by 120 square; the mark sits at the top-left and the text stack sits at the
    /// bottom.
    /// </summary>
    internal MusicPlaylistTile() { Width = 120; Height = 120; Padding = new Thickness(12); CornerRadius = new CornerRadius(13); Background = Theme.Surface2;
        var mark = MusicLists.Glyph("\uE8D6", 20); mark.Foreground = Theme.Sub; mark.HorizontalAlignment = HorizontalAlignment.Left; mark.VerticalAlignment = VerticalAlignment.Top; Children.Add(mark);
        Children.Add(new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, Children = { name, count } }); }
    /// <summary>
    /// The count is the number plus a suffix, so a TrackCount of 12 shows as "12곡".
    /// </summary>
    internal void Bind(MusicPlaylistCard card) { name.Text = card.Playlist.Name; count.Text = card.Playlist.TrackCount + "곡"; }
}
