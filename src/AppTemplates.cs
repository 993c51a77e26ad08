/*
 * The application resources that code reads by key and App.xaml does not define: the shared
 * HomeMetrics and CollectionMetrics objects, and the item templates of the home
 * rails (HomePoster, HomeWide, HomeContinue), the browse grid (PosterGridCard), collection grids
 * (CollectionPosterCard) and the detail episode list (DetailEpisode). They are built from XAML text
 * with XamlReader.Load, as MusicLists builds its styles, and merged into the given dictionary once.
 * The collection card binds to the same CollectionMetrics instance that code resizes; the grid card
 * fills the item size its panel gives it.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;

namespace Norrevel.Windows.Dev;

internal static class AppTemplates
{
    private const string Ns = "xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
        "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' xmlns:local='using:Norrevel.Windows.Dev'";

    private const string Text =
        $"<ResourceDictionary {Ns}>" +
        "<local:HomeMetrics x:Key='HomeMetrics'/>" +
        "<local:PosterMetrics x:Key='CollectionMetrics'/>" +
        "<DataTemplate x:Key='HomePoster'><local:HomeTile Kind='poster'/></DataTemplate>" +
        "<DataTemplate x:Key='HomeWide'><local:HomeTile Kind='wide'/></DataTemplate>" +
        "<DataTemplate x:Key='HomeContinue'><local:HomeTile Kind='continue'/></DataTemplate>" +
        "<DataTemplate x:Key='DetailEpisode'><local:EpisodeTile/></DataTemplate>" +
        "<DataTemplate x:Key='CollectionPosterCard'>" +
        "<StackPanel Spacing='6' Width='{Binding CardWidth, Source={StaticResource CollectionMetrics}}'>" +
        "<Border CornerRadius='8' Height='{Binding CardHeight, Source={StaticResource CollectionMetrics}}'>" +
        "<local:PosterImage BrowsePoster='True'/></Border>" +
        "<TextBlock Text='{Binding Title}' TextTrimming='CharacterEllipsis' MaxLines='1'/>" +
        "<TextBlock Text='{Binding GridSubtitle}' FontSize='12' Opacity='0.7' TextTrimming='CharacterEllipsis' MaxLines='1'/>" +
        "</StackPanel></DataTemplate>" +
        "<DataTemplate x:Key='PosterGridCard'>" +
        "<Grid RowSpacing='6'><Grid.RowDefinitions><RowDefinition Height='*'/><RowDefinition Height='Auto'/><RowDefinition Height='Auto'/></Grid.RowDefinitions>" +
        "<Border CornerRadius='8'><Grid><local:PosterImage BrowsePoster='True'/><local:EpisodeBadge x:Name='Episodes'/></Grid></Border>" +
        "<TextBlock Grid.Row='1' Text='{Binding Title}' TextTrimming='CharacterEllipsis' MaxLines='1'/>" +
        "<TextBlock Grid.Row='2' Text='{Binding GridSubtitle}' FontSize='12' Opacity='0.7' TextTrimming='CharacterEllipsis' MaxLines='1'/>" +
        "</Grid></DataTemplate>" +
        "</ResourceDictionary>";

    /// <summary>Merges the templates and shared objects into resources; a second call does nothing.</summary>
    internal static void Register(ResourceDictionary resources)
    {
        if (registered) return;
        resources.MergedDictionaries.Add((ResourceDictionary)XamlReader.Load(Text));
        registered = true;
    }

    private static bool registered;
}
