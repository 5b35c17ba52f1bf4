using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Vitral.Services;

/// <summary>
/// AppBar shell: a window flush at the bottom, at the top of the Z-order (TOPMOST),
/// desktop area carved with SHAppBarMessage. Detects fullscreen via the bar's notification message.
/// </summary>
public sealed class ShellBar : IDisposable
{
    /// <summary>
    /// The Windows taskbar is put back even after a crash because its original state is also
    /// written to disk and applied again on the next start.
    /// </summary>
    private readonly Window _win;
    private nint _hwnd;
    private uint _callbackMsg, _taskbarCreatedMsg;
    private bool _registrada;
    public double HeightDip { get; set; }
    public bool Reserve { get; private set; } = true;       // false = the bar floats (dynamic mode)
    private readonly System.Windows.Threading.DispatcherTimer _vigia; // re-hides the Windows bar
    public event Action<bool>? FullscreenChanged;           // true = there's an app on top
    public event Action? Moved;                             // layout changed (DPI/resolution)

    public ShellBar(Window win, double heightDip)
    {
        _win = win; HeightDip = heightDip;
        // The Vitral is the bar: watchdog re-hides the Windows one in case it pops up again
        _vigia = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
        { Interval = TimeSpan.FromSeconds(1.5) };
        // DispatcherTimer ticks on the UI thread. Every 1.5 s this re-applies auto-hide and hides
        // every visible taskbar, including ones Explorer brought back.
        _vigia.Tick += (_, _) => EsconderWindows();
    }

    public void Attach()
    {
        // Attach must run after the window's source exists. With no handle yet, FromHwnd yields
        // null and the dereference throws.
        _hwnd = new WindowInteropHelper(_win).Handle;
        HwndSource.FromHwnd(_hwnd)!.AddHook(WndProc);
        // The shell sends ABN_* notifications with this registered id, and WndProc tells them
        // apart by comparing against it.
        _callbackMsg = Native.RegisterWindowMessage("VitralAppBarMessage");
        // Explorer broadcasts this message when it recreates its taskbar. WndProc then hides the
        // taskbar again and registers again.
        _taskbarCreatedMsg = Native.RegisterWindowMessage("TaskbarCreated");
        // Recordar o estado original da barra ANTES de mexer, para poder restaurar
        // mesmo se ocorrer um crash.
        GuardarEstadoOriginal();
        // Take over the bar right away: hide Windows' taskbar
        EsconderWindows();
        // Reserve starts true, so the first Attach reserves the strip. In floating mode the window
        // is only placed and no work area is taken.
        if (Reserve) Registrar();
        else Posicionar();
        _vigia.Start();
    }

    /// <summary>Switches to the dynamic mode: the bar floats like an island.</summary>
    public void SetReserve(bool reservar)
    {
        Reserve = reservar;
        // Before Attach only the flag changes, and Attach applies it later.
        if (_hwnd == IntPtr.Zero) return;
        // Unregister first so the work area is freed. Posicionar then takes its unregistered
        // branch and lays the window over the bottom edge.
        if (reservar) Registrar(); else { Remover(); Posicionar(); }
    }

    /// <summary>Releases the desktop (unregisters the appbar) without showing the Windows taskbar.</summary>
    private void Remover()
    {
        // This makes Remover idempotent, so Dispose after a switch to floating mode sends no
        // second ABM_REMOVE.
        if (!_registrada) return;
        var abd = new Native.APPBARDATA { cbSize = Marshal.SizeOf<Native.APPBARDATA>(), hWnd = _hwnd };
        Native.SHAppBarMessage(Native.ABM_REMOVE, ref abd);
        _registrada = false;
    }

    // ---------- Windows taskbar: auto-hide + hide (it's the Vitral that's the bar) ----------

    private int _estadoOriginal = -1;

    /// <summary>Saves the original state of the bar (called BEFORE the first change), in
    /// memory and in disk (for crash recovery).</summary>
    private void GuardarEstadoOriginal()
    {
        var abd = new Native.APPBARDATA { cbSize = Marshal.SizeOf<Native.APPBARDATA>(), hWnd = Native.FindWindow("Shell_TrayWnd", null) };
        // This holds the taskbar's ABS_* flags. A value of -1 means the state was never read.
        _estadoOriginal = (int)Native.SHAppBarMessage(Native.ABM_GETSTATE, ref abd).ToUInt32();
        Recovery.SaveTaskbarState(_estadoOriginal);
    }

    // Vitral takes center stage: it flips Windows' bar to auto-hide and hides every barra.

    private static IEnumerable<nint> BarrasDoWindows()
    {
        // The primary bar comes first. Passing the previous handle as child-after walks every
        // top-level window of the secondary class until zero.
        var t = Native.FindWindow("Shell_TrayWnd", null);
        if (t != IntPtr.Zero) yield return t;
        for (var h = IntPtr.Zero;;)
        {
            h = Native.FindWindowEx(IntPtr.Zero, h, "Shell_SecondaryTrayWnd", null);
            if (h == IntPtr.Zero) break;
            yield return h;
        }
    }

    /// <summary>Ensures Windows' taskbar won't show (auto-hide) nor occupy the desktop — only while Vitral runs.</summary>
    private void EsconderWindows()
    {
        var t = Native.FindWindow("Shell_TrayWnd", null);
        if (t == IntPtr.Zero) return;
        var abd = new Native.APPBARDATA { cbSize = Marshal.SizeOf<Native.APPBARDATA>(), hWnd = t };
        int estado = (int)Native.SHAppBarMessage(Native.ABM_GETSTATE, ref abd).ToUInt32();
        // Auto-hide is switched on only if it is off. Of the old flags only always-on-top
        // survives, and that bit is what a later restore relies on.
        if ((estado & Native.ABS_AUTOHIDE) == 0)
        {
            abd.lParam = new IntPtr(Native.ABS_AUTOHIDE | (estado & Native.ABS_ALWAYSONTOP)); // keeps "on top"
            Native.SHAppBarMessage(Native.ABM_SETSTATE, ref abd);
        }
        // Only visible bars are hidden, so the watchdog's ticks make no redundant calls.
        foreach (var b in BarrasDoWindows())
            if (Native.IsWindowVisible(b)) Native.ShowWindow(b, Native.SW_HIDE);
    }

    /// <summary>Gives the bar back to Windows (restores its state). Safe for a crash.</summary>
    public static void RestaurarWindows(int estado)
    {
        var t = Native.FindWindow("Shell_TrayWnd", null);
        if (t == IntPtr.Zero) return;
        // When the state was never captured (-1), auto-hide is left as it is and the bars are only
        // shown again.
        if (estado >= 0)
        {
            var abd = new Native.APPBARDATA { cbSize = Marshal.SizeOf<Native.APPBARDATA>(), hWnd = t, lParam = new IntPtr(estado) };
            Native.SHAppBarMessage(Native.ABM_SETSTATE, ref abd);
        }
        // SW_SHOWNA shows without activating, so focus stays where it was.
        foreach (var b in BarrasDoWindows()) Native.ShowWindow(b, 8 /*SW_SHOWNA*/);
    }

    /// <summary>Registers the appbar (reserves the desktop strip) and positions it.</summary>
    private void Registrar()
    {
        // WndProc clears this flag on TaskbarCreated, so a restarted shell still receives ABM_NEW.
        if (_registrada) return;
        var abd = new Native.APPBARDATA { cbSize = Marshal.SizeOf<Native.APPBARDATA>(), hWnd = _hwnd, uCallbackMessage = _callbackMsg };
        Native.SHAppBarMessage(Native.ABM_NEW, ref abd);
        _registrada = true;
        Posicionar();
    }

    public void Posicionar()
    {
        // The AppBar API works in physical pixels and WPF in DIPs. For a 1536×864 DIP screen at
        // 1.25, this gives 1920×1080 px, and a 48 DIP bar becomes 60 px with its top at 1020.
        double dpi = EscalaDpi();
        int wDip = (int)SystemParameters.PrimaryScreenWidth, hDip = (int)SystemParameters.PrimaryScreenHeight;
        int wPx = (int)Math.Round(wDip * dpi), hPx = (int)Math.Round(hDip * dpi);
        int hBar = (int)Math.Round(HeightDip * dpi);

        // In floating mode nothing is reserved, so the window is placed directly in DIPs along the
        // bottom edge.
        if (!_registrada)
        {
            _win.Left = 0; _win.Top = hDip - HeightDip; _win.Width = wDip; _win.Height = HeightDip;
            Moved?.Invoke();
            return;
        }
        var abd = new Native.APPBARDATA
        {
            cbSize = Marshal.SizeOf<Native.APPBARDATA>(),
            hWnd = _hwnd, uEdge = Native.ABE_BOTTOM,
            rc = new Native.RECT { Left = 0, Right = wPx, Top = hPx - hBar, Bottom = hPx }
        };
        // QUERYPOS may move the proposed rectangle away from other appbars on the same edge.
        Native.SHAppBarMessage(Native.ABM_QUERYPOS, ref abd);
        // Reserve exactly our vertical (Windows may ask to grow upward if shared)
        abd.rc.Top = abd.rc.Bottom - hBar;
        Native.SHAppBarMessage(Native.ABM_SETPOS, ref abd);

        // Convert back to DIPs. Height comes from hBar rather than the adjusted rectangle.
        _win.Left = abd.rc.Left / dpi;
        _win.Top = abd.rc.Top / dpi;
        _win.Width = (abd.rc.Right - abd.rc.Left) / dpi;
        _win.Height = hBar / dpi;
        Moved?.Invoke();
    }

    private double EscalaDpi()
    {
        var src = PresentationSource.FromVisual(_win);
        // Without a presentation source the scale is taken as 1.0 (96 DPI).
        return src?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == _callbackMsg)
        {
            // wParam holds the ABN_* code. For FULLSCREENAPP, a nonzero lParam means a fullscreen
            // app opened and zero means it closed.
            switch (wParam.ToInt32())
            {
                case Native.ABN_POSCHANGED:
                    Posicionar();
                    break;
                case Native.ABN_FULLSCREENAPP:
                    FullscreenChanged?.Invoke(lParam != IntPtr.Zero);
                    break;
            }
        }
        else if (msg == _taskbarCreatedMsg)
        {
            _registrada = false;
            EsconderWindows();              // Explorer re-created the bar over the Vitral
            if (Reserve) Registrar();
        }
        else if (msg == 0x02E0 /*WM_DPICHANGED*/ || msg == 0x007E /*WM_DISPLAYCHANGE*/)
        {
            // This is deferred to Background priority so WPF has applied the new DPI or resolution
            // first. handled stays false, so WPF still processes the message.
            _win.Dispatcher.BeginInvoke(Posicionar, System.Windows.Threading.DispatcherPriority.Background);
        }
        else if (msg == Native.WM_MOUSEACTIVATE)
        {
            handled = true; return new IntPtr(Native.MA_NOACTIVATE); // never steals focus
        }
        return IntPtr.Zero;
    }

    public void Dispose()
    {
        // The watchdog stops first so it cannot hide the taskbar again after it is restored.
        _vigia.Stop();
        Remover();                           // releases the full desktop first (everything stops being reserved)
        RestaurarWindows(_estadoOriginal);   // gives the restored bar priority on top
        Recovery.ClearTaskbarState();        // restored: nothing for the next startup to reapply
    }
}
