/*
 * Draws a borderless topmost bar across the bottom of the primary screen: launcher buttons on the
 * left, a centered dock of pinned and running apps, and notification pills, a music pill and a
 * status-and-clock capsule on the right. One floating card, anchored to whichever button opened
 * it, shows settings, menus and details, and _gatilho records which button owns it. Watcher events
 * feed the Atualizar handlers, and hub alerts pass through the dispatcher into PillAdd and
 * PillRemove. The constructor builds the tree, OnSourceInitialized attaches glass and the shell
 * bar once a handle exists, Start wires the watchers, and settings edits rebuild through
 * Reconstruir.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Vitral.Core;
using Vitral.Services;
using Button = System.Windows.Controls.Button;
using Orientation = System.Windows.Controls.Orientation;
using TextBox = System.Windows.Controls.TextBox;

namespace Vitral.Views
{
    /// <summary>
    /// Barra estilo macOS rodando por cima da barra de tarefas do Windows.
    /// </summary>
    public sealed class BarWindow : Window
    {
        // ---- métricas derivadas da cápsula ----
        private double BarHeight; // altura da janela
        /// <summary>
        /// Medidas sets this to 50, or 44 when compact. BarHeight, CapRadius, ItemRadius, Item and
        /// PillH are all derived from it, so it must be set first.
        /// </summary>
        private double Capsule;   // altura das cápsulas
        private double CapRadius; // raio total
        private double ItemRadius;// raio dos botões internos
        private double Item;      // lado de cada botão
        /// <summary>
        /// The initial 40 lasts only until Medidas runs in the constructor. Medidas sets PillH to
        /// Item, so pills and dock buttons share one height.
        /// </summary>
        private double PillH = 40; // altura das pills de notificação

        /// <summary>
        /// Shared configuration. Every settings control writes to it and calls Save at once, and
        /// Medidas, Montar and the presence logic read it back on each rebuild.
        /// </summary>
        private readonly Config _cfg;
        private ShellBar _shell;
        private GlassHost _glass;

        // ---- cápsulas ----
        private Border _botIniciar;
        private Grid _raiz;
        private Border _esq, _dock, _dir;
        private StackPanel _dockItens;
        private StackPanel _pills;        // fila de pills de notificação
        private TextBlock _hora, _data;
        private TextBlock _gRede, _gVol, _gBat;
        private Border _botRapidos;
        private Border _faixa;

        // rótulos por cima das janelas (tooltip feio -> painel próprio)
        readonly FloatWindow _card = new(26);    // card flutuante único, que cola e expande
        /// <summary>
        /// Tooltip window. Rotulo opens it, and its Opener tells AtualizarStatus and the MouseLeave
        /// handlers which element currently owns it.
        /// </summary>
        readonly FloatWindow _rotulo = new(14);  // rótulo (tooltip) por cima
        /// <summary>
        /// One pending tooltip delay is shared by all targets, so entering a new button stops the
        /// previous timer. _ultimoRotulo records when a tooltip last closed, so a neighbor can open
        /// within 600 ms without waiting.
        /// </summary>
        DispatcherTimer? _atrasoRotulo;
        DateTime _ultimoRotulo = DateTime.MinValue;
        readonly DispatcherTimer _relogio = new();
        /// <summary>
        /// While a card is open, VigiarCard polls on this timer every 40 ms. VigiarCard stops the
        /// timer once the card is gone.
        /// </summary>
        readonly DispatcherTimer _vigiaCard = new() { Interval = TimeSpan.FromMilliseconds(40) };
        readonly SystemStatus _status = new();
        readonly WindowTracker _tracker = new();
        readonly NotificationHub _hub = new();
        readonly TanqueWatcher _tanque = new();
        readonly GrafiteWatcher _grafite = new();
        readonly FullscreenWatcher _cheia = new();
        /// <summary>
        /// _gatilho, _fixado, _foraDesde, _botaoAntes and _refazerCard together hold the state of
        /// the single card. AbrirCard sets them, FecharCard clears them, and VigiarCard reads them
        /// on every tick.
        /// </summary>
        FrameworkElement? _gatilho;      // o botão que abriu o card (pill ou item do dock)
        bool _fixado;                    // clique segura o card aberto
        /// <summary>
        /// DateTime.MaxValue means the pointer is inside the card or on its trigger. VigiarCard
        /// replaces it with the current time on the first tick the pointer is outside both.
        /// </summary>
        DateTime _foraDesde = DateTime.MaxValue; // desde quando o mouse saiu do card e do gatilho
        /// <summary>
        /// Mouse-button state from the previous VigiarCard tick, used to detect only the moment of
        /// pressing. Opening code sets it to true, so the click that opened the card is not taken
        /// as a click outside.
        /// </summary>
        bool _botaoAntes;
        /// <summary>
        /// Handlers compare this delegate with CardAjustes or CardLicenca to learn which card is
        /// showing. Delegate equality holds when both method and target match.
        /// </summary>
        Func<UIElement>? _refazerCard;   // pra redesenhar o card quando os dados mudam

        // ---- dock ----
        readonly Dictionary<string, DockItem> _itens = new();

        // ---- fontes: música, Obsidian, Evrator ----
        readonly MediaWatcher _midia = new();
        readonly ObsidianWatcher _obsidian = new();
        readonly EvratorWatcher _evrator = new();
        /// <summary>
        /// Maps an Evrator notice id to the alert pushed for it, so the Lido event can dismiss the
        /// matching pill.
        /// </summary>
        readonly Dictionary<string, Alerta> _avisosEvrator = new();
        Border? _pillMidia;
        Border _capaMidia;
        TextBlock _txtMidia;
        TextBlock _glifoMidia;
        FrameworkElement _textoMidia;
        /// <summary>
        /// Animates the music pill width between PillMinW and _naturalMidia. AtualizarMidia
        /// recomputes _naturalMidia from the measured text each time it runs.
        /// </summary>
        Spring _largMidia;
        Spring? _surgeMidia;
        double _naturalMidia;
        /// <summary>
        /// Holds the last "title|artist" seen, and _tocavaAntes holds the last playing state.
        /// Together they detect a new track or a resume, which triggers the brief expansion.
        /// </summary>
        string? _faixaMidia;
        DispatcherTimer? _relogioMidia;
        bool _fontesProntas;
        static AppIcon? _iconeEvrator;
        /// <summary>
        /// Stays false until the first AtualizarMidia after a build. Because of this, the pill does
        /// not expand for a track that was already playing at startup or before a rebuild.
        /// </summary>
        bool _midiaPronta;
        bool _tocavaAntes;
        DispatcherTimer? _esperaMidia;

        // ---- licença ----
        System.Threading.CancellationTokenSource? _compra;
        /// <summary>
        /// Keeps the last license message across card redraws, because RefazerCard rebuilds
        /// CardLicenca from scratch. _abaLicenca is "chave" or "email" and selects the tab.
        /// </summary>
        string? _avisoLicenca;
        string _abaLicenca = "chave";

        // ---- pills ----
        readonly List<PillGroup> _grupos = new();
        /// <summary>
        /// ReorganizarPills creates the "+N" button lazily. Each rebuild resets it to null, so the
        /// button is created again inside the new pill panel.
        /// </summary>
        Border? _mais;
        TextBlock _maisTxt;
        TextBlock _maisGlyph;

        // ---- presença (auto-ocultar, tela cheia) ----
        Grid? _externa;
        /// <summary>
        /// Montar reuses this transform as the outer grid's RenderTransform, so the slide offset
        /// survives a rebuild. _desliza drives its Y and the outer opacity.
        /// </summary>
        readonly TranslateTransform _deslize = new();
        Spring? _desliza;
        DispatcherTimer? _presenca;
        /// <summary>
        /// True while the bar is slid away. _emCheia mirrors FullscreenWatcher, and _clicavel
        /// caches whether WS_EX_TRANSPARENT is currently off.
        /// </summary>
        bool _escondida;
        bool _emCheia;
        bool _clicavel = true;
        /// <summary>
        /// Both timestamps use DateTime.MaxValue to mean "not timing". _bordaDesde starts when the
        /// cursor reaches the bottom edge while the bar is hidden; _saiuDesde starts when the
        /// cursor leaves the bar area while it is shown.
        /// </summary>
        DateTime _bordaDesde = DateTime.MaxValue;
        DateTime _saiuDesde = DateTime.MaxValue;

        // ---- Tanque e Grafite ----
        Action<double, Color> _anelTanque;
        /// <summary>
        /// Spring from 0 to 1 for the Tanque ring. Each step calls _anelTanque with the fraction
        /// and with a color that CorDoNivel picks from the same value times 100.
        /// </summary>
        Spring _anelValor;
        Grid? _iconeTanqueHost;
        Grid? _iconeGrafiteHost;
        Border _badgeGrafite;
        Border _pontoGrafite;
        Border _pontoTanque;
        TextBlock _badgeGrafiteTxt;
        Border _botTanque;
        Border _botGrafite;

        /// <summary>
        /// VigiarBorda calls this with index 1 to read the screen height, which it compares against
        /// GetCursorPos coordinates.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetSystemMetrics")]
        private static extern int GetSystemMetrics(int i);

        /// <summary>
        /// Falls back to alvo only while _botIniciar is null. The card opens pinned, so moving the
        /// pointer away does not close it; only a click outside or on its trigger does.
        /// </summary>
        void AbrirAjustes(FrameworkElement alvo)
        {
            // Âncora sempre no botão do Iniciar, venha de onde vier o pedido.
            var botao = _botIniciar ?? alvo;
            AbrirCard(botao, CardAjustes, fixar: true);
        }

        UIElement CardAjustes()
        {
            // Builds the settings card. Each control writes to _cfg and saves. It then either
            // rebuilds the bar through Reconstruir(manterAjustes: true), which reopens this card,
            // or runs a narrower update.
            var card = new StackPanel { Width = 360, Margin = new Thickness(16) };

            var topo = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(2, 0, 0, 14) };
            topo.Children.Add(new Border
            {
                Width = 32,
                Height = 32,
                CornerRadius = new CornerRadius(9),
                Background = Ui.Hairline,
                Child = LogoIniciar()
            });
            var titulo = new StackPanel { Margin = new Thickness(11, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            titulo.Children.Add(Ui.Label("Personalizar o Vitral", 14, FontWeights.SemiBold));
            titulo.Children.Add(Ui.Label("As mudanças valem na hora", 11.5, FontWeights.Normal, Ui.Tertiary));
            topo.Children.Add(titulo);
            card.Children.Add(topo);

            card.Children.Add(Secao("Modo"));
            // idx is -1 when the stored mode is none of the four values. Math.Max(0, idx) then
            // shows Normal with its description, without changing the config.
            int idx = Array.FindIndex(Modos, m => m.v == Modo);
            var descricao = Ui.Label(Modos[Math.Max(0, idx)].d, 12, FontWeights.Normal, Ui.Tertiary);
            descricao.TextWrapping = TextWrapping.Wrap;
            descricao.Margin = new Thickness(2, 6, 0, 14);
            card.Children.Add(Segmentado(["Normal", "Foco", "Jogo", "Economia"], Math.Max(0, idx), i =>
            {
                descricao.Text = Modos[i].d;
                // Computed before _cfg.Modo changes. Only crossing into or out of economia needs a
                // rebuild, because Medidas turns glass off in that mode. Example: normal to jogo
                // gives false != false, which is false, so only AplicarPresenca runs. Foco to
                // economia gives true != false, so the bar rebuilds.
                var mudouReal = (Modos[i].v == "economia") != (Modo == "economia");
                _cfg.Modo = Modos[i].v;
                _cfg.Save();
                // AplicarPresenca also calls AplicarModo. Pausing watchers, slowing polls and
                // re-sorting pills for the new mode therefore happen on this path too.
                if (mudouReal) Reconstruir(manterAjustes: true); else AplicarPresenca(false);
            }));
            card.Children.Add(descricao);

            card.Children.Add(Secao("Aparência"));
            var faixas = new[] { "flutuante", "solida", "acrilico", "mica" };
            // Null reads as flutuante. A value outside the four names gives index -1, which is
            // clamped to the first option.
            var faixaAtual = (_cfg.Faixa ?? "flutuante").ToLowerInvariant();
            card.Children.Add(Linha("Fundo da barra", Segmentado(["Flutuante", "Sólida", "Acrílico", "Mica"],
                Math.Max(0, Array.IndexOf(faixas, faixaAtual)), i => { _cfg.Faixa = faixas[i]; _cfg.Save(); Reconstruir(manterAjustes: true); }, largura: 226)));
            // The capsule background row is offered only with the floating strip. An unknown Fundo
            // value shows the first option.
            if (faixaAtual == "flutuante")
            {
                var fundos = new[] { "vidro", "acrilico", "solido" };
                var atual = Math.Max(0, Array.IndexOf(fundos, (_cfg.Fundo ?? "vidro").ToLowerInvariant()));
                card.Children.Add(Linha("Cápsulas", Segmentado(["Vidro", "Acrílico", "Sólido"], atual,
                    i => { _cfg.Fundo = fundos[i]; _cfg.Save(); Reconstruir(manterAjustes: true); }, largura: 226)));
            }
            // fundoCor and fundoVidro decide whether the Cor row, the Tinta row or neither
            // appears. With flutuante the choice follows _cfg.Vidro, so exactly one is true; an
            // unrecognized strip value makes both false.
            var fundoCor = faixaAtual == "solida" || faixaAtual == "mica" || (faixaAtual == "flutuante" && !_cfg.Vidro);
            var fundoVidro = faixaAtual == "acrilico" || (faixaAtual == "flutuante" && _cfg.Vidro);

            // só faz sentido quando há cor de fundo: vidro e acrílico têm a própria tinta
            if (fundoCor) card.Children.Add(Linha("Cor", Amostras()));
            if (fundoVidro)
            {
                // Maps the stored intensity to a segment: below 0.35 is Leve, below 0.7 is Média,
                // anything higher is Forte. Choosing a segment stores 0.2, 0.5 or 0.85. Example: a
                // stored 0.6 shows Média.
                var atual = _cfg.Intensidade < 0.35 ? 0 : _cfg.Intensidade < 0.7 ? 1 : 2;
                card.Children.Add(Linha("Tinta", Segmentado(["Leve", "Média", "Forte"], atual, i => { _cfg.Intensidade = new[] { 0.2, 0.5, 0.85 }[i]; _cfg.Save(); Reconstruir(manterAjustes: true); }, largura: 226)));
            }
            card.Children.Add(Linha("Tamanho", Segmentado(["Normal", "Compacta"], _cfg.Compacta ? 1 : 0,
                i => { _cfg.Compacta = i == 1; _cfg.Save(); Reconstruir(manterAjustes: true); }, largura: 226)));
            // Any MaxPills up to 3 shows "3", up to 5 shows "5", and anything larger shows "8".
            // Changing it only re-sorts the pills; there is no rebuild.
            card.Children.Add(Linha("Pills visíveis", Segmentado(["3", "5", "8"], _cfg.MaxPills <= 3 ? 0 : _cfg.MaxPills <= 5 ? 1 : 2,
                i => { _cfg.MaxPills = new[] { 3, 5, 8 }[i]; _cfg.Save(); ReorganizarPills(); }, largura: 226)));

            card.Children.Add(Secao("Barra"));
            card.Children.Add(Linha("Ocultar automaticamente", Toggle(_cfg.AutoOcultar, v => { _cfg.AutoOcultar = v; _cfg.Save(); AplicarPresenca(false); })));
            card.Children.Add(Linha("Tanque do Claude", Toggle(_cfg.MostrarTanque, v => { _cfg.MostrarTanque = v; _cfg.Save(); Reconstruir(manterAjustes: true); })));
            card.Children.Add(Linha("Grafite", Toggle(_cfg.MostrarGrafite, v => { _cfg.MostrarGrafite = v; _cfg.Save(); Reconstruir(manterAjustes: true); })));
            card.Children.Add(Linha("Botão de pesquisa", Toggle(_cfg.MostrarPesquisa, v => { _cfg.MostrarPesquisa = v; _cfg.Save(); Reconstruir(manterAjustes: true); })));

            card.Children.Add(Secao("Notificações"));
            // Turning music on starts the media watcher. Turning it off leaves the watcher alone;
            // AtualizarMidia then hides the pill because MostrarMusica is false. The hub's Engolir
            // rule reads the same flag.
            card.Children.Add(Linha("Música tocando", Toggle(_cfg.MostrarMusica, v => { _cfg.MostrarMusica = v; _cfg.Save(); if (v) _midia.Start(); AtualizarMidia(); })));
            // The notes watcher is started the first time this is enabled. After that it is only
            // paused or resumed.
            card.Children.Add(Linha("Notas do Obsidian", Toggle(_cfg.MostrarObsidian, v => { _cfg.MostrarObsidian = v; _cfg.Save(); if (v && !_obsidian.Ativo) _obsidian.Start(); _obsidian.SetPaused(!v); })));
            // The row title shows the connected account name when there is one. The Mudou handler
            // in IniciarFontes redraws this card when the connection changes.
            card.Children.Add(Linha(_evrator.Conectado ? "Evrator · " + (_evrator.Nome ?? "conectada") : "Evrator",
                ContaEvrator()));

            card.Children.Add(Secao("Windows"));
            // Applies the flag in three places at once: the Banners switch, the hub's Absorver
            // flag, and a silence-all or restore-all pass.
            card.Children.Add(Linha("Silenciar banners do Windows", Toggle(_cfg.SilenceBanners, v =>
            {
                _cfg.SilenceBanners = v;
                _cfg.Save();
                Banners.Enabled = v;
                _hub.Absorver = v;
                if (v) Banners.SilenceAll();
                else Banners.RestoreAll();
            })));
            // The initial state comes from Startup.IsEnabled rather than _cfg, and this toggle
            // does not save _cfg.
            card.Children.Add(Linha("Iniciar com o Windows", Toggle(Startup.IsEnabled(), v =>
            {
                Startup.Set(v);
            })));
            return card;
        }

        UIElement Amostras()
        {
            // Adds one swatch per entry in Ui.Paletas: a circle with a gradient from the lightened
            // light tone to the dark tone. The current palette, matched ignoring case, gets a
            // thicker Ui.Primary border. Picking a swatch stores its id and rebuilds.
            var fila = new StackPanel { Orientation = Orientation.Horizontal };
            foreach (var (id, nome, light, dark) in Ui.Paletas)
            {
                var selecionada = string.Equals(id, _cfg.Paleta, StringComparison.OrdinalIgnoreCase);
                var amostra = new Border
                {
                    Width = 22,
                    Height = 22,
                    CornerRadius = new CornerRadius(11),
                    Background = new LinearGradientBrush(Ui.Mix(light, Colors.White, 0.12), dark, 90),
                    BorderBrush = selecionada ? Ui.Primary : Ui.Hairline,
                    BorderThickness = new Thickness(selecionada ? 2 : 1)
                };
                var local = id;
                var celula = Ui.Pressable(amostra, 30, 30, 15, () => { _cfg.Paleta = local; _cfg.Save(); Reconstruir(manterAjustes: true); });
                Rotulo(celula, nome);
                fila.Children.Add(celula);
            }
            return fila;
        }

        UIElement ContaEvrator()
        {
            // When connected, the button reads "Desconectar" with neutral colors; otherwise it
            // reads "Conectar conta", filled with CorEvrator. Clicking flips MostrarEvrator, signs
            // out or starts sign-in, saves, and redraws the open card.
            var conectado = _evrator.Conectado;
            var texto = Ui.Label(conectado ? "Desconectar" : "Conectar conta", 12, FontWeights.SemiBold,
                conectado ? Ui.Secondary : Brushes.White);
            var botao = Ui.Pressable(texto, double.NaN, 28, 14, () =>
            {
                if (_evrator.Conectado)
                {
                    _evrator.Sair();
                    _cfg.MostrarEvrator = false;
                }
                else
                {
                    _cfg.MostrarEvrator = true;
                    EvratorWatcher.Entrar();
                }
                _cfg.Save();
                RefazerCard();
            }, conectado ? Ui.Hairline : new SolidColorBrush(CorEvrator),
               conectado ? Ui.Hover : new SolidColorBrush(Ui.Mix(CorEvrator, Colors.White, 0.15)));
            botao.Padding = new Thickness(12, 0, 12, 0);
            return botao;
        }

        /// <summary>
        /// Section heading: a small tertiary label with extra space above it.
        /// </summary>
        static UIElement Secao(string t)
        {
            var rotulo = Ui.Label(t, 12, FontWeights.SemiBold, Ui.Tertiary);
            rotulo.Margin = new Thickness(2, 10, 0, 8);
            return rotulo;
        }

        static UIElement Linha(string rotulo, UIElement controle)
        {
            // Two-column row: the label takes the remaining width and the control sits in an
            // auto-sized right column. MinHeight keeps rows even when a control is short.
            var grade = new Grid { Margin = new Thickness(2, 0, 0, 10), MinHeight = 30 };
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grade.Children.Add(Ui.Label(rotulo, 13, FontWeights.Medium));
            Grid.SetColumn(controle, 1);
            grade.Children.Add(controle);
            return grade;
        }

        static UIElement Segmentado(string[] opcoes, int sel, Action<int> mudou, double largura = double.NaN)
        {
            // Segmented control: a rounded track, a highlight sliding behind the labels, and one
            // pressable cell per option. sel is the captured parameter and is reassigned on each
            // click, so all cell closures share the current selection. The width defaults to 328
            // when largura is NaN.
            var host = new Grid { Height = 30, Width = double.IsNaN(largura) ? 328 : largura };
            var trilho = new Border { CornerRadius = new CornerRadius(15), Background = Ui.Hairline };
            var desliza = new TranslateTransform();
            var marca = new Border
            {
                CornerRadius = new CornerRadius(12),
                Background = new SolidColorBrush(Color.FromArgb(56, 255, 255, 255)),
                Margin = new Thickness(3),
                HorizontalAlignment = HorizontalAlignment.Left,
                RenderTransform = desliza
            };
            var celulas = new Grid();
            foreach (var _ in opcoes) celulas.ColumnDefinitions.Add(new ColumnDefinition());
            host.Children.Add(trilho); host.Children.Add(marca); host.Children.Add(celulas);

            // The spring is created only on the first SizeChanged, once ActualWidth is known. A
            // click before that recolors the labels and calls mudou without animating.
            Spring? mola = null;
            var rotulos = new TextBlock[opcoes.Length];
            for (int i = 0; i < opcoes.Length; i++)
            {
                var idx = i;
                rotulos[idx] = Ui.Label(opcoes[idx], 12, FontWeights.SemiBold, idx == sel ? Ui.Primary : Ui.Secondary);
                rotulos[idx].HorizontalAlignment = HorizontalAlignment.Center;
                var celula = Ui.Pressable(rotulos[idx], double.NaN, 24, 12, () =>
                {
                    // Clicking the option that is already selected does nothing and does not call
                    // mudou.
                    if (idx == sel) return;
                    rotulos[sel].Foreground = Ui.Secondary;
                    sel = idx;
                    rotulos[sel].Foreground = Ui.Primary;
                    // The highlight offset is the index times the segment width, after removing 6
                    // px for the 3 px margin on each side. Example: 226 wide with four options
                    // gives (226 - 6) / 4 = 55 per segment, so option 2 slides to 110.
                    mola?.To(sel * (host.ActualWidth - 6) / opcoes.Length, 0.3);
                    mudou(idx);
                }, Brushes.Transparent, Brushes.Transparent);
                celula.HorizontalAlignment = HorizontalAlignment.Stretch;
                // Only the outer cells get the 3 px side inset. This matches the highlight's
                // margin, so the highlight lines up with the first and last cells.
                celula.Margin = new Thickness(idx == 0 ? 3 : 0, 3, idx == opcoes.Length - 1 ? 3 : 0, 3);
                Grid.SetColumn(celula, idx);
                celulas.Children.Add(celula);
            }

            host.SizeChanged += (_, __) =>
            {
                marca.Width = Math.Max(0, (host.ActualWidth - 6) / opcoes.Length);
                // Later size changes snap to the new position instead of animating.
                if (mola == null) mola = new Spring(sel * (host.ActualWidth - 6) / opcoes.Length, v => desliza.X = v);
                else mola.Snap(sel * (host.ActualWidth - 6) / opcoes.Length);
            };
            return host;
        }

        static UIElement Toggle(bool valor, Action<bool> mudou)
        {
            // A 44×26 switch with a 20 px knob inset 3 px, so the knob travels fim = 44 - 20 - 2×3
            // = 18. valor is captured and flipped on each click, then passed to mudou.
            var trilho = new Border { Width = 44, Height = 26, CornerRadius = new CornerRadius(13), Background = valor ? new SolidColorBrush(Verde) : Ui.Hairline };
            var desliza = new TranslateTransform();
            var bola = new Border
            {
                Width = 20,
                Height = 20,
                CornerRadius = new CornerRadius(10),
                Background = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(3),
                RenderTransform = desliza
            };
            var corpo = new Grid { Width = 44, Height = 26 };
            corpo.Children.Add(trilho);
            corpo.Children.Add(bola);
            const double fim = 18;
            var mola = new Spring(valor ? fim : 0, v => desliza.X = v);
            return Ui.Pressable(corpo, 44, 26, 13, () =>
            {
                valor = !valor;
                trilho.Background = valor ? new SolidColorBrush(Verde) : Ui.Hairline;
                mola.To(valor ? fim : 0, 0.28);
                mudou(valor);
            }, Brushes.Transparent, Brushes.Transparent);
        }

        // o card não fecha quando se muda aparência: pinta de novo com os valores novos
        private void Reconstruir(bool manterAjustes)
        {
            // Rebuilds while keeping the settings card open. If it was open, the watcher stops and
            // _gatilho is cleared first, so the FecharCard inside Reconstruir() does not touch a
            // trigger from the old tree. The reopen is queued at Loaded priority so the new
            // _botIniciar has been laid out and RetanguloNaTela returns its real position.
            var abertoEra = manterAjustes && _card.IsOpen;
            if (abertoEra) { _vigiaCard.Stop(); _gatilho = null; }
            Reconstruir();
            if (abertoEra)
                Dispatcher.BeginInvoke(() =>
                {
                    _gatilho = _botIniciar;
                    _fixado = true;
                    _refazerCard = CardAjustes;
                    _card.Open(CardAjustes(), RetanguloNaTela(_botIniciar), _botIniciar, 10);
                    // Set so that VigiarCard does not mistake the click that triggered the rebuild
                    // for a click outside.
                    _botaoAntes = true;
                    _vigiaCard.Start();
                }, DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Copies the network, volume and battery glyphs from _status, and collapses the battery
        /// slot when its glyph is null. If the tooltip is open on the status button, it is reopened
        /// with the current summary so the text follows volume changes. The guard skips calls that
        /// arrive before Montar has created the glyphs.
        /// </summary>
        private void AtualizarStatus()
        {
            if (_gRede == null) return;
            _gRede.Text = _status.GlifoRede; _gVol.Text = _status.GlifoVolume;
            var bat = _status.GlifoBateria;
            _gBat.Text = bat ?? ""; _gBat.Visibility = bat == null ? Visibility.Collapsed : Visibility.Visible;
            if (_rotulo.IsOpen && _rotulo.Opener == _botRapidos)
            {
                var texto = Ui.Label(_status.Resumo, 12.5, FontWeights.Medium);
                texto.Margin = new Thickness(12, 6, 12, 7);
                _rotulo.Open(texto, RetanguloNaTela(_botRapidos), _botRapidos, 12);
            }
        }


        /// <summary>
        /// Medidas must run first because Height and Top depend on BarHeight. The window spans the
        /// primary screen's width and sits flush with its bottom edge; for example, BarHeight 64 on
        /// a screen 1080 DIP high gives Top 1016. It stays out of the taskbar and does not take
        /// activation when shown.
        /// </summary>
        public BarWindow(Config cfg)
        {
            _cfg = cfg;
            Title = "Vitral";
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            AllowsTransparency = false;
            Background = Brushes.Transparent;
            ShowInTaskbar = false;
            ShowActivated = false;
            Topmost = true;
            FontFamily = Ui.Text;
            UseLayoutRounding = true;
            Medidas();
            Height = BarHeight;
            Width = SystemParameters.PrimaryScreenWidth;
            Left = 0;
            Top = SystemParameters.PrimaryScreenHeight - BarHeight;
            Montar();
        }

        /// <summary>
        /// Derives every size from the capsule height. Normal: Capsule 50, BarHeight 64, CapRadius
        /// 25, ItemRadius 20, Item 40, PillH 40. Compact: 44, 58, 22, 17, 34, 34. It also pushes
        /// the appearance settings into Ui and GlassHost, so it must run before Montar builds
        /// anything.
        /// </summary>
        private void Medidas()
        {
            Capsule = _cfg.Compacta ? 44 : 50;
            BarHeight = Capsule + 14;                    // altura da janela = cápsula + respiro
            CapRadius = Capsule / 2;
            ItemRadius = CapRadius - 5;
            Item = Capsule - 10;                         // o botão respira dentro da cápsula
            PillH = Item;                               // pills da mesma altura
            var modoAtual = (_cfg.Modo ?? "normal").ToLowerInvariant();
            var faixaAtual = (_cfg.Faixa ?? "flutuante").ToLowerInvariant();
            var economizando = modoAtual == "economia";
            // Economia turns real glass off regardless of the Vidro or acrilico settings.
            // Otherwise glass is on when Vidro is set or the strip is acrylic.
            var vidroAtivo = !economizando &&
                             (_cfg.Vidro || faixaAtual == "acrilico");
            Ui.RealGlass = vidroAtivo;
            // The capsule style reads Fundo only when glass is active and Vidro is set. An acrylic
            // strip without Vidro gives "solido" capsules.
            Ui.Estilo = vidroAtivo && _cfg.Vidro ? (_cfg.Fundo ?? "vidro").ToLowerInvariant() : "solido";
            // In economia an acrylic strip is drawn as solid. Other strip values pass through
            // unchanged.
            Ui.Faixa = economizando && faixaAtual == "acrilico" ? "solida" : faixaAtual;
            Ui.UsarPaleta(_cfg.Paleta);
            Ui.Intensidade = _cfg.Intensidade;
            GlassHost.Enabled = vidroAtivo;
        }

        // com a faixa integrada só a faixa leva vidro
        private void Vidro(FrameworkElement el, Func<double> raio)
        {
            // With the integrated strip, only the strip itself is registered for glass; the
            // capsules and pills drawn on it are skipped. Before OnSourceInitialized there is no
            // _glass yet: RegistrarVidros registers the first build then.
            if (_glass == null || Ui.BarIntegrada && el != _faixa) return;
            _glass.Add(el, raio);
        }

        /// <summary>
        /// Runs once the window handle exists, which the native styles, the glass and the shell bar
        /// all need. WS_EX_NOACTIVATE keeps clicks on the bar from taking focus away from other
        /// apps, and WS_EX_TOOLWINDOW keeps the bar out of Alt+Tab. RegistrarVidros runs here
        /// because Vidro ignored every element registered during the constructor's Montar, while
        /// _glass was still null.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            Native.AddExStyle(new WindowInteropHelper(this).Handle,
                Native.WS_EX_NOACTIVATE | Native.WS_EX_TOOLWINDOW);
            GlassHost.PrepareTransparent(this);
            _glass = new GlassHost(this);
            _glass.Attach();
            RegistrarVidros();
            _shell = new ShellBar(this, BarHeight);
            // This uses AutoOcultar alone. AplicarPresenca later sets the reserve again, this time
            // taking game mode into account.
            _shell.SetReserve(!_cfg.AutoOcultar);
            _shell.Attach();
        }

        // no acrílico a faixa inteira leva vidro; as cápsulas sempre
        private void RegistrarVidros()
        {
            // The radius is 0 because the strip fills the window from edge to edge.
            if (Ui.Faixa == "acrilico") Vidro(_faixa, () => 0d);
            Vidro(_esq, () => CapRadius);
            Vidro(_dock, () => CapRadius);
            Vidro(_dir, () => CapRadius);
            // On a rebuild MontarMidia already added it; GlassHost.Add ignores the repeat.
            Vidro(_pillMidia!, () => PillH / 2);
        }

        /// <summary>
        /// Wires every event and starts the watchers, in this order: window tracker and hub
        /// lookups; alert handlers; Tanque and Grafite events; clock, status, card watcher and
        /// presence; then, after warming AppLookup, the optional watchers, the hub, the other
        /// sources, the license and the update check. Everything that needs the hub running comes
        /// after await _hub.Start().
        /// </summary>
        public async void Start()
        {
            _tracker.Changed += AtualizarDock;
            _tracker.Start();
            // Lets the hub map an AUMID to a window. It takes the first tracked group whose AUMID
            // matches ignoring case, then that group's first window. It returns zero when there is
            // no such group or the group has no windows.
            _hub.FindWindowForAumid = aumid =>
            {
                var g = _tracker.Groups.FirstOrDefault(g => string.Equals(g.Aumid, aumid, StringComparison.OrdinalIgnoreCase));
                return g == null ? nint.Zero : g.Windows.FirstOrDefault();
            };
            // Fallback by title: the first tracked window whose text contains the given name,
            // ignoring case, or zero when none does.
            _hub.WindowByTitle = nome => _tracker.Groups.SelectMany(g => g.Windows)
                .FirstOrDefault(h => Native.WindowText(h).IndexOf(nome, StringComparison.OrdinalIgnoreCase) >= 0);
            // The swallow rule below reads MostrarMusica on every alert, so toggling the music
            // pill takes effect without rewiring. It matches against the AUMID and the app name
            // joined with a space.
            // com a pill de música ligada, os alertas dos players não viram pill
            _hub.Engolir = a => _cfg.MostrarMusica && EhPlayer(a.Aumid + " " + a.AppName);
            _hub.Absorver = _cfg.SilenceBanners;
            // Hub events are moved onto the dispatcher before they touch any pill. The trial
            // filter applies only to additions, so removals always go through. A new alert brings
            // an auto-hidden bar back, unless the bar is silent.
            _hub.Added += a => Dispatcher.BeginInvoke(() =>
            {
                if (!AlertaPermitido(a)) return;
                PillAdd(a);
                if (_escondida && !Silencioso) Mostrar();
            });
            _hub.Removed += a => Dispatcher.BeginInvoke(() => PillRemove(a));
            // Tanque alerts become synthetic hub alerts under the "vitral.tanque" key. Their
            // action opens or focuses the Tanque app through AbrirTanque.
            _tanque.Changed += AtualizarTanque;
            _tanque.Alert += (chave, titulo, corpo) => _hub.PushSynthetic(
                "vitral.tanque", "Tanque do Claude", titulo, corpo, IconeTanque(),
                [new AlertAction { Label = "Ver o tanque", Glyph = "\uE9D9", Primary = true, Run = AbrirTanque }], false, 0, true, null);
            _grafite.Changed += AtualizarGrafite;
            _relogio.Tick += (_, _) => AtualizarRelogio();
            AtualizarRelogio();
            _status.Changed += AtualizarStatus;
            _status.Start();
            AtualizarStatus();
            _vigiaCard.Tick += (_, _) => VigiarCard();
            IniciarPresenca();
            // AppLookup is warmed for the three app names before the watchers that depend on it
            // start. Each of those watchers starts only when its button is enabled.
            await AppLookup.Warmup(["Tanque do Claude", "Grafite", "Obsidian"]);
            if (_cfg.MostrarTanque) _tanque.Start();
            if (_cfg.MostrarGrafite) _grafite.Start();
            await _hub.Start();
            IniciarFontes();
            IniciarLicenca();
            // The first update check is awaited here. After that it repeats every 12 hours at
            // Background priority.
            await ProcurarAtualizacao();
            var a12h = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromHours(12) };
            a12h.Tick += async (_, _) => await ProcurarAtualizacao();
            a12h.Start();
        }

        /// <summary>
        /// Asks Updater for a newer release and does nothing on null. Otherwise it pushes a
        /// "vitral.atualizacao" alert titled with the first three version parts (for example
        /// 1.4.2), with the release notes as body or a default text when they are blank. The action
        /// pushes a progress alert under the same key, so it joins the same pill; if Aplicar
        /// returns false, it pushes a failure alert.
        /// </summary>
        private async Task ProcurarAtualizacao()
        {
            var rel = await Updater.Verificar();
            if (rel == null) return;
            _hub.PushSynthetic("vitral.atualizacao", "Vitral", "Versão " + rel.Versao.ToString(3) + " disponível",
                string.IsNullOrWhiteSpace(rel.Notas) ? "Instala em segundos e a barra volta sozinha." : rel.Notas,
                Icons.ForPath(Environment.ProcessPath),
                [new AlertAction
                {
                    Label = "Atualizar agora", Glyph = "\uE896", Primary = true, Run = async () =>
                    {
                        _hub.PushSynthetic("vitral.atualizacao", "Vitral", "Baixando a atualização…",
                            "A barra fecha e volta sozinha em alguns segundos.", Icons.ForPath(Environment.ProcessPath),
                            Array.Empty<AlertAction>(), true, 0, true, null);
                        if (!await Updater.Aplicar(rel))
                            _hub.PushSynthetic("vitral.atualizacao", "Vitral", "Não deu para atualizar",
                                "Confira a internet. A barra tenta de novo mais tarde.", Icons.ForPath(Environment.ProcessPath),
                                Array.Empty<AlertAction>(), false, 8000, true, null);
                    }
                }], true, 0, true, null);
        }

        // Entrada: as cápsulas sobem uma a uma.
        public void Entrance()
        {
            // Each capsule starts 24 px lower and transparent, then springs into place after its
            // own delay: 1 ms, 71 ms and 141 ms, 70 ms apart. Each one-shot timer stops itself on
            // its first tick.
            int i = 0;
            foreach (var cap in new FrameworkElement[] { _esq, _dock, _dir })
            {
                var t = new TranslateTransform(0, 24);
                cap.RenderTransform = t;
                cap.Opacity = 0;
                var y = new Spring(24, v => t.Y = v);
                var o = new Spring(0, v => cap.Opacity = v);
                int delay = i++ * 70;
                var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(delay + 1) };
                timer.Tick += (_, _) =>
                {
                    timer.Stop();
                    y.To(0, 0.5, 1);
                    o.To(1, 0.36, 1);
                };
                timer.Start();
            }
        }

        /// <summary>
        /// Stops the timers and releases the watchers. _shell is null-checked because it exists
        /// only after OnSourceInitialized. Both floating windows are closed last.
        /// </summary>
        public void Shutdown()
        {
            _relogio.Stop(); _vigiaCard.Stop(); _presenca?.Stop();
            _cheia.Dispose(); _obsidian.Dispose(); _evrator.Stop();
            _status.Dispose();
            _tracker.Dispose();
            _shell?.Dispose();
            _card.Close(); _rotulo.Close();
        }

        /// <summary>
        /// Builds the whole visual tree from the current metrics: the left capsule, the dock
        /// capsule, the right side with pills, music and status, and the strip behind them. It
        /// replaces Content on each call, so the element fields point into the new tree afterward.
        /// </summary>
        private void Montar()
        {
            // The top margin BarHeight - Capsule - 8 is always 6, because BarHeight = Capsule +
            // 14. This leaves the capsules 8 px above the bottom edge.
            _raiz = new Grid { Margin = new Thickness(10, BarHeight - Capsule - 8, 10, 8) };
            var esquerda = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(5) };
            // Win abre o Iniciar
            var iniciar = Ui.Pressable(LogoIniciar(), Item, Item, ItemRadius, () => Native.Combo(new byte[] { 0x5B }));
            _botIniciar = iniciar;
            // Right-click opens the Vitral menu anchored on the start button. The event is marked
            // handled so it does not bubble further.
            iniciar.MouseRightButtonUp += (_, e) => { MenuVitral(iniciar); e.Handled = true; };
            Rotulo(iniciar, "Iniciar  ·  botão direito: Vitral");
            esquerda.Children.Add(iniciar);
            if (_cfg.MostrarPesquisa)
            {
                // botão de busca do Windows (Win+S)
                var busca = Ui.Pressable(Ui.Glyph("\uE721", 16), Item, Item, ItemRadius,
                    () => Native.Combo(new byte[] { 0x5B, 0x53 }));
                Rotulo(busca, "Pesquisar");
                esquerda.Children.Add(busca);
            }
            // A thin divider is added only when at least one of the Tanque or Grafite buttons
            // follows it.
            if (_cfg.MostrarTanque || _cfg.MostrarGrafite)
                esquerda.Children.Add(new Border { Width = 1, Height = Item * 0.55, Background = Ui.Hairline, Margin = new Thickness(6, 0, 6, 0) });
            if (_cfg.MostrarTanque) esquerda.Children.Add(MontarTanque());
            if (_cfg.MostrarGrafite) esquerda.Children.Add(MontarGrafite());
            _esq = Ui.WithContent(Ui.BarGlass(CapRadius, 0.5), esquerda);
            _esq.Height = Capsule;
            _esq.HorizontalAlignment = HorizontalAlignment.Left;

            _dockItens = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(5) };
            _dock = Ui.WithContent(Ui.BarGlass(CapRadius, 0.5), _dockItens);
            _dock.Height = Capsule;
            _dock.HorizontalAlignment = HorizontalAlignment.Center;

            // lado direito: pills, música e a cápsula de status e relógio
            var miolo = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            _pills = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            miolo.Children.Add(_pills);
            MontarMidia(miolo);
            var dirInner = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(5) };
            var statusIcones = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            _gRede = Ui.Glyph("\uE701", 14);
            _gVol = Ui.Glyph("\uE995", 14);
            _gVol.Margin = new Thickness(10, 0, 0, 0);
            _gBat = Ui.Glyph("", 14);
            _gBat.Margin = new Thickness(10, 0, 0, 0);
            statusIcones.Children.Add(_gRede);
            statusIcones.Children.Add(_gVol);
            statusIcones.Children.Add(_gBat);
            // Win+A: configurações rápidas
            _botRapidos = Ui.Pressable(statusIcones, double.NaN, Item, ItemRadius,
                () => Native.Combo(new byte[] { 0x5B, 0x41 }));
            _botRapidos.Padding = new Thickness(13, 0, 13, 0);
            // girar = volume, botão do meio = mudo
            _botRapidos.MouseWheel += (_, e) => { _status.AjustarVolume(e.Delta > 0 ? 0.02f : -0.02f); e.Handled = true; };
            _botRapidos.MouseUp += (_, e) => { if (e.ChangedButton == MouseButton.Middle) _status.AlternarMudo(); };
            // The tooltip text is read from _status each time the tooltip opens.
            Rotulo(_botRapidos, () => _status.Resumo);
            dirInner.Children.Add(_botRapidos);
            AtualizarStatus();
            _hora = Ui.Label("00:00", _cfg.Compacta ? 13 : 14, FontWeights.SemiBold);
            _hora.HorizontalAlignment = HorizontalAlignment.Right;
            // Tabular digits keep the clock's width fixed as the minutes change.
            Typography.SetNumeralAlignment(_hora, FontNumeralAlignment.Tabular);
            _data = Ui.Label("", _cfg.Compacta ? 10.5 : 11, FontWeights.Normal, Ui.Secondary);
            _data.HorizontalAlignment = HorizontalAlignment.Right;
            var horaData = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 14, 0) };
            horaData.Children.Add(_hora);
            horaData.Children.Add(_data);
            // Win+N: notificações e calendário
            var blocoData = Ui.Pressable(horaData, double.NaN, Item, ItemRadius,
                () => Native.Combo(new byte[] { 0x5B, 0x4E }));
            Rotulo(blocoData, "Notificações e calendário");
            dirInner.Children.Add(blocoData);
            _dir = Ui.WithContent(Ui.BarGlass(CapRadius, 0.5), dirInner);
            _dir.Height = Capsule;
            miolo.Children.Add(_dir);

            // _dock is added after miolo, so where they overlap the centered dock is drawn above
            // the right-side content.
            _raiz.Children.Add(_esq);
            _raiz.Children.Add(miolo);
            _raiz.Children.Add(_dock);

            // faixa contínua: base, tinta, grão e um fio de brilho no topo
            var grao = new Border { Background = Ui.FaixaGrao, Opacity = Ui.FaixaGraoOpacidade };
            var brilho = new Border
            {
                Height = 1,
                VerticalAlignment = VerticalAlignment.Top,
                Background = new LinearGradientBrush(Color.FromArgb(48, 255, 255, 255), Color.FromArgb(16, 255, 255, 255), 0),
                IsHitTestVisible = false
            };
            var camadas = new Grid();
            camadas.Children.Add(grao);
            camadas.Children.Add(brilho);
            var tinta = new Border { Background = Ui.FaixaBrush(), Child = camadas };
            // Visible only when Ui.BarIntegrada is set; otherwise the capsules float with no strip
            // behind them. In the integrated case, Vidro registers glass only for this element.
            _faixa = new Border
            {
                Background = Ui.FaixaBase(BarHeight),
                Child = tinta,
                Visibility = Ui.BarIntegrada ? Visibility.Visible : Visibility.Collapsed
            };
            // High-quality scaling is set so the grain brush is filtered smoothly when scaled.
            RenderOptions.SetBitmapScalingMode(_faixa, BitmapScalingMode.HighQuality);

            // Copies the previous outer grid's opacity, so a rebuild while the bar is slid away
            // keeps it faded. The shared _deslize keeps the offset.
            var externa = new Grid { RenderTransform = _deslize, Opacity = _externa?.Opacity ?? 1 };
            _externa = externa;
            externa.Children.Add(_faixa);
            externa.Children.Add(_raiz);
            Content = externa;
        }

        // monta tudo de novo com as medidas e a aparência atuais
        private void Reconstruir()
        {
            // Tears down the card, the tooltip, the glass registrations, the dock items, the pill
            // groups and the "+N" button, then rebuilds from the config. Dock items come back from
            // the tracker, and permitted alerts are re-added from the hub oldest first so pill
            // order matches arrival. Order matters: Medidas before Montar, Montar before
            // RegistrarVidros, and the shell gets the new height before Posicionar.
            FecharCard();
            _rotulo.Dismiss(true);
            _glass?.Clear();
            _itens.Clear();
            _grupos.Clear();
            _mais = null;
            Medidas();
            Montar();
            RegistrarVidros();
            if (_shell != null)
            {
                _shell.HeightDip = BarHeight;
                _shell.SetReserve(!_cfg.AutoOcultar);
                _shell.Posicionar();
            }
            AtualizarRelogio();
            AtualizarDock();
            if (_cfg.MostrarTanque) { _tanque.Start(); AtualizarTanque(); }
            if (_cfg.MostrarGrafite) { _grafite.Start(); AtualizarGrafite(); }
            // Takes a snapshot of the permitted alerts sorted by Quando, then adds each one as a
            // pill.
            foreach (var a in _hub.Todos.Where(AlertaPermitido).OrderBy(x => x.Quando).ToList()) PillAdd(a);
            // true makes an auto-hiding bar start hidden, as it does at startup.
            AplicarPresenca(true);
        }

        /// <summary>Logo do Vitral, quatro quadrados coloridos.</summary>
        static UIElement LogoIniciar()
        {
            // Places four 8 px rounded squares in the corners of an 18 px grid: indices 0 and 2 on
            // the left, 0 and 1 on top. Each square fades along a 45° gradient from opaque to
            // alpha 0xC8.
            var g = new Grid { Width = 18, Height = 18 };
            var cores = new[]
            {
                Color.FromRgb(0x7F, 0xD1, 0xFF), Color.FromRgb(0xB3, 0x9B, 0xFF),
                Color.FromRgb(0x8F, 0xF0, 0xC8), Color.FromRgb(0xFF, 0xB4, 0xD6)
            };
            for (int i = 0; i < 4; i++)
            {
                var c = cores[i];
                g.Children.Add(new Border
                {
                    Width = 8, Height = 8, CornerRadius = new CornerRadius(2.6),
                    HorizontalAlignment = i % 2 == 0 ? HorizontalAlignment.Left : HorizontalAlignment.Right,
                    VerticalAlignment = i < 2 ? VerticalAlignment.Top : VerticalAlignment.Bottom,
                    Background = new LinearGradientBrush(Color.FromArgb(0xFF, c.R, c.G, c.B), Color.FromArgb(0xC8, c.R, c.G, c.B), 45)
                });
            }
            return g;
        }

        /// <summary>
        /// Shows HH:mm and the short pt-BR date with its periods removed, then re-arms the timer to
        /// fire 50 ms after the next minute boundary. Example: at 12:34:45.300 the interval is
        /// 60000 - 45000 - 300 + 50 = 14750 ms, so the timer fires at 12:35:00.050.
        /// </summary>
        private void AtualizarRelogio()
        {
            var agora = DateTime.Now;
            _hora.Text = agora.ToString("HH:mm");
            var pt = new CultureInfo("pt-BR");
            _data.Text = agora.ToString("ddd, d MMM", pt).Replace(".", "");
            _relogio.Stop();
            _relogio.Interval = TimeSpan.FromMilliseconds(60000 - agora.Second * 1000 - agora.Millisecond + 50);
            _relogio.Start();
        }

        // ================================================================
        // Rótulos por cima das janelas e card que cola no botão
        // ================================================================

        private void Rotulo(FrameworkElement alvo, string texto) => Rotulo(alvo, () => texto);

        /// <summary>
        /// Attaches a custom tooltip in _rotulo to the element. Entering starts a 520 ms delay, or
        /// 1 ms when a tooltip is open or closed less than 600 ms ago, so sliding along neighboring
        /// buttons switches at once. Nothing shows while the card is open, and the text function
        /// runs only when the tooltip opens. Leaving closes the tooltip only if this element owns
        /// it, and any left press, even one already handled, dismisses it.
        /// </summary>
        private void Rotulo(FrameworkElement alvo, Func<string> texto)
        {
            alvo.MouseEnter += (_, _) =>
            {
                if (_card.IsOpen) return; // o card já informa e esconderia o rótulo
                _atrasoRotulo?.Stop();
                // rótulo aberto ou recém-fechado: troca entre botões vizinhos sem atraso
                var colada = _rotulo.IsOpen || (DateTime.Now - _ultimoRotulo).TotalMilliseconds < 600;
                _atrasoRotulo = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(colada ? 1 : 520) };
                _atrasoRotulo.Tick += (_, _) =>
                {
                    _atrasoRotulo.Stop();
                    // Rechecked when the timer fires, because the pointer may have left or a card
                    // may have opened during the delay.
                    if (!alvo.IsMouseOver || _card.IsOpen) return;
                    var t = Ui.Label(texto(), 12.5, FontWeights.Medium);
                    t.Margin = new Thickness(12, 6, 12, 7);
                    _rotulo.Open(t, RetanguloNaTela(alvo), alvo, 12);
                };
                _atrasoRotulo.Start();
            };
            alvo.MouseLeave += (_, _) =>
            {
                _atrasoRotulo?.Stop();
                if (_rotulo.Opener == alvo)
                {
                    _rotulo.Dismiss(true);
                    _ultimoRotulo = DateTime.Now;
                }
            };
            alvo.AddHandler(UIElement.MouseLeftButtonDownEvent,
                new MouseButtonEventHandler((_, e) => _rotulo.Dismiss(true)), true);
        }

        /// <summary>
        /// PointToScreen returns device pixels, so the origin is divided by the DPI scale to get
        /// DIPs, while the size is already in DIPs. Example: at 150%, a point at (1500, 1040)
        /// becomes (1000, 693.3).
        /// </summary>
        private Rect RetanguloNaTela(FrameworkElement el)
        {
            var zoom = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformToDevice.M11 ?? 1;
            var ponto = el.PointToScreen(new Point(0, 0));
            return new Rect(ponto.X / zoom, ponto.Y / zoom, el.ActualWidth, el.ActualHeight);
        }

        /// <summary>Card que cola no botão ao passar ou clicar; clique fixa ou solta.</summary>
        private void LigarCard(FrameworkElement gatilho, Func<UIElement> construir, int atrasoHover = 260, bool hover = true)
        {
            // espera belongs to this trigger and is captured by its handlers. With hover on,
            // entering opens an unpinned card after atrasoHover ms, or after 1 ms when a card is
            // already open, so cards swap without a gap. Entering does nothing while another
            // trigger's card is pinned. The click handler also receives handled events: clicking
            // the owner of a pinned card closes it, and any other click opens the card pinned.
            DispatcherTimer? espera = null;
            if (hover)
            {
                gatilho.MouseEnter += (_, _) =>
                {
                    if (_fixado && _card.IsOpen && _gatilho != gatilho) return;
                    espera?.Stop();
                    // encostar de outro botão troca o card na hora, sem a janela vazia entre um e outro
                    var atraso = _card.IsOpen ? 1 : atrasoHover;
                    espera = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(atraso) };
                    espera.Tick += (_, _) =>
                    {
                        espera.Stop();
                        // Opens only if the pointer is still over the trigger when the delay ends.
                        if (gatilho.IsMouseOver) AbrirCard(gatilho, construir, fixar: false);
                    };
                    espera.Start();
                };
                gatilho.MouseLeave += (_, _) => espera?.Stop();
            }
            gatilho.AddHandler(UIElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler((_, e) =>
            {
                espera?.Stop();
                if (_card.IsOpen && _gatilho == gatilho && _fixado) FecharCard();
                else AbrirCard(gatilho, construir, fixar: true);
            }), true);
        }

        /// <summary>
        /// Dismisses the tooltip, lets a previously open pill shrink back, records the new owner
        /// and builder, then opens the card. Pinning is kept when this trigger's card was already
        /// pinned, so hovering back over a pinned trigger does not unpin it. Example: a click pins
        /// card A; leaving and re-entering A calls this with fixar false, but _fixado stays true.
        /// </summary>
        private void AbrirCard(FrameworkElement gatilho, Func<UIElement> construir, bool fixar)
        {
            _rotulo.Dismiss(true);
            if (_gatilho != null && _gatilho != gatilho)
                AoFecharGatilho(_gatilho); // a pill que estava aberta volta ao lugar antes do novo colar
            _gatilho = gatilho;
            _refazerCard = construir;
            _fixado = fixar || (_fixado && _card.IsOpen && _card.Opener == gatilho);
            _foraDesde = DateTime.MaxValue;
            // o gatilho pode ter acabado de ganhar largura (pill esticando): âncora fresca
            var ancora = AoAbrirGatilho(gatilho) ?? RetanguloNaTela(gatilho);
            _card.Open(construir(), ancora, gatilho, 10);
            _botaoAntes = true;
            _vigiaCard.Start();
        }

        /// <summary>
        /// Redraws the open card in place with fresh data, using the stored builder. When the
        /// trigger is a pill, the card is anchored to the pill's final width. Skipped when no card
        /// is open or the trigger is no longer loaded, as after a rebuild replaced it.
        /// </summary>
        private void RefazerCard()
        {
            if (_card.IsOpen && _refazerCard != null && _gatilho is { IsLoaded: true })
                _card.Open(_refazerCard(), AncoraDe(_gatilho) ?? RetanguloNaTela(_gatilho), _gatilho, 10);
        }

        /// <summary>
        /// Closes the single card and clears its owner, pin state and builder. A pill owner first
        /// shrinks back to its collapsed width. Memoria.Agendar is called on every close.
        /// </summary>
        private void FecharCard()
        {
            _vigiaCard.Stop();
            if (_gatilho != null) AoFecharGatilho(_gatilho);
            _fixado = false; _gatilho = null; _refazerCard = null;
            _card.Dismiss(false);
            Memoria.Agendar();
        }

        /// <summary>
        /// Fecha o card ao clicar fora dele ou, se não estiver fixado,
        /// pouco depois de o mouse sair do card e do gatilho.
        /// </summary>
        private void VigiarCard()
        {
            // Stops polling if the card was closed by some other path.
            if (!_card.IsOpen) { _vigiaCard.Stop(); return; }
            bool dentro = _card.ContainsCursor();
            bool noBotao = _gatilho != null && _gatilho.IsMouseOver;
            // GetAsyncKeyState reports presses anywhere on screen, even though the card never
            // takes focus.
            bool botao = (Native.GetAsyncKeyState(0x01) & 0x8000) != 0 ||   // VK_LBUTTON
                         (Native.GetAsyncKeyState(0x02) & 0x8000) != 0;     // VK_RBUTTON
            // Only the moment of pressing counts, so a button held across ticks is seen once. A
            // press on the trigger itself is left to the trigger's own click handler, which
            // toggles the card.
            bool clicouFora = botao && !_botaoAntes && !dentro && !noBotao; // borda ↑ de fora do card
            _botaoAntes = botao;
            if (clicouFora) { FecharCard(); return; }   // clique no botão cuida da própria alternância
            if (_fixado) return;                        // com o card fixo quem manda é o clique
            if (dentro || noBotao) { _foraDesde = DateTime.MaxValue; return; }
            if (_foraDesde == DateTime.MaxValue) { _foraDesde = DateTime.Now; return; }
            // An unpinned card closes once the pointer has been out for more than 280 ms. With 40
            // ms polling, leaving at t = 0 starts the timer on the next tick, and the card closes
            // on the first tick past 280 ms.
            if ((DateTime.Now - _foraDesde).TotalMilliseconds > 280) FecharCard();
        }

        /// <summary>
        /// Opens a pinned menu on the clicked element. The license row's text is fixed when the
        /// menu is built and shows either the remaining trial days or that the trial has ended.
        /// That row's action reopens the card on _botIniciar with CardLicenca.
        /// </summary>
        private void MenuVitral(FrameworkElement alvo) => AbrirCard(alvo, () => Menu(
            ("\uE771", "Personalizar o Vitral", () => AbrirAjustes(alvo)),
            ("\uE8D7", Licenca.Ativa ? "Licença" : "Ativar o Vitral (" + (Licenca.DiasRestantes > 0 ? Licenca.DiasRestantes + " dias de teste" : "teste encerrado") + ")",
                () => AbrirCard(_botIniciar, CardLicenca, fixar: true)),
            ("\uE7EF", "Gerenciador de Tarefas", () => Launch.Shell("taskmgr.exe", null)),
            ("\uE713", "Configurações do Windows", () => Launch.Uri("ms-settings:")),
            ("\uE7E8", "Sair do Vitral", () => Application.Current.Shutdown())
        ), fixar: true);

        /// <summary>
        /// Each row closes the card before running its action. An action that opens another card,
        /// such as settings or the license, therefore opens it fresh instead of having it closed by
        /// this same click.
        /// </summary>
        private UIElement Menu(params (string, string, Action)[] itens)
        {
            var coluna = new StackPanel { Margin = new Thickness(6), MinWidth = 240 };
            foreach (var (icone, texto, acao) in itens)
            {
                var linha = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(12, 0, 12, 0) };
                linha.Children.Add(Ui.Glyph(icone, 14, Ui.Secondary));
                var textoLabel = Ui.Label(texto, 13, FontWeights.Medium);
                textoLabel.Margin = new Thickness(12, 0, 0, 1);
                linha.Children.Add(textoLabel);
                linha.HorizontalAlignment = HorizontalAlignment.Left;
                linha.VerticalAlignment = VerticalAlignment.Center;
                var botao = Ui.Pressable(linha, double.NaN, 38, 20, () => { FecharCard(); acao(); });
                botao.HorizontalAlignment = HorizontalAlignment.Stretch;
                coluna.Children.Add(botao);
            }
            return coluna;
        }

        // ================================================================
        // Dock de aplicativos
        // ================================================================

        /// <summary>Um app no dock: fixado, aberto ou os dois.</summary>
        private sealed class DockItem
        {
            /// <summary>
            /// Key identifies the item in _itens and stays fixed; AtualizarDock refreshes Pin and
            /// Group on every pass. The springs drive the root width, icon scale, root opacity,
            /// indicator width and indicator opacity. Saindo marks an item that is animating out;
            /// AtualizarDock replaces such an item instead of reusing it.
            /// </summary>
            public string Key;
            public Pin Pin;
            public AppGroup Group;   // null = fixado que não tem janela (clica abre)
            public Border Root;
            public Spring Largura, Escala, Opac, Ponto, PontoOp;
            public bool Saindo;
        }

        /// <summary>
        /// Width of one dock slot: the button plus its 2 px side margins, so 44 when Item is 40.
        /// </summary>
        private double Slot => Item + 4;

        /// <summary>
        /// The key uses the AUMID, then the target, then the path, lowercased. A pin with none of
        /// these gets the empty key.
        /// </summary>
        private static string KeyOf(Pin p) => (p.Aumid ?? p.Target ?? p.Path ?? "").ToLowerInvariant();

        /// <summary>
        /// A pin matches a running group by AUMID, or when its target or path equals the group's
        /// exe path, all ignoring case.
        /// </summary>
        private static bool Casa(Pin p, AppGroup g)
        {
            if (p.Aumid != null && string.Equals(p.Aumid, g.Aumid, StringComparison.OrdinalIgnoreCase)) return true;
            return p.Target != null && string.Equals(p.Target, g.ExePath, StringComparison.OrdinalIgnoreCase)
                || p.Path != null && string.Equals(p.Path, g.ExePath, StringComparison.OrdinalIgnoreCase);
        }

        // Tanque e Grafite têm botão próprio na cápsula; no dock ficam de fora
        private bool TemVigia(string? aumid, string? exe)
        {
            // While their own capsule buttons are shown, keeps the Tanque and Grafite apps out of
            // the dock, matching by AUMID or by exe file name.
            var nome = System.IO.Path.GetFileNameWithoutExtension(exe ?? "");
            if (_cfg.MostrarTanque && (Igual(aumid, TanqueWatcher.Aumid) || nome.Equals("Tanque do Claude", StringComparison.OrdinalIgnoreCase))) return true;
            if (_cfg.MostrarGrafite && (Igual(aumid, GrafiteWatcher.Aumid) || nome.Equals("Grafite", StringComparison.OrdinalIgnoreCase))) return true;
            return false;
        }

        /// <summary>
        /// Case-insensitive equality that is false when either side is null.
        /// </summary>
        private static bool Igual(string? a, string? b) => a != null && b != null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Builds the target order, then reconciles the panel with it. Pins come first in config
        /// order, followed by running apps no pin claimed, in tracker order. Keys that disappeared
        /// animate out, new keys are created and inserted at their position, and existing items are
        /// moved if out of place. Each running group is claimed by at most one pin.
        /// </summary>
        private void AtualizarDock()
        {
            var apps = _tracker.Groups.Where(g => !TemVigia(g.Aumid, g.ExePath)).ToList();
            var usados = new HashSet<AppGroup>();
            var alvo = new List<(string key, Pin pin, AppGroup g)>();
            foreach (var p in _cfg.Pins.Where(p => !TemVigia(p.Aumid, p.Target ?? p.Path)))
            {
                var g = apps.FirstOrDefault(a => !usados.Contains(a) && Casa(p, a));
                if (g != null) usados.Add(g);
                // Pins that share a key (two shortcuts to one exe) keep their own items: each is
                // told apart by its shortcut, and an identical repeat by a '#'.
                var k = KeyOf(p);
                // Example: two pins with target c:\app.exe and shortcuts a.lnk and b.lnk get the
                // key plus "|" and their own lowercased shortcut path. An exact duplicate of the
                // first then gets that same key plus "#".
                if (_cfg.Pins.Count(o => KeyOf(o) == k) > 1) k += "|" + p.Path?.ToLowerInvariant();
                while (alvo.Exists(o => o.key == k)) k += "#";
                alvo.Add((k, p, g));
            }
            foreach (var g in apps.Where(a => !usados.Contains(a))) alvo.Add((g.Key, null, g));

            var vivos = new HashSet<string>(alvo.Select(o => o.key));
            // Items already leaving are skipped so their exit animation is not restarted.
            foreach (var velho in _itens.Values.Where(i => !vivos.Contains(i.Key) && !i.Saindo).ToList()) Sair(velho);

            int pos = 0;
            foreach (var (key, pin, grupo) in alvo)
            {
                if (!_itens.TryGetValue(key, out var it) || it.Saindo)
                {
                    // um item ainda saindo com a mesma chave é trocado por um novo
                    if (it != null)
                    {
                        _dockItens.Children.Remove(it.Root);
                        _itens.Remove(key);
                    }
                    it = Criar(key, pin, grupo);
                    if (it == null) continue;
                    _itens[key] = it;
                    // Math.Min keeps the index valid, because leaving items still occupy children
                    // until their width spring settles.
                    _dockItens.Children.Insert(Math.Min(pos, _dockItens.Children.Count), it.Root);
                }
                else
                {
                    it.Pin = pin;
                    it.Group = grupo;
                    int atual = _dockItens.Children.IndexOf(it.Root);
                    if (atual != pos && atual >= 0)
                    {
                        _dockItens.Children.RemoveAt(atual);
                        _dockItens.Children.Insert(Math.Min(pos, _dockItens.Children.Count), it.Root);
                    }
                }
                AtualizarPonto(it);
                pos++;
            }
            // The dock capsule hides only when the panel has no children at all, counting leaving
            // items.
            _dock.Visibility = _dockItens.Children.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        // ponto embaixo do ícone: largo no app em primeiro plano, curto nos abertos
        private void AtualizarPonto(DockItem it)
        {
            // Indicator states: 14 px wide at 0.95 opacity when one of the app's windows is in
            // front; 4 px at 0.5 when it has windows behind others; hidden when it has none.
            var frente = _tracker.Foreground;
            bool aberto = it.Group != null && it.Group.Windows.Count > 0;
            bool ativo = aberto && it.Group.Windows.Contains(frente);
            it.Ponto.To(ativo ? 14 : 4, 0.3);
            it.PontoOp.To(aberto ? (ativo ? 0.95 : 0.5) : 0, 0.25);
        }

        /// <summary>
        /// Looks for an icon in this order: pin AUMID, pin path, pin target, group AUMID, group
        /// exe; with none found, a generic glyph is shown. The item enters with its root width
        /// springing from 0 to Slot, opacity to 1 and scale from 0.6 to 1, and ClipToBounds hides
        /// the icon while the slot is narrow. The icon size is Math.Round(Item × 0.7), which is 28
        /// px when Item is 40.
        /// </summary>
        private DockItem? Criar(string key, Pin? pin, AppGroup? grupo)
        {
            AppIcon? icone = null;
            if (pin != null)
                icone = (pin.Aumid != null ? Icons.ForAumid(pin.Aumid) : null) ?? Icons.ForPath(pin.Path) ?? Icons.ForPath(pin.Target);
            if (icone == null && grupo != null)
                icone = (grupo.Aumid != null ? Icons.ForAumid(grupo.Aumid) : null) ?? Icons.ForPath(grupo.ExePath);

            var it = new DockItem { Key = key, Pin = pin, Group = grupo };
            UIElement marca = icone == null ? Ui.Glyph("\uE737", 20) : Ui.Icon(icone.Image, Math.Round(Item * 0.7));
            var escala = new ScaleTransform(1, 1);
            var corpo = new Grid { RenderTransform = escala, RenderTransformOrigin = new Point(0.5, 0.6) };
            corpo.Children.Add(marca);
            var ponto = new Border
            {
                Height = 3.5,
                Width = 4,
                CornerRadius = new CornerRadius(2),
                Background = Ui.Primary,
                VerticalAlignment = VerticalAlignment.Bottom,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 1),
                Opacity = 0
            };
            var celula = new Grid { Width = Item, Height = Item };
            celula.Children.Add(corpo);
            celula.Children.Add(ponto);
            var botao = Ui.Pressable(celula, Item, Item, ItemRadius, () => Clicar(it));
            botao.Margin = new Thickness(2, 0, 2, 0);
            var root = new Border { Child = botao, ClipToBounds = true, Width = 0, Opacity = 0 };
            it.Root = root;

            // Motion.Kick is called on every width step while the slot grows or shrinks.
            it.Largura = new Spring(0, v => { root.Width = Math.Max(0, v); Motion.Kick(2); });
            it.Opac = new Spring(0, v => root.Opacity = v);
            it.Escala = new Spring(0.6, v => { escala.ScaleX = v; escala.ScaleY = v; });
            it.Ponto = new Spring(4, v => ponto.Width = v);
            it.PontoOp = new Spring(0, v => ponto.Opacity = v);
            it.Largura.To(Slot, 0.38);
            it.Opac.To(1, 0.3);
            it.Escala.To(1, 0.38);

            botao.MouseEnter += (_, _) => it.Escala.To(1.07, 0.26);
            botao.MouseLeave += (_, _) => it.Escala.To(1, 0.3);
            botao.MouseRightButtonUp += (_, e) => { MenuDoApp(it, botao); e.Handled = true; };
            botao.MouseUp += (_, e) => { if (e.ChangedButton == MouseButton.Middle) NovaJanela(it); };
            // The tooltip prefers the first window's title, cut to 60 characters, and falls back
            // to the group or pin name.
            Rotulo(botao, () =>
            {
                if (!(it.Group?.Windows.Count > 0)) return NomeDe(it);
                var titulo = Native.WindowText(it.Group.Windows[0]);
                return string.IsNullOrEmpty(titulo) ? NomeDe(it) : Cortar(titulo, 60);
            });
            return it;
        }

        /// <summary>
        /// Keeps the result at n characters including the ellipsis. Example: a 70-character title
        /// with n = 60 becomes 59 characters plus "…".
        /// </summary>
        private static string Cortar(string s, int n) => s.Length > n ? s.Substring(0, n - 1) + "…" : s;

        /// <summary>
        /// Tries the group name first, then the pin name, then "App".
        /// </summary>
        private static string NomeDe(DockItem it) => it.Group?.Name ?? it.Pin?.Name ?? "App";

        /// <summary>
        /// Fades, shrinks and collapses the item's width. When the width spring settles, the root
        /// is removed from the panel and from _itens, but only if the item is still leaving and
        /// _itens still maps its key to this same item. AtualizarDock may have put a replacement
        /// under that key in the meantime.
        /// </summary>
        private void Sair(DockItem it)
        {
            it.Saindo = true;
            it.Opac.To(0, 0.2);
            it.Escala.To(0.7, 0.24);
            it.Largura.Settled = () =>
            {
                if (!it.Saindo) return;
                _dockItens.Children.Remove(it.Root);
                if (_itens.TryGetValue(it.Key, out var atual) && atual == it) _itens.Remove(it.Key);
            };
            it.Largura.To(0, 0.3);
        }

        // clique: abre, traz para frente, minimiza ou alterna entre as janelas do app
        private void Clicar(DockItem it)
        {
            // An app with no windows is launched. If one of its windows is in front, a single
            // window is minimized, and with several the last window in the list is activated.
            // Otherwise the first window is brought forward.
            var g = it.Group;
            if (g == null || g.Windows.Count == 0) { Abrir(it); return; }
            var frente = _tracker.Foreground;
            if (g.Windows.IndexOf(frente) >= 0)
            {
                if (g.Windows.Count == 1) { Native.ShowWindow(frente, 6); return; } // SW_MINIMIZE
                Native.Activate(g.Windows[g.Windows.Count - 1]);
                return;
            }
            Native.Activate(g.Windows[0]);
        }

        private void Abrir(DockItem it)
        {
            // The negative velocity makes the icon dip before it springs back to 1, as launch
            // feedback. A pin launches by AUMID when it has one, otherwise by Path. An unpinned
            // group launches by AUMID only when its exe path contains WindowsApps, otherwise by
            // exe path.
            it.Escala.Velocity = -2.2;
            it.Escala.To(1, 0.32, 0.6);
            if (it.Pin != null)
            {
                if (it.Pin.Aumid != null) { Launch.Aumid(it.Pin.Aumid); return; }
                Launch.Shell(it.Pin.Path, null);
                return;
            }
            if (it.Group != null)
            {
                if (it.Group.Aumid != null && (it.Group.ExePath?.Contains("WindowsApps") ?? false))
                {
                    Launch.Aumid(it.Group.Aumid);
                    return;
                }
                Launch.Shell(it.Group.ExePath, null);
            }
        }

        private void NovaJanela(DockItem it)
        {
            // Pinned items reuse Abrir, while unpinned ones start their exe again. Without an exe
            // path nothing happens.
            if (it.Pin != null) { Abrir(it); return; }
            if (it.Group?.ExePath != null) Launch.Shell(it.Group.ExePath, null);
        }

        private void MenuDoApp(DockItem it, FrameworkElement alvo)
        {
            // The rows depend on the item: "unpin" for a pinned item, "pin" for an unpinned one
            // with an exe, and a "close" row counting the windows when there are any. The close
            // row posts WM_CLOSE to each window the group holds at the moment it is clicked.
            var itens = new List<(string, string, Action)>();
            itens.Add(("\uE8A7", "Nova janela", () => NovaJanela(it)));
            if (it.Pin != null)
                itens.Add(("\uE77A", "Desafixar da barra", () => { _cfg.Pins.Remove(it.Pin); _cfg.Save(); AtualizarDock(); }));
            else if (it.Group?.ExePath != null)
                itens.Add(("\uE718", "Fixar na barra", () => Fixar(it.Group)));
            if (it.Group != null && it.Group.Windows.Count > 0)
            {
                int n = it.Group.Windows.Count;
                itens.Add(("\uE711", n > 1 ? $"Fechar {n} janelas" : "Fechar janela", () =>
                {
                    foreach (var h in it.Group.Windows) Native.PostMessage(h, 0x0010, IntPtr.Zero, IntPtr.Zero); // WM_CLOSE
                }));
            }
            AbrirCard(alvo, () => Menu(itens.ToArray()), fixar: true);
        }

        private void Fixar(AppGroup g)
        {
            // só apps empacotados abrem pelo AUMID
            bool empacotado = g.Aumid != null && (g.ExePath?.Contains("WindowsApps") ?? false);
            // Path and Target both get the exe path. The new pin is appended to the end of the
            // list, so it shows after the other pins on the next AtualizarDock.
            _cfg.Pins.Add(new Pin { Name = g.Name, Path = g.ExePath, Target = g.ExePath, Aumid = empacotado ? g.Aumid : null });
            _cfg.Save();
            AtualizarDock();
        }

        // ================================================================
        // Fontes: música, Obsidian e Evrator
        // ================================================================

        private void IniciarFontes()
        {
            // Wires the music, _obsidian and _evrator sources, each started only if its setting is
            // on. Note changes become "vitral.obsidian" alerts with an action that opens the note.
            // Evrator notices become "vitral.evrator" alerts, tracked by id.
            _midia.Changed += AtualizarMidia;
            if (_cfg.MostrarMusica) _midia.Start();

            _obsidian.Mudou += n =>
            {
                // Without an author, the title starts with "Nota nova". With one, it names the
                // author and says whether they created or edited the note.
                var titulo = n.Autor == null
                    ? "Nota nova: " + n.Titulo
                    : $"{n.Autor} {(n.Nova ? "criou" : "editou")} “{n.Titulo}”";
                // Vault and file are URI-escaped, and backslashes become forward slashes, so the
                // relative path forms a valid link parameter.
                var abrir = "obsidian://open?vault=" + Uri.EscapeDataString(n.Cofre) + "&file=" + Uri.EscapeDataString(n.Relativo.Replace('\\', '/'));
                _hub.PushSynthetic("vitral.obsidian", "Obsidian", titulo, string.IsNullOrEmpty(n.Previa) ? n.Relativo : n.Previa,
                    Icons.ForAumid(AppLookup.Find("Obsidian")) ?? Icons.ForPath(ObsidianExe()),
                    [new AlertAction { Label = "Abrir nota", Glyph = "\uE8A7", Primary = true, Run = () => Launch.Uri(abrir) }],
                    true, 9000, true, CorObsidian);
            };
            if (_cfg.MostrarObsidian) _obsidian.Start();

            EvratorWatcher.RegistrarProtocolo();
            _evrator.Novo += aviso =>
            {
                var id = aviso.Id;
                var destino = EvratorWatcher.Endereco(aviso.Link);
                var alerta = _hub.PushSynthetic("vitral.evrator", "Evrator", aviso.Titulo, aviso.Texto, IconeEvrator(),
                    [
                        new AlertAction { Label = "Abrir na Evrator", Glyph = "\uE8A7", Primary = true, Run = () => { Launch.Uri(destino); _evrator.MarcarLido(id); } },
                        new AlertAction { Label = "Marcar como lida", Glyph = "\uE73E", Run = () => _evrator.MarcarLido(id) }
                    ], true, 0, false, CorEvrator);
                // The alert's time is replaced with the notice's own time, so pill order and the
                // "ago" text follow when the notice was issued.
                alerta.Quando = aviso.Quando;
                _avisosEvrator[id] = alerta;
            };
            _evrator.Lido += id =>
            {
                if (_avisosEvrator.TryGetValue(id, out var alerta))
                {
                    _avisosEvrator.Remove(id);
                    _hub.Dismiss(alerta);
                }
            };
            _evrator.Mudou += () =>
            {
                // Redraws only when the settings card is the one open. Delegate equality compares
                // target and method, so a new delegate for CardAjustes matches the stored one.
                if (_card.IsOpen && _refazerCard == new Func<UIElement>(CardAjustes)) RefazerCard();
            };
            if (_cfg.MostrarEvrator) _evrator.Start();
            // Set last, so PausarFontes stays a no-op until every source is wired. The current
            // mode (jogo or full screen) is applied again now that it can pause them.
            _fontesProntas = true;
            // Runs after _fontesProntas is set, so the pause rules for the current mode reach the
            // sources started just above.
            AplicarModo();
        }

        /// <summary>
        /// Path to an exe under local application data. It is used only as an icon source when the
        /// AUMID lookup finds none.
        /// </summary>
        private static string ObsidianExe() =>
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs\\Obsidian\\Obsidian.exe");

        /// <summary>
        /// Passes the link to _evrator. When the watcher accepts it, a confirmation alert is pushed
        /// that greets the account name if one is known.
        /// </summary>
        public void ReceberLink(string link)
        {
            if (_evrator.ReceberLink(link))
                _hub.PushSynthetic("vitral.evrator.conta", "Evrator", "Conta conectada",
                    _evrator.Nome != null ? "Olá, " + _evrator.Nome + ". Os avisos da Evrator chegam aqui." : "Os avisos da Evrator chegam aqui.",
                    IconeEvrator(), Array.Empty<AlertAction>(), true, 6000, true, CorEvrator);
        }

        /// <summary>
        /// Static cache. The bundled image is loaded once, decoded at 64 px width, read fully with
        /// OnLoad and frozen. If loading fails, the cache stays null, pills fall back to the
        /// generic mark, and the next call tries again.
        /// </summary>
        private static AppIcon? IconeEvrator()
        {
            if (_iconeEvrator != null) return _iconeEvrator;
            try
            {
                var imagem = new BitmapImage();
                imagem.BeginInit();
                imagem.UriSource = new Uri("pack://application:,,,/Assets/evrator.png");
                imagem.DecodePixelWidth = 64;
                imagem.CacheOption = BitmapCacheOption.OnLoad;
                imagem.EndInit();
                imagem.Freeze();
                _iconeEvrator = new AppIcon { Image = imagem, Color = CorEvrator };
            }
            catch
            {
                // sem o recurso a pill usa a marca genérica
            }
            return _iconeEvrator;
        }

        /// <summary>
        /// Does nothing until IniciarFontes has finished. After that, _obsidian is paused when a
        /// pause is requested or its setting is off, and _evrator is stopped or started by the same
        /// rule.
        /// </summary>
        private void PausarFontes(bool pausa)
        {
            if (!_fontesProntas) return;
            _obsidian.SetPaused(pausa || !_cfg.MostrarObsidian);
            if (pausa || !_cfg.MostrarEvrator) _evrator.Stop();
            else _evrator.Start();
        }

        // ---- pill de música ----

        private void MontarMidia(Panel destino)
        {
            // Builds the music pill, placed first in the right-side panel and collapsed until
            // AtualizarMidia finds something playing. Collapsed, it is a PillMinW-wide circle
            // showing the cover, PillH - 10 (30 px with PillH 40), with a play/pause badge.
            // Expanding reveals the text, which the Canvas clips while the pill is narrow.
            double capa = PillH - 10;
            _capaMidia = new Border
            {
                Width = capa,
                Height = capa,
                CornerRadius = new CornerRadius(capa / 2),
                Background = new SolidColorBrush(Color.FromArgb(76, CorMusica.R, CorMusica.G, CorMusica.B)),
                Margin = new Thickness(5, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            _glifoMidia = Ui.Glyph("\uE768", 11, Ui.Primary);
            var icone = new Grid();
            icone.Children.Add(_capaMidia);
            icone.Children.Add(new Border
            {
                Width = 17,
                Height = 17,
                CornerRadius = new CornerRadius(8.5),
                Background = new SolidColorBrush(Color.FromArgb(192, 20, 20, 24)),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, -3, 1),
                Child = _glifoMidia
            });
            _txtMidia = Ui.Label("", 12.5, FontWeights.Medium);
            _txtMidia.MaxWidth = 220;
            var texto = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(10, 0, 15, 1), VerticalAlignment = VerticalAlignment.Center, Opacity = 0 };
            texto.Children.Add(_txtMidia);
            _textoMidia = texto;
            var fila = new StackPanel { Orientation = Orientation.Horizontal, Height = PillH };
            fila.Children.Add(icone);
            fila.Children.Add(texto);
            var corte = new Canvas { ClipToBounds = true, Height = PillH };
            corte.Children.Add(fila);

            _pillMidia = Ui.WithContent(Ui.BarGlass(PillH / 2, 0.7), corte);
            _pillMidia.Height = PillH;
            _pillMidia.Width = PillMinW;
            _pillMidia.Cursor = Cursors.Hand;
            _pillMidia.Visibility = Visibility.Collapsed;
            _pillMidia.Opacity = 0;
            var esc = new ScaleTransform(0.6, 0.6);
            _pillMidia.RenderTransform = esc;
            _pillMidia.RenderTransformOrigin = new Point(0.5, 0.5);
            destino.Children.Insert(0, _pillMidia);
            Vidro(_pillMidia, () => PillH / 2);

            // Text opacity is the open fraction raised to the power 1.6. Example: with natural 200
            // and PillMinW 40, a width of 120 gives (120 - 40) / 160 = 0.5 and an opacity of about
            // 0.33. Below PillMinW the right margin shrinks with the width, so a pill collapsing
            // to 0 also gives up its 8 px gap.
            _largMidia = new Spring(PillMinW, v =>
            {
                _pillMidia.Width = Math.Max(0, v);
                var aberto = _naturalMidia > PillMinW ? Math.Max(0, Math.Min(1, (v - PillMinW) / (_naturalMidia - PillMinW))) : 0;
                _textoMidia.Opacity = Math.Pow(aberto, 1.6);
                _pillMidia.Margin = new Thickness(0, 0, 8 * Math.Max(0, Math.Min(1, v / PillMinW)), 0);
                Motion.Kick(2);
            });
            // The appear spring takes the scale from 0.6 at 0 to 1 at 1, and the opacity follows.
            // Once it falls near 0 while its target is 0, the pill is collapsed so it stops taking
            // space.
            _surgeMidia = new Spring(0, v =>
            {
                var s = 0.6 + 0.4 * v;
                esc.ScaleX = s;
                esc.ScaleY = s;
                _pillMidia.Opacity = Math.Max(0, Math.Min(1, v));
                if (v <= 0.01 && _surgeMidia != null && _surgeMidia.Target == 0) _pillMidia.Visibility = Visibility.Collapsed;
            });
            Rotulo(_pillMidia, () => !_midia.Tem ? "Música" : _midia.Titulo + (string.IsNullOrEmpty(_midia.Artista) ? "" : " · " + _midia.Artista));
            // The card opens on click only, with no hover delay.
            LigarCard(_pillMidia, CardMidia, 0, false);
            // Reset so that a rebuild does not expand the pill for the track already playing.
            _faixaMidia = null;
            _midiaPronta = false;
            AtualizarMidia();
        }

        /// <summary>
        /// True when the lowercased text contains one of a fixed list of player name fragments. The
        /// hub uses it to swallow player alerts while the music pill is on.
        /// </summary>
        private static bool EhPlayer(string? s)
        {
            s = (s ?? "").ToLowerInvariant();
            return s.Contains("cider") || s.Contains("spotify") || s.Contains("applemusic") || s.Contains("apple music") ||
                   s.Contains("zunemusic") || s.Contains("deezer") || s.Contains("tidal") || s.Contains("amazon music") ||
                   s.Contains("youtube music") || s.Contains("vlc") || s.Contains("foobar") || s.Contains("musicbee");
        }

        /// <summary>
        /// With music disabled or no media session, the pill fades and shrinks, a card open on it
        /// closes, and the track memory is reset. Otherwise the cover, glyph and text are
        /// refreshed, the natural width is measured and the pill is shown. On a new track or a
        /// resume, the pill expands for 4 s.
        /// </summary>
        private void AtualizarMidia()
        {
            if (_pillMidia == null) return;
            if (!(_cfg.MostrarMusica && _midia.Tem))
            {
                if (_pillMidia.Visibility == Visibility.Visible)
                {
                    _surgeMidia.To(0, 0.24);
                    _largMidia.To(PillMinW, 0.3);
                }
                if (_card.IsOpen && _gatilho == _pillMidia) FecharCard();
                _faixaMidia = null;
                _tocavaAntes = false;
                return;
            }
            _capaMidia.Background = _midia.Capa == null
                ? new SolidColorBrush(Color.FromArgb(76, CorMusica.R, CorMusica.G, CorMusica.B))
                : new ImageBrush(_midia.Capa) { Stretch = Stretch.UniformToFill };
            _glifoMidia.Text = _midia.Tocando ? "\uE769" : "\uE768";
            _txtMidia.Text = string.IsNullOrEmpty(_midia.Artista) ? _midia.Titulo : _midia.Titulo + " · " + _midia.Artista;
            _textoMidia.Measure(new Size(double.PositiveInfinity, PillH));
            // The natural width is the cover's 5 px left margin, plus the cover, plus the measured
            // text with its margins. Example: with PillH 40 and text 150 wide, ceil(5 + 30 + 150)
            // = 185.
            _naturalMidia = Math.Ceiling(5 + (PillH - 10) + _textoMidia.DesiredSize.Width);
            if (_pillMidia.Visibility != Visibility.Visible)
            {
                _pillMidia.Visibility = Visibility.Visible;
                _surgeMidia.To(1, 0.36);
            }

            // faixa nova ou play de novo: a pill estica um instante mostrando o que toca
            var faixa = _midia.Titulo + "|" + _midia.Artista;
            bool mudouFaixa = faixa != _faixaMidia;
            bool voltou = _midia.Tocando && !_tocavaAntes;
            _faixaMidia = faixa;
            _tocavaAntes = _midia.Tocando;
            // The expansion is skipped on the first update after a build, while paused, and in
            // foco, jogo or full screen.
            if (_midiaPronta && (mudouFaixa || voltou) && _midia.Tocando && !Silencioso)
            {
                if (!_card.IsOpen || _gatilho != _pillMidia)
                {
                    _largMidia.To(_naturalMidia, 0.46, Motion.Reduced ? 1 : 0.84);
                    _esperaMidia?.Stop();
                    _esperaMidia = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(4000) };
                    _esperaMidia.Tick += (_, _) =>
                    {
                        _esperaMidia.Stop();
                        // Collapses only if the card has not been opened on the music pill in the
                        // meantime.
                        if (!_card.IsOpen || _gatilho != _pillMidia) _largMidia.To(PillMinW, 0.42, 1);
                    };
                    _esperaMidia.Start();
                }
            }
            _midiaPronta = true;
            // An open music card is redrawn so the cover, title and controls follow the change.
            if (_card.IsOpen && _gatilho == _pillMidia) RefazerCard();
        }

        /// <summary>
        /// Built fresh each time it opens or redraws. Progress updates every 500 ms, and the timer
        /// stops once the card closes or moves to another trigger. Disabled controls get a tertiary
        /// glyph and no action.
        /// </summary>
        private UIElement CardMidia()
        {
            Border Ctrl(string glifo, double tam, double lado, bool ok, Action acao)
            {
                var botao = Ui.Pressable(Ui.Glyph(glifo, tam, ok ? Ui.Primary : Ui.Tertiary), lado, lado, lado / 2, ok ? acao : null);
                botao.Margin = new Thickness(6, 0, 6, 0);
                return botao;
            }

            var card = new StackPanel { Width = 330, Margin = new Thickness(16) };
            var topo = new Grid();
            topo.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            topo.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            topo.Children.Add(new Border
            {
                Width = 76,
                Height = 76,
                CornerRadius = new CornerRadius(10),
                Background = _midia.Capa == null ? Ui.Hairline : new ImageBrush(_midia.Capa) { Stretch = Stretch.UniformToFill },
                Child = _midia.Capa == null ? Ui.Glyph("\uE8D6", 26, Ui.Tertiary) : null
            });
            var info = new StackPanel { Margin = new Thickness(14, 2, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            info.Children.Add(Ui.Label(_midia.Titulo ?? "", 15, FontWeights.SemiBold));
            if (!string.IsNullOrEmpty(_midia.Artista))
                info.Children.Add(Ui.Label(_midia.Artista, 13, FontWeights.Normal, Ui.Secondary));
            var player = NomeDoPlayer(_midia.AppId);
            if (player != null)
            {
                var rotuloPlayer = Ui.Label(player, 11.5, FontWeights.Normal, Ui.Tertiary);
                rotuloPlayer.Margin = new Thickness(0, 4, 0, 0);
                info.Children.Add(rotuloPlayer);
            }
            Grid.SetColumn(info, 1);
            topo.Children.Add(info);
            card.Children.Add(topo);

            var barra = new Grid { Height = 4, Margin = new Thickness(0, 16, 0, 6) };
            barra.Children.Add(new Border { CornerRadius = new CornerRadius(2), Background = Ui.Hairline });
            var feito = new Border { CornerRadius = new CornerRadius(2), Background = Ui.Primary, HorizontalAlignment = HorizontalAlignment.Left, Width = 0 };
            barra.Children.Add(feito);
            card.Children.Add(barra);

            var tempos = new Grid();
            var ini = Ui.Label("", 11, FontWeights.Medium, Ui.Tertiary);
            var fim = Ui.Label("", 11, FontWeights.Medium, Ui.Tertiary);
            fim.HorizontalAlignment = HorizontalAlignment.Right;
            Typography.SetNumeralAlignment(ini, FontNumeralAlignment.Tabular);
            Typography.SetNumeralAlignment(fim, FontNumeralAlignment.Tabular);
            tempos.Children.Add(ini);
            tempos.Children.Add(fim);
            card.Children.Add(tempos);

            // The progress bar and times show only for durations longer than one second.
            bool temDuracao = _midia.Duracao > TimeSpan.FromSeconds(1);
            barra.Visibility = tempos.Visibility = temDuracao ? Visibility.Visible : Visibility.Collapsed;

            void Progresso()
            {
                var agora = _midia.PosicaoAgora;
                var total = _midia.Duracao;
                // 298 is the card's 330 width minus 16 px of margin on each side. Example: 90 s
                // into 180 s gives 149 px. Math.Min caps the bar at full width if the position
                // runs past the duration.
                feito.Width = total.TotalSeconds > 0 ? 298 * Math.Min(1, agora.TotalSeconds / total.TotalSeconds) : 0;
                ini.Text = Tempo(agora);
                fim.Text = "-" + Tempo(total - agora);
            }
            Progresso();
            // Any previous card's timer is stopped, so only one timer ticks at a time.
            _relogioMidia?.Stop();
            if (temDuracao)
            {
                _relogioMidia = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
                _relogioMidia.Tick += (_, _) =>
                {
                    if (!_card.IsOpen || _gatilho != _pillMidia) { _relogioMidia.Stop(); return; }
                    Progresso();
                };
                _relogioMidia.Start();
            }

            var controles = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 10, 0, 0) };
            controles.Children.Add(Ctrl("\uE892", 16, 44, _midia.PodeVoltar, _midia.Anterior));
            controles.Children.Add(Ctrl(_midia.Tocando ? "\uE769" : "\uE768", 22, 52, true, _midia.PlayPause));
            controles.Children.Add(Ctrl("\uE893", 16, 44, _midia.PodeAvancar, _midia.Proxima));
            card.Children.Add(controles);
            return card;
        }

        /// <summary>
        /// Negative spans are clamped to zero. An hour or more uses h:mm:ss, anything shorter m:ss.
        /// Example: 3725 s gives 1:02:05 and 65 s gives 1:05.
        /// </summary>
        private static string Tempo(TimeSpan t)
        {
            if (t < TimeSpan.Zero) t = TimeSpan.Zero;
            return t.TotalHours >= 1 ? t.ToString("h\\:mm\\:ss") : t.ToString("m\\:ss");
        }

        /// <summary>
        /// Maps known fragments of the lowercased AUMID to display names, and the first match wins.
        /// Otherwise the value goes to WindowTracker.NomeDoApp: as an exe path when it ends with
        /// .exe, and as an AUMID when it contains "!".
        /// </summary>
        private static string? NomeDoPlayer(string? aumid)
        {
            if (string.IsNullOrEmpty(aumid)) return null;
            var s = aumid.ToLowerInvariant();
            if (s.Contains("spotify")) return "Spotify";
            if (s.Contains("applemusic") || s.Contains("apple music")) return "Apple Music";
            if (s.Contains("cider")) return "Cider";
            if (s.Contains("chrome")) return "Google Chrome";
            if (s.Contains("msedge")) return "Microsoft Edge";
            if (s.Contains("firefox")) return "Firefox";
            if (s.Contains("zunemusic") || s.Contains("media player")) return "Media Player";
            if (s.Contains("deezer")) return "Deezer";
            if (s.Contains("tidal")) return "TIDAL";
            if (s.Contains("vlc")) return "VLC";
            return WindowTracker.NomeDoApp(aumid.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? aumid : null, aumid.Contains("!") ? aumid : null);
        }

        // ================================================================
        // Licença
        // ================================================================

        private void IniciarLicenca()
        {
            // On every license change, the dispatcher dismisses the first "vitral.licenca" alert
            // and redraws the license card if it is open. The reminder alert is pushed only when
            // the license is inactive and two or fewer trial days remain. Its action has Dismisses
            // false, so the alert stays after the card opens.
            Licenca.Mudou += () => Dispatcher.BeginInvoke(() =>
            {
                foreach (var alerta in _hub.Todos)
                    if (alerta.AppKey == "vitral.licenca") { _hub.Dismiss(alerta); break; }
                if (_card.IsOpen && _refazerCard == new Func<UIElement>(CardLicenca)) RefazerCard();
            });
            if (Licenca.Ativa) return;
            int dias = Licenca.DiasRestantes;
            if (dias > 2) return;
            // Example: 2 days gives "Faltam 2 dias de teste", 1 gives the last-day title, and 0
            // the ended title.
            var titulo = dias switch
            {
                1 => "Último dia de teste",
                0 => "O teste acabou",
                _ => $"Faltam {dias} dias de teste"
            };
            _hub.PushSynthetic("vitral.licenca", "Vitral", titulo,
                dias == 0 ? "As pills de notificação pausaram. Ative por US$ 2,99, uma vez só." : "Licença vitalícia por US$ 2,99, pagamento único.",
                Icons.ForPath(Environment.ProcessPath),
                [new AlertAction { Label = "Ativar", Glyph = "\uE8D7", Primary = true, Dismisses = false, Run = () => AbrirCard(_botIniciar, CardLicenca, fixar: true) }],
                false, 0, true, null);
        }

        // com o teste encerrado só os avisos do próprio Vitral viram pill
        private bool AlertaPermitido(Alerta a) => a.AppKey.StartsWith("vitral.") || !Licenca.TesteAcabou;

        /// <summary>
        /// An active license shows only the header and a thank-you. Otherwise the card shows the
        /// price, a buy button, a divider, a key/email tab switch, an input with a confirm button,
        /// and a status line. _avisoLicenca and _abaLicenca live in fields, so redraws keep the tab
        /// and the message.
        /// </summary>
        private UIElement CardLicenca()
        {
            var card = new StackPanel { Width = 360, Margin = new Thickness(16) };
            bool ativa = Licenca.Ativa;
            int dias = Licenca.DiasRestantes;
            var estado = ativa ? "Licença vitalícia ativa"
                : dias <= 0 ? "Teste encerrado"
                : $"Teste grátis: {dias} {(dias == 1 ? "dia" : "dias")} restante{(dias == 1 ? "" : "s")}";
            card.Children.Add(Cabecalho(Icons.ForPath(Environment.ProcessPath), Azul, "Vitral", estado, null, null));
            if (ativa)
            {
                var obrigado = Ui.Label("Obrigado por apoiar o Vitral. Todas as atualizações estão incluídas, para sempre.", 13, FontWeights.Normal, Ui.Secondary);
                obrigado.TextWrapping = TextWrapping.Wrap;
                obrigado.Margin = new Thickness(2, 0, 2, 4);
                card.Children.Add(obrigado);
                return card;
            }

            var preco = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(2, 0, 0, 2) };
            preco.Children.Add(Ui.Label("US$ 2,99", 24, FontWeights.Bold));
            var unico = Ui.Label("pagamento único", 13, FontWeights.Normal, Ui.Tertiary);
            unico.Margin = new Thickness(10, 6, 0, 0);
            preco.Children.Add(unico);
            card.Children.Add(preco);
            var detalhe = Ui.Label("Sem assinatura. Atualizações e todos os modos incluídos.", 13, FontWeights.Normal, Ui.Secondary);
            detalhe.Margin = new Thickness(2, 0, 0, 14);
            card.Children.Add(detalhe);

            var aviso = Ui.Label(_avisoLicenca ?? "", 12.5, FontWeights.Medium, Ui.Secondary);
            aviso.TextWrapping = TextWrapping.Wrap;
            aviso.Margin = new Thickness(2, 10, 2, 0);
            aviso.Visibility = string.IsNullOrEmpty(_avisoLicenca) ? Visibility.Collapsed : Visibility.Visible;

            void Avisar(string? t, bool erro)
            {
                _avisoLicenca = t;
                aviso.Text = t ?? "";
                aviso.Foreground = erro ? new SolidColorBrush(Color.FromRgb(255, 140, 130)) : Ui.Secondary;
                aviso.Visibility = string.IsNullOrEmpty(t) ? Visibility.Collapsed : Visibility.Visible;
            }

            // A non-null _compra means a purchase is in progress. It relabels the button, and
            // further clicks are ignored.
            bool comprando = _compra != null;
            card.Children.Add(Botao(comprando ? "Aguardando o pagamento…" : "Comprar licença", "\uE8C7", Azul, async () =>
            {
                if (_compra != null) return;
                _compra = new System.Threading.CancellationTokenSource();
                Avisar("Abrindo o pagamento seguro da Stripe…", false);
                RefazerCard();
                // Progress messages appear as they arrive. When the purchase finishes, the result
                // is stored (null clears the message) and the card is redrawn.
                var resultado = await Licenca.Comprar(t => Avisar(t, false), _compra.Token);
                _compra = null;
                _avisoLicenca = resultado;
                RefazerCard();
            }));
            card.Children.Add(new Border { Height = 1, Background = Ui.Hairline, Margin = new Thickness(0, 16, 0, 14) });

            int aba = _abaLicenca == "chave" ? 0 : 1;
            var campo = Campo(_abaLicenca == "chave" ? "VTRL-XXXXX-XXXXX-XXXXX" : "E-mail usado no pagamento");
            card.Children.Add(Segmentado(["Tenho uma chave", "Restaurar compra"], aba, i =>
            {
                _abaLicenca = i == 0 ? "chave" : "email";
                _avisoLicenca = null;
                RefazerCard();
            }));

            // Empty input shows an error without calling Licenca. A null error means success, and
            // the card is redrawn from the current license state.
            async void Confirmar()
            {
                var texto = campo.Box.Text.Trim();
                if (texto.Length == 0)
                {
                    Avisar(_abaLicenca == "chave" ? "Digite a chave." : "Digite o e-mail.", true);
                    return;
                }
                Avisar(_abaLicenca == "chave" ? "Conferindo a chave…" : "Procurando a compra…", false);
                var erro = _abaLicenca == "chave" ? await Licenca.Resgatar(texto) : await Licenca.Restaurar(texto);
                if (erro != null) Avisar(erro, true);
                else
                {
                    _avisoLicenca = null;
                    RefazerCard();
                }
            }

            var linha = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            linha.Children.Add(campo.Host);
            // Pressing Enter in the field confirms, just like the button.
            campo.Box.KeyDown += (_, e) => { if (e.Key == Key.Enter) Confirmar(); };
            var confirmar = Ui.Pressable(Ui.Label(_abaLicenca == "chave" ? "Ativar" : "Restaurar", 13, FontWeights.SemiBold),
                double.NaN, 36, 18, Confirmar, Ui.Hairline, null);
            confirmar.Padding = new Thickness(16, 0, 16, 0);
            confirmar.Margin = new Thickness(8, 0, 0, 0);
            Grid.SetColumn(confirmar, 1);
            linha.Children.Add(confirmar);
            card.Children.Add(linha);
            card.Children.Add(aviso);
            return card;
        }

        /// <summary>
        /// Rounded text input with a placeholder that hides once there is text. The placeholder
        /// ignores hit tests, so clicks reach the box. Keyboard focus tints the border blue.
        /// </summary>
        private (Border Host, TextBox Box) Campo(string dica)
        {
            var box = new TextBox
            {
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Foreground = Ui.Primary,
                CaretBrush = Ui.Primary,
                SelectionBrush = new SolidColorBrush(Azul),
                FontFamily = Ui.Text,
                FontSize = 13.5,
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Thickness(0)
            };
            var placeholder = Ui.Label(dica, 13.5, FontWeights.Normal, Ui.Tertiary);
            placeholder.IsHitTestVisible = false;
            box.TextChanged += (_, _) => placeholder.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            var dentro = new Grid { Margin = new Thickness(14, 0, 14, 0) };
            dentro.Children.Add(placeholder);
            dentro.Children.Add(box);
            var host = new Border
            {
                Height = 36,
                CornerRadius = new CornerRadius(18),
                Background = new SolidColorBrush(Color.FromArgb(28, 255, 255, 255)),
                BorderBrush = Ui.Hairline,
                BorderThickness = new Thickness(1),
                Child = dentro,
                Cursor = Cursors.IBeam
            };
            // o card não ativa a janela: o teclado só vem quando o campo é clicado
            host.PreviewMouseLeftButtonDown += (_, _) => { _card.PermitirTeclado(); box.Focus(); };
            box.GotKeyboardFocus += (_, _) => host.BorderBrush = new SolidColorBrush(Azul);
            box.LostKeyboardFocus += (_, _) => host.BorderBrush = Ui.Hairline;
            return (host, box);
        }

        // ================================================================
        // Pills de notificação
        // ================================================================

        private double PillMinW => PillH;

        /// <summary>
        /// Foco, jogo or a full-screen app. While silent, new alerts do not animate or peek, the
        /// music pill does not expand, and a hidden bar does not come back for alerts.
        /// </summary>
        private bool Silencioso => Modo == "foco" || Modo == "jogo" || _emCheia;

        /// <summary>
        /// Groups alerts by AppKey into one pill, skipping groups that are leaving, so an alert
        /// that arrives during an exit starts a new pill. After adding, it updates the text and
        /// count and re-sorts. When not silent and motion is not reduced, it pulses the halo, bumps
        /// an existing pill, and peeks if the alert asks for it. Cards open on this pill or on "+N"
        /// are redrawn.
        /// </summary>
        private void PillAdd(Alerta a)
        {
            var g = _grupos.FirstOrDefault(x => x.Key == a.AppKey && !x.Saindo);
            bool nova = g == null;
            if (nova)
            {
                g = CriarPill(a);
                _grupos.Add(g);
                _pills.Children.Add(g.Vidro);
            }
            g.Itens.Add(a);
            AtualizarPill(g);
            ReorganizarPills();
            if (!Silencioso && !Motion.Reduced)
            {
                g.HaloSpring.Snap(0);
                g.HaloSpring.To(1, 0.9, 1);
                if (!nova)
                {
                    // The negative velocity makes an existing pill dip and spring back to signal a
                    // new arrival.
                    g.Surgir.Velocity = -1.6;
                    g.Surgir.To(1, 0.32, 0.7);
                }
                if (a.Peek) Espiar(g);
            }
            // Each alert gets its own auto-close timer. If the card is open on this pill when the
            // timer fires, AutoFecharMs is set to zero and the alert stays until it is dismissed.
            if (a.AutoFecharMs > 0)
            {
                var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(a.AutoFecharMs) };
                t.Tick += (_, _) =>
                {
                    t.Stop();
                    // com o card aberto nela o alerta fica até ser dispensado
                    if (_card.IsOpen && _gatilho == g.Vidro) { a.AutoFecharMs = 0; return; }
                    _hub.Dismiss(a);
                };
                t.Start();
            }
            if (_card.IsOpen && _gatilho == g.Vidro) RefazerCard();
            if (_card.IsOpen && _gatilho == _mais) RefazerCard();
        }

        /// <summary>
        /// Finds the group holding the alert. If the group is now empty, its card closes and the
        /// pill exits; otherwise its text and count refresh. A "+N" card is redrawn while any group
        /// remains, and closed when none does.
        /// </summary>
        private void PillRemove(Alerta a)
        {
            var g = _grupos.FirstOrDefault(x => x.Itens.Contains(a));
            if (g == null) return;
            g.Itens.Remove(a);
            if (g.Itens.Count == 0)
            {
                if (_card.IsOpen && _gatilho == g.Vidro) FecharCard();
                SairPill(g);
            }
            else
            {
                AtualizarPill(g);
                if (_card.IsOpen && _gatilho == g.Vidro) RefazerCard();
            }
            ReorganizarPills();
            if (_card.IsOpen && _gatilho == _mais)
            {
                if (_grupos.Any(x => !x.Saindo)) RefazerCard();
                else FecharCard();
            }
        }

        /// <summary>
        /// The color comes from the alert, then its icon, then a color derived from the app name;
        /// "vitral.tanque" alerts are forced to the same constant the Tanque button uses. The mark
        /// is lado = PillH - 14 wide (26 with PillH 40) and holds the halo, a tinted disc, the app
        /// mark at lado × 0.62, and a count bubble. The pill enters at scale 0.6, transparent and
        /// PillMinW wide.
        /// </summary>
        private PillGroup CriarPill(Alerta a)
        {
            var cor = a.Cor ?? a.Icone?.Color ?? Icons.CorDoNome(a.AppName);
            if (a.AppKey == "vitral.tanque") cor = Claude;
            var g = new PillGroup { Key = a.AppKey, AppName = a.AppName, Cor = cor, Icone = a.Icone };

            double lado = PillH - 14;
            var marca = new Grid { Width = lado, Height = lado, Margin = new Thickness(7, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            g.HaloEscala = new ScaleTransform(1, 1);
            g.Halo = new System.Windows.Shapes.Ellipse
            {
                Stroke = new SolidColorBrush(cor),
                StrokeThickness = 2,
                Opacity = 0,
                RenderTransform = g.HaloEscala,
                RenderTransformOrigin = new Point(0.5, 0.5),
                IsHitTestVisible = false
            };
            marca.Children.Add(g.Halo);
            marca.Children.Add(new System.Windows.Shapes.Ellipse { Fill = new SolidColorBrush(Color.FromArgb(76, cor.R, cor.G, cor.B)) });
            marca.Children.Add(Ui.AppMark(a.Icone, a.AppName, lado * 0.62));
            g.Contador = Ui.Label("", 9, FontWeights.Bold, Brushes.Black);
            g.Contador.HorizontalAlignment = HorizontalAlignment.Center;
            g.Bolha = new Border
            {
                MinWidth = 14,
                Height = 14,
                CornerRadius = new CornerRadius(7),
                Background = new SolidColorBrush(Ui.Mix(cor, Colors.White, 0.2)),
                Padding = new Thickness(3, 0, 3, 0),
                Child = g.Contador,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, -4, -5, 0),
                Visibility = Visibility.Collapsed
            };
            marca.Children.Add(g.Bolha);

            var nome = Ui.Label(a.AppName, 12.5, FontWeights.SemiBold, new SolidColorBrush(Ui.Mix(cor, Colors.White, 0.25)));
            g.Assunto = Ui.Label("", 12.5, FontWeights.Normal, Ui.Primary);
            g.Assunto.MaxWidth = 200;
            g.Assunto.Margin = new Thickness(7, 0, 0, 0);
            var texto = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(10, 0, 15, 1), VerticalAlignment = VerticalAlignment.Center, Opacity = 0 };
            texto.Children.Add(nome);
            texto.Children.Add(g.Assunto);
            g.Texto = texto;
            var fila = new StackPanel { Orientation = Orientation.Horizontal, Height = PillH };
            fila.Children.Add(marca);
            fila.Children.Add(texto);
            var corte = new Canvas { ClipToBounds = true, Height = PillH };
            corte.Children.Add(fila);

            g.Vidro = Ui.WithContent(Ui.BarGlass(PillH / 2, 0.7), corte);
            g.Vidro.Height = PillH;
            g.Vidro.Width = PillMinW;
            g.Vidro.Margin = new Thickness(0, 0, 8, 0);
            g.Vidro.Cursor = Cursors.Hand;
            g.Escala = new ScaleTransform(0.6, 0.6);
            g.Vidro.RenderTransform = g.Escala;
            g.Vidro.RenderTransformOrigin = new Point(0.5, 0.5);
            g.Vidro.Opacity = 0;
            Vidro(g.Vidro, () => PillH / 2);

            // Same width rule as the music pill, except that a leaving pill keeps its text at zero
            // opacity while it shrinks.
            g.Largura = new Spring(PillMinW, v =>
            {
                g.Vidro.Width = Math.Max(0, v);
                var aberto = g.Natural > PillMinW ? (v - PillMinW) / (g.Natural - PillMinW) : 0;
                aberto = Math.Max(0, Math.Min(1, aberto));
                g.Texto.Opacity = g.Saindo ? 0 : Math.Pow(aberto, 1.6);
                g.Vidro.Margin = new Thickness(0, 0, 8 * Math.Max(0, Math.Min(1, v / PillMinW)), 0);
                Motion.Kick(2);
            });
            g.Surgir = new Spring(0, v =>
            {
                var s = 0.6 + 0.4 * v;
                g.Escala.ScaleX = s;
                g.Escala.ScaleY = s;
                g.Vidro.Opacity = Math.Max(0, Math.Min(1, v));
            });
            g.Surgir.To(1, 0.36);
            // Halo pulse: the scale grows from 1 to 1.8 while the opacity follows (1 - v) × 0.9,
            // and the halo is hidden at both ends so a resting halo is invisible. Example: v = 0.5
            // gives scale 1.4 and opacity 0.45.
            g.HaloSpring = new Spring(0, v =>
            {
                var s = 1 + v * 0.8;
                g.HaloEscala.ScaleX = s;
                g.HaloEscala.ScaleY = s;
                g.Halo.Opacity = v <= 0.001 || v >= 0.999 ? 0 : (1 - v) * 0.9;
            });
            LigarCard(g.Vidro, () => CardDoGrupo(g), 0, false);
            return g;
        }

        // estica a pill um instante mostrando o assunto
        private void Espiar(PillGroup g)
        {
            // Skipped when the pill is already open or has been collapsed into "+N". The pill
            // stays expanded for 3.8 s, then shrinks unless it was opened or started leaving
            // meanwhile. Espiando lets AtualizarPill keep the expanded width current.
            if (g.Aberta || g.Vidro.Visibility != Visibility.Visible) return;
            g.Espiando = true;
            g.Largura.To(g.Natural, 0.46, Motion.Reduced ? 1 : 0.84);
            var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(3800) };
            t.Tick += (_, _) =>
            {
                t.Stop();
                g.Espiando = false;
                if (!g.Aberta && !g.Saindo) g.Largura.To(PillMinW, 0.42, 1);
            };
            t.Start();
        }

        /// <summary>
        /// Shows the newest alert's title on one line, a count capped at "9+", and the bubble only
        /// with two or more alerts. Natural is ceil(7 + lado + text width), and an open or peeking
        /// pill animates to the new width.
        /// </summary>
        private void AtualizarPill(PillGroup g)
        {
            var ultimo = g.Ultimo;
            if (ultimo == null) return;
            g.Assunto.Text = Linha(ultimo.Titulo);
            int n = g.Itens.Count;
            g.Contador.Text = n > 9 ? "9+" : n.ToString();
            g.Bolha.Visibility = n > 1 ? Visibility.Visible : Visibility.Collapsed;
            // The bubble text is black on light backgrounds and white on dark ones.
            g.Contador.Foreground = Ui.IsLight(((SolidColorBrush)g.Bolha.Background).Color) ? Brushes.Black : Brushes.White;
            g.Texto.Measure(new Size(double.PositiveInfinity, PillH));
            g.Natural = Math.Ceiling(7 + (PillH - 14) + g.Texto.DesiredSize.Width);
            if (g.Aberta || g.Espiando) g.Largura.To(g.Natural, 0.44, 1);
        }

        /// <summary>
        /// Newlines become spaces so a title stays on one line.
        /// </summary>
        private static string Linha(string? s) => (s ?? "").Replace('\n', ' ').Replace('\r', ' ').Trim();

        /// <summary>
        /// The group stays in _grupos, flagged Saindo, until the width spring settles. Only then is
        /// it removed from the panel, the glass registrations and the list.
        /// </summary>
        private void SairPill(PillGroup g)
        {
            g.Saindo = true;
            g.Texto.Opacity = 0;
            g.Surgir.To(0, 0.24);
            g.Largura.Settled = () =>
            {
                if (!g.Saindo) return;
                _pills.Children.Remove(g.Vidro);
                _glass.Remove(g.Vidro);
                _grupos.Remove(g);
            };
            g.Largura.To(0, 0.3, 1);
        }

        /// <summary>
        /// Returns null for triggers that are not pills, such as dock items, the music pill and
        /// "+N".
        /// </summary>
        private PillGroup? PillDe(FrameworkElement gatilho) => _grupos.FirstOrDefault(g => g.Vidro == gatilho);

        // a pill aberta estica até o tamanho natural; o card ancora nessa largura final
        private Rect? AoAbrirGatilho(FrameworkElement gatilho)
        {
            // Only pills react here. The pill is marked open and grows to its natural width, and
            // the anchor is computed at that final width, so the card lines up with the fully
            // opened pill rather than the narrow one.
            var g = PillDe(gatilho);
            if (g == null) return null;
            g.Aberta = true;
            g.Largura.To(g.Natural, 0.44, Motion.Reduced ? 1 : 0.86);
            return AncoraDe(gatilho);
        }

        private void AoFecharGatilho(FrameworkElement gatilho)
        {
            var g = PillDe(gatilho);
            // A pill that is leaving keeps shrinking toward zero.
            if (g == null || g.Saindo) return;
            g.Aberta = false;
            g.Largura.To(PillMinW, 0.34, 1);
        }

        /// <summary>
        /// Pills grow leftward from their right edge, so an open pill's anchor keeps the right edge
        /// and uses the natural width. Example: a pill at x 1000, 40 wide, with natural 180,
        /// anchors at x 860 and 180 wide.
        /// </summary>
        private Rect? AncoraDe(FrameworkElement gatilho)
        {
            var g = PillDe(gatilho);
            if (g == null) return null;
            var r = RetanguloNaTela(gatilho);
            var largura = g.Aberta ? g.Natural : r.Width;
            return new Rect(r.Right - largura, r.Top, largura, r.Height);
        }

        // as mais antigas além do limite vão para o botão "+N"; no Foco todas ficam guardadas
        private void ReorganizarPills()
        {
            // Sorts active groups oldest first by their newest alert and collapses the oldest ones
            // beyond the limit into "+N". Example: 7 groups with MaxPills 5 hide the 2 oldest and
            // show "+2". In foco the limit is 0 and the button shows the total alert count; the
            // button hides when the count is 0.
            var ativas = _grupos.Where(g => !g.Saindo).OrderBy(g => g.Ultimo?.Quando ?? DateTimeOffset.MinValue).ToList();
            bool foco = Modo == "foco";
            // Outside foco, at least one pill stays visible even if MaxPills is 0 or negative.
            int cabem = foco ? 0 : Math.Max(1, _cfg.MaxPills);
            var escondidas = ativas.Take(Math.Max(0, ativas.Count - cabem)).ToList();
            foreach (var g in ativas) g.Vidro.Visibility = escondidas.Contains(g) ? Visibility.Collapsed : Visibility.Visible;

            if (_mais == null)
            {
                _maisGlyph = Ui.Glyph("\uE708", 12, Ui.Secondary);
                _maisGlyph.Margin = new Thickness(0, 1, 6, 0);
                _maisTxt = Ui.Label("", 12, FontWeights.SemiBold);
                var conteudo = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
                conteudo.Children.Add(_maisGlyph);
                conteudo.Children.Add(_maisTxt);
                _mais = Ui.WithContent(Ui.BarGlass(PillH / 2, 0.7), conteudo);
                _mais.Height = PillH;
                _mais.MinWidth = PillH;
                _mais.Padding = new Thickness(10, 0, 10, 0);
                _mais.Margin = new Thickness(0, 0, 8, 0);
                _mais.Cursor = Cursors.Hand;
                // Index 0 puts "+N" to the left of the pills.
                _pills.Children.Insert(0, _mais);
                Vidro(_mais, () => PillH / 2);
                LigarCard(_mais, CardEscondidos, 0, false);
            }
            int n = foco ? ativas.Sum(g => g.Itens.Count) : escondidas.Count;
            _maisGlyph.Visibility = foco ? Visibility.Visible : Visibility.Collapsed;
            _maisTxt.Text = foco ? n.ToString() : "+" + n;
            _mais.Visibility = n > 0 ? Visibility.Visible : Visibility.Collapsed;
            Motion.Kick(2);
        }

        /// <summary>
        /// The header shows the app mark, the time of the newest alert, and a control that
        /// dismisses every alert in the group. Below it come the three newest items, newest first,
        /// then a count of the older ones.
        /// </summary>
        private UIElement CardDoGrupo(PillGroup g)
        {
            var card = new StackPanel { Width = 372, Margin = new Thickness(16) };
            card.Children.Add(Cabecalho(g.Icone, g.Cor, g.AppName, g.Ultimo != null ? Ui.Ago(g.Ultimo.Quando) : "", () =>
            {
                foreach (var a in g.Itens.ToList()) _hub.Dismiss(a);
            }, g.Itens.Count > 1 ? "Limpar tudo" : "Dispensar"));
            var itens = g.Itens.OrderByDescending(i => i.Quando).ToList();
            bool primeiro = true;
            foreach (var a in itens.Take(3))
            {
                if (!primeiro) card.Children.Add(Divisor());
                card.Children.Add(ItemDoCard(a, g.Cor));
                primeiro = false;
            }
            if (itens.Count > 3)
            {
                var mais = Ui.Label($"+{itens.Count - 3} notificações mais antigas", 12, FontWeights.Medium, Ui.Tertiary);
                mais.Margin = new Thickness(4, 4, 0, 0);
                card.Children.Add(mais);
            }
            return card;
        }

        /// <summary>
        /// Lists the groups collapsed into "+N", or every group in foco, newest first. In foco a
        /// row opens the group card on "+N" itself, since no pill is visible. Otherwise the row
        /// sets the newest alert's time to now so the group sorts as newest and becomes visible;
        /// UpdateLayout then gives the pill a position before the card is anchored to it.
        /// </summary>
        private UIElement CardEscondidos()
        {
            bool foco = Modo == "foco";
            var card = new StackPanel { Width = 340, Margin = new Thickness(10) };
            var titulo = Ui.Label(foco ? "Guardadas no modo Foco" : "Mais notificações", 13, FontWeights.SemiBold, Ui.Secondary);
            titulo.Margin = new Thickness(10, 4, 0, 8);
            card.Children.Add(titulo);
            foreach (var grupo in _grupos.Where(g => !g.Saindo && (foco || g.Vidro.Visibility != Visibility.Visible))
                         .OrderByDescending(g => g.Ultimo?.Quando).ToList())
            {
                var linha = new Grid { Margin = new Thickness(10, 0, 10, 0) };
                linha.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                linha.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                linha.Children.Add(Ui.AppMark(grupo.Icone, grupo.AppName, 22));
                var textos = new StackPanel { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
                textos.Children.Add(Ui.Label(grupo.AppName, 12.5, FontWeights.SemiBold, new SolidColorBrush(Ui.Mix(grupo.Cor, Colors.White, 0.25))));
                textos.Children.Add(Ui.Label(Linha(grupo.Ultimo?.Titulo), 12.5, FontWeights.Normal, Ui.Secondary));
                Grid.SetColumn(textos, 1);
                linha.Children.Add(textos);
                if (grupo.Itens.Count > 1)
                {
                    var contagem = Ui.Label(grupo.Itens.Count.ToString(), 11.5, FontWeights.SemiBold, Ui.Tertiary);
                    contagem.Margin = new Thickness(8, 0, 0, 0);
                    Grid.SetColumn(contagem, 2);
                    linha.Children.Add(contagem);
                }
                var botao = Ui.Pressable(linha, double.NaN, 52, 16, () =>
                {
                    if (foco)
                    {
                        // no Foco a pill não aparece: o card do grupo abre no próprio botão
                        _refazerCard = () => CardDoGrupo(grupo);
                        _card.Open(CardDoGrupo(grupo), RetanguloNaTela(_mais), _mais, 10);
                        return;
                    }
                    // a mais recente volta para a fila visível e abre ali
                    var ultimo = grupo.Ultimo;
                    if (ultimo != null) ultimo.Quando = DateTimeOffset.Now;
                    ReorganizarPills();
                    UpdateLayout();
                    AbrirCard(grupo.Vidro, () => CardDoGrupo(grupo), fixar: true);
                });
                botao.HorizontalAlignment = HorizontalAlignment.Stretch;
                card.Children.Add(botao);
            }
            return card;
        }

        /// <summary>
        /// Card header: a 32 px tile tinted with the app color, the name and an optional time, and
        /// an optional close button with its own tooltip.
        /// </summary>
        private UIElement Cabecalho(AppIcon? icone, Color cor, string nome, string quando, Action? fechar, string? dicaFechar)
        {
            var grade = new Grid { Margin = new Thickness(2, 0, 0, 12) };
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grade.Children.Add(new Border
            {
                Width = 32,
                Height = 32,
                CornerRadius = new CornerRadius(9),
                Background = new SolidColorBrush(Color.FromArgb(64, cor.R, cor.G, cor.B)),
                Child = Ui.AppMark(icone, nome, 20)
            });
            var textos = new StackPanel { Margin = new Thickness(11, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            textos.Children.Add(Ui.Label(nome, 14, FontWeights.SemiBold));
            if (!string.IsNullOrEmpty(quando)) textos.Children.Add(Ui.Label(quando, 11.5, FontWeights.Normal, Ui.Tertiary));
            Grid.SetColumn(textos, 1);
            grade.Children.Add(textos);
            if (fechar != null)
            {
                var x = Ui.Pressable(Ui.Glyph("\uE711", 11, Ui.Secondary), 30, 30, 15, fechar, Ui.Hairline, null);
                x.VerticalAlignment = VerticalAlignment.Center;
                Rotulo(x, dicaFechar);
                Grid.SetColumn(x, 2);
                grade.Children.Add(x);
            }
            return grade;
        }

        private static UIElement Divisor() => new Border { Height = 1, Background = Ui.Hairline, Margin = new Thickness(0, 12, 0, 12) };

        /// <summary>
        /// The title is capped at 42 px tall and the body at 92 px. Primary actions are filled with
        /// the group color, with text chosen for contrast. A clicked action runs, dismisses the
        /// alert when Dismisses is set, and also closes the card unless its label is exactly
        /// "Dispensar". The negative bottom margin cancels the 8 px bottom margin of the action
        /// buttons.
        /// </summary>
        private UIElement ItemDoCard(Alerta a, Color cor)
        {
            var coluna = new StackPanel();
            var titulo = Ui.Label(a.Titulo, 14.5, FontWeights.SemiBold);
            titulo.TextWrapping = TextWrapping.Wrap;
            titulo.MaxHeight = 42;
            coluna.Children.Add(titulo);
            if (!string.IsNullOrWhiteSpace(a.Corpo))
            {
                var corpo = Ui.Label(a.Corpo, 13, FontWeights.Normal, Ui.Secondary);
                corpo.TextWrapping = TextWrapping.Wrap;
                corpo.MaxHeight = 92;
                corpo.LineHeight = 18;
                corpo.Margin = new Thickness(0, 4, 0, 0);
                coluna.Children.Add(corpo);
            }
            var quando = Ui.Label(Ui.Ago(a.Quando), 11, FontWeights.Normal, Ui.Tertiary);
            quando.Margin = new Thickness(0, 6, 0, 0);
            coluna.Children.Add(quando);

            var acoes = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
            foreach (var acao in a.Acoes)
            {
                var conteudo = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(13, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center };
                Brush tinta = !acao.Primary ? Ui.Primary : Ui.IsLight(cor) ? Brushes.Black : Brushes.White;
                if (!string.IsNullOrEmpty(acao.Glyph))
                {
                    var glifo = Ui.Glyph(acao.Glyph, 12, tinta);
                    glifo.Margin = new Thickness(0, 1, 7, 0);
                    conteudo.Children.Add(glifo);
                }
                conteudo.Children.Add(Ui.Label(acao.Label, 12.5, FontWeights.SemiBold, tinta));
                Brush fundo = acao.Primary ? new SolidColorBrush(cor) : Ui.Hairline;
                Brush hover = acao.Primary ? new SolidColorBrush(Ui.Mix(cor, Colors.White, 0.18)) : Ui.Hover;
                var botao = Ui.Pressable(conteudo, double.NaN, 32, 16, () =>
                {
                    acao.Run?.Invoke();
                    if (acao.Dismisses) _hub.Dismiss(a);
                    if (acao.Dismisses && acao.Label != "Dispensar") FecharCard();
                }, fundo, hover);
                botao.Margin = new Thickness(0, 0, 8, 8);
                acoes.Children.Add(botao);
            }
            coluna.Children.Add(acoes);
            coluna.Margin = new Thickness(2, 0, 2, -8);
            return coluna;
        }

        // ================================================================
        // Modos e presença (auto-ocultar, tela cheia)
        // ================================================================

        private string Modo => (_cfg.Modo ?? "normal").ToLowerInvariant();

        /// <summary>
        /// Game mode auto-hides the bar regardless of the AutoOcultar setting.
        /// </summary>
        private bool AutoOculta => _cfg.AutoOcultar || Modo == "jogo";

        /// <summary>
        /// The slide spring keeps the bar in place at v = 0; at v = 1 it moves it down BarHeight +
        /// 6 and fades it to 0.1 opacity. Example: with BarHeight 64, v = 1 moves it 70 px. The
        /// edge watcher polls every 90 ms at Background priority, and full-screen changes re-run
        /// AplicarPresenca.
        /// </summary>
        private void IniciarPresenca()
        {
            _desliza = new Spring(0, v =>
            {
                _deslize.Y = v * (BarHeight + 6);
                if (_externa != null) _externa.Opacity = Math.Max(0, 1 - v * v * 0.9);
                Motion.Kick(2);
            });
            _presenca = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(90) };
            _presenca.Tick += (_, _) => VigiarBorda();
            _cheia.Changed += cheia => { _emCheia = cheia; AplicarPresenca(false); };
            _cheia.Start();
            AplicarPresenca(true);
        }

        /// <summary>
        /// Does nothing until IniciarPresenca has built the spring. It applies the mode first. Full
        /// screen closes the card and tooltip, stops polling and hides the window. Otherwise the
        /// window is shown again if it was hidden, the shell reserve follows auto-hide, and
        /// auto-hide either hides the bar at once (inicio) or starts the leave countdown while
        /// polling. Without auto-hide the bar is simply shown.
        /// </summary>
        private void AplicarPresenca(bool inicio)
        {
            if (_desliza == null) return;
            AplicarModo();
            if (_emCheia)
            {
                // app em tela cheia: a barra sai de cena
                FecharCard();
                _rotulo.Dismiss(true);
                _presenca.Stop();
                Hide();
                return;
            }
            if (!IsVisible)
            {
                Show();
                _tracker.Refresh();
            }
            _shell?.SetReserve(!AutoOculta);
            if (AutoOculta)
            {
                if (inicio) Esconder();
                else if (!_escondida) _saiuDesde = DateTime.Now;
                _presenca.Start();
                return;
            }
            _presenca.Stop();
            Mostrar();
        }

        /// <summary>
        /// Pushes the current mode to the watchers. Jogo or full screen slows the tracker and hub
        /// and pauses Tanque, Grafite and the sources. Economia forces reduced motion and slows the
        /// tracker, hub and _evrator. A hidden Tanque or Grafite button also keeps its watcher
        /// paused. Pills re-sort because foco changes the limit.
        /// </summary>
        private void AplicarModo()
        {
            bool jogo = Modo == "jogo" || _emCheia;
            bool economia = Modo == "economia";
            Motion.ForceReduced = economia;
            _tracker.SetSlow(jogo || economia);
            _hub.SetSlow(jogo || economia);
            _tanque.SetPaused(jogo || !_cfg.MostrarTanque);
            _grafite.SetPaused(jogo || !_cfg.MostrarGrafite);
            _evrator.SetSlow(economia);
            PausarFontes(jogo);
            if (_pills != null) ReorganizarPills();
        }

        /// <summary>
        /// Makes the window click-through before sliding it down, so the hidden bar does not block
        /// clicks at the bottom of the screen.
        /// </summary>
        private void Esconder()
        {
            _escondida = true;
            _bordaDesde = DateTime.MaxValue;
            ClickThrough(true);
            _desliza.To(1, 0.3, 1);
        }

        /// <summary>
        /// Restores hit testing and slides the bar up. _saiuDesde is reset so the leave countdown
        /// starts fresh.
        /// </summary>
        private void Mostrar()
        {
            _escondida = false;
            _saiuDesde = DateTime.MaxValue;
            ClickThrough(false);
            _desliza.To(0, 0.42, 1);
        }

        // escondida, a janela deixa os cliques passarem (WS_EX_TRANSPARENT)
        private void ClickThrough(bool sim)
        {
            // Skips when the state is unchanged. Otherwise it adds or removes WS_EX_TRANSPARENT in
            // the window's extended style, and returns without touching the style while no handle
            // exists.
            if (_clicavel == !sim) return;
            _clicavel = !sim;
            var h = new WindowInteropHelper(this).Handle;
            if (h == IntPtr.Zero) return;
            long estilo = Native.GetWindowLongPtr(h, Native.GWL_EXSTYLE).ToInt64();
            estilo = sim ? estilo | Native.WS_EX_TRANSPARENT : estilo & ~Native.WS_EX_TRANSPARENT;
            Native.SetWindowLongPtr(h, Native.GWL_EXSTYLE, new IntPtr(estilo));
        }

        // escondida: encostar na borda de baixo traz a barra; visível: afastar o mouse esconde
        private void VigiarBorda()
        {
            // zoom scales the DIP-based thresholds into the cursor's coordinates. While hidden,
            // the cursor must stay within max(6, 8 × zoom) of the bottom for 40 ms (at least two
            // polls) before the bar returns; at 150% that band is 12 px. While shown, the bar
            // hides after 700 ms with the cursor above (BarHeight + 40) × zoom and no card or
            // tooltip open; with BarHeight 64 at 125%, that is 130 px.
            Native.GetCursorPos(out Native.POINT cursor);
            var zoom = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformToDevice.M11 ?? 1;
            int alturaTela = GetSystemMetrics(1); // SM_CYSCREEN
            if (_escondida)
            {
                if (cursor.Y >= alturaTela - Math.Max(6, 8 * zoom))
                {
                    if (_bordaDesde == DateTime.MaxValue) { _bordaDesde = DateTime.Now; return; }
                    if ((DateTime.Now - _bordaDesde).TotalMilliseconds >= 40) { Mostrar(); return; }
                }
                else _bordaDesde = DateTime.MaxValue;
                return;
            }
            if (cursor.Y >= alturaTela - (BarHeight + 40) * zoom || _card.IsOpen || _rotulo.IsOpen)
            {
                _saiuDesde = DateTime.MaxValue;
                return;
            }
            if (_saiuDesde == DateTime.MaxValue) { _saiuDesde = DateTime.Now; return; }
            if ((DateTime.Now - _saiuDesde).TotalMilliseconds > 700) Esconder();
        }

        // ================================================================
        // Tanque do Claude e Grafite
        // ================================================================

        private AppIcon? IconeTanque() => TanqueWatcher.Aumid == null ? null : Icons.ForAumid(TanqueWatcher.Aumid);

        /// <summary>
        /// Returns null when the watcher has no AUMID.
        /// </summary>
        private AppIcon? IconeGrafite() => GrafiteWatcher.Aumid == null ? null : Icons.ForAumid(GrafiteWatcher.Aumid);

        private void AbrirTanque() => AbrirOuFocar(TanqueWatcher.Aumid, "Tanque do Claude");

        private void AbrirGrafite() => AbrirOuFocar(GrafiteWatcher.Aumid, "Grafite");

        /// <summary>
        /// Finds a tracked group by AUMID, or by an exe name equal to processo. If the group has
        /// windows, its first window is activated; otherwise the app is launched by AUMID, and
        /// nothing happens when there is no AUMID.
        /// </summary>
        private void AbrirOuFocar(string? aumid, string processo)
        {
            var g = _tracker.Groups.FirstOrDefault(x =>
                aumid != null && string.Equals(x.Aumid, aumid, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(System.IO.Path.GetFileNameWithoutExtension(x.ExePath ?? ""), processo, StringComparison.OrdinalIgnoreCase));
            if (g != null && g.Windows.Count > 0)
            {
                Native.Activate(g.Windows[0]);
                return;
            }
            if (aumid != null) Launch.Aumid(aumid);
        }

        /// <summary>
        /// A ring of Item - 6 (34 px with Item 40) around a glyph, which AtualizarTanque swaps for
        /// the real icon once it is found. The pressable gets no action of its own; LigarCard
        /// handles the click and opens the card after a 260 ms hover.
        /// </summary>
        private UIElement MontarTanque()
        {
            var (anel, pintar) = Ui.Ring(Item - 6, 2.6);
            _anelTanque = pintar;
            _iconeTanqueHost = new Grid { Width = 20, Height = 20 };
            _iconeTanqueHost.Children.Add(Ui.Glyph("\uE9D9", 15, new SolidColorBrush(Claude)));
            _pontoTanque = Ponto();
            var celula = new Grid { Width = Item, Height = Item };
            celula.Children.Add(anel);
            celula.Children.Add(_iconeTanqueHost);
            celula.Children.Add(_pontoTanque);
            _anelValor = new Spring(0, v => _anelTanque(v, CorDoNivel(v * 100)));
            _botTanque = Ui.Pressable(celula, Item, Item, ItemRadius, null);
            LigarCard(_botTanque, CardTanque, 260, true);
            return _botTanque;
        }

        // ponto embaixo do botão: o app está aberto
        private static Border Ponto() => new Border
        {
            Width = 5,
            Height = 5,
            CornerRadius = new CornerRadius(2.5),
            Background = Ui.Primary,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, -1),
            Opacity = 0
        };

        /// <summary>
        /// Three bands: 80 and above uses Alerta, 65 up to 80 an amber, and below 65 the constant
        /// the Tanque glyph uses. Example: 72 gives amber.
        /// </summary>
        private static Color CorDoNivel(double pct)
        {
            if (pct >= 80) return Alerta;
            if (pct >= 65) return Color.FromRgb(245, 176, 91);
            return Claude;
        }

        /// <summary>
        /// Returns early when the button is not built or is hidden. The icon is swapped only while
        /// the first child is not yet an Image. The ring animates to Pico / 100, the dot shows
        /// while the app runs, and an open Tanque card is redrawn.
        /// </summary>
        private void AtualizarTanque()
        {
            if (_iconeTanqueHost == null || !_cfg.MostrarTanque) return;
            var s = _tanque.Status;
            var icone = IconeTanque();
            if (icone != null && (_iconeTanqueHost.Children.Count <= 0 || _iconeTanqueHost.Children[0] is not Image))
            {
                _iconeTanqueHost.Children.Clear();
                _iconeTanqueHost.Children.Add(Ui.Icon(icone.Image, 20));
            }
            _anelValor.To(s.Pico / 100, 0.6);
            _pontoTanque.Opacity = s.Rodando ? 0.8 : 0;
            if (_card.IsOpen && _gatilho == _botTanque) RefazerCard();
        }

        /// <summary>
        /// Adds one meter per reading that is present, and a hint when none is. Token counts show
        /// as rounded thousands: 45300 of 200000 reads "45k de 200k".
        /// </summary>
        private UIElement CardTanque()
        {
            var s = _tanque.Status;
            var card = new StackPanel { Width = 340, Margin = new Thickness(16) };
            card.Children.Add(Cabecalho(IconeTanque(), Claude, "Tanque do Claude", s.Rodando ? "aberto" : "fechado", null, null));
            var medidores = new StackPanel();
            if (s.ChatPct.HasValue)
            {
                var origem = (s.ChatOrigem == "copilot" ? "Copilot" : "Claude Code") + (s.ChatPasta != null ? " · " + s.ChatPasta : "");
                medidores.Children.Add(Medidor("Chat atual", origem, s.ChatPct.Value, $"{s.ChatTokens / 1000d:0}k de {s.ChatJanela / 1000d:0}k"));
            }
            if (s.SessaoPct.HasValue)
                medidores.Children.Add(Medidor("Sessão de 5 h", null, s.SessaoPct.Value,
                    s.SessaoRenova.HasValue ? "renova " + TanqueWatcher.Quando(s.SessaoRenova.Value) : "sem uso na sessão"));
            if (s.SemanaPct.HasValue)
                medidores.Children.Add(Medidor("Semana", null, s.SemanaPct.Value,
                    s.SemanaRenova.HasValue ? "renova " + TanqueWatcher.Quando(s.SemanaRenova.Value) : ""));
            if (s.CopilotPct.HasValue)
            {
                // The renewal date is shown in local time as day/month.
                var renova = s.CopilotRenova.HasValue ? " · renova " + s.CopilotRenova.Value.ToLocalTime().ToString("dd/MM") : "";
                medidores.Children.Add(Medidor("Copilot", null, s.CopilotPct.Value, $"{s.CopilotGastos:0} de {s.CopilotTotal:0} créditos" + renova));
            }
            if (medidores.Children.Count == 0)
            {
                var vazio = Ui.Label("Sem leitura do Tanque ainda. Abra o app ou mande uma mensagem no Claude Code.", 13, FontWeights.Normal, Ui.Secondary);
                vazio.TextWrapping = TextWrapping.Wrap;
                vazio.Margin = new Thickness(2, 0, 0, 12);
                medidores.Children.Add(vazio);
            }
            card.Children.Add(medidores);
            card.Children.Add(Botao(s.Rodando ? "Ver o tanque" : "Abrir o Tanque", "\uE8A7", Claude, () => { FecharCard(); AbrirTanque(); }));
            return card;
        }

        /// <summary>
        /// The bar width is clamped between 6 and 308 px, where 308 is the card's 340 width minus
        /// 32 px of margin. Example: 50% gives 154 px, 0% gives 6 px, and 130% gives 308 px. The
        /// bar springs from zero each time the card is built.
        /// </summary>
        private UIElement Medidor(string titulo, string? sub, double pct, string rodape)
        {
            var cor = CorDoNivel(pct);
            var bloco = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
            var topo = new Grid();
            topo.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            topo.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var nomes = new StackPanel { Orientation = Orientation.Horizontal };
            nomes.Children.Add(Ui.Label(titulo, 13, FontWeights.SemiBold));
            if (sub != null)
            {
                var rotuloSub = Ui.Label(sub, 12, FontWeights.Normal, Ui.Tertiary);
                rotuloSub.Margin = new Thickness(8, 0, 0, 0);
                rotuloSub.MaxWidth = 200;
                nomes.Children.Add(rotuloSub);
            }
            topo.Children.Add(nomes);
            var valor = Ui.Label($"{pct:0}%", 13, FontWeights.SemiBold, new SolidColorBrush(cor));
            Typography.SetNumeralAlignment(valor, FontNumeralAlignment.Tabular);
            Grid.SetColumn(valor, 1);
            topo.Children.Add(valor);
            bloco.Children.Add(topo);

            var trilho = new Grid { Height = 6, Margin = new Thickness(0, 7, 0, 0) };
            trilho.Children.Add(new Border { CornerRadius = new CornerRadius(3), Background = Ui.Hairline });
            var barra = new Border { CornerRadius = new CornerRadius(3), Background = new SolidColorBrush(cor), HorizontalAlignment = HorizontalAlignment.Left, Width = 0 };
            trilho.Children.Add(barra);
            bloco.Children.Add(trilho);
            var largura = Math.Max(6, Math.Min(1, pct / 100) * 308);
            var mola = new Spring(0, v => barra.Width = Math.Max(0, v));
            mola.To(largura, 0.5);

            if (!string.IsNullOrEmpty(rodape))
            {
                var rotuloRodape = Ui.Label(rodape, 11.5, FontWeights.Normal, Ui.Tertiary);
                rotuloRodape.Margin = new Thickness(0, 6, 0, 0);
                bloco.Children.Add(rotuloRodape);
            }
            return bloco;
        }

        /// <summary>
        /// Full-width button filled with cor, with text and glyph in black or white for contrast
        /// and a lighter hover color.
        /// </summary>
        private UIElement Botao(string texto, string glyph, Color cor, Action acao)
        {
            var conteudo = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            Brush tinta = Ui.IsLight(cor) ? Brushes.Black : Brushes.White;
            var glifo = Ui.Glyph(glyph, 12, tinta);
            glifo.Margin = new Thickness(0, 1, 8, 0);
            conteudo.Children.Add(glifo);
            conteudo.Children.Add(Ui.Label(texto, 13, FontWeights.SemiBold, tinta));
            var botao = Ui.Pressable(conteudo, double.NaN, 36, 18, acao, new SolidColorBrush(cor), new SolidColorBrush(Ui.Mix(cor, Colors.White, 0.18)));
            botao.HorizontalAlignment = HorizontalAlignment.Stretch;
            botao.Margin = new Thickness(0, 2, 0, 0);
            return botao;
        }

        /// <summary>
        /// Like the Tanque button but without a ring: a glyph that is later swapped for the icon, a
        /// count badge at the top right, and a running dot.
        /// </summary>
        private UIElement MontarGrafite()
        {
            _iconeGrafiteHost = new Grid { Width = 24, Height = 24 };
            _iconeGrafiteHost.Children.Add(Ui.Glyph("\uE70F", 16, new SolidColorBrush(GrafiteCor)));
            _badgeGrafiteTxt = Ui.Label("", 9.5, FontWeights.Bold, Brushes.Black);
            _badgeGrafiteTxt.HorizontalAlignment = HorizontalAlignment.Center;
            _badgeGrafite = new Border
            {
                MinWidth = 15,
                Height = 15,
                CornerRadius = new CornerRadius(7.5),
                Background = new SolidColorBrush(GrafiteCor),
                Padding = new Thickness(3, 0, 3, 0),
                Child = _badgeGrafiteTxt,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 3, 3, 0),
                Visibility = Visibility.Collapsed
            };
            _pontoGrafite = Ponto();
            var celula = new Grid { Width = Item, Height = Item };
            celula.Children.Add(_iconeGrafiteHost);
            celula.Children.Add(_badgeGrafite);
            celula.Children.Add(_pontoGrafite);
            _botGrafite = Ui.Pressable(celula, Item, Item, ItemRadius, null);
            LigarCard(_botGrafite, CardGrafite, 260, true);
            return _botGrafite;
        }

        /// <summary>
        /// The badge shows the open-note count, capped at "99+", and hides at zero.
        /// </summary>
        private void AtualizarGrafite()
        {
            if (_iconeGrafiteHost == null || !_cfg.MostrarGrafite) return;
            var icone = IconeGrafite();
            if (icone != null && (_iconeGrafiteHost.Children.Count <= 0 || _iconeGrafiteHost.Children[0] is not Image))
            {
                _iconeGrafiteHost.Children.Clear();
                _iconeGrafiteHost.Children.Add(Ui.Icon(icone.Image, 24));
            }
            int n = _grafite.Notas.Count;
            _badgeGrafiteTxt.Text = n > 99 ? "99+" : n.ToString();
            _badgeGrafite.Visibility = n > 0 ? Visibility.Visible : Visibility.Collapsed;
            _pontoGrafite.Opacity = _grafite.Rodando ? 0.8 : 0;
            if (_card.IsOpen && _gatilho == _botGrafite) RefazerCard();
        }

        /// <summary>
        /// The header summarizes open and unsaved notes. Up to five notes follow, with the active
        /// one bolder and unsaved ones marked by a dot, then a count of the rest and a button that
        /// focuses or launches the app.
        /// </summary>
        private UIElement CardGrafite()
        {
            var notas = _grafite.Notas;
            var card = new StackPanel { Width = 340, Margin = new Thickness(16) };
            var resumo = notas.Count == 0 ? "nenhuma nota aberta" : notas.Count == 1 ? "1 nota aberta" : $"{notas.Count} notas abertas";
            int sujas = notas.Count(n => n.Suja);
            if (sujas > 0) resumo += $" · {sujas} sem salvar";
            card.Children.Add(Cabecalho(IconeGrafite(), GrafiteCor, "Grafite", resumo, null, null));
            bool primeira = true;
            foreach (var nota in notas.Take(5))
            {
                if (!primeira) card.Children.Add(new Border { Height = 1, Background = Ui.Hairline, Margin = new Thickness(0, 9, 0, 9) });
                primeira = false;
                var linha = new Grid { Margin = new Thickness(2, 0, 2, 0) };
                linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                linha.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var textos = new StackPanel();
                textos.Children.Add(Ui.Label(nota.Titulo, 13, nota.Ativa ? FontWeights.SemiBold : FontWeights.Medium));
                if (!string.IsNullOrEmpty(nota.Previa)) textos.Children.Add(Ui.Label(nota.Previa, 12, FontWeights.Normal, Ui.Tertiary));
                linha.Children.Add(textos);
                if (nota.Suja)
                {
                    var marca = new Border
                    {
                        Width = 7,
                        Height = 7,
                        CornerRadius = new CornerRadius(3.5),
                        Background = new SolidColorBrush(GrafiteCor),
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(10, 0, 2, 0)
                    };
                    Grid.SetColumn(marca, 1);
                    linha.Children.Add(marca);
                }
                card.Children.Add(linha);
            }
            if (notas.Count > 5)
            {
                var mais = Ui.Label($"+{notas.Count - 5} notas", 12, FontWeights.Medium, Ui.Tertiary);
                mais.Margin = new Thickness(4, 2, 0, 8);
                card.Children.Add(mais);
            }
            var abrir = Botao(_grafite.Rodando ? "Mostrar o Grafite" : "Abrir o Grafite", "\uE8A7", GrafiteCor, () => { FecharCard(); AbrirGrafite(); });
            ((FrameworkElement)abrir).Margin = new Thickness(0, 8, 0, 0);
            card.Children.Add(abrir);
            return card;
        }

        // ================================================================
        // Cores e modos
        // ================================================================

        private static readonly Color Verde = Color.FromRgb(52, 199, 89);

        /// <summary>
        /// The order matches the segment labels in CardAjustes; the selected index picks v (the
        /// stored value) and d (the description).
        /// </summary>
        private static readonly (string v, string nome, string d)[] Modos =
        {
            ("normal", "Normal", "Tudo ligado: pills, vigias e vidro."),
            ("foco", "Foco", "Notificações chegam em silêncio e ficam guardadas na lua."),
            ("jogo", "Jogo", "Barra escondida (borda de baixo traz de volta), vigias pausados. Liga sozinho em tela cheia."),
            ("economia", "Economia", "Fundo sólido, sem animações e checagens bem espaçadas.")
        };

        /// <summary>
        /// Fixed accent colors for alert sources, buttons and level bands.
        /// </summary>
        private static readonly Color CorObsidian = Color.FromRgb(168, 139, 250);
        private static readonly Color CorEvrator = Color.FromRgb(116, 57, 231);
        private static readonly Color CorMusica = Color.FromRgb(255, 90, 110);
        private static readonly Color Azul = Color.FromRgb(127, 184, 255);
        private static readonly Color Claude = Color.FromRgb(232, 138, 108);
        private static readonly Color Alerta = Color.FromRgb(255, 107, 94);
        private static readonly Color Ok = Color.FromRgb(111, 216, 154);
        private static readonly Color GrafiteCor = Color.FromRgb(176, 164, 255);

        /// <summary>Uma pill: todos os alertas de um mesmo app.</summary>
        private sealed class PillGroup
        {
            /// <summary>
            /// Key is the AppKey that groups the alerts. Vidro is the pill's border and also its
            /// card trigger, which is what PillDe matches against.
            /// </summary>
            public string Key;
            public string AppName;
            public Color Cor;
            public AppIcon Icone;
            public Border Vidro;
            public FrameworkElement Texto;
            public TextBlock Assunto;
            public TextBlock Contador;
            public Border Bolha;
            public System.Windows.Shapes.Ellipse Halo;
            public ScaleTransform HaloEscala;
            public ScaleTransform Escala;
            public Spring Largura;
            public Spring HaloSpring;
            public Spring Surgir;
            /// <summary>
            /// Width with the text fully shown, recomputed by AtualizarPill.
            /// </summary>
            public double Natural;
            /// <summary>
            /// Saindo means the pill is animating out, Aberta that a card is open on it, and
            /// Espiando that it is temporarily expanded.
            /// </summary>
            public bool Saindo;
            public bool Aberta;
            public bool Espiando;
            /// <summary>
            /// Recomputed on each read by sorting Itens, giving the newest alert by Quando, or null
            /// when the group is empty.
            /// </summary>
            public Alerta? Ultimo => Itens.OrderByDescending(i => i.Quando).FirstOrDefault();
            public readonly List<Alerta> Itens = new();
        }
    }
}
