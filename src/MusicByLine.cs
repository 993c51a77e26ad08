/*
 * Shows an artist name as a link, followed by a facts text on the same line.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Norrevel.Windows.Dev;

// 가수 자리의 「가수명 · 발매년 · 곡수」, 가수명만 링크
internal sealed class MusicByLine : StackPanel {
    private readonly TextBlock artist;
    private readonly TextBlock rest;
    private readonly MusicLink link;

    internal MusicByLine(double size, HorizontalAlignment align) {
        Orientation = Orientation.Horizontal;
        HorizontalAlignment = align;
        // The 360 width cap makes a long name end in an ellipsis and leaves room for the facts.
        artist = new TextBlock {
            FontSize = size, Foreground = Theme.Sub, TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 1, MaxWidth = 360
        };
        rest = new TextBlock {
            FontSize = size, Foreground = Theme.Sub, TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 1
        };
        link = new MusicLink(artist, "가수 보기");
        Children.Add(link);
        Children.Add(rest);
    }

    internal void Show(string? name, string facts, Action? click) {
        artist.Text = name ?? "";
        link.Visibility = string.IsNullOrEmpty(name) ? Visibility.Collapsed : Visibility.Visible;
        // The separator appears only when both parts are non-empty. E.g. name A and facts 2020
        // give A · 2020, while a null name hides the link and leaves 2020. Facts must not be null.
        rest.Text = (string.IsNullOrEmpty(name) || facts.Length == 0 ? "" : " · ") + facts;
        link.Click = click;
    }
}
