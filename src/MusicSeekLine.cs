/*
 * Shows playback progress as a scaled fill over a track and turns pointer drags into seeks. Show
 * stores the duration and, unless a drag is held, sets the fill to position over length. A press
 * captures the pointer, each move rescales the fill and reports the time through Dragging, and
 * release calls Seek with the final time. Presses are ignored until Show has given a positive
 * duration.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace Norrevel.Windows.Dev;

// 재생 위치를 보여 주고 끌어서 옮기는 가로 진행줄 — 재생줄·곡 목록의 가장자리 띠로도 쓴다.
internal sealed class MusicSeekLine : Grid
{
    readonly Border track, fill;
    double duration;
    bool dragging;
    internal bool Held => dragging;
    internal Func<double, Task>? Seek;
    internal Action<double>? Dragging;   // 잡고 끄는 동안 머무르는 곳을 안내한다
    internal Brush? Fill { set => fill.Background = value; }

    internal MusicSeekLine(bool compact, bool edge = false)
    {
        track = new Border { Height = 3, CornerRadius = new(2), Background = Theme.B(0x34FFFFFF), VerticalAlignment = VerticalAlignment.Center };
        // ScaleX from 0 to 1 stretches the fill rightward from its left edge to show progress.
        fill = new Border
        {
            Height = 3, CornerRadius = new(2), Background = Theme.Ink,
            VerticalAlignment = VerticalAlignment.Center,
            RenderTransform = new ScaleTransform { ScaleX = 0 }
        };
        Background = Theme.Clear;
        Height = edge ? 10 : compact ? 16 : 24; // 가장자리 띠는 커서가 얹히도록 살짝 두텁게
        if (!compact)
        {
            track.Height = fill.Height = 4;
        }
        if (edge)
        {
            // 가장자리 띠는 평소 2px로 가만히 있다가, 커서가 닿으면 두터워진다
            // — 재생줄이 시간을 끌 수 있다는 신호.
            track.Height = fill.Height = 2;
            track.CornerRadius = fill.CornerRadius = new(1);
            track.VerticalAlignment = fill.VerticalAlignment = VerticalAlignment.Bottom;
            PointerEntered += (_, _) => track.Height = fill.Height = 4;
            PointerExited += (_, _) => track.Height = fill.Height = 2;
        }
        Children.Add(track);
        Children.Add(fill);
        AutomationProperties.SetName(this, "재생 위치");
        PointerPressed += (_, e) =>
        {
            if (duration <= 0) return;
            // The drag holds only when capture succeeds, so a failed capture leaves moves and
            // release ignored.
            dragging = CapturePointer(e.Pointer);
            Mark(e.GetCurrentPoint(this).Position.X);
            e.Handled = true;
        };
        PointerMoved += (_, e) => { if (dragging) Mark(e.GetCurrentPoint(this).Position.X); };
        PointerReleased += (_, e) =>
        {
            if (!dragging) return;
            dragging = false;
            ReleasePointerCapture(e.Pointer);
            // Example: a release at x 150 on a 300-wide line with a 240 s duration seeks to 120 s;
            // the returned task is not awaited.
            _ = Seek?.Invoke(Ratio(e.GetCurrentPoint(this).Position.X) * duration);
            e.Handled = true;
        };
        PointerCaptureLost += (_, _) => dragging = false; // 다른 곳으로 자리를 뺏겨도 멈춰 있지 않게
    }

    /// <summary>
    /// Zero width yields 0 rather than dividing by zero.
    /// </summary>
    double Ratio(double x) => ActualWidth > 0 ? Math.Clamp(x / ActualWidth, 0, 1) : 0;

    void Mark(double x)
    {
        var ratio = Ratio(x);
        ((ScaleTransform)fill.RenderTransform).ScaleX = ratio;
        Dragging?.Invoke(ratio * duration);
    }

    internal void Show(double position, double length)
    {
        duration = length;
        // While held, incoming positions are not drawn, so the fill stays under the pointer.
        if (!dragging)
            ((ScaleTransform)fill.RenderTransform).ScaleX = length > 0 ? Math.Clamp(position / length, 0, 1) : 0;
    }
}
