/*
 * Builds the rows of a track table: a static Header makes the column-title row, and each
 * MusicTrackTableRow shows one track's number, title, duration and a more button. Both call
 * Columns, so their column widths line up. Bind sets or replaces the row's track at any time, and
 * pointer events drive Hover. The menu button and right click read the track through a lambda, so
 * rebinding needs no rewiring. MusicDiscLabel makes the heading that separates sections.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Norrevel.Windows.Dev;

// 사진의 MusicTrackTable 자리 — 열 헤더(#·제목·시간, 하단 선·머리 여백) +
// 줄(높이 52, 호버 면 + 호버의 ▶ 자리로 번호를 건너뜀) + ⋯. 사진의 곡 줄을 음악 줄로 쓴다.
internal sealed class MusicTrackTableRow : Grid
{
    private readonly Button more;
    private MusicTrack? track;
    private bool hover;
    /// <summary>
    /// The four columns hold the number or play icon (48), the title (star), the time (56) and the
    /// more button (36).
    /// </summary>
    private static void Columns(Grid grid)
    {
        grid.ColumnSpacing = 16;
        grid.Padding = new Thickness(4, 0, 8, 0);
        foreach (var width in new GridLength[] { new(48), new(1, GridUnitType.Star), new(56), new(36) })
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
    }
    internal static Grid Header()
    {
        var grid = new Grid { Height = 32, BorderBrush = Theme.Line, BorderThickness = new Thickness(0, 0, 0, 1), Margin = new Thickness(0, 0, 0, 4) };
        Columns(grid);
        foreach (var (column, text) in new[] { (0, "#"), (1, "제목"), (2, "시간") })
        {
            var label = new TextBlock
            {
                Text = text, FontSize = 13, Foreground = Theme.Mute, VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = column == 0 ? TextAlignment.Center : TextAlignment.Left,
            };
            SetColumn(label, column);
            grid.Children.Add(label);
        }
        return grid;
    }
    private readonly TextBlock number = new() { FontSize = 15, Foreground = Theme.Sub, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// The play icon shares column 0 with the number, and Hover keeps exactly one of the two
    /// visible.
    /// </summary>
    private readonly FontIcon play = MusicLists.Glyph("\uE768", 16);
    private readonly TextBlock title = new() { FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Theme.Ink, TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock time = new() { FontSize = 13, Foreground = Theme.Sub, VerticalAlignment = VerticalAlignment.Center };
    internal MusicTrackTableRow(MusicMenuOpen menu)
    {
        Height = 52;
        CornerRadius = new CornerRadius(8);
        Background = Theme.Clear;
        Columns(this);
        play.Foreground = Theme.Ink;
        play.Visibility = Visibility.Collapsed;
        Children.Add(number);
        Children.Add(play);
        SetColumn(title, 1); Children.Add(title);
        SetColumn(time, 2); Children.Add(time);
        // Passing () => track makes the menu read the track bound at open time; at construction
        // the track is still null.
        more = MusicMenu.More(() => track, menu);
        SetColumn(more, 3); Children.Add(more);
        // 줄의 우클릭도 ⋯처럼 연다.
        MusicMenu.RightClick(this, () => track, menu);
        PointerEntered += (_, _) => Hover(true);
        PointerExited += (_, _) => Hover(false);
        PointerCanceled += (_, _) => Hover(false);
    }
    private void Hover(bool on)
    {
        // The hover state is stored so that Bind can reapply it after the track changes.
        hover = on;
        Background = on ? Theme.Surface2 : Theme.Clear;
        // The pattern is false when track is null or PartId is null or not positive; such rows
        // still get the hover background but keep their number.
        var show = on && track?.PartId is > 0;
        play.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        number.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
    }
    internal void Bind(MusicTrack value)
    {
        track = value;
        var playable = value.PartId is > 0;
        // The assignment sets IsHitTestVisible to playable and uses that value to pick the
        // opacity, so the more button is invisible and unclickable on unplayable rows.
        more.Opacity = (more.IsHitTestVisible = playable) ? 1 : 0;
        number.Text = value.NumberText;
        title.Text = value.Title;
        time.Text = value.DurationText;
        // Unplayable rows are dimmed to 45% opacity.
        Opacity = playable ? 1 : 0.45;
        // Reapplying hover refreshes the icon for the new track; a row under the pointer that is
        // rebound from an unplayable to a playable track then shows the play icon.
        Hover(hover);
    }
}

// 섹션을 가르는 본문만한 제목(사진 MusicDiscLabel = PhotoDateLabel).
internal static class MusicDiscLabel
{
    /// <summary>
    /// The 18 top margin sets each section label apart from the rows above it.
    /// </summary>
    internal static TextBlock Make() => new() { FontSize = 15, Foreground = Theme.Sub, FontWeight = FontWeights.SemiBold, Margin = new Thickness(4, 18, 0, 6) };
}
