/*
 * A short notice over the bottom of a window: an InfoBar in a light-dismiss-free popup on the given
 * XamlRoot, hidden again after three seconds. A newer notice on the same root replaces the shown
 * one, so only the latest stays up.
 */
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace Norrevel.Windows.Dev;

internal enum AppNotificationSeverity { Informational, Success, Warning, Error }

internal static class Notices
{
    static readonly ConditionalWeakTable<XamlRoot, Popup> shown = new();

    internal static void ShowNotice(this XamlRoot root, string message, AppNotificationSeverity severity) =>
        root.ShowNotice(message, null, severity);

    internal static async void ShowNotice(this XamlRoot root, string message, string? title,
        AppNotificationSeverity severity = AppNotificationSeverity.Informational)
    {
        if (shown.TryGetValue(root, out var previous)) previous.IsOpen = false;
        var bar = new InfoBar
        {
            Title = title ?? "", Message = message, IsOpen = true, IsClosable = false, MaxWidth = 480,
            Severity = severity switch
            {
                AppNotificationSeverity.Success => InfoBarSeverity.Success,
                AppNotificationSeverity.Warning => InfoBarSeverity.Warning,
                AppNotificationSeverity.Error => InfoBarSeverity.Error,
                _ => InfoBarSeverity.Informational,
            },
        };
        var popup = new Popup { XamlRoot = root, Child = bar };
        // Centred near the bottom once the bar knows its size.
        bar.SizeChanged += (_, _) =>
        {
            popup.HorizontalOffset = Math.Max(0, (root.Size.Width - bar.ActualWidth) / 2);
            popup.VerticalOffset = Math.Max(0, root.Size.Height - bar.ActualHeight - 32);
        };
        shown.AddOrUpdate(root, popup);
        popup.IsOpen = true;
        await Task.Delay(3000);
        popup.IsOpen = false;
    }
}
