/*
 * Shows one lyrics result at a time in a grid that stacks a line scroller, a failure message, a
 * loading ring and an up-next list, and Show picks which of them is visible from the result's Load
 * state. Show also rebuilds the rows when a different result object arrives. After that, Position
 * is called with the playback time to move the highlight and scroll the current row toward the
 * upper part of the viewport. Wheel, press and touch input set resumeAt, which holds off that
 * scrolling, and Level only overrides the current row's opacity.
 */
using System;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;

namespace Norrevel.Windows.Dev;

// The right column of the player, which swaps its own content for Up Next
// while the selected track has no lyrics.
//
// Lines are pre-built once per document — one fully styled set per line instead
// of restyling on every crossing. While the user is scrolling, automatic
// placement yields for 4 s after every interaction, then resumes.
internal sealed class MusicLyricsColumn : Grid
{
    /// <summary>
    /// Paint applies this to the current synced row. Its render origin (0, 0.5) grows the row from
    /// its left edge around its vertical middle.
    /// </summary>
    private const double Big = 1.14;
    private readonly MusicUpNext upNext;
    /// <summary>
    /// Show compares this by reference, so an equal but newly created result object still rebuilds
    /// every row.
    /// </summary>
    private MusicLyricsResult built;
    /// <summary>
    /// Milliseconds of Environment.TickCount64 before which Position doesn't scroll. A value of 0
    /// means no hold.
    /// </summary>
    private long resumeAt;
    private readonly ScrollViewer scroller = new()
    {
        HorizontalScrollMode = ScrollMode.Disabled,
        VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
    };
    private readonly StackPanel lines = new()
    {
        Padding = new Thickness(0, 220, 0, 420),
    };
    private readonly TextBlock message = new()
    {
        FontSize = 18,
        Foreground = Theme.Sub,
        TextWrapping = TextWrapping.Wrap,
        VerticalAlignment = VerticalAlignment.Center,
    };
    private readonly ProgressRing ring = new()
    {
        Width = 24,
        Height = 24,
        IsActive = false,
        HorizontalAlignment = HorizontalAlignment.Left,
        VerticalAlignment = VerticalAlignment.Center,
    };
    private readonly Brush ink = Theme.Ink;
    private MusicLyricsResult result = MusicLyricsResult.Loading;
    /// <summary>
    /// Index of the highlighted row, or -1 when no line has started or right after a rebuild.
    /// </summary>
    private int current = -1;

    internal MusicLyricsColumn(Action<int> select, Action retry)
    {
        upNext = new MusicUpNext(8, select)
        {
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Microsoft.UI.Xaml.Visibility.Collapsed,
        };
        scroller.Content = lines;
        Children.Add(scroller);
        Children.Add(message);
        Children.Add(ring);
        Children.Add(upNext);
        message.Tapped += (_, _) =>
        {
            // The message has text only while Failed, and the tap checks the state again, so retry
            // runs only from a failure.
            if (result.Load == MusicLyricsLoad.Failed)
            {
                retry();
            }
        };
        // Handled events count too, so any wheel turn or press on the lyrics
        // holds off automatic placement.
        scroller.AddHandler(
            UIElement.PointerWheelChangedEvent,
            new PointerEventHandler((_, _) => Hold()), true);
        scroller.DirectManipulationStarted += (_, _) => Hold();
        scroller.AddHandler(
            UIElement.PointerPressedEvent,
            new PointerEventHandler((_, _) => Hold()), true);
    }

    private void Hold()
    {
        // TickCount64 counts milliseconds since startup and doesn't wrap, so Position can compare
        // against it directly. Each new interaction moves the deadline 4000 ms past the current
        // time.
        resumeAt = Environment.TickCount64 + 4000;
    }

    // One document remains one set of rows: showing the same result again
    // rebuilds nothing.
    internal void Show(MusicLyricsResult value, long positionMs)
    {
        result = value;
        // Visibility is set before the reference check, so a change of state still shows even when
        // the rows are reused.
        ring.IsActive = value.Load == MusicLyricsLoad.Loading;
        ring.Visibility = ring.IsActive
            ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        message.Text = value.Load == MusicLyricsLoad.Failed
            ? "가사를 불러오지 못했습니다.  ·  다시 시도" : "";
        message.Visibility = message.Text.Length > 0
            ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        scroller.Visibility = value.Load == MusicLyricsLoad.Ready
            ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        upNext.Visibility = value.Load == MusicLyricsLoad.Missing
            ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        if (ReferenceEquals(value, built))
        {
            return;
        }
        built = value;
        // A new document starts with no highlighted row and no hold, so the Position call below
        // paints from scratch and may scroll at once.
        current = -1;
        resumeAt = 0;
        lines.Children.Clear();
        if (value.Synced)
        {
            // Lines is dereferenced with !, so a result that reports Synced must carry Lines.
            foreach (var line in value.Lines!)
            {
                lines.Children.Add(new TextBlock
                {
                    Text = line.Text.Length == 0 ? " " : line.Text,
                    FontSize = 26,
                    LineHeight = 36,
                    FontWeight = FontWeights.Bold,
                    Foreground = ink,
                    Opacity = 0.16,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new(0, 10, 0, 10),
                    RenderTransformOrigin = new Point(0, 0.5),
                    RenderTransform = new ScaleTransform(),
                });
            }
        }
        else if (value.Text is { } plain)
        {
            // Plain text carries no timing: one static, selectable block.
            lines.Children.Add(new TextBlock
            {
                Text = plain,
                FontSize = 20,
                LineHeight = 32,
                Foreground = Theme.B(0xDB_F4F1EC),
                TextWrapping = TextWrapping.Wrap,
                IsTextSelectionEnabled = true,
            });
        }
        lines.Padding = value.Synced
            ? new(0, 220, 0, 420) : new Thickness(0, 24, 0, 48);
        // Jumps to the top without animation, before Position places the current row.
        scroller.ChangeView(null, 0, null, true);
        Position(positionMs);
    }

    internal void Next(MusicSnapshot state)
    {
        upNext.Show(state);
    }

    internal void Position(long positionMs)
    {
        // While hidden, or while showing plain text, current is left unchanged, and the first
        // visible call afterwards repaints the span between the old and new index.
        if (Visibility != Microsoft.UI.Xaml.Visibility.Visible
            || result.Lines is not { Count: > 0 } parsed)
        {
            return;
        }
        var index = MusicLrc.CurrentIndex(parsed, positionMs);
        if (index != current)
        {
            // Example: going from 5 to 6 repaints rows 2 to 9, and going from -1 to 0 repaints
            // rows 0 to 3. A seek from 5 to 40 repaints every row from 2 to 43.
            var from = current;
            current = index;
            // Only the crossed rows change: old, now, and three either side.
            for (int i = Math.Max(0, Math.Min(from, index) - 3),
                stop = Math.Min(lines.Children.Count - 1,
                    Math.Max(from, index) + 3);
                i <= stop; i++)
            {
                Paint(i);
            }
        }
        // No scroll happens during a hold, with no current row, or before layout has measured the
        // row and the viewport, since right after a rebuild both heights read 0.
        if (Environment.TickCount64 < resumeAt || current < 0
            || current >= lines.Children.Count
            || lines.Children[current] is not FrameworkElement row
            || row.ActualHeight <= 0 || scroller.ViewportHeight <= 0)
        {
            return;
        }
        // The row's center is measured in the panel's own coordinates, and the offset puts it at
        // 40% of the viewport height. Example: center 900 with viewport 500 gives offset 700. A
        // change of 1 px or less is skipped, so a steady position doesn't start a new scroll each
        // call.
        var center = row.TransformToVisual(lines).TransformPoint(new Point()).Y
            + row.ActualHeight / 2;
        var offset = Math.Max(0,
            center - scroller.ViewportHeight * 0.4);
        if (Math.Abs(scroller.VerticalOffset - offset) > 1)
        {
            scroller.ChangeView(null, offset, null, false);
        }
    }

    // Restyles one line in place.
    private void Paint(int index)
    {
        if (lines.Children[index] is not TextBlock block)
        {
            return;
        }
        var distance = Math.Abs(index - current);
        // With no current row, rows 0 to 2 get 0.42 and the rest get 0.16. Otherwise opacity falls
        // with distance, and every row three or more away rests at 0.16.
        block.Opacity = current < 0
            ? (index < 3 ? 0.42 : 0.16)
            : distance switch
            {
                0 => 0.83,
                1 => 0.42,
                2 => 0.26,
                _ => 0.16,
            };
        var scale = (ScaleTransform)block.RenderTransform;
        scale.ScaleX = scale.ScaleY = distance == 0 && current >= 0 ? Big : 1;
    }

    // Sets the current line's brightness; no-op unless timed lyrics are shown.
    internal void Level(double brightness)
    {
        // The value is written straight to Opacity, so the next Paint of this row replaces it with
        // the distance-based level.
        if (result.Synced && current >= 0 && current < lines.Children.Count)
        {
            lines.Children[current].Opacity = brightness;
        }
    }
}
