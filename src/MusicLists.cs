/*
 * Factory helpers that give every list, grid and button in the shell explicit styling. ItemStyle
 * builds a container Style from XAML text with zero padding, zero minimum sizes and a margin the
 * caller chooses, so item spacing comes from that margin alone. Shelf, Column and Grid each create
 * a click-enabled view with no selection that uses that style. Tiles installs a shared one-Grid
 * template and fills it per item type whenever a container's content changes. The remaining
 * helpers build text and buttons on Theme's plain button template.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using System;

namespace Norrevel.Windows.Dev;

/// <summary>The shell's list presentations: every presentation states its layout explicitly
/// instead of inheriting ListView defaults.</summary>
internal static class MusicLists
{
    /// <summary>
    /// XamlReader.Load needs the default XAML namespace declared on the root element, so every
    /// loaded string includes it.
    /// </summary>
    private const string Ns = "xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'";

    /// <summary>
    /// type is the container TargetType and margin is a XAML thickness string; for example,
    /// '0,0,16,0' leaves a 16-pixel gap to the right of each item.
    /// </summary>
    private static Style ItemStyle(string type, string margin) =>
        (Style)XamlReader.Load(
            $"<Style {Ns} TargetType='{type}'>" +
            "<Setter Property='Padding' Value='0'/>" +
            $"<Setter Property='Margin' Value='{margin}'/>" +
            "<Setter Property='MinWidth' Value='0'/><Setter Property='MinHeight' Value='0'/>" +
            "<Setter Property='HorizontalContentAlignment' Value='Stretch'/>" +
            "<Setter Property='VerticalContentAlignment' Value='Stretch'/>" +
            "</Style>");

    internal static LeanListView Shelf(double height)
    {
        LeanListView list = new() { Height = height };
        // No selection combined with item clicks means taps raise ItemClick without leaving a
        // selection highlight.
        list.SelectionMode = ListViewSelectionMode.None;
        list.IsItemClickEnabled = true;
        list.Padding = new Thickness(0);
        list.ItemContainerStyle = ItemStyle("ListViewItem", "0,0,16,0");
        // The horizontal ItemsStackPanel lays items in one row; with a fixed height and vertical
        // scrolling disabled, the shelf scrolls sideways only.
        list.ItemsPanel = (ItemsPanelTemplate)XamlReader.Load(
            $"<ItemsPanelTemplate {Ns}><ItemsStackPanel Orientation='Horizontal'/></ItemsPanelTemplate>");
        ScrollViewer.SetHorizontalScrollMode(list, ScrollMode.Enabled);
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Auto);
        ScrollViewer.SetVerticalScrollMode(list, ScrollMode.Disabled);
        ScrollViewer.SetVerticalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        return list;
    }

    internal static LeanListView Column()
    {
        LeanListView list = new();
        list.SelectionMode = ListViewSelectionMode.None;
        list.IsItemClickEnabled = true;
        list.Padding = new Thickness(0);
        // A zero margin stacks rows flush, so any gap has to come from the row content itself.
        list.ItemContainerStyle = ItemStyle("ListViewItem", "0");
        return list;
    }

    internal static LeanGridView Grid()
    {
        LeanGridView grid = new();
        grid.SelectionMode = ListViewSelectionMode.None;
        grid.IsItemClickEnabled = true;
        grid.Padding = new Thickness(0);
        // Sixteen pixels to the right and eighteen below separate tiles in both directions.
        grid.ItemContainerStyle = ItemStyle("GridViewItem", "0,0,16,18");
        return grid;
    }

    /// <summary>The item template is a bare Grid: a ContainerContentChanging handler builds a
    /// tile per item type into it and rebinds that tile when the container is reused.</summary>
    private static readonly DataTemplate holder =
        (DataTemplate)XamlReader.Load($"<DataTemplate {Ns}><Grid/></DataTemplate>");

    internal static void Tiles(ListViewBase list, Func<object, FrameworkElement> make, Action<FrameworkElement, object> bind)
    {
        // The shared template only supplies an empty Grid; make and bind provide the real content.
        list.ItemTemplate = holder;
        list.ContainerContentChanging += (_, e) =>
        {
            // Recycled containers, null items and any container whose template root is not the
            // holder Grid are left alone.
            if (e.InRecycleQueue || e.Item is null
                || ((ContentControl)e.ItemContainer).ContentTemplateRoot is not Grid grid)
            {
                return;
            }
            // A Grid holding anything other than exactly one child is treated as empty and gets a
            // fresh tile.
            FrameworkElement tile = grid.Children.Count == 1 ? grid.Children[0] as FrameworkElement : null;
            // Tag records the item type the tile was made for. A container reused for another item
            // of the same type only rebinds. One reused for a different type, or seen for the
            // first time with a null tile, clears and builds a new tile.
            if (tile?.Tag as Type != e.Item.GetType())
            {
                grid.Children.Clear();
                tile = make(e.Item);
                tile.Tag = e.Item.GetType();
                grid.Children.Add(tile);
            }
            bind(tile, e.Item);
            e.Handled = true;
        };
    }

    internal static TextBlock Title(string text) => new()
    {
        Text = text,
        FontSize = 19,
        FontWeight = FontWeights.Bold,
        Foreground = Theme.Ink,
        VerticalAlignment = VerticalAlignment.Center
    };

    internal static Button Link(string text, Action click)
    {
        // Link draws only its text, using the plain template, a clear background and no border.
        Button button = new() { Content = text };
        button.Template = Theme.PlainButtonTemplate;
        button.Background = Theme.Clear;
        button.Padding = new(6, 2, 6, 2);
        button.FontSize = 14;
        button.BorderThickness = new(0);
        button.Click += (_, _) => click();
        return button;
    }

    internal static Button Pill(string text, bool primary, Action click)
    {
        Button button = new() { Content = text };
        button.Template = Theme.PlainButtonTemplate;
        // Primary pills are filled with Ink and have no border; the others are clear with a
        // one-pixel RankLine border.
        button.Background = primary ? Theme.Ink : Theme.Clear;
        button.Foreground = primary ? Theme.AccentInk : Theme.Ink;
        button.BorderBrush = Theme.RankLine;
        button.BorderThickness = new(primary ? 0 : 1);
        // A radius of half the 40-pixel height fully rounds both ends.
        button.CornerRadius = new(20);
        button.Height = 40;
        button.MinWidth = 160;
        button.FontSize = 15;
        button.FontWeight = FontWeights.SemiBold;
        button.HorizontalContentAlignment = HorizontalAlignment.Center;
        button.Padding = new(20, 0, 20, 0);
        button.Click += (_, _) => click();
        return button;
    }

    internal static FontIcon Glyph(string glyph, double size) => new()
    {
        Glyph = glyph,
        FontFamily = new FontFamily("Segoe Fluent Icons"),
        FontSize = size
    };

    internal static Button Icon(string glyph, string name, double size, double glyphSize, Action click)
    {
        Button button = new() { Content = Glyph(glyph, glyphSize) };
        button.Template = Theme.PlainButtonTemplate;
        button.Background = Theme.Clear;
        button.Width = size;
        button.Height = size;
        button.Padding = new(0);
        // Width and height both equal size and the radius is half of it, so the button is a
        // circle.
        button.CornerRadius = new(size / 2);
        button.HorizontalContentAlignment = HorizontalAlignment.Center;
        button.BorderThickness = new(0);
        // The content is only a glyph, so name gives assistive technology the button's label.
        AutomationProperties.SetName(button, name);
        button.Click += (_, _) => click();
        return button;
    }
}
