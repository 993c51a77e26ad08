/*
 * The app's palette, font, button templates and hero gradients. C turns 0xAARRGGBB into a colour
 * and touches no XAML object, so headless checks may call it before the XAML framework is up.
 * Every brush and template is a XAML object: each is made on first use on the UI thread, and
 * Apply, run once from App.OnLaunched, makes them all up front and adds the app resources.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Color = Windows.UI.Color;

namespace Norrevel.Windows.Dev;

internal static class Theme
{
    /// <summary>
    /// XamlReader.Load needs the XAML namespaces declared on the root element.
    /// </summary>
    const string Ns = "xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
        "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'";

    static SolidColorBrush ink, sub, clear, surface, surface2, accent, accent14, accentInk, bg, mute, glass,
        primaryInk, line, black, rankLine, err, marker, buffer, brandCenter;
    static FontFamily font;
    static ControlTemplate plainButton, navigationButton;

    /// <summary>
    /// Alpha in the top byte, then red, green and blue: 0x800E0F13 is the background at half opacity.
    /// </summary>
    internal static Color C(uint argb) =>
        Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);

    internal static SolidColorBrush B(uint argb) => new(C(argb));

    internal static SolidColorBrush Ink => ink ??= B(0xFFF4F1EC);
    internal static SolidColorBrush Sub => sub ??= B(0xFFA9ABB5);
    internal static SolidColorBrush Clear => clear ??= B(0x00000000);
    internal static SolidColorBrush Surface => surface ??= B(0xFF17191F);
    internal static SolidColorBrush Surface2 => surface2 ??= B(0xFF20232B);
    internal static SolidColorBrush Accent => accent ??= B(0xFFD9909B);
    /// <summary>
    /// The accent at 14 % opacity (0x24 of 0xFF).
    /// </summary>
    internal static SolidColorBrush Accent14 => accent14 ??= B(0x24D9909B);
    internal static SolidColorBrush AccentInk => accentInk ??= B(0xFF0E0F13);
    internal static SolidColorBrush Bg => bg ??= B(0xFF0E0F13);
    internal static SolidColorBrush Mute => mute ??= B(0xFF70737E);
    internal static SolidColorBrush Glass => glass ??= B(0x33F4F1EC);
    /// <summary>
    /// Text on an Ink-filled button.
    /// </summary>
    internal static SolidColorBrush PrimaryInk => primaryInk ??= B(0xFF0E0F13);
    internal static SolidColorBrush Line => line ??= B(0x1FF4F1EC);
    internal static SolidColorBrush Black => black ??= B(0xFF000000);
    internal static SolidColorBrush RankLine => rankLine ??= B(0x80A9ABB5);
    internal static SolidColorBrush Err => err ??= B(0xFFE5737A);
    internal static SolidColorBrush Marker => marker ??= B(0xCCE2B66A);
    internal static SolidColorBrush Buffer => buffer ??= B(0x59F4F1EC);
    internal static SolidColorBrush BrandCenter => brandCenter ??= B(0xFFF4F1EC);

    /// <summary>
    /// Top and bottom stops of the shade laid over playing video.
    /// </summary>
    internal static Color VideoTop => C(0xB3000000);
    internal static Color VideoBottom => C(0xD9000000);

    /// <summary>
    /// Pretendard is the app's face (the player loads the same one for subtitles); the system
    /// faces follow where it is not installed.
    /// </summary>
    internal static FontFamily Font => font ??= new("Pretendard Variable, Segoe UI Variable Text, Malgun Gothic");

    /// <summary>
    /// A button with no chrome of its own: background, border, corner and padding come from the
    /// button, and pressing dims the content.
    /// </summary>
    internal static ControlTemplate PlainButtonTemplate => plainButton ??= (ControlTemplate)XamlReader.Load(
        $"<ControlTemplate {Ns} TargetType='Button'>" +
        "<Grid x:Name='Root' Background='{TemplateBinding Background}' " +
        "BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' " +
        "CornerRadius='{TemplateBinding CornerRadius}' Padding='{TemplateBinding Padding}'>" +
        "<VisualStateManager.VisualStateGroups><VisualStateGroup x:Name='CommonStates'>" +
        "<VisualState x:Name='Normal'/>" +
        "<VisualState x:Name='PointerOver'><VisualState.Setters><Setter Target='Presenter.Opacity' Value='0.86'/></VisualState.Setters></VisualState>" +
        "<VisualState x:Name='Pressed'><VisualState.Setters><Setter Target='Presenter.Opacity' Value='0.7'/></VisualState.Setters></VisualState>" +
        "<VisualState x:Name='Disabled'><VisualState.Setters><Setter Target='Presenter.Opacity' Value='0.4'/></VisualState.Setters></VisualState>" +
        "</VisualStateGroup></VisualStateManager.VisualStateGroups>" +
        "<ContentPresenter x:Name='Presenter' Content='{TemplateBinding Content}' ContentTemplate='{TemplateBinding ContentTemplate}' " +
        "Foreground='{TemplateBinding Foreground}' HorizontalAlignment='{TemplateBinding HorizontalContentAlignment}' " +
        "VerticalAlignment='{TemplateBinding VerticalContentAlignment}'/>" +
        "</Grid></ControlTemplate>");

    /// <summary>
    /// A section tab: the content over a bottom rule drawn with the button's BorderBrush and
    /// BorderThickness (the header sets only the bottom edge), dimmed until hovered.
    /// </summary>
    internal static ControlTemplate NavigationButtonTemplate => navigationButton ??= (ControlTemplate)XamlReader.Load(
        $"<ControlTemplate {Ns} TargetType='Button'>" +
        "<Grid x:Name='Root' Background='{TemplateBinding Background}' " +
        "BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' " +
        "Padding='{TemplateBinding Padding}'>" +
        "<VisualStateManager.VisualStateGroups><VisualStateGroup x:Name='CommonStates'>" +
        "<VisualState x:Name='Normal'/>" +
        "<VisualState x:Name='PointerOver'><VisualState.Setters><Setter Target='Presenter.Opacity' Value='1'/></VisualState.Setters></VisualState>" +
        "<VisualState x:Name='Pressed'><VisualState.Setters><Setter Target='Presenter.Opacity' Value='0.7'/></VisualState.Setters></VisualState>" +
        "<VisualState x:Name='Disabled'><VisualState.Setters><Setter Target='Presenter.Opacity' Value='0.4'/></VisualState.Setters></VisualState>" +
        "</VisualStateGroup></VisualStateManager.VisualStateGroups>" +
        "<ContentPresenter x:Name='Presenter' Opacity='0.92' Content='{TemplateBinding Content}' " +
        "Foreground='{TemplateBinding Foreground}' HorizontalAlignment='Center' VerticalAlignment='Center'/>" +
        "</Grid></ControlTemplate>");

    /// <summary>
    /// Hero shade: bottom=true darkens from the middle down to the background, so the copy over the
    /// lower part stays readable; bottom=false darkens the left side behind the copy.
    /// </summary>
    internal static Brush Fade(bool bottom) => bottom
        ? Gradient(new(0.5, 0), new(0.5, 1), (0, 0x000E0F13), (0.55, 0x660E0F13), (1, 0xFF0E0F13))
        : Gradient(new(0, 0.5), new(1, 0.5), (0, 0xE60E0F13), (0.45, 0x800E0F13), (0.8, 0x000E0F13));

    /// <summary>
    /// Darkens the top edge under the window caption and header.
    /// </summary>
    internal static Brush TopFade() =>
        Gradient(new(0.5, 0), new(0.5, 1), (0, 0xB30E0F13), (1, 0x000E0F13));

    /// <summary>
    /// The detail hero's left shade, stronger than Fade(false) because the poster and the full
    /// copy sit over it.
    /// </summary>
    internal static Brush DetailFade() =>
        Gradient(new(0, 0.5), new(1, 0.5), (0, 0xF20E0F13), (0.5, 0xA60E0F13), (1, 0x330E0F13));

    /// <summary>
    /// Background for a hero without any artwork.
    /// </summary>
    internal static Brush EmptyHero() =>
        Gradient(new(0, 0), new(1, 1), (0, 0xFF20232B), (1, 0xFF0E0F13));

    /// <summary>
    /// Lifts the poster frame off the hero: a shadow cast by surface onto the artwork behind it.
    /// </summary>
    internal static void PosterShadow(Border surface, UIElement art)
    {
        var shadow = new ThemeShadow();
        shadow.Receivers.Add(art);
        surface.Shadow = shadow;
        surface.Translation = new(0, 0, 32);
    }

    /// <summary>
    /// Makes the shared brushes and templates on the UI thread and adds what the empty App.xaml
    /// does not bring: the WinUI control resources and the app's own templates, which the badge
    /// check and the shell read right after this.
    /// </summary>
    internal static void Apply()
    {
        var resources = Application.Current.Resources;
        if (!resources.MergedDictionaries.OfType<XamlControlsResources>().Any())
            resources.MergedDictionaries.Add(new XamlControlsResources());
        AppTemplates.Register(resources);
        _ = new object[]
        {
            Ink, Sub, Clear, Surface, Surface2, Accent, Accent14, AccentInk, Bg, Mute, Glass, PrimaryInk, Line,
            Black, RankLine, Err, Marker, Buffer, BrandCenter, Font, PlainButtonTemplate, NavigationButtonTemplate,
        };
    }

    static LinearGradientBrush Gradient(global::Windows.Foundation.Point start, global::Windows.Foundation.Point end,
        params (double Offset, uint Color)[] stops)
    {
        var brush = new LinearGradientBrush { StartPoint = start, EndPoint = end };
        foreach (var (offset, color) in stops)
            brush.GradientStops.Add(new GradientStop { Offset = offset, Color = C(color) });
        return brush;
    }
}
