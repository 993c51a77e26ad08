/*
 * Turns a TextBlock into a link that underlines on hover and shows a hand cursor only while a
 * Click action is set; with no action it behaves as plain text.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace Norrevel.Windows.Dev;

// 글자에 밑줄과 손가락 커서를 붙인 탭 가능한 링크.
internal sealed class MusicLink : Grid {
    private readonly TextBlock text;
    private Action? click;

    internal MusicLink(TextBlock text, string name,
        HorizontalAlignment align = HorizontalAlignment.Left) {
        this.text = text;
        // Giving the grid a background makes its whole area take pointer input, not just the
        // glyphs.
        Background = Theme.Clear;
        HorizontalAlignment = align;
        VerticalAlignment = text.VerticalAlignment;
        Children.Add(text);
        AutomationProperties.SetName(this, name);
        PointerEntered += (_, _) => Hover(true);
        PointerExited += (_, _) => Hover(false);
        PointerCaptureLost += (_, _) => Hover(false);
        // With no action, the tap stays unhandled for parents. Otherwise it is marked handled and
        // the underline is cleared before the action runs.
        Tapped += (_, e) => {
            if (click is null) return;
            e.Handled = true;
            Hover(false);
            click();
        };
        // Runs the setter so the arrow cursor is set from the start.
        Click = null;
    }

    internal Action? Click {
        get => click;
        set {
            click = value;
            ProtectedCursor = InputSystemCursor.Create(
                value is null ? InputSystemCursorShape.Arrow : InputSystemCursorShape.Hand);
            if (value is null) Hover(false);
        }
    }

    // 눌릴 수 있을 때에만 밑줄을 보여 정보로 보이는 것과 구별
    private void Hover(bool on) => text.TextDecorations =
        on && click is not null ? global::Windows.UI.Text.TextDecorations.Underline : global::Windows.UI.Text.TextDecorations.None;
}
