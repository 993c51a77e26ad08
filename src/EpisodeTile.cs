/*
 * Builds an episode list row once in the constructor, then refills the same controls whenever the
 * data context changes to an EpisodeRow. The DataContextChanged handler writes the artwork, text,
 * badges and progress, while the SizeChanged handler keeps the artwork frame at 16:9 of the row
 * width. ArtworkRatio and ArtworkFrame expose that frame so its shape can be checked after layout.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media; using Microsoft.UI;
using System;

namespace Norrevel.Windows.Dev;

// Native list row: artwork with badges, then the textual content.
public sealed class EpisodeTile : UserControl
{
    /// <summary>
    /// Returns 0 until layout gives the frame a height, which avoids a division by zero.
    /// </summary>
    internal double ArtworkRatio => frame.ActualHeight > 0 ? frame.ActualWidth / frame.ActualHeight : 0;
    internal Border ArtworkFrame => frame;
    private readonly StackPanel panel = new() { Spacing = 8, Margin = new Thickness(3, 3, 17, 17) };
    private readonly Border frame = new() { Background = Theme.Surface, CornerRadius = new CornerRadius(8) };
    private readonly PosterImage image = new();
    private readonly TextBlock state = new() { FontSize = 13, Foreground = Theme.Accent },
        title = new() { FontSize = 15, FontWeight = FontWeights.Bold },
        date = new() { FontSize = 13, Foreground = Theme.Sub },
        summary = new() { FontSize = 14, MaxLines = 2, TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis };

    public EpisodeTile()
    {
        var grid = new Grid();
        // Later grid children draw on top, so the image sits beneath the duration, check mark and
        // progress bar.
        grid.Children.Add(image);
        var length = new TextBlock { FontSize = 12, Margin = new Thickness(8), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom };
        grid.Children.Add(length);
        var check = new TextBlock { Text = "✓", FontSize = 24, Margin = new Thickness(8), HorizontalAlignment = HorizontalAlignment.Right };
        grid.Children.Add(check);
        var progress = new ProgressBar { Height = 4, Foreground = Theme.Accent, VerticalAlignment = VerticalAlignment.Bottom };
        grid.Children.Add(progress);
        frame.Child = grid;
        panel.Children.Add(frame);
        var meta = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        meta.Children.Add(title);
        meta.Children.Add(date);
        meta.Children.Add(state);
        panel.Children.Add(meta);
        panel.Children.Add(summary);
        Content = panel;
        VerticalContentAlignment = VerticalAlignment.Top;
        DataContextChanged += (_, _) =>
        {
            if (DataContext is not EpisodeRow row) return;
            image.DataContext = row.Art;
            image.Opacity = row.Completed ? 0.45 : 1;
            title.Text = row.Title;
            date.Text = row.Caption;
            // A new episode takes priority, and the watching label needs some progress and no
            // completion; otherwise the label is empty.
            state.Text = row.NewEpisode ? "새 회차" : row.Progress > 0 && !row.Completed ? "시청 중" : "";
            summary.Text = row.Summary;
            // Collapsing an empty summary stops the panel's 8-pixel spacing from leaving a gap.
            summary.Visibility = row.Summary.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            // Divides by 60 and rounds up, so a Duration of 1530 gives 26.
            length.Text = row.Duration > 0 ? Math.Ceiling(row.Duration / 60).ToString() + "분" : "";
            check.Visibility = row.Completed ? Visibility.Visible : Visibility.Collapsed;
            // Scales the progress fraction to the ProgressBar's default 0–100 range, so 0.4
            // becomes 40.
            progress.Value = row.Progress * 100;
            AutomationProperties.SetName(this, row.Title + " " + row.Caption);
        };
        // The 20 subtracted matches the panel's side margins (3 + 17), so a 340-wide row gets a
        // 180-high frame; Max keeps the height at least 1.
        SizeChanged += (_, _) =>
            frame.Height = Math.Max(1, (ActualWidth - 20) * 9 / 16);
    }
}
