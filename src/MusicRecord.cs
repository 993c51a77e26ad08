/*
 * Builds the album card: a glow, a vinyl disc translated sideways out from under the cover, and a
 * canvas of two stacked cover slots on top. Show drives cover changes: the first request fills the
 * front slot, while later ones preload the back slot and run ChangeTrack, which retracts the disc,
 * swaps the slots, fades the new front in and slides the disc back out. Reveal sets how far the
 * disc sticks out, Spin requests rotation, and rotation also depends on the host's visibility,
 * which the Loaded and Unloaded handlers follow. The front slot's tint colors the disc label and
 * is reported through Tinted.
 */
using System.Net.Http;
using Windows.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Vector3 = System.Numerics.Vector3;

namespace Norrevel.Windows.Dev;

// The album cover with a vinyl record beside it. The disc slides out from
// under the cover by a fraction of its width and spins while playing. A
// cover change retracts the disc, fades the next cover in, and slides the
// disc back out.
internal sealed class MusicRecord : Grid
{
    private const double Edge = 420;
    private const double Diameter = 413;
    private const double Corner = 17.5;
    /// <summary>
    /// One duration for the disc slide, the wait in ChangeTrack and the cover fade, so all three
    /// finish together.
    /// </summary>
    private static readonly TimeSpan sleeveTime = TimeSpan.FromMilliseconds(300);

    /// <summary>
    /// Record equality compares all three values, which lets Load and Show skip a request identical
    /// to the current one.
    /// </summary>
    private sealed record CoverArt(HttpClient Client, long ViewId, string? Thumb);

    private sealed class CoverSlot
    {
        internal readonly Border Frame;
        internal CoverArt? Art { get; private set; }
        internal readonly SolidColorBrush Tint = new(MusicCoverColor.Surface);
        internal readonly MusicCover Cover = new(Edge, 512, Corner, false);

        internal CoverSlot()
        {
            Frame = new Border
            {
                Width = Edge,
                Height = Edge,
                CornerRadius = new CornerRadius(Corner),
                Background = Tint,
                Child = Cover,
            };
        }

        /// <summary>
        /// The tint falls back to the surface color until the cover reports its own through Tinted;
        /// with no thumbnail the cover collapses and only that background shows.
        /// </summary>
        internal void Load(CoverArt art)
        {
            if (Art == art) return;
            Art = art;
            Tint.Color = MusicCoverColor.Surface;
            Cover.Visibility = art.Thumb is null ? Visibility.Collapsed : Visibility.Visible;
            Cover.Show(art.Client, art.ViewId, art.Thumb);
        }
    }

    private readonly GradientStop glowInner = new() { Offset = 0 };
    private readonly GradientStop glowOuter = new() { Offset = 1 };
    /// <summary>
    /// Label fill on the disc, kept equal to the front slot's tint by PublishTint.
    /// </summary>
    private readonly SolidColorBrush label = new(MusicCoverColor.Surface);
    /// <summary>
    /// Assigned to the disc only for animated moves; MoveDisc clears it for instant jumps.
    /// </summary>
    private readonly Vector3Transition slide = new() { Duration = sleeveTime };
    private readonly Canvas sleeves = new() { Width = Edge, Height = Edge, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly Grid disc = new()
    {
        Width = Diameter,
        Height = Diameter,
        HorizontalAlignment = HorizontalAlignment.Left,
        VerticalAlignment = VerticalAlignment.Center,
        IsHitTestVisible = false,
    };
    private readonly Grid vinyl = new();

    private AnimationController? spin;
    /// <summary>
    /// Front and back are swapped by ChangeTrack, so these are references to whichever slot
    /// currently plays each role.
    /// </summary>
    private CoverSlot front = new();
    private CoverSlot back = new();
    /// <summary>
    /// Null until the first Show; afterwards it always holds the latest request, even while a
    /// change is still running.
    /// </summary>
    private (MusicPart? Part, CoverArt Art)? requested;
    private XamlRoot? host;
    /// <summary>
    /// Reserve sets the card width; fraction sets how far the disc is slid out, as a share of its
    /// diameter.
    /// </summary>
    private double reserve = 0.5, fraction = 0.5;
    /// <summary>
    /// True for the whole of ChangeTrack; while set, Reveal and Show leave the disc position to it.
    /// </summary>
    private bool retracting;
    /// <summary>
    /// wantsSpin is the caller's request; spinning is what the animation is actually doing.
    /// </summary>
    private bool wantsSpin, spinning;

    internal Action<Color>? Tinted { get; set; }

    // The card carries the cover plus the expanded disc past its right edge.
    internal static double FrameWidth(double edge, double reserve) => edge + edge * (59.0 / 60) * reserve;

    internal MusicRecord(Action open)
    {
        Width = FrameWidth(Edge, reserve);
        Height = Edge;

        // Children draw in insertion order, so the glow sits behind the disc and the sleeves
        // canvas covers both.
        Children.Add(new Ellipse { IsHitTestVisible = false, Fill = new RadialGradientBrush { GradientStops = { glowInner, glowOuter } } });

        BuildDisc();
        // Placed without animation so the disc does not slide in on first display.
        MoveDisc(fraction, false);
        Children.Add(disc);

        // Two cover slots share the sleeve: the back one loads the next
        // cover while hidden behind the front.
        sleeves.Children.Add(back.Frame);
        sleeves.Children.Add(front.Frame);
        WireTint(front);
        WireTint(back);
        AutomationProperties.SetName(sleeves, "앨범 표지");
        sleeves.Tapped += (_, _) => open();
        Children.Add(sleeves);
        Accent(MusicAccent.Pink);
        // The root is kept so its Changed handler can be detached in Unloaded even after XamlRoot
        // is gone.
        Loaded += (_, _) =>
        {
            host = XamlRoot;
            if (host is not null) host.Changed += HostChanged;
            UpdateSpin();
        };
        Unloaded += (_, _) =>
        {
            if (host is not null) host.Changed -= HostChanged;
            // Clearing the host makes UpdateSpin treat the control as hidden and pause rotation.
            host = null;
            UpdateSpin();
        };
    }

    /// <summary>
    /// The black base and the sheen sit directly on the disc and stay still; everything added to
    /// vinyl is what StartSpin rotates.
    /// </summary>
    private void BuildDisc()
    {
        // A dark disc under a faint diagonal sheen.
        disc.Children.Add(new Ellipse { Fill = Theme.Black });
        disc.Children.Add(new Ellipse
        {
            Width = Diameter * 0.98,
            Height = Diameter * 0.98,
            Fill = new LinearGradientBrush
            {
                StartPoint = new global::Windows.Foundation.Point(0, 0),
                EndPoint = new global::Windows.Foundation.Point(1, 1),
                GradientStops =
                {
                    new GradientStop { Color = Shine(0), Offset = 0.18 },
                    new GradientStop { Color = Shine(0.11), Offset = 0.32 },
                    new GradientStop { Color = Shine(0), Offset = 0.42 },
                    new GradientStop { Color = Shine(0), Offset = 0.62 },
                    new GradientStop { Color = Shine(0.06), Offset = 0.74 },
                    new GradientStop { Color = Shine(0), Offset = 0.84 },
                },
            },
        });

        // Grooves, the label, an off-center spindle mark and the center hole.
        double radius = Diameter / 2;
        const double spindle = Diameter * 0.015, center = Diameter / 30;
        Brush groove = new SolidColorBrush(MusicAccent.Alpha(Theme.Ink.Color, 0.12));
        // Eight rings from 4/12 to 11/12 of the diameter, about 137.7 to 378.6 across, each about
        // 1.29 wide (206.5 / 160).
        for (var step = 4; step <= 11; step++)
        {
            vinyl.Children.Add(new Ellipse
            {
                Width = Diameter * step / 12,
                Height = Diameter * step / 12,
                Stroke = groove,
                StrokeThickness = radius / 160,
            });
        }
        vinyl.Children.Add(Circle(Diameter * 0.31, label));
        var spindleDot = Circle(spindle, new SolidColorBrush(MusicAccent.Alpha(Theme.Ink.Color, 0.26)));
        // Shifting the dot 0.22 × 206.5 ≈ 45.4 to the right of center makes the rotation visible.
        spindleDot.Translation = new Vector3((float)(radius * 0.22), 0, 0);
        vinyl.Children.Add(spindleDot);
        vinyl.Children.Add(Circle(center, Theme.Bg));
        disc.Children.Add(vinyl);
    }

    private static Ellipse Circle(double size, Brush fill) => new() { Width = size, Height = size, Fill = fill };

    private static Color Shine(double alpha) => MusicAccent.Alpha(Theme.Ink.Color, alpha);

    internal void Accent(Color accent)
    {
        glowInner.Color = MusicAccent.Alpha(accent, 0.3);
        glowOuter.Color = MusicAccent.Alpha(accent, 0);
    }

    private void WireTint(CoverSlot slot)
    {
        // Front is compared when the tint arrives, so a slot that became the back after a swap no
        // longer publishes its color.
        slot.Cover.Tinted = tint =>
        {
            slot.Tint.Color = tint;
            if (slot == front) PublishTint();
        };
    }

    private void PublishTint()
    {
        label.Color = front.Tint.Color;
        Tinted?.Invoke(label.Color);
    }

    // A new reserve resizes the frame and places the disc at once; a new
    // fraction alone slides it. While a track changes, the retraction
    // owns the disc.
    internal void Reveal(double space, double amount)
    {
        // Example: Reveal(0.5, 0.8) with reserve 0.5 and fraction 0.5 takes the second branch and
        // slides the disc to 7 + 413 × 0.8 = 337.4.
        if (space != reserve)
        {
            reserve = space;
            fraction = amount;
            Width = FrameWidth(Edge, reserve);
            // During a change the disc stays at 0; ChangeTrack slides it out later using the
            // fraction stored here.
            MoveDisc(retracting ? 0 : fraction, false);
        }
        else if (amount != fraction)
        {
            fraction = amount;
            if (!retracting) MoveDisc(fraction, true);
        }
    }

    private void MoveDisc(double amount, bool animate)
    {
        // The transition is set before Translation so that assignment either animates or jumps.
        disc.TranslationTransition = animate ? slide : null;
        // Fraction 0 puts the disc's left edge at 7; 0.5 puts it at 7 + 206.5 = 213.5.
        disc.Translation = new Vector3((float)(7 + Diameter * amount), 0, 0);
    }

    // The first request loads the front slot directly; later ones load the
    // back slot and play the track change.
    internal void Show(HttpClient client, long viewId, string? thumb, MusicPart? part = null)
    {
        var art = new CoverArt(client, viewId, thumb);
        // Repeating the current request changes nothing.
        if (requested == (part, art)) return;
        // The front slot shows directly, with no retraction or fade, only on the very first
        // request.
        var first = requested is null;
        requested = (part, art);
        if (first)
        {
            front.Load(art);
            PublishTint();
            return;
        }

        // A change already running picks up the latest request when it swaps.
        if (front.Art != art) back.Load(art);
        // Only one ChangeTrack runs at a time; later calls just refresh requested and the back
        // slot, which the running change picks up.
        if (!retracting) _ = ChangeTrack();
    }

    private async Task ChangeTrack()
    {
        retracting = true;
        MoveDisc(0, true);
        // The swap waits until the slide back under the cover has finished.
        await Task.Delay(sleeveTime);
        // If the latest request has returned to the cover already in front, nothing swaps and the
        // disc simply slides out again.
        if (requested is { } wanted && front.Art != wanted.Art)
        {
            (front, back) = (back, front);

            // The new front starts transparent and fades in while the disc
            // returns.
            front.Frame.OpacityTransition = null;
            front.Frame.Opacity = 0;
            // The new front must draw above the old one, which stays visible beneath it until the
            // fade completes.
            Canvas.SetZIndex(back.Frame, 0);
            Canvas.SetZIndex(front.Frame, 1);
            front.Frame.OpacityTransition = new ScalarTransition { Duration = sleeveTime };
            front.Frame.Opacity = 1;
            PublishTint();
        }

        retracting = false;
        // Uses the current fraction, which Reveal may have changed during the retraction.
        MoveDisc(fraction, true);
    }

    private void HostChanged(XamlRoot? sender, XamlRootChangedEventArgs args) => UpdateSpin();

    // Rotation runs while it is requested and the host is visible.
    internal void Spin(bool on)
    {
        wantsSpin = on;
        UpdateSpin();
    }

    private void UpdateSpin()
    {
        // A missing host counts as hidden, so rotation stops while the control is unloaded.
        var on = wantsSpin && host?.IsHostVisible == true;
        // Repeat calls with no change return here, so StartSpin cannot run twice.
        if (on == spinning) return;
        spinning = on;

        if (!on)
        {
            spin?.Pause();
            return;
        }

        // The controller suspends with a frozen value, so one created animation
        // keeps the angle for the next show.
        if (spin is not null)
        {
            spin.Resume();
            return;
        }

        StartSpin();
    }

    private void StartSpin()
    {
        var visual = ElementCompositionPreview.GetElementVisual(vinyl);
        var compositor = visual.Compositor;
        // Half of 413 is 206.5, so the vinyl rotates about its center.
        const float c = (float)Diameter / 2;
        visual.CenterPoint = new Vector3(c, c, 0);

        using var animation = compositor.CreateScalarKeyFrameAnimation();
        using var linear = compositor.CreateLinearEasingFunction();
        // One turn every 10 seconds with linear easing gives a steady 36 degrees per second,
        // repeating forever.
        animation.Duration = TimeSpan.FromSeconds(10);
        animation.IterationBehavior = AnimationIterationBehavior.Forever;
        animation.InsertKeyFrame(0, 0);
        animation.InsertKeyFrame(1, 360, linear);
        visual.StartAnimation("RotationAngleInDegrees", animation);
        // Kept so UpdateSpin can pause and resume this same animation instead of creating another.
        spin = visual.TryGetAnimationController("RotationAngleInDegrees");
    }
}
