/*
 * Builds the player's bottom strip in three columns: cover, title, artist link, status note and
 * favourite heart; transport buttons over a seek line with elapsed and total times; then lyrics,
 * queue and panel buttons. Show takes each playback snapshot, keeps it in state and redraws every
 * control from it. The button handlers read that stored state, so what they ask for depends on the
 * last snapshot shown. The one accent brush is recoloured from the cover's tint, and every control
 * that uses it changes colour with it.
 */
namespace Norrevel.Windows.Dev;

using System;
using System.Threading.Tasks;

using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

/// <summary>창 아래를 잡는 재생 막대.</summary>
internal sealed class MusicPlayBar : UserControl
{
    internal const double BarHeight = 88;
    private readonly MusicCover cover;
    private readonly TextBlock title;
    private MusicLink artistLink;
    private readonly TextBlock artist;
    private readonly TextBlock note;
    private readonly TextBlock elapsed;
    private readonly TextBlock total;
    private readonly SolidColorBrush accent;
    private readonly Button shuffle, previous, toggle, next, repeat, heart, panel;
    /// <summary>
    /// Dim brush for shuffle and repeat when they are off; it is static, so all bars share one
    /// instance.
    /// </summary>
    private static readonly SolidColorBrush off = Theme.B(0x9ef4_f1ec);
    private readonly FontIcon toggleGlyph, repeatGlyph, heartGlyph, panelGlyph;
    private readonly MusicSeekLine line;
    private readonly MusicExtras extras;
    /// <summary>
    /// Null until the first Show; the shuffle and heart handlers read it.
    /// </summary>
    private MusicSnapshot? state;
    /// <summary>
    /// Last duration shown, kept so the drag preview can show the total while the seek thumb is
    /// held.
    /// </summary>
    private double shownLength;

    /// <summary>
    /// Setter only; it forwards to the link that Now creates while the constructor runs.
    /// </summary>
    internal Action ArtistClick { set => artistLink.Click = value; }

    internal MusicPlayBar(MusicControls controls, MusicExtras extras, Action open, Action lyrics, Action queue, Action togglePanel)
    {
        cover = new MusicCover(56, 112, 8, note: true);
        title = new TextBlock { FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Theme.Ink, TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1 };
        artist = new TextBlock { FontSize = 13, Foreground = Theme.Sub, TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1 };
        note = new TextBlock { FontSize = 12, Foreground = Theme.Accent, TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1 };
        elapsed = new TextBlock { FontSize = 12, Foreground = Theme.Sub, Width = 44, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        total = new TextBlock { FontSize = 12, Foreground = Theme.Sub, Width = 44, VerticalAlignment = VerticalAlignment.Center };
        // A single brush instance shared by the seek fill and the shuffle, repeat and heart
        // foregrounds, so changing its Color recolours all of them at once.
        accent = new SolidColorBrush(MusicAccent.Pink);
        toggleGlyph = MusicLists.Glyph("\uE768", 18);
        repeatGlyph = MusicLists.Glyph("\uE8EE", 15);
        heartGlyph = MusicLists.Glyph("\uEB51", 17);
        panelGlyph = MusicLists.Glyph("\uE89F", 16);
        line = new MusicSeekLine(true, false);
        this.extras = extras;
        // Starts hidden, and nothing in this class makes it visible.
        Visibility = Visibility.Collapsed;

        // Asks for the opposite of the last snapshot's shuffle; before any snapshot, state is
        // null, so it asks for shuffle on.
        shuffle = MusicLists.Icon("\uE8B1", "셔플 켜기", 36, 15, () => controls.Shuffle((state?.Shuffle ?? false) == false));
        previous = MusicLists.Icon("\uE892", "이전", 40, 17, () => controls.Previous());
        toggle = MusicLists.Icon("\uE768", "재생", 44, 18, () => controls.Toggle());
        // The stored FontIcon replaces the button's content so Show can change its glyph in place
        // instead of rebuilding the button.
        toggle.Content = toggleGlyph;
        toggle.Background = Theme.Ink;
        toggle.Foreground = Theme.Bg;
        next = MusicLists.Icon("\uE893", "다음", 40, 17, () => controls.Next());
        repeat = MusicLists.Icon("\uE8EE", "반복 끄기", 36, 15, () => controls.Repeat());
        repeat.Content = repeatGlyph;
        // The heart must be created here, before Now runs at the Children.Add call below and
        // places it in the left column.
        heart = MusicLists.Icon("\uEB51", "애창곡에 담기", 40, 17, () => ToggleHeart());
        heart.Content = heartGlyph;
        panel = MusicLists.Icon("\uE89F", "지금 재생 패널 접기", 40, 16, togglePanel);
        panel.Content = panelGlyph;
        line.Seek = controls.Seek;
        line.Fill = accent;
        // While the thumb is dragged, the elapsed text follows the drag position, and the total
        // uses the last shown length.
        line.Dragging = (seconds) => Times(seconds, shownLength);
        // When the cover reports its colour, the shared accent is recomputed from it through
        // MusicAccent.Of.
        cover.Tinted = (color) => accent.Color = MusicAccent.Of(color);

        var bar = new Grid { Height = BarHeight, Padding = new Thickness(16, 0, 16, 0), ColumnSpacing = 16 };
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Column widths run 1 : 1.5 : 1, with the middle capped at 720, so the transport stays
        // centred on wide windows.
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.5, GridUnitType.Star), MaxWidth = 720 });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Now and Middle place fields that were assigned above, such as the heart and the
        // transport buttons, so these calls must stay after those assignments.
        bar.Children.Add(Now(open));
        var middle = Middle();
        SetColumn(middle, 1);
        bar.Children.Add(middle);
        var right = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        right.Children.Add(MusicLists.Icon("\uE720", "가사", 40, 16, lyrics));
        right.Children.Add(MusicLists.Icon("\uE8FD", "대기열", 40, 16, queue));
        right.Children.Add(panel);
        SetColumn(right, 2);
        bar.Children.Add(right);

        // Only the top edge gets a 1-pixel border line.
        Content = new Border { Background = Theme.Surface, BorderBrush = Theme.Line, BorderThickness = new Thickness(0, 1, 0, 0), Child = bar };
    }

    private static void SetColumn(FrameworkElement element, int column) => Grid.SetColumn(element, column);

    private Grid Now(Action open)
    {
        var grid = new Grid { ColumnSpacing = 12, VerticalAlignment = VerticalAlignment.Center };
        foreach (var width in new[] { GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto })
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
        // The cover is wrapped in a plain button so that it can be clicked and can carry an
        // accessible name.
        var art = new Button { Content = cover, Template = Theme.PlainButtonTemplate, Background = Theme.Clear, Padding = new Thickness(0), BorderThickness = new Thickness(0) };
        AutomationProperties.SetName(art, "재생 화면 열기");
        art.Click += (_, _) => open();
        grid.Children.Add(art);
        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 1 };
        stack.Children.Add(title);
        stack.Children.Add(artistLink = new MusicLink(artist, "가수 보기", HorizontalAlignment.Left));
        stack.Children.Add(note);
        // Tapping the text column opens the same view as clicking the cover.
        stack.Tapped += (_, _) => open();
        SetColumn(stack, 1);
        grid.Children.Add(stack);
        heart.VerticalAlignment = VerticalAlignment.Center;
        SetColumn(heart, 2);
        grid.Children.Add(heart);
        return grid;
    }

    private StackPanel Middle()
    {
        var column = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, HorizontalAlignment = HorizontalAlignment.Center };
        // The array order sets the left-to-right order of the buttons.
        foreach (var button in new[] { shuffle, previous, toggle, next, repeat })
        {
            button.VerticalAlignment = VerticalAlignment.Center;
            buttons.Children.Add(button);
        }
        column.Children.Add(buttons);
        var seek = new Grid { ColumnSpacing = 10 };
        foreach (var width in new[] { GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto })
            seek.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
        seek.Children.Add(elapsed);
        SetColumn(line, 1);
        seek.Children.Add(line);
        SetColumn(total, 2);
        seek.Children.Add(total);
        column.Children.Add(seek);
        return column;
    }

    /// <summary>남는 폭을 둘로 나누는 화면에서는 패널이 막 안에서 들고 나므로 단추도 거기에 둔다.</summary>
    internal void PanelButton(bool room, bool open)
    {
        // When room is false the panel button is hidden; open picks its glyph and its accessible
        // name.
        panel.Visibility = room ? Visibility.Visible : Visibility.Collapsed;
        panelGlyph.Glyph = open ? "\uE89F" : "\uE8A0";
        AutomationProperties.SetName(panel, open ? "지금 재생 패널 접기" : "지금 재생 패널 펴기");
    }

    private async Task ToggleHeart()
    {
        // The item is captured before the await, so the favourite that gets toggled is the song
        // that was showing when the button was clicked.
        var current = state?.Item;
        if (current is null) return;
        // Disabled while the toggle is in flight, so repeated clicks cannot start overlapping
        // toggles.
        heart.IsEnabled = false;
        await extras.ToggleFavorite(current);
        heart.IsEnabled = true;
        // Reads state again after the await, so if the song changed in the meantime the heart
        // shows the new song's status.
        ShowHeart();
    }

    internal void ShowHeart()
    {
        var current = state?.Item;
        // With no current item the heart shows as off.
        var on = current is not null && extras.Favorite(current);
        heartGlyph.Glyph = on ? "\uEB52" : "\uEB51";
        heart.Foreground = on ? accent : Theme.Ink;
        AutomationProperties.SetName(heart, on ? "애창곡에서 빼기" : "애창곡에 담기");
    }

    private void Times(double position, double length)
    {
        elapsed.Text = MusicTime.Clock(position);
        // A length of zero or less shows a placeholder instead of a clock, so a stream with
        // Duration 0 shows "-:--".
        total.Text = length > 0 ? MusicTime.Clock(length) : "-:--";
    }

    internal void Show(MusicSnapshot value)
    {
        // Worked out before state is replaced: the old and new Part are compared. The first
        // snapshot with a song gives null against non-null, which is true. A repeated tick for the
        // same song gives false, so the favourite lookup is skipped.
        var fresh = state?.Item?.Part != value.Item?.Part;
        state = value;
        var song = value.Item;
        // With no item, the texts and buttons keep their old values, but state has already been
        // replaced, so the handlers see the new snapshot.
        if (song is null) return;
        title.Text = song.Track.Title;
        artist.Text = song.Artist;
        // An error wins over the busy text; an empty note is collapsed so it takes no space.
        note.Text = value.Error ?? (value.Busy ? "불러오는 중…" : "");
        note.Visibility = note.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        cover.Show(value.Node, song.View.Id, song.Album.Thumb);
        toggleGlyph.Glyph = value.Playing ? "\uE769" : "\uE768";
        AutomationProperties.SetName(toggle, value.Playing ? "일시정지" : "재생");
        shuffle.Foreground = value.Shuffle ? accent : off;
        AutomationProperties.SetName(shuffle, value.Shuffle ? "셔플 끄기" : "셔플 켜기");
        // Repeat 0 uses the dim brush, and any other value uses the accent; only 2 swaps the
        // glyph, and every value other than 0 or 1 gets the same accessible name as 2.
        repeat.Foreground = value.Repeat == MusicRepeat.Off ? off : accent;
        repeatGlyph.Glyph = value.Repeat == MusicRepeat.One ? "\uE8ED" : "\uE8EE";
        AutomationProperties.SetName(repeat, value.Repeat switch { MusicRepeat.Off => "반복 끄기", MusicRepeat.All => "전체 반복", _ => "한 곡 반복" });
        next.IsEnabled = value.HasNext;
        // With no next track the button is both disabled and dimmed to 0.4.
        next.Opacity = value.HasNext ? 1 : 0.4;
        shownLength = value.Duration;
        line.Show(value.Position, value.Duration);
        // While the thumb is held, the time texts are left alone so the drag preview is not
        // overwritten by playback ticks.
        if (line.Held == false) Times(value.Position, value.Duration);
        if (fresh) ShowHeart();
    }
}
