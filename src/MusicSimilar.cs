/*
 * Shows a heading and a sideways-scrolling row of round artist cards. Show rebuilds the row on
 * every call and hides the section when the list is empty. Each card loads its picture through
 * MusicCover with the given client and view id, and a click passes its artist to Open.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace Norrevel.Windows.Dev;

// 「비슷한 가수」, 탭하면 그 가수 화면으로
internal sealed class MusicSimilar : StackPanel {
    /// <summary>
    /// Read at click time, so it may be set after Show; when it is null, a click does nothing.
    /// </summary>
    internal Action<MusicArtist>? Open;
    private readonly StackPanel row = new() {
        Orientation = Orientation.Horizontal, Spacing = 14
    };

    internal MusicSimilar(double photo) {
        Photo = photo;
        Spacing = 10;
        Margin = new Thickness(0, 18, 16, 8);
        Children.Add(new TextBlock {
            Text = "비슷한 가수", FontSize = 17,
            FontWeight = Microsoft.UI.Text.FontWeights.Bold, Foreground = Theme.Ink
        });
        // Vertical scrolling is disabled so the row only moves sideways.
        Children.Add(new ScrollViewer {
            Content = row,
            HorizontalScrollMode = ScrollMode.Enabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollMode = ScrollMode.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
        });
        Visibility = Visibility.Collapsed;
    }

    private double Photo {
        get;
    }

    internal void Show(HttpClient? client, long viewId, IReadOnlyList<MusicArtist> artists) {
        row.Children.Clear();
        foreach (var a in artists) row.Children.Add(Card(client, viewId, a));
        Visibility = row.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private Button Card(HttpClient? client, long viewId, MusicArtist artist) {
        var cover = new MusicCover(Photo, (int)(Photo * 2), Photo / 2, false);
        cover.Show(client, viewId, artist.Thumb);
        // The stack is 8 wider than the photo, so a centered title has a little extra room.
        var stack = new StackPanel { Spacing = 6, Width = Photo + 8 };
        // A corner radius of half the size rounds the frame into a circle, e.g. 72 gives 36.
        stack.Children.Add(new Border {
            Width = Photo, Height = Photo, CornerRadius = new CornerRadius(Photo / 2),
            Background = Theme.Surface2, Child = cover, HorizontalAlignment = HorizontalAlignment.Center
        });
        stack.Children.Add(new TextBlock {
            Text = artist.Title, FontSize = 12, Foreground = Theme.Ink,
            TextAlignment = TextAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1
        });
        var card = new Button { Content = stack };
        // The plain template drops button chrome, while the Button still raises Click from pointer
        // or keyboard.
        card.Template = Theme.PlainButtonTemplate;
        card.Background = Theme.Clear;
        card.Padding = new Thickness(0);
        card.BorderThickness = new Thickness(0);
        AutomationProperties.SetName(card, $"{artist.Title} 가수 보기");
        card.Click += (_, _) => Open?.Invoke(artist);
        return card;
    }
}
