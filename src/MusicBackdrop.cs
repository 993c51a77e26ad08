/*
 * The now-playing backdrop of the wide layout: the cover's tint fading into the page colour, with
 * a soft glow of the same tint that slowly breathes while music plays. Show asks a hidden cover
 * for the track's tint and reports through Painted how long the new colour took to arrive; Run
 * starts and pauses the breathing.
 */
using System.Net.Http;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.UI;

namespace Norrevel.Windows.Dev;

internal sealed class MusicBackdrop : Grid
{
    private readonly GradientStop wash = new() { Color = MusicCoverColor.Surface, Offset = 0 };
    private readonly GradientStop glow = new() { Color = MusicCoverColor.Surface, Offset = 0 };
    private readonly Border halo;
    /// <summary>Only its tint is used: one pixel wide, like the home's seed cover.</summary>
    private readonly MusicCover probe = new(1, 64, 0, false) { Opacity = 0 };
    private readonly Storyboard breathe = new();
    private bool running, started;
    private long shownAt;
    /// <summary>Milliseconds from Show until the new tint was painted.</summary>
    internal Action<long>? Painted;

    internal MusicBackdrop()
    {
        IsHitTestVisible = false;
        Children.Add(new Border { Background = new LinearGradientBrush
        {
            StartPoint = new(0, 0), EndPoint = new(0, 1),
            GradientStops = { wash, new GradientStop { Color = Theme.C(0xFF0E0F13U), Offset = 1 } },
        } });
        halo = new Border
        {
            Opacity = 0.35,
            Background = new RadialGradientBrush
            {
                Center = new(0.3, 0.35), GradientOrigin = new(0.3, 0.35), RadiusX = 0.7, RadiusY = 0.7,
                GradientStops = { glow, new GradientStop { Color = Theme.C(0x000E0F13U), Offset = 1 } },
            },
        };
        Children.Add(halo);
        Children.Add(probe);
        probe.Tinted = Paint;
        var pulse = new DoubleAnimation
        {
            From = 0.35, To = 0.75, Duration = new Duration(TimeSpan.FromSeconds(6)),
            AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever,
        };
        Storyboard.SetTarget(pulse, halo);
        Storyboard.SetTargetProperty(pulse, "Opacity");
        breathe.Children.Add(pulse);
    }

    internal void Show(HttpClient? client, long viewId, string? thumb)
    {
        shownAt = Environment.TickCount64;
        probe.Show(client, viewId, thumb);
    }

    private void Paint(Color tint)
    {
        wash.Color = tint;
        glow.Color = MusicAccent.Of(tint);
        Painted?.Invoke(Environment.TickCount64 - shownAt);
    }

    /// <summary>Repeated calls with the same value do nothing; off pauses at the current glow.</summary>
    internal void Run(bool on)
    {
        if (on == running) return;
        running = on;
        if (!on) breathe.Pause();
        else if (started) breathe.Resume();
        else
        {
            started = true;
            breathe.Begin();
        }
    }
}
