/*
 * Hands libmpv's swap chain (the IDXGISwapChain* that mpv exposes as display-swapchain in
 * d3d11 composition mode) to a WinUI SwapChainPanel through the panel's ISwapChainPanelNative
 * interface. Set(0) detaches the picture. Windows only; Set must run on the UI thread.
 */
using System.Runtime.InteropServices;
using Microsoft.UI.Xaml.Controls;

namespace Norrevel.Windows.Dev;

internal sealed class VodPanel : IDisposable
{
    /// <summary>
    /// ISwapChainPanelNative of WinUI 3 (microsoft.ui.xaml.media.dxinterop.h).
    /// </summary>
    private static readonly Guid SwapChainPanelNative = new("63aad0b8-7c24-40ff-85a8-640d944cc325");
    private nint native;

    /// <summary>
    /// The swap chain the panel shows now, or zero.
    /// </summary>
    internal nint Attached { get; private set; }

    internal VodPanel(SwapChainPanel panel)
    {
        var unknown = ((WinRT.IWinRTObject)panel).NativeObject.ThisPtr;
        Marshal.ThrowExceptionForHR(Marshal.QueryInterface(unknown, in SwapChainPanelNative, out native));
    }

    internal unsafe void Set(nint swapChain)
    {
        ObjectDisposedException.ThrowIf(native == 0, this);
        // SetSwapChain is the first method after IUnknown's three.
        var setSwapChain = (delegate* unmanaged[Stdcall]<nint, nint, int>)(*(void***)native)[3];
        Marshal.ThrowExceptionForHR(setSwapChain(native, swapChain));
        Attached = swapChain;
    }

    public void Dispose()
    {
        if (native == 0) return;
        Marshal.Release(native);
        native = 0;
        Attached = 0;
    }
}
