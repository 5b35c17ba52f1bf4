/*
 * Floating popup that positions itself above an anchor rectangle, clamps to the work area and
 * animates in and out through a single spring whose value drives opacity, scale and a vertical
 * slide. It stays non-activating through both the WS_EX_NOACTIVATE style and a WM_MOUSEACTIVATE
 * hook, until PermitirTeclado turns keyboard use on; Dismiss turns it off again. Hiding is
 * deferred to the spring's Settled callback, so the window stays visible while closing and is
 * hidden only once the value reaches zero with no reopen in between.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Vitral.Core;
using Vitral.Services;

namespace Vitral.Views;

/// <summary>
/// Popup that opens above an anchor rectangle. By default it never takes focus, so clicking it
/// leaves the user's current window active. PermitirTeclado lifts that until Dismiss.
/// </summary>
public sealed class FloatWindow : Window
{
    /// <summary>
    /// Every edge of the window carries this margin, so window size minus twice Folga gives the
    /// visible glass size.
    /// </summary>
    private const double Folga = 26; // margem transparente para a sombra viver à vontade

    private readonly Grid _palco;
    private readonly Border _vidro;
    private readonly Grid _slot;
    private readonly ScrollViewer _rolagem;
    private readonly Path _sombra;
    private readonly ScaleTransform _escala = new(1, 1);
    private readonly TranslateTransform _desloc = new();
    private readonly Spring _abre;
    private GlassHost? _host;
    private double _raio;
    private bool _teclado;

    public bool IsOpen { get; private set; }
    public object? Opener { get; private set; }
    /// <summary>
    /// Screen bounds of the visible glass only, excluding the shadow margin; ContainsCursor tests
    /// against this.
    /// </summary>
    public Rect ScreenRect => new(Left + Folga, Top + Folga, Math.Max(0, ActualWidth - Folga * 2), Math.Max(0, ActualHeight - Folga * 2));

    public FloatWindow(double raio = 26)
    {
        _raio = raio;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = false;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        SizeToContent = SizeToContent.WidthAndHeight;
        // Parked far off screen until Open computes a real position, so a first Show never flashes
        // at a default spot.
        Left = -10000;
        Top = -10000;

        _vidro = Ui.Glass(raio, 1);

        _slot = new Grid();
        _rolagem = new ScrollViewer
        {
            Content = _slot,
            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            PanningMode = PanningMode.VerticalOnly,
            Focusable = false,
        };
        Ui.WithContent(_vidro, _rolagem);

        _sombra = new Path
        {
            Fill = new SolidColorBrush(Color.FromArgb(112, 0, 0, 0)),
            Effect = new BlurEffect { Radius = 34, RenderingBias = RenderingBias.Performance },
            IsHitTestVisible = false
        };
        var camada = new Canvas { IsHitTestVisible = false };
        camada.Children.Add(_sombra);

        var raiz = new Grid { Margin = new Thickness(Folga) };
        raiz.Children.Add(camada);
        raiz.Children.Add(_vidro);

        _palco = new Grid { RenderTransform = new TransformGroup { Children = [_escala, _desloc] }, Opacity = 0 };
        _palco.Children.Add(raiz);
        Content = _palco;

        _vidro.SizeChanged += (_, _) => AtualizarSombra();
        _abre = new Spring(0, Aplicar);
        _abre.Settled = () =>
        {
            // Hide only when fully faded and not reopened meanwhile, since Open during a fade-out
            // sets IsOpen again and retargets the spring.
            if (_abre.Value <= 0.001 && !IsOpen)
            {
                Hide();
                Left = -10000;
            }
        };
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var h = new WindowInteropHelper(this).Handle;
        Native.AddExStyle(h, Native.WS_EX_NOACTIVATE | Native.WS_EX_TOOLWINDOW);
        GlassHost.PrepareTransparent(this);
        _host = new GlassHost(this);
        _host.Attach();
        _host.Add(_vidro, () => _raio);
        // Clicking a no-activate window can still activate it, so WM_MOUSEACTIVATE is answered
        // with MA_NOACTIVATE unless keyboard mode is on.
        HwndSource.FromHwnd(h).AddHook((IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) =>
        {
            if (msg == Native.WM_MOUSEACTIVATE && !_teclado)
            {
                handled = true;
                return new IntPtr(Native.MA_NOACTIVATE);
            }
            return IntPtr.Zero;
        });
    }

    public void PermitirTeclado()
    {
        if (_teclado) return;
        _teclado = true;
        var h = new WindowInteropHelper(this).Handle;
        // Clears only the no-activate bit and keeps the other extended styles, so the window can
        // take focus and be activated.
        var estilo = Native.GetWindowLongPtr(h, Native.GWL_EXSTYLE).ToInt64() & ~Native.WS_EX_NOACTIVATE;
        Native.SetWindowLongPtr(h, Native.GWL_EXSTYLE, new IntPtr(estilo));
        Native.Activate(h);
        Activate();
    }

    private void SemTeclado()
    {
        if (!_teclado) return;
        _teclado = false;
        Native.AddExStyle(new WindowInteropHelper(this).Handle, Native.WS_EX_NOACTIVATE);
    }

    private void AtualizarSombra()
    {
        double w = _vidro.ActualWidth, h = _vidro.ActualHeight;
        var geo = new RectangleGeometry(new Rect(0, 0, w, h), _raio, _raio);
        // Excluding the glass from this offset rectangle leaves only the part below and beside it;
        // for a 200x100 glass the offset spans y 14 to 106, so a 6px band shows under the bottom
        // edge before the blur spreads it.
        var off = new RectangleGeometry(new Rect(6, 14, w - 12, h - 8), _raio, _raio);
        _sombra.Data = new CombinedGeometry(GeometryCombineMode.Exclude, off, geo);
    }

    private void Aplicar(double v)
    {
        _palco.Opacity = Math.Max(0, Math.Min(1, v));
        // At v = 0 the stage sits at 94% scale and 10px lower; at v = 1 it reaches full size and
        // rest position.
        double esc = 0.94 + 0.06 * v;
        _escala.ScaleX = esc; _escala.ScaleY = esc;
        _desloc.Y = (1 - v) * 10;
        Motion.Kick(2);
    }

    public void Open(UIElement content, Rect anchor, object? owner, double gap = 10)
    {
        // Read before Opener is replaced.
        bool vinhaDeOutro = IsOpen && owner != Opener;
        Opener = owner;
        _slot.Children.Clear();
        _slot.Children.Add(content);
        _vidro.Background = Ui.TintBrush();
        Ui.Restyle(_vidro);

        var area = SystemParameters.WorkArea;
        // Caps the scroll area at the space between the work-area top and the anchor minus the gap
        // and 16px, but never below 120; anchor top 1000, gap 10, area top 0 gives 974.
        _rolagem.MaxHeight = Math.Max(120, anchor.Top - gap - area.Top - 16);
        _rolagem.ScrollToTop();

        if (!IsVisible) Show();
        // Layout is forced so ActualWidth and ActualHeight reflect the new content before
        // positioning.
        UpdateLayout();
        double w = ActualWidth, h = ActualHeight;
        double cx = anchor.X + anchor.Width / 2;
        // Centers on the anchor but keeps the glass, not the transparent margin, 12px inside the
        // work area; with area 0 to 1920, w 300 and cx 1900 this gives left 1634, putting the
        // glass's right edge at 1908.
        double left = Math.Max(area.Left + 12 - Folga, Math.Min(area.Right - 12 - w + Folga, cx - w / 2));
        // Window bottom lands Folga below anchor.Top minus gap, so the glass's bottom edge sits
        // exactly gap above the anchor.
        double top = Math.Max(area.Top + 12 - Folga, anchor.Top - gap - h + Folga);
        Left = left; Top = top;

        double ox = (cx - left) / Math.Max(1, w);
        // The scale grows from the anchor's horizontal center at the bottom edge, so the popup
        // appears to rise from its anchor.
        _palco.RenderTransformOrigin = new Point(Math.Max(0, Math.Min(1, ox)), 1);

        IsOpen = true;
        // Switching owners while open pulls the value down to at most 0.7, so the opening motion
        // replays partly.
        if (vinhaDeOutro) _abre.Value = Math.Min(_abre.Value, 0.7);
        _abre.To(1, 0.34, bounce: 1.0);
    }

    public void Dismiss(bool rapido = false)
    {
        if (!IsOpen) return;
        IsOpen = false;
        Opener = null;
        SemTeclado();
        _abre.To(0, rapido ? 0.16 : 0.22, bounce: 1.0);
    }

    public bool ContainsCursor()
    {
        if (!IsOpen) return false;
        Native.GetCursorPos(out var p);
        // GetCursorPos reports device pixels; dividing by the horizontal DPI scale converts to the
        // units ScreenRect uses.
        var dpi = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformToDevice.M11 ?? 1;
        return ScreenRect.Contains(new Point(p.X / dpi, p.Y / dpi));
    }
}
