/*
 * Turns stored performer photo addresses into drawable ones, and builds the right-tap menu for
 * continue-watching cards. Path first unwraps a same-origin proxy address handed over by the vault
 * into its inner source, if that source's host is allowed. Otherwise it keeps any address that
 * CatalogRules.ImageUri accepts, and routes other absolute http(s) addresses through the proxy.
 * ContinueMenu builds a new two-item flyout on every right tap and offers a separate dialog for a
 * failed removal.
 */
namespace Norrevel.Windows.Dev;

using System;
using System.Threading.Tasks;

static class PersonPhotos
{
    // 저장된 사진 주소를 그릴 실제 주소로 고친다. 금고 주소(vault:true)에 든 원래 주소가
    // 바깥 사진 저장소이면 그 주소를 그대로 쓴다. 사이트 안에서 그릴 수 있는 주소는 그대로 두고,
    // 그 외의 http(s) 주소는 같은 출처의 다시채움 주소로 바꾼다.
    internal static string? Path(Uri origin, string? raw, bool vault = false)
    {
        // Null, empty or whitespace input yields null before any parsing.
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // 금고가 준 주소에 다시채움 틀이 들어 있으면 그 안의 원래 주소를 꺼내 쓴다.
        if (vault && CatalogRules.ImageUri(origin, raw) is { } vaultTarget && CatalogRules.SameOrigin(origin, vaultTarget) &&
            (vaultTarget.AbsolutePath == "/api/metadata/discover/image" || vaultTarget.AbsolutePath == "/media-assets/image"))
            foreach (var pair in vaultTarget.Query.TrimStart('?').Split('&'))
                if (pair.StartsWith("src=", StringComparison.Ordinal) &&
                    CatalogRules.ImageUri(origin, Uri.UnescapeDataString(pair[4..])) is { } inner && IsVaultPhotoHost(inner))
                    return inner.AbsoluteUri;
        // This must run after the vault unwrap, because any vault address that got past the path
        // check already passed ImageUri and would come back here still wrapped.
        if (CatalogRules.ImageUri(origin, raw) is not null) return raw;
        if (Uri.TryCreate(raw, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https")
            return "/api/metadata/discover/image?src=" + Uri.EscapeDataString(raw);
        // Other schemes, and text that is neither accepted nor absolute, give null.
        return null;
    }

    // 사진을 담아 둔 바깥 저장소 주소.
    private static bool IsVaultPhotoHost(Uri uri) => uri.Scheme == "https" && uri.IsDefaultPort &&
        uri.IdnHost is "drive.google.com" or "thumb.theporndb.net";
}

// 이어보기 카드의 오른쪽 버튼 메뉴 — 정보·제거.
static class ContinueMenu
{
    internal const string Info = "작품 정보";
    internal const string Hide = "이어보기에서 제거";

    internal static void Show(Microsoft.UI.Xaml.FrameworkElement at, Microsoft.UI.Xaml.Input.RightTappedRoutedEventArgs e,
        CardRow card, Func<CardRow, Task> info, Func<CardRow, Task> hide)
    {
        var flyout = new Microsoft.UI.Xaml.Controls.MenuFlyout();
        var infoItem = new Microsoft.UI.Xaml.Controls.MenuFlyoutItem { Text = Info };
        // Each handler captures this card, so both callbacks receive the row that was
        // right-tapped.
        infoItem.Click += async (_, _) => await info(card);
        var hideItem = new Microsoft.UI.Xaml.Controls.MenuFlyoutItem { Text = Hide };
        hideItem.Click += async (_, _) => await hide(card);
        flyout.Items.Add(infoItem);
        flyout.Items.Add(hideItem);
        // The tapped element is preferred so the position below is measured against it, with `at`
        // as the fallback when the source is not a FrameworkElement.
        var source = e.OriginalSource as Microsoft.UI.Xaml.FrameworkElement ?? at;
        // GetPosition(source) is relative to source, so the menu opens under the pointer.
        flyout.ShowAt(source, e.GetPosition(source));
    }

    // 제거를 서버가 받지 못했을 때의 한 줄 안내(잠시 뒤 다시 시도).
    internal static async Task Failed(Microsoft.UI.Xaml.XamlRoot root) =>
        await new Microsoft.UI.Xaml.Controls.ContentDialog
        {
            XamlRoot = root, Title = "이어보기에서 제거하지 못했습니다",
            Content = "잠시 뒤 다시 시도해 주세요.", CloseButtonText = "확인",
        }.ShowAsync();
}
