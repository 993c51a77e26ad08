/*
 * Builds a page header as a two-column grid, with a fixed square cover slot on the left and a
 * stacked text column on the right. The text column holds a label, a title of up to two lines, a
 * one-line subtitle and a horizontal row of buttons. Only the label is set here, so callers fill
 * ArtSlot, Title, Line and Buttons after construction. Echo keeps a second TextBlock showing the
 * same text as a source TextBlock.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Norrevel.Windows.Dev;

// 개별 페이지의 머리(사진 PhotoRecentHeader) — 라벨·제목(최대 2줄)·한 줄 + 액션 줄 +
// 왼쪽의 표지 자리.
// 같은 TextBlock을 두 곳에 달 수 없으므로, 다른 칸이 같은 글을 보여야 할 때는 Echo로 비친다.
internal sealed class MusicPageHero : Grid
{
    internal const double Art = 240;
    /// <summary>
    /// Empty square container of Art by Art that callers fill with the cover; it is top-aligned so
    /// a tall text column does not stretch it.
    /// </summary>
    internal readonly Grid ArtSlot;
    internal readonly TextBlock Label, Title, Line;
    internal readonly StackPanel Buttons, Text;
    internal MusicPageHero(string label)
    {
        ArtSlot = new Grid { Width = Art, Height = Art, VerticalAlignment = VerticalAlignment.Top };
        Label = new TextBlock { FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Theme.Sub };
        Title = new TextBlock
        {
            FontSize = 32, FontWeight = FontWeights.ExtraBold, Foreground = Theme.Ink,
            TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 2,
        };
        Line = new TextBlock
        {
            FontSize = 15, Foreground = Theme.Sub,
            TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1,
        };
        Buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new Thickness(0, 14, 0, 0) };
        Text = new StackPanel { VerticalAlignment = VerticalAlignment.Top, Spacing = 6 };
        Label.Text = label;
        ColumnSpacing = 32;
        Padding = new Thickness(0, 8, 0, 28);
        // The Auto column takes the slot's 240 width, and the star column gets whatever remains
        // after the 32 column spacing.
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Children.Add(ArtSlot);
        Text.Children.Add(Label);
        Text.Children.Add(Title);
        Text.Children.Add(Line);
        Text.Children.Add(Buttons);
        SetColumn(Text, 1);
        Children.Add(Text);
    }
    // 한 TextBlock의 글을 다른 TextBlock에 비추고, 바뀔 때마다 따라가게 한다.
    internal static void Echo(TextBlock source, TextBlock copy)
    {
        // The initial copy is needed because the callback fires only on later changes, not for the
        // text already set.
        copy.Text = source.Text;
        // The callback stays registered on source, so every later change to Text is copied over.
        source.RegisterPropertyChangedCallback(TextBlock.TextProperty, (_, _) => copy.Text = source.Text);
    }
}
