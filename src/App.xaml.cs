using System;
using System.Linq;
using System.Resources;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Vitral.Services;
using Vitral.Views;

namespace Vitral;

public partial class App : Application
{
    // Mutex que garante uma instância única. Dono = quem fica de pé.
    private Mutex _unica;
    private BarWindow _barra;
    private bool _limpo;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Initial ownership plus the field keep the named mutex held for the whole process, so
        // later launches get primeira false.
        _unica = new Mutex(true, "Vitral.InstanciaUnica", out bool primeira);

        string link = e.Args.FirstOrDefault(a => a.StartsWith("vitral://", StringComparison.OrdinalIgnoreCase));

        string arqLink = System.IO.Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.ApplicationData), "Vitral", "link.txt");

        if (!primeira)
        {
            // Já há o Vitral de pé: repassa a ele o --sair ou o link, e sai.
            if (e.Args.Contains("--sair"))
            {
                try { EventWaitHandle.OpenExisting("Vitral.Sair").Set(); } catch { }
            }
            if (link != null)
            {
                try
                {
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(arqLink));
                    // An event carries no data, so the link goes through the file, written before
                    // Set so the receiver finds it. The file is overwritten, so only the last of
                    // several quick links is kept.
                    System.IO.File.WriteAllText(arqLink, link);
                    EventWaitHandle.OpenExisting("Vitral.Link").Set();
                }
                catch { }
            }
            Shutdown();
            return;
        }

        // Esta é a instância de pé.

        // Um "--sair" quando não há instância: nada para encerrar.
        if (e.Args.Contains("--sair")) { Shutdown(); return; }

        // Escuta o pedido para encerrar vindo de outra instância (--sair).
        var sair = new EventWaitHandle(false, EventResetMode.AutoReset, "Vitral.Sair");
        new Thread(() =>
        {
            sair.WaitOne();
            // This is a background thread, so it never keeps the process alive. Shutdown must run
            // on the UI thread.
            Dispatcher.BeginInvoke(new Action(Shutdown));
        })
        { IsBackground = true }.Start();

        // Escuta links de vitral:// vindos de outra instância.
        var chegouLink = new EventWaitHandle(false, EventResetMode.AutoReset, "Vitral.Link");
        new Thread(() =>
        {
            while (true)
            {
                chegouLink.WaitOne();
                Dispatcher.BeginInvoke(() =>
                {
                    try
                    {
                        string l = System.IO.File.ReadAllText(arqLink);
                        // The file is deleted once read so the same link is never replayed. Before
                        // _barra exists, a link is read and dropped.
                        System.IO.File.Delete(arqLink);
                        _barra?.ReceberLink(l);
                    }
                    catch { }
                });
            }
        })
        { IsBackground = true }.Start();

        // Recupera o que ficou de fora numa saída repentina do Vitral.
        Recovery.RestoreLeftovers();

        // Garantia de saída limpa, mesmo sem chegar no nosso Exit.
        AppDomain.CurrentDomain.UnhandledException += (s, a) => { Log(a.ExceptionObject as Exception); Limpar(); };
        // Marking the exception handled keeps the bar running after a UI-thread error.
        DispatcherUnhandledException += (s, a) => { Log(a.Exception); a.Handled = true; };
        TaskScheduler.UnobservedTaskException += (s, a) => { Log(a.Exception); a.SetObserved(); };
        Exit += (s, a) => Limpar();
        SessionEnding += (s, a) => Limpar();

        Config cfg = Config.Load();

        if (cfg.RenderLeve || Environment.GetEnvironmentVariable("VITRAL_SOFTWARE") == "1")
        {
            // Renderiza em software: usa quase nada de placa gráfica.
            RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
        }

        // Silencia os avisos conforme a configuração; com a opção ligada, libera também os navegadores.
        Banners.Enabled = cfg.SilenceBanners;
        Banners.SilenceAll();
        if (cfg.SilenceBanners) Sites.LiberarNavegadores();

        bool background = e.Args.Contains("--background");
        SplashWindow splash = null;
        DateTime t0 = DateTime.Now;
        if (!background)
        {
            splash = new SplashWindow();   // mostra e segue sozinha
            splash.Show();
        }

        try
        {
            _barra = new BarWindow(cfg);
            _barra.Entrance();
            _barra.Show();
            // A failing Start is logged here, so Memoria.Start and the startup link still run.
            try { _barra.Start(); }
            catch (Exception ex) { Log(ex); }
            Memoria.Start();
            if (link != null) _barra.ReceberLink(link);
        }
        catch (Exception ex) { Log(ex); }
        finally
        {
            // deixa o splash aparecer um tempo mínimo e fecha sozinho
            if (splash != null)
            {
                // For example, if setup took 400 ms the splash stays another 900 ms. Past 1300 ms
                // it is dismissed at once.
                TimeSpan restante = TimeSpan.FromMilliseconds(1300) - (DateTime.Now - t0);
                if (restante > TimeSpan.Zero) await Task.Delay(restante);
                splash.Dismiss();
            }
        }
    }

    private void Limpar()
    {
        // Exit, SessionEnding and UnhandledException can all reach here, and this flag makes the
        // cleanup run only once.
        if (_limpo) return;
        _limpo = true;
        try { _barra?.Shutdown(); } catch { }
        try { Banners.RestoreAll(); } catch { }
        try { Recovery.RestoreEnabled(); } catch { }
    }

    public static void Log(Exception ex)
    {
        if (ex == null) return;
        try
        {
            string dir = System.IO.Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData), "Vitral");
            System.IO.Directory.CreateDirectory(dir);
            System.IO.File.AppendAllText(System.IO.Path.Combine(dir, "erros.log"),
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {ex}\n\n");
        }
        catch { }
    }
}
