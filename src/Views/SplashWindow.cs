/*
 * Startup splash that assembles four tinted panels into one mark on a glass card, then fades out
 * and raises Done. Three springs run the show: _geral scales and fades the whole stage, _monta
 * moves the panels from spread corners to their converged places, and _texto lifts and fades in
 * the labels. Animation starts after the first render. Closing goes through Fechar, reached from
 * the Dismiss fade, its 700ms backup timer or a 6-second timer started in the constructor, and its
 * guard makes Close and Done happen once.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Vitral.Core;
using Vitral.Services;

namespace Vitral.Views;

/// <summary>
/// Abertura: quatro painéis de vidro que cercam a marca e se fundem numa peça só.
/// Dura o tempo do aquecimento — é mascaramento, não adorno.
/// </summary>
public sealed class SplashWindow : Window
{
    private readonly Grid _palco = new();
    private readonly ScaleTransform _escala = new(0.92, 0.92);
    /// <summary>
    /// One transform per panel, indexed the same as _paineis and the colors; _monta moves them.
    /// </summary>
    private readonly TranslateTransform[] _vidros = new TranslateTransform[4];
    private readonly Border[] _paineis = new Border[4];
    private readonly Border _cartao;
    private readonly TextBlock _nome;
    private readonly TextBlock _sub;
    private GlassHost? _host;
    /// <summary>
    /// Assigned in the constructor; the null-forgiving initializers only satisfy nullable analysis.
    /// </summary>
    private Spring _geral = null!, _monta = null!, _texto = null!;
    private bool _fechado;

    public event Action? Done;

    public SplashWindow()
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = false;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        Topmost = true;
        Width = 340; Height = 300;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // Quatro placas que nascem deslocadas e convergem — cada uma no seu tom da paleta.
        var cada = new[] { Color.FromRgb(127, 209, 255), Color.FromRgb(179, 155, 255), Color.FromRgb(143, 240, 200), Color.FromRgb(255, 180, 214) };

        var marca = new Grid { Width = 76, Height = 76 };
        for (int i = 0; i < 4; i++)
        {
            var cor = cada[i];
            _vidros[i] = new TranslateTransform();
            _paineis[i] = new Border
            {
                Width = 34, Height = 34, CornerRadius = new CornerRadius(11),
                HorizontalAlignment = i % 2 == 0 ? HorizontalAlignment.Left : HorizontalAlignment.Right,
                VerticalAlignment = i < 2 ? VerticalAlignment.Top : VerticalAlignment.Bottom,
                Background = new LinearGradientBrush(Color.FromArgb(242, cor.R, cor.G, cor.B), Color.FromArgb(176, cor.R, cor.G, cor.B), 45),
                BorderBrush = new SolidColorBrush(Color.FromArgb(128, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                RenderTransform = _vidros[i],
                Effect = new DropShadowEffect { Color = cor, BlurRadius = 22, ShadowDepth = 0, Opacity = 0.55 }
            };
            marca.Children.Add(_paineis[i]);
        }

        _nome = Ui.Label("Vitral", 30, FontWeights.SemiBold);
        _nome.HorizontalAlignment = HorizontalAlignment.Center;
        _nome.Margin = new Thickness(0, 22, 0, 0);
        _sub = Ui.Label("Preparando a sua barra", 13, FontWeights.Normal, Ui.Secondary);
        _sub.HorizontalAlignment = HorizontalAlignment.Center;
        _sub.Margin = new Thickness(0, 4, 0, 0);

        var coluna = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        coluna.Children.Add(marca);
        coluna.Children.Add(_nome);
        coluna.Children.Add(_sub);

        _cartao = Ui.WithContent(Ui.Glass(36, 1), coluna);
        _cartao.Margin = new Thickness(20);

        _palco.Children.Add(_cartao);
        _palco.RenderTransform = _escala;
        _palco.RenderTransformOrigin = new Point(0.5, 0.5);
        _palco.Opacity = 0;
        Content = _palco;

        // Offsets at full separation, matching each panel's corner: left panels move left, top
        // panels move up.
        var origem = new[]
        {
            new Point(-26, -22), new Point(26, -22), new Point(-26, 22), new Point(26, 22),
        };
        // 1 = separados, 0 = convergidos.
        _monta = new Spring(1, v =>
        {
            for (int i = 0; i < 4; i++)
            {
                // Offsets scale linearly with v; at v = 0.5 panel 0 sits at (-13, -11) with
                // opacity 0.6, and at 0 all panels rest in their corners fully opaque.
                _vidros[i].X = origem[i].X * v;
                _vidros[i].Y = origem[i].Y * v;
                _paineis[i].Opacity = 1 - v * 0.8;
            }
        });

        var subida = new TranslateTransform();
        _nome.RenderTransform = subida;
        _texto = new Spring(0, v =>
        {
            _nome.Opacity = v; _sub.Opacity = v * 0.9;
            // The title rises 8px into place as it fades in.
            subida.Y = (1 - v) * 8;
        });

        _geral = new Spring(0, v =>
        {
            _palco.Opacity = v;
            double e = 0.92 + 0.08 * v;
            _escala.ScaleX = e; _escala.ScaleY = e;
        });

        // Nunca pode prender: se tudo falhar, a janela some e segue.
        var limite = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
        // Backup close so the splash never stays up, whether or not Dismiss is called.
        limite.Tick += (_, _) => { limite.Stop(); Fechar(); };
        limite.Start();
    }

    private void Fechar()
    {
        if (_fechado) return;
        _fechado = true;
        // Exceptions from Close are swallowed so Done still fires.
        try { Close(); } catch { }
        Done?.Invoke();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        Native.AddExStyle(new WindowInteropHelper(this).Handle, Native.WS_EX_TOOLWINDOW);
        GlassHost.PrepareTransparent(this);
        _host = new GlassHost(this);
        _host.Attach();
        _host.Add(_cartao, () => 36);
    }

    protected override void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);
        // Started after the first render so the motion is actually seen; the text waits 180ms
        // behind the panels.
        _geral.To(1, 0.42);
        _monta.To(0, 0.62, bounce: 0.82);
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
        t.Tick += (_, _) => { t.Stop(); _texto.To(1, 0.4); };
        t.Start();
    }

    public void Status(string texto)
    {
        _sub.Text = texto;
    }

    public void Dismiss()
    {
        if (_fechado) return;
        // Closes when the fade-out settles near zero; the 700ms timer covers the case where
        // Settled never reports that, and the _fechado guard keeps a second call from repeating
        // the close.
        _geral.Settled = () => { if (_geral.Value <= 0.01) Fechar(); };
        _geral.To(0, 0.3);
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
        t.Tick += (_, _) => { t.Stop(); Fechar(); };
        t.Start();
    }
}
