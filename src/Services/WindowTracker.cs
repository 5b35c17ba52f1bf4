/*
 * Keeps a list of visible top-level app windows grouped by app identity, along with the current
 * foreground window. Refresh enumerates windows, filters them with EhJanelaDeApp, identifies each
 * handle once through a cache, then groups them by AUMID or executable path while keeping the
 * previous group order. Refresh runs from a periodic timer, immediately on foreground switches,
 * and after a 120 ms debounce for destroy, show, hide, cloak and title events. Changed fires only
 * when a signature of keys, handles and foreground differs from the last one.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace Vitral.Services;

/// <summary>
/// One entry per app key; Windows holds that app's handles in enumeration order.
/// </summary>
public sealed class AppGroup
{
    public string Key;            // aumid (Appx) ou caminho do .exe (Win32)
    public string? ExePath;
    public string? Aumid;
    public string Name;
    public System.Collections.Generic.List<IntPtr> Windows = new();
}

/// <summary>Detecta janelas reais por eventos do sistema; agrupa por app.</summary>
public sealed class WindowTracker : IDisposable
{
    public List<AppGroup> Groups { get; private set; } = new();
    public IntPtr Foreground { get; private set; }
    public event Action? Changed;
    public event Action? ForegroundChanged;   // troca de app em si - não basta mudar a listagem

    private readonly DispatcherTimer _timer;
    private readonly uint _meuPid = (uint)Environment.ProcessId;
    /// <summary>
    /// Per-handle identity cache, so Identificar's process queries run once per window; Refresh
    /// prunes handles that are no longer listed.
    /// </summary>
    private readonly Dictionary<IntPtr, (string? exe, string? aumid)> _cacheJanela = new();
    /// <summary>
    /// Last published signature. Every computed signature contains '#', so the first Refresh always
    /// raises Changed.
    /// </summary>
    private string _assinatura = "";
    /// <summary>
    /// Keeps the callback delegate alive for the tracker's lifetime. The native hooks hold only a
    /// function pointer, so a collected delegate would leave them calling freed code.
    /// </summary>
    private readonly Native.WinEventProc _proc;
    private IntPtr _hookFg;
    private readonly DispatcherTimer _debounce;
    private IntPtr _hookObj;
    private IntPtr _hookCloak;
    private IntPtr _hookNome;
    private const uint EVENT_OBJECT_DESTROY = 0x8001;
    private const uint EVENT_OBJECT_HIDE    = 0x8003;
    private const uint EVENT_OBJECT_CLOAKED   = 0x8017;
    private const uint EVENT_OBJECT_UNCLOAKED = 0x8018;
    private const uint EVENT_OBJECT_NAMECHANGE = 0x800C;   // ganhou título

    public WindowTracker()
    {
        _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(5) };
        _timer.Tick += (_, _) => Refresh();
        _debounce = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(120) };
        _debounce.Tick += (_, _) => { _debounce.Stop(); Refresh(); };
        _proc = OnWinEvent;
    }

    /// <summary>
    /// Switches periodic polling between 20 and 5 seconds; event-driven refreshes are unaffected.
    /// </summary>
    public void SetSlow(bool lento) => _timer.Interval = TimeSpan.FromSeconds(lento ? 20 : 5);

    public void Start()
    {
        // Out-of-context hooks deliver callbacks on the installing thread, so Start must run on
        // the dispatcher thread whose timers OnWinEvent touches. The DESTROY to HIDE range also
        // covers show events.
        _hookFg = Native.SetWinEventHook(Native.EVENT_SYSTEM_FOREGROUND, Native.EVENT_SYSTEM_FOREGROUND,
            IntPtr.Zero, _proc, 0, 0, Native.WINEVENT_OUTOFCONTEXT);
        _hookObj = Native.SetWinEventHook(EVENT_OBJECT_DESTROY, EVENT_OBJECT_HIDE,
            IntPtr.Zero, _proc, 0, 0, Native.WINEVENT_OUTOFCONTEXT);
        _hookCloak = Native.SetWinEventHook(EVENT_OBJECT_CLOAKED, EVENT_OBJECT_UNCLOAKED,
            IntPtr.Zero, _proc, 0, 0, Native.WINEVENT_OUTOFCONTEXT);
        _hookNome = Native.SetWinEventHook(EVENT_OBJECT_NAMECHANGE, EVENT_OBJECT_NAMECHANGE,
            IntPtr.Zero, _proc, 0, 0, Native.WINEVENT_OUTOFCONTEXT);
        Foreground = Native.GetForegroundWindow();
        Refresh();
        _timer.Start();
    }

    private void OnWinEvent(IntPtr hook, uint ev, IntPtr hwnd, int idObject, int idChild, uint thread, uint time)
    {
        if (ev == Native.EVENT_SYSTEM_FOREGROUND)
        {
            var h = Native.GetForegroundWindow();
            // Repeat notifications for the same window, and switches to this process's own
            // windows, leave Foreground and listeners untouched.
            if (h == Foreground) return;
            Native.GetWindowThreadProcessId(h, out uint pid);
            if (pid == _meuPid) return;     // o próprio app não conta como troca
            Foreground = h;
            ForegroundChanged?.Invoke();
            Refresh();
            return;
        }
        // Mudança de janela: nasceu, ganhou título, sumiu, ou mudou de aba no app
        // (o Teams usa uma janela por conversa nova, apesar do processo ser o mesmo).
        if (idObject != 0 || idChild != 0 || hwnd == IntPtr.Zero) return;
        // Only whole-window events (object and child ids zero) get here. The debounce starts only
        // when idle, so a burst of events yields one Refresh 120 ms after its first event, not its
        // last.
        if (!_debounce.IsEnabled) _debounce.Start();
    }

    /// <summary>
    /// Null when the handle belongs to no listed group.
    /// </summary>
    public AppGroup? GroupOf(IntPtr hwnd) => Groups.FirstOrDefault(g => g.Windows.Contains(hwnd));

    public void Refresh()
    {
        var janelas = new System.Collections.Generic.List<IntPtr>();
        Native.EnumWindows((h, _) =>
        {
            if (EhJanelaDeApp(h)) janelas.Add(h);
            return true;
        }, IntPtr.Zero);

        var map = new Dictionary<string, AppGroup>();
        var ordem = new System.Collections.Generic.List<AppGroup>();
        foreach (var h in janelas)
        {
            if (!_cacheJanela.TryGetValue(h, out var info))
            {
                info = Identificar(h);
                _cacheJanela[h] = info;
            }
            // Keys are lowercased so one path in different casings lands in one group; a window
            // with neither AUMID nor path falls under "?".
            var chave = (info.aumid ?? info.exe ?? "?").ToLowerInvariant();
            if (!map.TryGetValue(chave, out var g))
            {
                g = new AppGroup { Key = chave, ExePath = info.exe, Aumid = info.aumid,
                                   Name = NomeDoApp(info.exe, info.aumid) };
                map[chave] = g;
                ordem.Add(g);
            }
            g.Windows.Add(h);
        }
        // descarta cache de janelas fechadas
        foreach (var h in _cacheJanela.Keys.Where(k => !janelas.Contains(k)).ToList())
            _cacheJanela.Remove(h);

        // Estabilidade: apps recém-abertos entram no fim sem ficar pulando
        var anteriores = Groups.Select(g => g.Key).ToList();
        // OrderBy is stable: groups seen last time keep their earlier positions, and new ones go
        // to the end in enumeration order. For example, previous [A, B] with found [C, B, A] gives
        // [A, B, C].
        ordem = ordem.OrderBy(g => { var i = anteriores.IndexOf(g.Key); return i < 0 ? int.MaxValue : i; }).ToList();

        // Including the foreground handle makes a focus change alone count as a change.
        var assin = string.Join("|", ordem.Select(g => g.Key + ":" + string.Join(",", g.Windows))) + "#" + Foreground.ToString();
        // Groups is replaced on every pass, even when Changed is not raised.
        Groups = ordem;
        if (assin != _assinatura)
        {
            _assinatura = assin;
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Accepts a window only if it is visible, unowned and titled. Tool and no-activate windows are
    /// rejected unless also flagged as app windows, as are cloaked windows, the desktop and taskbar
    /// shell classes, and this process's own windows.
    /// </summary>
    private bool EhJanelaDeApp(IntPtr h)
    {
        if (!Native.IsWindowVisible(h)) return false;
        if (Native.GetWindow(h, Native.GW_OWNER) != IntPtr.Zero) return false;   // owned = palheta/diálogo
        var ex = Native.GetWindowLongPtr(h, Native.GWL_EXSTYLE).ToInt64();
        if ((ex & Native.WS_EX_TOOLWINDOW) != 0 && (ex & Native.WS_EX_APPWINDOW) == 0) return false;
        if ((ex & Native.WS_EX_NOACTIVATE) != 0 && (ex & Native.WS_EX_APPWINDOW) == 0) return false;
        if (Native.GetWindowTextLength(h) == 0) return false;
        if (Native.IsCloaked(h)) return false;                                    // UWP escondido (WhatsApp minimizado pro tray)
        var cls = Native.ClassName(h);
        if (cls == "Progman" || cls == "WorkerW" || cls == "Shell_TrayWnd" || cls == "Shell_SecondaryTrayWnd") return false;
        Native.GetWindowThreadProcessId(h, out uint pid);
        return pid != _meuPid;
    }

    private static (string? exe, string? aumid) Identificar(IntPtr h)
    {
        // AUMID próprio do app, quando existir: distingue janelas do mesmo processo
        // (cada conversa do Teams é uma janela, e a lista tem que tratá-las como apps distintos)
        var aumid = ShellNative.WindowAumid(h);
        Native.GetWindowThreadProcessId(h, out uint pid);
        var exe = Native.ProcessPath(pid);
        // UWP: a janela é do ApplicationFrameHost; o processo real é o filho que possui a CoreWindow
        if (exe != null && exe.EndsWith("ApplicationFrameHost.exe", StringComparison.OrdinalIgnoreCase))
        {
            // The first child owned by a different process is taken as the real app; if its path
            // can't be read, the frame host path stays.
            Native.EnumChildWindows(h, (child, _) =>
            {
                Native.GetWindowThreadProcessId(child, out uint cp);
                if (cp != pid) { exe = Native.ProcessPath(cp) ?? exe; return false; }
                return true;
            }, IntPtr.Zero);
        }
        return (exe, aumid);
    }

    private static readonly Dictionary<string, string> _nomes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Names are cached case-insensitively by AUMID or path for the process lifetime. Lookup order
    /// is the shell display name for the AUMID, then file description, product name, and file name
    /// without extension; "App" is used when all of these fail.
    /// </summary>
    public static string NomeDoApp(string? exe, string? aumid)
    {
        var chave = aumid ?? exe ?? "";
        if (_nomes.TryGetValue(chave, out var cache)) return cache;
        string? nome = null;
        if (aumid != null) nome = Icons.DisplayName("shell:AppsFolder\\" + aumid);  // MS-Teams usa "Microsoft Teams" oficial
        if (string.IsNullOrWhiteSpace(nome) && exe != null)
        {
            try
            {
                var vi = FileVersionInfo.GetVersionInfo(exe);
                nome = !string.IsNullOrWhiteSpace(vi.FileDescription) ? vi.FileDescription : vi.ProductName;
            }
            catch { }
            if (string.IsNullOrWhiteSpace(nome)) nome = Path.GetFileNameWithoutExtension(exe);
        }
        nome ??= "App";
        _nomes[chave] = nome;
        return nome;
    }

    /// <summary>
    /// Stops polling and removes each installed hook; a zero handle means that hook was never set.
    /// </summary>
    public void Dispose()
    {
        _timer.Stop();
        if (_hookFg != IntPtr.Zero) Native.UnhookWinEvent(_hookFg);
        if (_hookObj != IntPtr.Zero) Native.UnhookWinEvent(_hookObj);
        if (_hookCloak != IntPtr.Zero) Native.UnhookWinEvent(_hookCloak);
        if (_hookNome != IntPtr.Zero) Native.UnhookWinEvent(_hookNome);
    }
}
