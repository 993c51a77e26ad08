/*
 * Builds the song row's menu controls and the playlist dialogs as plain code-made controls. More
 * and RightClick both read the row's item only when the user acts, then hand it to the caller's
 * open callback along with an anchor and an optional point. The caller can then build its actions
 * and pass them to Show, which turns them into a flyout. The three Ask methods each build a
 * ContentDialog on the given XamlRoot and await it. They return the user's choice: a trimmed name,
 * a picked or new playlist, or a yes/no, with null or false when the dialog is dismissed.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace Norrevel.Windows.Dev;

/// <summary>Opens a row's menu for its item at the anchor, or at a point relative to it.</summary>
internal delegate void MusicMenuOpen(object item, FrameworkElement anchor, global::Windows.Foundation.Point? at);

// A song's three-dot menu, and the dialogs a playlist needs (new name, pick a playlist, are you sure you want to delete).

internal static class MusicMenu
{
    // The three-dot button at a row's trailing edge.
    internal static Button More(Func<object?> item, MusicMenuOpen open)
    {
        // The variable is declared before the call so the click lambda can capture it. The lambda
        // only runs on a click, after the assignment, so button! is never null there.
        Button? button = null;
        button = MusicLists.Icon("\uE712", "더 보기", 36, 14, () =>
        {
            // The item is read at click time, so a recycled row opens the menu for whatever it
            // shows now. When the row has no item, the click does nothing.
            var value = item();
            if (value is not null) open(value, button!, null);
        });
        button.Foreground = Theme.Sub;
        button.VerticalAlignment = VerticalAlignment.Center;
        return button;
    }

    // Right-clicking the row opens the menu for its item at the pointer.
    internal static void RightClick(FrameworkElement row, Func<object?> item, MusicMenuOpen open)
    {
        // Like More, this reads the item when the event fires. The third argument is the pointer
        // position relative to the row, while More passes null.
        row.RightTapped += (_, e) =>
        {
            var value = item();
            if (value is null) return;
            // The event is marked handled only when a menu will open, so right-taps on an empty
            // row still reach outer handlers.
            e.Handled = true;
            open(value, row, e.GetPosition(row));
        };
    }

    // A flyout of the given actions, opened at the point, or at the anchor when there is none.
    internal static void Show(FrameworkElement anchor, global::Windows.Foundation.Point? at, IEnumerable<(string Title, Action Run)> actions)
    {
        var flyout = new MenuFlyout();
        foreach ((var title, var run) in actions)
        {
            var item = new MenuFlyoutItem { Text = title };
            item.Click += (_, _) => run();
            flyout.Items.Add(item);
        }
        // With no actions, no empty flyout is shown.
        if (flyout.Items.Count == 0) return;
        // FlyoutShowOptions.Position is relative to the anchor, which is why RightClick measures
        // the point against the row it passes as the anchor.
        if (at is global::Windows.Foundation.Point point) flyout.ShowAt(anchor, new FlyoutShowOptions { Position = point });
        else flyout.ShowAt(anchor);
    }

    private static TextBox NameBox(string header, string text) => new()
    {
        Header = header,
        Text = text,
        MaxLength = 120,
        MinWidth = 320,
    };

    // The name box a new or renamed playlist asks with. `initial` null means a new playlist.
    internal static async Task<string?> AskName(XamlRoot root, string title, string? initial)
    {
        var box = NameBox("이름", initial ?? "");
        var dialog = new ContentDialog
        {
            Title = title,
            Content = box,
            PrimaryButtonText = "확인",
            CloseButtonText = "취소",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = root,
            IsPrimaryButtonEnabled = !string.IsNullOrWhiteSpace(initial),
        };
        // Re-checked on every keystroke, so clearing the box to spaces disables the primary button
        // again.
        box.TextChanged += (_, _) => dialog.IsPrimaryButtonEnabled = !string.IsNullOrWhiteSpace(box.Text);
        dialog.Opened += (_, _) => box.Focus(FocusState.Programmatic);
        // The text is checked again after the dialog closes. For example, "  Road  " comes back as
        // "Road", while a box holding only spaces yields null.
        return await dialog.ShowAsync() == ContentDialogResult.Primary && !string.IsNullOrWhiteSpace(box.Text)
            ? box.Text.Trim()
            : null;
    }

    // "Add to a playlist" for a track already in the library: name an existing one to drop it into, or fill in the box to make a new one too.
    // Returns the playlist picked, or its trimmed new name; null when the dialog is closed instead.
    internal static async Task<(MusicPlaylist? Playlist, string Name)?> AskAdd(XamlRoot root, IReadOnlyList<MusicPlaylist> playlists)
    {
        // This is set by a playlist button's click. That click also hides the dialog, so ShowAsync
        // returns None and the choice is carried here instead of in the result.
        var picked = (MusicPlaylist?)null;
        var panel = new StackPanel();
        var box = NameBox("새 플리 이름", "");
        var dialog = new ContentDialog
        {
            Title = "플리에 추가",
            PrimaryButtonText = "만들어 담기",
            CloseButtonText = "닫기",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = root,
            IsPrimaryButtonEnabled = false,
        };
        // With an empty list, the dialog shows only the new-name box.
        foreach (var playlist in playlists)
        {
            var button = new Button
            {
                Content = new TextBlock { Text = playlist.Name + " · " + playlist.TrackCount + "곡", TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1 },
                Template = Theme.PlainButtonTemplate,
                Background = Theme.Clear,
                Foreground = Theme.Ink,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(4, 12, 4, 12),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
            };
            button.Click += (_, _) => { picked = playlist; dialog.Hide(); };
            panel.Children.Add(button);
        }
        panel.Children.Add(box);
        // The height cap lets a long list scroll, with the name box always at its end.
        dialog.Content = new ScrollViewer { Content = panel, MaxHeight = 420 };
        box.TextChanged += (_, _) => dialog.IsPrimaryButtonEnabled = !string.IsNullOrWhiteSpace(box.Text);
        var result = await dialog.ShowAsync();
        // A picked playlist wins over any text typed in the box. Its own name is returned
        // alongside it.
        if (picked is MusicPlaylist existing) return (existing, existing.Name);
        // The new-playlist case: the primary button plus non-blank text gives (null, trimmed
        // name); any other close gives null.
        return result == ContentDialogResult.Primary && !string.IsNullOrWhiteSpace(box.Text) ? (null, box.Text.Trim()) : null;
    }

    // The delete confirmation: the playlist and its track list go, the music files stay.
    internal static async Task<bool> AskDelete(XamlRoot root, string name, int count)
    {
        var dialog = new ContentDialog
        {
            Title = "「" + name + "」 지우기",
            Content = "플리 " + count + "곡 목록만 지웁니다. 음악 파일은 그대로입니다.",
            PrimaryButtonText = "지우기",
            CloseButtonText = "취소",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = root,
        };
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }
}
