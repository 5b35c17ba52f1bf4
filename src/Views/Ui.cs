using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;
using WpfColor = System.Windows.Media.Color;

namespace Vitral.Views;

/// <summary>Tokens e primitivos visuais: superfícies "vidro", que é o que você VÊ (esmaecido).</summary>
public static class Ui
{
    /// <summary>
    /// When false, Tint and FaixaBrush fall back to opaque palette gradients. The only exception is
    /// the "mica" strip, which keeps its translucent tint.
    /// </summary>
    public static bool RealGlass = true;
    /// <summary>Quanto da imagem de fundo respinga no tint (0 = nunca, 1 = sempre).</summary>
    public static double Intensidade = 0.5;
    public static string Estilo = "vidro"; // vidro | acrilico | solido
    public static string Faixa = "flutuante"; // flutuante | integrada | solida | mica
    /// <summary>
    /// Every strip mode except "flutuante" counts as integrated, including "solida" and "mica".
    /// </summary>
    public static bool BarIntegrada => Faixa != "flutuante";
    /// <summary>
    /// An unknown id falls back to the first palette. Existing surfaces keep their old colours
    /// until Restyle runs on them.
    /// </summary>
    public static void UsarPaleta(string id)
    {
        foreach (var c in Paletas)
            if (c.Id == id) { SolidoTopo = c.Topo; SolidoBase = c.Base; return; }
        SolidoTopo = Paletas[0].Topo; SolidoBase = Paletas[0].Base;
    }
    /// <summary>
    /// These start values are the "grafite" entry, so the colours match the palette before
    /// UsarPaleta is first called.
    /// </summary>
    public static WpfColor SolidoTopo = WpfColor.FromRgb(0x2E, 0x2E, 0x36);
    public static WpfColor SolidoBase = WpfColor.FromRgb(0x1C, 0x1C, 0x23);

    /// <summary>Paleta do painel sólido: um topo e uma base. A borda do vitral continua neutra.</summary>
    public static readonly (string Id, string Nome, WpfColor Topo, WpfColor Base)[] Paletas = {
        ("grafite",    "Grafite",     WpfColor.FromRgb(0x2E, 0x2E, 0x36), WpfColor.FromRgb(0x1C, 0x1C, 0x23)),
        ("meia-noite", "Meia-noite",  WpfColor.FromRgb(0x22, 0x2E, 0x4A), WpfColor.FromRgb(0x12, 0x19, 0x2C)),
        ("ameixa",     "Ameixa",      WpfColor.FromRgb(0x3C, 0x26, 0x4A), WpfColor.FromRgb(0x22, 0x15, 0x2C)),
        ("floresta",   "Floresta",    WpfColor.FromRgb(0x1F, 0x3B, 0x31), WpfColor.FromRgb(0x11, 0x22, 0x1C)),
        ("brasa",      "Brasa",       WpfColor.FromRgb(0x48, 0x2A, 0x22), WpfColor.FromRgb(0x29, 0x16, 0x12)),
    };

    /// <summary>
    /// WPF uses the first family in each list that is installed. Segoe UI is the last resort.
    /// </summary>
    public static readonly FontFamily Text = new("SF Pro Display, SF Pro Text, Segoe UI Variable Text, Segoe UI");
    public static readonly FontFamily Display = new("SF Pro Display, Segoe UI Variable Display, Segoe UI");
    public static readonly FontFamily Icons = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    // Cor de todo texto: branco levemente azulado, em três níveis de ênfase pela transparência.
    public static readonly Brush Primary = Frozen(new SolidColorBrush(WpfColor.FromRgb(0xF7, 0xF7, 0xFA)));
    /// <summary>
    /// 0xB8 is about 72% opacity and Tertiary's 0x80 is 50%. Emphasis changes only through alpha.
    /// </summary>
    public static readonly Brush Secondary = Frozen(new SolidColorBrush(WpfColor.FromArgb(0xB8, 0xF2, 0xF2, 0xF7)));
    public static readonly Brush Tertiary = Frozen(new SolidColorBrush(WpfColor.FromArgb(0x80, 0xF2, 0xF2, 0xF7)));
    public static readonly Brush Hover = Frozen(new SolidColorBrush(WpfColor.FromArgb(0x24, 0xFF, 0xFF, 0xFF)));
    public static readonly Brush Pressed = Frozen(new SolidColorBrush(WpfColor.FromArgb(0x33, 0xFF, 0xFF, 0xFF)));
    public static readonly Brush Hairline = Frozen(new SolidColorBrush(WpfColor.FromArgb(0x26, 0xFF, 0xFF, 0xFF)));

    /// <summary>Brilho de luz de topo: sem isso o efeito some e vira "cinza"; com isso, lê-se vidro.</summary>
    static readonly Brush Brilho = Frozen(new LinearGradientBrush(new GradientStopCollection
    {
        new GradientStop(WpfColor.FromArgb(22, 0xFF, 0xFF, 0xFF), 0),
        new GradientStop(WpfColor.FromArgb(4, 0xFF, 0xFF, 0xFF), 0.5),
        new GradientStop(WpfColor.FromArgb(0, 0xFF, 0xFF, 0xFF), 1),
    }, 90));
    /// <summary>
    /// At 90 degrees the gradient runs top to bottom. The top edge (alpha 102) catches the light,
    /// and the rest fades to 16.
    /// </summary>
    static readonly Brush Borda = Frozen(new LinearGradientBrush(new GradientStopCollection
    {
        new GradientStop(WpfColor.FromArgb(102, 0xFF, 0xFF, 0xFF), 0),
        new GradientStop(WpfColor.FromArgb(28, 0xFF, 0xFF, 0xFF), 0.45),
        new GradientStop(WpfColor.FromArgb(16, 0xFF, 0xFF, 0xFF), 1),
    }, 90));
    /// <summary>Tom da superfície integrada à faixa: um véu claro quase transparente.</summary>
    static readonly Brush Integrada = Frozen(new SolidColorBrush(WpfColor.FromArgb(18, 0xFF, 0xFF, 0xFF)));
    /// <summary>Grão de vidro fosco: ruído fino 1-bit com transparência, mosaicado. É o que separa o vidro vivo do gradiente liso.</summary>
    static Brush? _grao;

    /// <summary>O grão é o que faz isto lembrar vidro, e só cabe no vidro translúcido. No sólido ele suja o painel.</summary>
    static Brush? GraoAtual => Estilo == "vidro" && RealGlass ? Grao : null;
    /// <summary>
    /// The floating bar never gets grain on its strip.
    /// </summary>
    public static Brush? FaixaGrao => Faixa == "flutuante" ? null : Grao;

    /// <summary>Pintura da faixa, que fica por trás da barra. Preenche o encaixe dos cantos.</summary>
    public static Brush FaixaBrush()
    {
        // Solid strip, or no real glass: an opaque gradient whose top is 3% lighter. For grafite,
        // 0x2E moves to 0x34 (46 + 209 × 0.03 = 52).
        if (Faixa == "solida" || (!RealGlass && Faixa != "mica"))
            return Frozen(new LinearGradientBrush(Mix(SolidoTopo, Colors.White, 0.03), SolidoBase, 90));

        // Mica tingido pela paleta. O wallpaper não significa nada sem ser luz reconhecível; a paleta é a cor.
        if (Faixa == "mica")
            return Frozen(new LinearGradientBrush(
                WpfColor.FromArgb(140, SolidoTopo.R, SolidoTopo.G, SolidoTopo.B),
                WpfColor.FromArgb(166, SolidoBase.R, SolidoBase.G, SolidoBase.B), 90));

        // A faixa é a barra estendida, então leva o mesmo tint do vidro e o mesmo sinal do estilo: neutra, em tudo.
        byte a = (byte)Math.Min(200, 92 + Intensidade * 80);
        // With Intensidade 0.5, a = 92 + 40 = 132 and the lower stop is 148. The cap of 200 is
        // only reached above Intensidade 1.35.
        return Frozen(new LinearGradientBrush(WpfColor.FromArgb(a, 0x44, 0x46, 0x50), WpfColor.FromArgb((byte)Math.Min(255, a + 16), 0x26, 0x27, 0x2E), 90));
    }

    /// <summary>Fim da faixa por trás da barra: preenche o encaixe dos cantos sem cortar a curva.</summary>
    public static Brush? FaixaBase(double alturaBarra)
    {
        // Only the mica strip has a base layer. Other modes return null.
        if (Faixa != "mica") return null;
        var img = Wallpaper();
        // Mica sem o wallpaper é um retângulo da cor exata da moldura: duas camadas com a mesma cor decidem que há
        // dois planos e desenham a linha. Um cantinho vazio passa despercebido; o painel inteiro repartido não.
        if (img is null) return Frozen(new SolidColorBrush(SolidoBase));
        // A faixa é a barra prolongada para baixo, então é um pedaço da imagem, não a imagem inteira espremida.
        double h = SystemParameters.PrimaryScreenHeight;
        // Takes the bottom slice of the wallpaper, sized like the bar. For example, a 48 px bar on
        // a 1080 px screen gives frac 0.044, so the viewbox spans y 0.956 to 1. The clamp keeps at
        // least 2%.
        double frac = Math.Max(0.02, Math.Min(1, alturaBarra / h));
        var b = new ImageBrush(img) { Stretch = Stretch.Fill, ViewboxUnits = BrushMappingMode.RelativeToBoundingBox,
            Viewbox = new System.Windows.Rect(0, 1 - frac, 1, frac) };
        return Frozen(b);
    }

    /// <summary>O grão faz parte da faixa: sem ele a transição com a base vira um bloco liso.</summary>
    public static double FaixaGraoOpacidade => Faixa switch { "solida" => 0.45, "mica" => 0.7, _ => 1.0 };

    /// <summary>
    /// The wallpaper is cached by path plus last write time, so replacing the file forces a reload.
    /// </summary>
    static ImageSource? _wall;
    static string? _wallDe;
    static ImageSource? Wallpaper()
    {
        string caminho = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            @"Microsoft\Windows\Themes\TranscodedWallpaper");
        try
        {
            // A missing file returns null, and FaixaBase then paints the solid palette colour
            // instead.
            if (!System.IO.File.Exists(caminho)) return null;
            string assinatura = caminho + System.IO.File.GetLastWriteTimeUtc(caminho).Ticks; // o WPF põe no cache, é usado a cada frame
            if (_wall is not null && _wallDe == assinatura) return _wall;
            var b = new BitmapImage();
            b.BeginInit();
            // OnLoad reads the whole stream during EndInit, so the file can be closed right after.
            // Decoding at 64 px wide keeps the bitmap small. The height scales with it.
            b.CacheOption = BitmapCacheOption.OnLoad; b.CreateOptions = BitmapCreateOptions.IgnoreImageCache; b.DecodePixelWidth = 64;
            // EndInit must run inside the using block: after it the stream is disposed.
            using (var fs = System.IO.File.OpenRead(caminho)) { b.StreamSource = fs; b.EndInit(); }
            b.Freeze();
            _wall = b; _wallDe = assinatura;
            return b;
        }
        catch { return null; }
    }

    static Brush Grao
    {
        get
        {
            // Built once and then shared by every surface, because the brush is frozen.
            if (_grao is not null) return _grao;
            const int N = 64;
            var px = new byte[N * N * 4];
            // The fixed seed gives the same grain pattern on every run.
            var rnd = new Random(7);
            for (int i = 0; i < px.Length; i += 4)
            {
                // Quase tudo invisível; poucos pontos sutis em claro ou escuro: areia, não chuva.
                byte a = (byte)rnd.Next(0, 14);
                // Pbgra32 is premultiplied, so colour channels may not exceed alpha. A channel
                // equal to a gives a faint white dot, and 0 gives a faint black one. Alpha stays
                // below 14, about 5%.
                byte c = (byte)(rnd.Next(2) != 0 ? a : 0);
                px[i] = c; px[i + 1] = c; px[i + 2] = c; px[i + 3] = a;
            }
            // Stride is 64 × 4 = 256 bytes per row.
            var bmp = BitmapSource.Create(N, N, 96, 96, PixelFormats.Pbgra32, null, px, N * 4);
            bmp.Freeze();
            // Absolute units keep each tile at 64×64 DIPs, so the grain does not stretch with the
            // panel size.
            var brush = new ImageBrush(bmp)
            {
                TileMode = TileMode.Tile, Viewport = new System.Windows.Rect(0, 0, N, N), ViewportUnits = BrushMappingMode.Absolute
            };
            _grao = Frozen(brush);
            return _grao;
        }
    }

    /// <summary>
    /// Tom da superfície. O modo sólido é opaco; vidro e acrílico deixam o fundo aparecer.
    /// </summary>
    public static Brush TintBrush(double espessura = 0.5) => Tint(espessura);

    static Brush Tint(double espessura)
    {
        if (!RealGlass || Estilo == "solido")
            return Frozen(new LinearGradientBrush(SolidoTopo, SolidoBase, 90)); // opaco: fundo nenhum aparece
        // Acrílico: turvo e quase opaco, o fundo aparece quieto por trás dele.
        if (Estilo == "acrilico")
        {
            // Acrylic with Intensidade 0.5 and espessura 0.5: 168 + 32 + 8 = 208, and the lower
            // stop is 220. It never goes above 0xF4.
            byte a = (byte)Math.Min(0xF4, 0xA8 + Intensidade * 64 + espessura * 16), e = (byte)Math.Min(0xFF, a + 12);
            return Frozen(new LinearGradientBrush(WpfColor.FromArgb(a, 0x34, 0x34, 0x3D), WpfColor.FromArgb(e, 0x20, 0x20, 0x27), 90));
        }
        // Vidro: a opacidade cresce com a intensidade e a espessura.
        byte alpha = (byte)Math.Min(0xF0, 0x24 + Intensidade * 0x90 + espessura * 0x20), under = (byte)Math.Min(0xFF, alpha + 20);
        // Glass with Intensidade 0.5 and espessura 0.5: 36 + 72 + 16 = 124, and the lower stop is
        // 144. Capping before the byte cast keeps large inputs from wrapping.
        return Frozen(new LinearGradientBrush(WpfColor.FromArgb(alpha, 0x3A, 0x3A, 0x44), WpfColor.FromArgb(under, 0x22, 0x22, 0x2A), 90));
    }

    /// <summary>
    /// This is checked once per process, so a font installed later is not seen.
    /// </summary>
    static readonly bool _temSF = System.Windows.Media.Fonts.SystemFontFamilies.Any(f => f.Source == "SF Pro Display");

    // Os dois conjuntos de peso do SF são finos demais quando o toque os pede grandes: o sistema ajusta o peso levemente
    // por tamanho (Medium/Bold embaixo de ~13,5pt), mas num overlay traduzido decidimos aqui. Abaixo de 13,5, Medium;
    // acima, Bold. Quando o estilo está explicado no texto, o negrito é a variação do design system, não ênfase de status.
    public static TextBlock Label(string s, double size, FontWeight weight, Brush? fg = null, FontFamily? font = null)
    {
        // Only SemiBold is remapped, and only when SF Pro Display is present. At 13 pt it becomes
        // Medium; at 13.5 pt and above it becomes Bold.
        if (_temSF && weight == FontWeights.SemiBold)
            weight = size < 13.5 ? FontWeights.Medium : FontWeights.Bold;
        var t = new TextBlock
        {
            Text = s, FontSize = size, FontWeight = weight, Foreground = fg ?? Primary,
            FontFamily = font ?? (size >= 15 ? Display : Text),
            TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center
        };
        // Formatação ideal e rasterização em cinza.
        TextOptions.SetTextFormattingMode(t, TextFormattingMode.Ideal);
        // Grayscale antialiasing avoids ClearType colour fringes on translucent surfaces.
        TextOptions.SetTextRenderingMode(t, TextRenderingMode.Grayscale);
        if (size >= 17) t.Margin = new Thickness(0); // títulos pedem cola óptica; rótulos pequenos já vêm compensados
        return t;
    }

    public static TextBlock Glyph(string g, double size, Brush? fg = null) => new()
    {
        Text = g, FontFamily = Icons, FontSize = size, Foreground = fg ?? Primary,
        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        VerticalAlignment = System.Windows.VerticalAlignment.Center
    };

    /// <summary>Superfície móvel com hover e resposta imediata ao toque.</summary>
    public static Border Pressable(UIElement content, double w, double h, double radius, Action click,
        Brush? rest = null, Brush? hover = null)
    {
        rest ??= Brushes.Transparent; hover ??= Ui.Hover;
        var b = new Border
        {
            Width = w, Height = h, CornerRadius = new CornerRadius(radius), Background = rest, Child = content,
            Cursor = System.Windows.Input.Cursors.Hand, RenderTransformOrigin = new Point(0.5, 0.5)
        };
        var st = new ScaleTransform(1, 1);
        b.RenderTransform = st;
        var mola = new Core.Spring(1, v => st.ScaleX = st.ScaleY = v);
        // A click only counts if the press also started on this border.
        bool down = false;
        b.MouseEnter += (s, e) => b.Background = hover;
        // Leaving while pressed cancels the click and springs the scale back to 1.
        b.MouseLeave += (s, e) => { b.Background = rest; if (down) { down = false; mola.To(1, 0.3); } };
        // Handled keeps ancestors from also reacting to the press.
        b.MouseLeftButtonDown += (s, e) => { down = true; b.Background = Pressed; mola.To(0.96, 0.12); e.Handled = true; };
        b.MouseLeftButtonUp += (s, e) =>
        {
            if (!down) return; down = false; b.Background = hover; mola.To(1, 0.3);
            e.Handled = true; click?.Invoke();
        };
        return b;
    }

    public static Image Icon(System.Windows.Media.ImageSource? src, double size)
    {
        var i = new Image
        {
            Source = src, Width = size, Height = size, Stretch = Stretch.Uniform, SnapsToDevicePixels = true
        };
        RenderOptions.SetBitmapScalingMode(i, BitmapScalingMode.HighQuality);
        return i;
    }

    /// <summary>
    /// Roda de progresso: anel-trilho na cor da borda e um traço de progresso que cresce no sentido horário a partir
    /// do topo. Fração 0..1; a cor do progresso é trocável sem remontar o anel.
    /// </summary>
    public static (Grid Anel, Action<double, WpfColor> Definir) Ring(double size, double espessura)
    {
        // The ring ignores hit testing, so clicks reach whatever is underneath.
        var grid = new Grid { Width = size, Height = size, IsHitTestVisible = false };
        var trilha = new System.Windows.Shapes.Ellipse
        {
            Stroke = Hairline, StrokeThickness = espessura
        };
        var arco = new System.Windows.Shapes.Path
        {
            StrokeThickness = espessura, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round
        };
        // The track is added first so the progress arc draws on top of it.
        grid.Children.Add(trilha);
        grid.Children.Add(arco);
        void definir(double p, WpfColor cor)
        {
            // A full 1.0 arc would end where it starts, and ArcSegment would draw nothing.
            p = Math.Max(0, Math.Min(0.9999, p));
            arco.Stroke = new SolidColorBrush(cor);
            // The radius is inset by half the stroke so the stroke stays inside size. For example,
            // size 24 with thickness 3 gives r = 10.5.
            double r = (size - espessura) / 2, cx = size / 2, cy = size / 2;
            // Below 0.1% nothing is drawn, so the round caps don't leave a dot.
            if (p <= 0.001) { arco.Data = null; return; }
            double ang = p * 2 * Math.PI;
            var inicio = new Point(cx, cy - r);
            // Screen y points down, so (sin, −cos) runs clockwise from 12 o'clock. At p = 0.25 the
            // end point is (cx + r, cy).
            var fim = new Point(cx + r * Math.Sin(ang), cy - r * Math.Cos(ang));
            var fig = new System.Windows.Media.PathFigure { StartPoint = inicio, IsClosed = false };
            // The large-arc flag is required past half a turn, or the short way round would be
            // drawn.
            fig.Segments.Add(new System.Windows.Media.ArcSegment(fim, new Size(r, r), 0, p > 0.5, SweepDirection.Clockwise, true));
            arco.Data = new System.Windows.Media.PathGeometry(new[] { fig });
        }
        return (grid, definir);
    }

    /// <summary>Superfície de vidro da barra: integrada ou não, conforme a faixa.</summary>
    public static Border BarGlass(double radius, double espessura = 0.5) => Glass(radius, espessura, BarIntegrada);

    public static Border Glass(double radius, double espessura = 0.5, bool integrada = false)
    {
        var brilho = new Border
        {
            CornerRadius = new CornerRadius(radius), Background = Brilho, BorderBrush = Borda,
            BorderThickness = new Thickness(1), IsHitTestVisible = false,
            // Na faixa o brilho não aparece: o material é uma extensão da tela, não uma superfície por cima dela.
            Opacity = integrada ? 0.55 : 1
        };
        var grao = new Border { CornerRadius = new CornerRadius(radius), Background = integrada ? null : GraoAtual, IsHitTestVisible = false };
        // Tag carries the layers. Restyle and WithContent do nothing for a border whose Tag was
        // replaced.
        var host = new Border
        {
            CornerRadius = new CornerRadius(radius), Background = integrada ? Integrada : Tint(espessura),
            SnapsToDevicePixels = true, Tag = new Camadas { Brilho = brilho, Grao = grao, Espessura = espessura, Integrada = integrada }
        };
        return host;
    }

    /// <summary>Repinta a superfície depois de mudar a intensidade ou o estilo.</summary>
    public static void Restyle(Border glass)
    {
        // Borders not made by Glass are ignored.
        if (glass.Tag is not Camadas c) return;
        glass.Background = c.Integrada ? Integrada : Tint(c.Espessura);
        c.Grao.Background = c.Integrada ? null : GraoAtual;
    }

    public static Border WithContent(this Border glass, UIElement content)
    {
        // O grão vai DENTRO, abaixo do conteúdo: assim ele sustenta os ícones sem poluí-los.
        var grid = new Grid();
        // Children go in the order grain, content, shine, which sets the z-order. Call this only
        // once per surface, because each layer border can have just one parent.
        if (glass.Tag is Camadas c) grid.Children.Add(c.Grao);
        grid.Children.Add(content);
        if (glass.Tag is Camadas c2) grid.Children.Add(c2.Brilho); // brilho e borda ficam POR CIMA do conteúdo
        glass.Child = grid;
        return glass;
    }

    sealed class Camadas
    {
        public Border Brilho = null!;
        public Border Grao = null!;
        public double Espessura;
        public bool Integrada;
    }

    /// <summary>Marca da aba de processo: ícone real do executável ou, se falhar, a inicial sobre tom de vidro.</summary>
    public static UIElement AppMark(Vitral.Services.AppIcon? icone, string nome, double size)
    {
        if (icone is not null) return Icon(icone.Image, size);
        // Blank names show "?". Otherwise the first character of the trimmed name is upper-cased.
        var letra = string.IsNullOrWhiteSpace(nome) ? "?" : nome.Trim().Substring(0, 1).ToUpperInvariant();
        var iniciais = Label(letra, size * 0.78, FontWeights.Bold, Primary, Display);
        iniciais.HorizontalAlignment = HorizontalAlignment.Center;
        // Without this, the single letter could be trimmed to an ellipsis.
        iniciais.TextTrimming = TextTrimming.None;
        return iniciais;
    }

    /// <summary>
    /// Linear interpolation per channel, including alpha. t is meant to be in 0..1, and the byte
    /// cast truncates.
    /// </summary>
    public static WpfColor Mix(WpfColor a, WpfColor b, double t) =>
        WpfColor.FromArgb((byte)(a.A + (b.A - a.A) * t), (byte)(a.R + (b.R - a.R) * t),
            (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t));

    /// <summary>
    /// Luma threshold of 160 out of 255. White counts as light, while grafite (about 46) counts as
    /// dark.
    /// </summary>
    public static bool IsLight(WpfColor c) => 0.299 * c.R + 0.587 * c.G + 0.114 * c.B > 160;

    public static string Ago(DateTimeOffset t)
    {
        // 49 s gives "agora", 59.9 min gives "há 59 min", and a day or more shows the local date
        // without the year.
        var d = DateTimeOffset.Now - t;
        if (d.TotalSeconds < 50) return "agora";
        if (d.TotalMinutes < 60) return $"há {(int)d.TotalMinutes} min";
        if (d.TotalHours < 24) return $"há {(int)d.TotalHours} h";
        return t.ToLocalTime().ToString("dd/MM HH:mm");
    }

    /// <summary>
    /// Returns the same instance after freezing it. A freezable that cannot be frozen throws.
    /// </summary>
    public static T Frozen<T>(T f) where T : System.Windows.Freezable { f.Freeze(); return f; }
}
