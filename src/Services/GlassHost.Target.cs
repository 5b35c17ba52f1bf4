using System.Runtime.InteropServices;
using Windows.UI.Composition.Desktop;
using WinRT;
using CompositionTarget = Windows.UI.Composition.CompositionTarget;

namespace Vitral.Services;

// A outra parte do GlassHost: o alvo de composição da janela de fundo (ICompositorDesktopInterop).
public sealed partial class GlassHost
{
    [ComImport, Guid("29E691FA-4567-4DCA-B319-D0F207EB6807"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ICompositorDesktopInterop
    {
        void CreateDesktopWindowTarget(nint hwnd, [MarshalAs(UnmanagedType.Bool)] bool isTopmost, out nint target);
    }

    /// <summary>
    /// Topmost, so the backdrop visuals draw over the empty window's own content. A failure throws
    /// and Ligar turns the glass off.
    /// </summary>
    private static CompositionTarget CreateTarget(nint hwnd)
    {
        var iid = IID_Interop;
        Marshal.ThrowExceptionForHR(Marshal.QueryInterface(((IWinRTObject)_compositor!).NativeObject.ThisPtr, in iid, out var ponte));
        try
        {
            var interop = (ICompositorDesktopInterop)Marshal.GetObjectForIUnknown(ponte);
            interop.CreateDesktopWindowTarget(hwnd, true, out var alvo);
            try { return DesktopWindowTarget.FromAbi(alvo); }
            finally { Marshal.Release(alvo); }
        }
        finally { Marshal.Release(ponte); }
    }
}
