using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Windows.UI.Composition;
using Vitral.Core;
using CompositionTarget = Windows.UI.Composition.CompositionTarget;
using ContainerVisual = Windows.UI.Composition.ContainerVisual;
namespace Vitral.Services;

// Ponte Win32 <-> WinRT Composition: vidro desfocado (HostBackdropBrush) atrás do conteúdo da janela.
// O vidro vive numa janela WPF transparente que é dona da principal, então fica logo atrás dela.
// Os recortes são ContainerVisuals com clip arredondado, posicionados no espaço do cliente da janela
// (px de dispositivo) e com raios em DIPs (de Buraco). Degradação: DispatcherQueue ou qualquer chamada
// de composição falha -> vidro desligado e fim.
/// <summary>Vidro real (HostBackdrop) sobreposto ao conteúdo abaixo da janela; cada Buraco recorta um pedaço.</summary>
public sealed partial class GlassHost
{
    /// <summary>
    /// One clipped visual per registered element. Last, LastOp and LastRad hold what was last sent
    /// to composition, so Sync can skip unchanged entries. -1 or Empty forces the next send.
    /// </summary>
    private sealed class Entry
    {
        public FrameworkElement El = null!;
        public Func<double> Radius = null!;
        public ContainerVisual? Visual;
        public CompositionRoundedRectangleGeometry? Geo;
        public Rect Last = Rect.Empty;
        public double LastOp = -1, LastRad = -1;
    }

    // Guid da interface WinRT ICompositorDesktopInterop.
    private static readonly Guid IID_Interop =
        new("29E691FA-4567-4DCA-B319-D0F207EB6807");

    // Off via VITRAL_SEM_VIDRO=1. Mudar o valor aplica na hora, nas principais abertas.
    public static bool Enabled
    {
        // The environment variable is read on every access, so it turns the glass off whatever the
        // stored flag says. The setter only reapplies when the stored flag itself changes.
        get => _ligado && Environment.GetEnvironmentVariable("VITRAL_SEM_VIDRO") != "1";
        set
        {
            if (_ligado == value) return;
            _ligado = value;
            // Every attached host switches at once, not at its next Attach.
            foreach (var gh in _hosts.ToArray()) gh.Aplicar();   // na hora, nas principais abertas
        }
    }
    private static bool _ligado = true;
    private static readonly List<GlassHost> _hosts = new();

    // Janela TRANSPARENTE que so hospeda o HostBackdropBrush; e dona da principal, entao fica logo atras dela.
    private sealed class BackdropWindow : Window
    {
        public BackdropWindow()
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            Background = Brushes.Transparent;
            ShowInTaskbar = false;
            ShowActivated = false;
            Topmost = true;
            Focusable = false;
            IsHitTestVisible = false;
        }
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            var h = new WindowInteropHelper(this).Handle;
            // These extended styles make the backdrop window click-through, never activated and
            // kept out of Alt+Tab, so input always reaches the main window above it.
            Native.AddExStyle(h, Native.WS_EX_TRANSPARENT | Native.WS_EX_NOACTIVATE | Native.WS_EX_TOOLWINDOW);
            GlassHost.PrepareTransparent(this);
        }
    }

    private static Compositor? _compositor;
    private static nint _dq;   // nunca liberar: a instancia precisa sobreviver.

    [DllImport("CoreMessaging.dll", EntryPoint = "CreateDispatcherQueueController")]
    private static extern int CreateDispatcherQueueController(DispatcherQueueOptions o, out nint ctrl);

    [StructLayout(LayoutKind.Sequential)]
    private struct DispatcherQueueOptions
    {
        public int dwSize;        // tamanho da struct (12)
        public int threadType;    // 2 = DQTYPE_THREAD_CURRENT
        public int apartmentType; // 2 = DQTAT_COM_STA (composicao WinRT exige STA)
    }

    private readonly Window _win;

    public bool Ok { get; private set; }

    public GlassHost(Window win) => _win = win;

    public static void PrepareTransparent(Window win)
    {
        var h = new WindowInteropHelper(win).Handle;
        // A transparent WPF background plus a frame extended over the whole client area lets DWM
        // show what lies behind, instead of a solid fill.
        HwndSource.FromHwnd(h).CompositionTarget.BackgroundColor = Colors.Transparent;
        // Moldura estendida por toda a area cliente (margens -1).
        var m = new Native.MARGINS { Left = -1, Right = -1, Top = -1, Bottom = -1 };
        Native.DwmExtendFrameIntoClientArea(h, ref m);
        Native.SetDwm(h, 38, 1);   // DWMWA_SYSTEMBACKDROP_TYPE = DWMSBT_NONE
        Native.SetDwm(h, 33, 1);   // DWMWA_WINDOW_CORNER_PREFERENCE = DWMWCP_DONOTROUND
        Native.SetDwm(h, 34, -2); // DWMWA_BORDER_COLOR = DWMWA_COLOR_NONE: sem a borda no Win11
        Native.SetDwm(h, 20, 1);   // DWMWA_USE_IMMERSIVE_DARK_MODE
        Native.SetDwm(h, 12, 1);   // DWMWA_EXCLUDED_FROM_PEEK
    }

    private readonly List<Entry> _entries = new();

    public void Attach()
    {
        // Subscriptions are made once per host; a second call does nothing.
        if (_anexado) return;
        _anexado = true;
        _hosts.Add(this);
        // Closing the main window drops the host from the static list, so Enabled no longer
        // reaches it, unhooks Sync from the frame clock and closes its backdrop window.
        _win.Closed += (_, _) => { _hosts.Remove(this); Motion.Frame -= Sync; _fundo?.Close(); };
        _win.LocationChanged += (_, _) => Seguir();
        _win.SizeChanged += (_, _) => Seguir();
        _win.IsVisibleChanged += (_, _) => { if (_fundo == null) return; if (_win.IsVisible && Ok) { Seguir(); _fundo.Show(); } else _fundo.Hide(); };   // acompanha a principal
        // Recortes sincronizados a cada frame de Motion e a cada passada de layout.
        Motion.Frame += Sync;
        _win.LayoutUpdated += (_, _) => Sync();
        Aplicar();
    }

    private void Aplicar()
    {
        // Only transitions act: turning on while already Ok, or off while already off, does
        // nothing.
        if (Enabled && !Ok) Ligar();
        else if (!Enabled && Ok) Desligar();
    }

    private void Ligar()
    {
        try
        {
            // The compositor is process-wide and created once. Compositor needs a DispatcherQueue
            // on the calling thread, so one is created here when the thread has none.
            if (_compositor == null)
            {
                if (Windows.System.DispatcherQueue.GetForCurrentThread() == null)
                    CreateDispatcherQueueController(new DispatcherQueueOptions
                    {
                        dwSize = 12,
                        threadType = 2,
                        apartmentType = 2
                    }, out _dq);

                _compositor = new Compositor();
            }

            if (_fundo == null)
            {
                _fundo = new BackdropWindow();
                Seguir();   // posiciona ANTES de mostrar (senao pisca no canto)
                _fundo.Show();
                // The handle is read only after Show. The host-backdrop attribute is then set
                // before the composition target is made for that handle.
                var bHandle = new WindowInteropHelper(_fundo).Handle;
                Native.SetDwm(bHandle, 17, 1);   // DWMWA_USE_HOSTBACKDROPBRUSH
                _target = CreateTarget(bHandle);
                _root = _compositor.CreateContainerVisual();
                // The root follows the backdrop window's size; every cutout is a child positioned
                // in device pixels.
                _root.RelativeSizeAdjustment = Vector2.One;
                _target.Root = _root;
                // One backdrop brush is shared by the sprite of every cutout.
                _backdrop = _compositor.CreateHostBackdropBrush();
            }
            else if (_win.IsVisible) { Seguir(); _fundo.Show(); }

            // a principal passa a ser owned pelo fundo: fica sempre logo acima dele.
            _win.Owner = _fundo;

            // Ok is set before creating visuals because CriarVisual does nothing while it is
            // false. Entries added while the glass was off get their visuals here.
            Ok = true;
            foreach (var e in _entries) CriarVisual(e);

            Sync();
        }
        catch (Exception ex)
        {
            // Any failure leaves Ok false, so Sync and CriarVisual stay no-ops and the window runs
            // without glass.
            Ok = false;
            App.Log(ex);
        } // sem vidro, segue a vida
    }

    private void Desligar()
    {
        // Cleared first so Sync stops touching visuals that are being disposed. The backdrop
        // window, target, root and brush are kept for the next Ligar.
        Ok = false;
        foreach (var e in _entries)
            if (e.Visual != null)
            {
                _root!.Children.Remove(e.Visual);
                e.Visual.Dispose();
                e.Visual = null;
                e.Geo = null;
            }

        _fundo?.Hide();
    }

    // janela de vidro acompanha a principal inteira (mesmas bordas).
    private BackdropWindow? _fundo;
    private CompositionTarget? _target;
    private ContainerVisual? _root;
    private CompositionBrush? _backdrop;
    private bool _anexado;

    private void Seguir()
    {
        if (_fundo == null) return;
        _fundo.Left = _win.Left;
        _fundo.Top = _win.Top;
        // Before the first layout ActualWidth is 0, so the requested size is used. The floor of 1
        // keeps the backdrop window from getting a zero size.
        _fundo.Width = Math.Max(1, _win.ActualWidth > 0 ? _win.ActualWidth : _win.Width);
        _fundo.Height = Math.Max(1, _win.ActualHeight > 0 ? _win.ActualHeight : _win.Height);
    }

    private void CriarVisual(Entry e)
    {
        // Nothing is built while the glass is off, or for an entry that already has its visual.
        if (!Ok || e.Visual != null) return;
        e.Geo = _compositor!.CreateRoundedRectangleGeometry();
        e.Visual = _compositor.CreateContainerVisual();
        e.Visual.Clip = _compositor.CreateGeometricClip(e.Geo);
        var sv = _compositor.CreateSpriteVisual();
        sv.Brush = _backdrop;
        sv.RelativeSizeAdjustment = Vector2.One;
        e.Visual.Children.InsertAtTop(sv);
        // Starts hidden with Last reset. The first Sync that sees the element visible then sets
        // size, offset and clip before showing it.
        e.Visual.IsVisible = false;
        e.Last = Rect.Empty;
        e.LastOp = e.LastRad = -1;
        // Later entries go on top of earlier ones.
        _root!.Children.InsertAtTop(e.Visual);
    }

    public void Add(FrameworkElement el, Func<double> radius)
    {
        // An element already registered by reference is ignored and keeps its first radius
        // function.
        if (_entries.Exists(x => ReferenceEquals(x.El, el))) return;
        var en = new Entry { El = el, Radius = radius };
        _entries.Add(en);
        CriarVisual(en);
    }

    public void Remove(FrameworkElement el)
    {
        var en = _entries.Find(x => ReferenceEquals(x.El, el));
        if (en == null) return;
        _entries.Remove(en);
        if (en.Visual != null)
        {
            _root!.Children.Remove(en.Visual);
            en.Visual.Dispose();
        }
    }

    public void Clear()
    {
        // Iterates a copy because Remove deletes from _entries.
        foreach (var e in _entries.ToArray()) Remove(e.El);
    }

    public void Sync()
    {
        if (!Ok || _entries.Count == 0) return;

        var src = PresentationSource.FromVisual(_win);
        if (src?.CompositionTarget == null) return;
        // The horizontal factor serves both axes.
        var scale = src.CompositionTarget.TransformToDevice.M11;   // DIP -> device px

        foreach (var e in _entries)
        {
            if (e.Visual == null) continue;

            var el = e.El;
            // Op efetiva = produto das opacidades dos ancestrais ATE A JANELA.
            var op = el.IsVisible && el.ActualWidth > 0 && _win.IsAncestorOf(el) ? Opacidade(el) : 0;
            // Below 1% effective opacity the cutout is hidden, and only once: LastOp 0 marks it so
            // later frames skip the call.
            if (op < 0.01)
            {
                if (e.LastOp != 0)
                {
                    e.Visual.IsVisible = false;   // zerado de novo so quando reaparece
                    e.LastOp = 0;
                }

                continue;
            }

            Rect r;
            try
            {
                r = el.TransformToAncestor(_win).TransformBounds(new Rect(0, 0, el.ActualWidth, el.ActualHeight));
            }
            catch
            {
                // A failed transform skips the element for this pass; its visual keeps its last
                // state.
                continue;
            }

            // o raio acompanha a escala do elemento na janela (largura transformada / largura real)
            var cs = el.ActualWidth > 0 ? r.Width / el.ActualWidth : 1;
            // At 144 DPI the scale is 1.5. An element at (10, 20) sized 100×40 DIPs with radius 12
            // gives rect (15, 30, 150, 60) and an 18 px corner. A radius of 30 would be capped at
            // 20 DIPs, half the height.
            var rad = Math.Min(e.Radius() * cs, Math.Min(r.Width, r.Height) / 2);   // nunca passa de uma pilula
            var rect = new Rect(r.X * scale, r.Y * scale, r.Width * scale, r.Height * scale);
            // Skipped when the rectangle is identical and opacity and radius moved less than 0.005
            // and 0.01, so idle frames make no composition calls.
            if (rect == e.Last && Math.Abs(op - e.LastOp) < 0.005 && Math.Abs(rad - e.LastRad) < 0.01) continue;
            e.Last = rect;
            e.LastOp = op;
            e.LastRad = rad;

            e.Visual.IsVisible = true;   // so com geometria: reaparece sem 1 frame furado de tamanho antigo
            e.Visual.Offset = new Vector3((float)rect.X, (float)rect.Y, 0);
            e.Visual.Size = new Vector2((float)rect.Width, (float)rect.Height);
            e.Visual.Opacity = (float)op;
            e.Geo!.Size = e.Visual.Size;
            e.Geo.CornerRadius = new Vector2((float)(rad * scale));
        }
    }

    // Produto das opacidades do elemento ate a janela:
    // 0 se invisivel em qualquer ancestral.
    private double Opacidade(DependencyObject d)
    {
        double op = 1;
        // The walk stops at the main window. A Hidden or Collapsed ancestor yields 0; otherwise
        // opacities multiply, e.g. 0.5 under 0.8 gives 0.4.
        while (d != null && !ReferenceEquals(d, _win))
        {
            if (d is UIElement ue)
            {
                if (ue.Visibility != Visibility.Visible) return 0;
                op *= ue.Opacity;
            }

            d = VisualTreeHelper.GetParent(d);
        }

        return op;
    }
}
