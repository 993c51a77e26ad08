/*
 * A yes/no question in a ContentDialog. Close is the default button, so Enter keeps things as
 * they are; only the primary button gives true.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Norrevel.Windows.Dev.Framework;

internal static class ConfirmShared
{
    internal static async Task<bool> Show(XamlRoot root, string title, string message, string primaryText, string closeText)
        => await new ContentDialog
        {
            Title = title, Content = message,
            PrimaryButtonText = primaryText, CloseButtonText = closeText,
            DefaultButton = ContentDialogButton.Close, XamlRoot = root,
        }.ShowAsync() == ContentDialogResult.Primary;
}
