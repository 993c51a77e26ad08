/*
 * Shows the current track in a compact bar: cover, title, artist link, a status note, play/pause
 * and next buttons, and a seek line underneath. The constructor wires the buttons and seek line to
 * the caller's async callbacks, and routes a tap anywhere else on the bar to onOpen. Show copies a
 * MusicSnapshot into the controls each time it is called. The cover's Tinted callback recolours
 * both the bar's background brush and the seek line whenever a new cover colour arrives. The bar
 * starts collapsed, and Show never changes its visibility.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace Norrevel.Windows.Dev;

// The thin bar above the 경로 / 목록 / 재생 행: the song that's playing, its toggle, and where it is.
// Tapping it opens the player.
internal sealed class MusicMiniPlayer : UserControl
{
    /// <summary>
    /// Assigned inside the constructor while the layout is built. ArtistClick forwards to it, so
    /// the setter only works on a constructed bar.
    /// </summary>
    private readonly MusicLink artistLink;

    internal Action ArtistClick { set => artistLink.Click = value; }

    private readonly MusicCover cover = new(48, 96, 11, true);
    private readonly TextBlock title = new()
    {
        FontSize = 14,
        FontWeight = FontWeights.SemiBold,
        Foreground = Theme.Ink,
        TextTrimming = TextTrimming.CharacterEllipsis,
        MaxLines = 1,
    };
    private readonly TextBlock artist = new()
    {
        FontSize = 12,
        Foreground = Theme.Sub,
        TextTrimming = TextTrimming.CharacterEllipsis,
        MaxLines = 1,
    };
    private readonly TextBlock note = new()
    {
        FontSize = 11,
        Foreground = Theme.Accent,
        TextTrimming = TextTrimming.CharacterEllipsis,
        MaxLines = 1,
    };
    private readonly Button toggle;
    private readonly Button next;
    private readonly FontIcon toggleGlyph = MusicLists.Glyph("\uE768", 20);
    // What colours the bar: the current song's cover, over the surface it always had.
    private readonly SolidColorBrush tint = new(MusicCoverColor.Surface);
    private readonly MusicSeekLine line = new(true, true);

    internal MusicMiniPlayer(Func<Task> onToggle, Func<Task> onNext, Func<double, Task> onSeek, Action onOpen)
    {
        // Nothing in this class makes the bar visible again.
        Visibility = Visibility.Collapsed;

        // The returned task is discarded so the click handler never awaits playback work.
        toggle = MusicLists.Icon("\uE768", "재생", 44, 20, () => _ = onToggle());
        toggle.Content = toggleGlyph;
        next = MusicLists.Icon("\uE893", "다음 곡", 44, 17, () => _ = onNext());

        // The cover's colour tints the bar and the seek line.
        cover.Tinted = color =>
        {
            // The existing brush is updated rather than replaced, so the Border that holds it as
            // Background repaints without being reassigned.
            tint.Color = MusicCoverColor.Mix(MusicCoverColor.Surface, color, 0.55);
            line.Fill = new SolidColorBrush(MusicAccent.Of(color));
        };
        line.Seek = onSeek;

        // Row 0 holds the cover, text and buttons, and the 10-pixel row 1 holds the seek line.
        // Columns run cover, stretching text, toggle, then next.
        var grid = new Grid { ColumnSpacing = 10, Padding = new Thickness(8, 8, 8, 0) };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(10) });
        foreach (var width in new[] { GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto })
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = width });

        grid.Children.Add(cover);
        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 1 };
        stack.Children.Add(title);
        stack.Children.Add(artistLink = new MusicLink(artist, "가수 보기", HorizontalAlignment.Left));
        stack.Children.Add(note);
        Grid.SetColumn(stack, 1);
        grid.Children.Add(stack);
        Grid.SetColumn(toggle, 2);
        grid.Children.Add(toggle);
        Grid.SetColumn(next, 3);
        grid.Children.Add(next);
        Grid.SetRow(line, 1);
        // The seek line spans all four columns, so it runs the full width under the cover and
        // buttons.
        Grid.SetColumnSpan(line, 4);
        line.Margin = new Thickness(4, 0, 4, 0);
        grid.Children.Add(line);

        Content = new Border
        {
            Background = tint,
            CornerRadius = new CornerRadius(17),
            Margin = new Thickness(16, 4, 16, 10),
            Child = grid,
        };
        AutomationProperties.SetName(Content, "재생 화면 열기");
        // Open the player unless the tap landed on one of the two buttons or the seek line, which carry their own commands.
        Content.Tapped += (_, e) =>
        {
            // OriginalSource is the innermost element hit, such as a glyph inside a button, so the
            // check climbs the tree rather than comparing directly.
            if (e.OriginalSource is DependencyObject source && (Inside(source, toggle) || Inside(source, next) || Inside(source, line))) return;
            onOpen();
        };
    }

    // Whether source is container itself or lies inside it in the visual tree.
    internal static bool Inside(DependencyObject source, DependencyObject container)
    {
        // Walks parent by parent from source up to the root, where GetParent returns null and the
        // loop ends.
        for (DependencyObject? node = source; node is not null; node = VisualTreeHelper.GetParent(node))
            if (ReferenceEquals(node, container)) return true;
        return false;
    }

    internal void Show(MusicSnapshot state)
    {
        var item = state.Item;
        // A snapshot without an item leaves the last track's details on screen untouched.
        if (item is null) return;
        title.Text = item.Track.Title;
        artist.Text = item.Artist;
        // An error message takes precedence over the loading text, and an empty note is collapsed
        // so it takes no space.
        note.Text = state.Error ?? (state.Busy ? "불러오는 중…" : "");
        note.Visibility = note.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        cover.Show(state.Node, item.View.Id, item.Album.Thumb);
        // The glyph and the accessible name are switched together, so screen readers announce the
        // action the button will perform.
        toggleGlyph.Glyph = state.Playing ? "\uE769" : "\uE768";
        AutomationProperties.SetName(toggle, state.Playing ? "일시정지" : "재생");
        next.IsEnabled = state.HasNext;
        // Besides being disabled, next is dimmed to 0.4 opacity so a missing next track is visible
        // at a glance.
        next.Opacity = state.HasNext ? 1 : 0.4;
        line.Show(state.Position, state.Duration);
    }
}
