/*
 * Shows a summary clamped to three lines, with a toggle below that expands it fully and collapses
 * it again; the whole panel hides for blank text.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Norrevel.Windows.Dev;

// 소개문, 세 줄을 넘으면 「…더 보기」로 펴고 접는다
internal sealed class MusicAbout : StackPanel {
    private readonly TextBlock body;
    private readonly TextBlock more;
    private readonly MusicLink toggle;
    private bool open;

    internal MusicAbout(bool center = false) {
        body = new TextBlock {
            FontSize = 14, LineHeight = 21, Foreground = Theme.Sub,
            TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 3
        };
        more = new TextBlock { FontSize = 13, Foreground = Theme.Ink, Text = "더 보기" };
        Spacing = 4;
        HorizontalAlignment = center ? HorizontalAlignment.Center : HorizontalAlignment.Left;
        body.TextAlignment = center ? TextAlignment.Center : TextAlignment.Start;
        Children.Add(body);
        toggle = new MusicLink(more, "소개 더 보기",
            center ? HorizontalAlignment.Center : HorizontalAlignment.Left) {
            Click = Flip, Visibility = Visibility.Collapsed
        };
        Children.Add(toggle);
        // Trimming is only known after layout, so the toggle is decided on each body size change:
        // it is shown while open or while the text is cut off.
        body.SizeChanged += (_, _) => ShowToggle();
        Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Each new text starts collapsed, with the toggle hidden until layout reports trimming.
    /// </summary>
    internal void Show(string? text) {
        open = false;
        body.MaxLines = 3;
        body.Text = text ?? "";
        more.Text = "더 보기";
        Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
        toggle.Visibility = Visibility.Collapsed;
        body.UpdateLayout();
        ShowToggle();
    }

    private void Flip() {
        open = !open;
        // MaxLines 0 lifts the limit. Once open, the text is no longer trimmed, so the open flag
        // is what keeps the toggle visible.
        body.MaxLines = open ? 0 : 3;
        more.Text = open ? "접기" : "더 보기";
    }

    private void ShowToggle() =>
        toggle.Visibility = open || body.IsTextTrimmed ? Visibility.Visible : Visibility.Collapsed;
}
