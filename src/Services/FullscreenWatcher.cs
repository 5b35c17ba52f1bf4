using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace Vitral.Services;

/// <summary>Ativo quando o app em primeiro plano ocupa o monitor (jogo, vídeo, slideshow).</summary>
public sealed class FullscreenWatcher : IDisposable
{
    private readonly DispatcherTimer _timer;
    private readonly Native.WinEventProc _proc; // mantém a referência viva (senão o GC colhe o delegate)
    private nint _hook;
    private readonly uint _meuPid = (uint)Environment.ProcessId;

    public bool Active { get; private set; }
    public event Action<bool>? Changed;

    public FullscreenWatcher()
    {
        // Polling backs up the foreground hook for changes that don't switch the foreground
        // window.
        _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(1.5) };
        _timer.Tick += (_, _) => Check();
        _proc = (_, _, _, _, _, _, _) => Check();
    }

    public void Start()
    {
        // An out-of-context hook for all processes. Callbacks arrive through this
        // thread's message loop.
        _hook = Native.SetWinEventHook(Native.EVENT_SYSTEM_FOREGROUND, Native.EVENT_SYSTEM_FOREGROUND,
            nint.Zero, _proc, 0, 0, Native.WINEVENT_OUTOFCONTEXT);
        _timer.Start();
        // Sets Active right away instead of waiting for the first tick or event.
        Check();
    }

    public void Check()
    {
        bool ativo = Detect();
        // Changed fires only on transitions.
        if (ativo == Active) return;
        Active = ativo;
        Changed?.Invoke(ativo);
    }

    /// <summary>
    /// Returns an HRESULT, and 0 means success.
    /// </summary>
    [DllImport("shell32.dll")] static extern int SHQueryUserNotificationState(out int state);
    [DllImport("user32.dll")] static extern nint MonitorFromWindow(nint h, uint flags);
    [DllImport("user32.dll")] static extern bool GetMonitorInfo(nint m, ref MONITORINFO mi);
    [DllImport("user32.dll")] static extern nint GetShellWindow();
    [DllImport("user32.dll")] static extern nint GetDesktopWindow();
    [DllImport("user32.dll")] static extern bool IsZoomed(nint h);

    bool Detect()
    {
        // Caminho 1: PowerPoint em tela cheia nem sempre torna a janela TOPMOST; esta API do shell cobre games/vídeo/slideshow/D3D.
        // 2 = ocupado (tela cheia), 3 = D3D em tela cheia, 4 = modo apresentação.
        if (SHQueryUserNotificationState(out int state) == 0)
            if (state is 2 or 3 or 4) return true;

        var h = Native.GetForegroundWindow();
        if (h == nint.Zero || h == GetShellWindow() || h == GetDesktopWindow()) return false;
        Native.GetWindowThreadProcessId(h, out uint pid);
        // Keeps the previous state, so focusing one of our own windows never flips it.
        if (pid == _meuPid) return Active; // nossas próprias janelas não contam

        string cls = Native.ClassName(h);
        if (cls is "Progman" or "WorkerW" or "Shell_TrayWnd" or "Windows.UI.Core.CoreWindow")
            return false; // desktop e a própria barra

        if (!Native.GetWindowRect(h, out var r)) return false;
        // Maximized windows fill the work area, not the monitor.
        if (IsZoomed(h)) return false;
        long style = Native.GetWindowLongPtr(h, Native.GWL_STYLE).ToInt64();
        // Janela com moldura (WS_CAPTION) está em modo janela; fullscreen verdadeiro vem frameless.
        if ((style & Native.WS_CAPTION) == Native.WS_CAPTION)
            return false;

        // Decide pelo monitor ONDE está o centro da janela, não pelo Intersect com o mais coberto:
        // o PowerPoint em dual monitor ocupa as duas telas e o módulo da TELA SECUNDÁRIA sumia.
        nint mon = MonitorFromWindow(h, Native.MONITOR_DEFAULTTONEAREST);

        // cbSize must be set before GetMonitorInfo runs.
        var mi = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        if (!GetMonitorInfo(mon, ref mi)) return false;
        var m = mi.rcMonitor;
        // The whole monitor, taskbar area included, must be covered. Larger windows also count.
        return r.Left <= m.Left && r.Top <= m.Top && r.Right >= m.Right && r.Bottom >= m.Bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct MONITORINFO { public int cbSize; public Native.RECT rcMonitor, rcWork; public uint dwFlags; }

    public void Dispose()
    {
        _timer.Stop();
        // _hook stays zero if Start never ran.
        if (_hook != nint.Zero) Native.UnhookWinEvent(_hook);
    }
}
