/*
 * Polls a notes app's session.json and turns its tabs into GrafiteNota entries, each with a title,
 * a short preview, a dirty flag and an active flag. A background timer calls Refresh every four
 * seconds. Refresh rebuilds Notas and raises Changed only when the file's write time or the
 * running state has changed, but Start and any forced call always rebuild. SetPaused stops the
 * timer, and unpausing goes back through Start.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows.Threading;

namespace Vitral.Services;

public sealed class GrafiteNota
{
    public string Titulo;
    public string Previa;
    public bool Suja;
    public bool Ativa;
}

/// <summary>Abas do bloco de notas: lê o session.json que o próprio app mantém atualizado.</summary>
public sealed class GrafiteWatcher
{
    public static string? Aumid => AppLookup.Find("Grafite");
    public bool Rodando { get; private set; }
    public List<GrafiteNota> Notas { get; private set; } = new();
    public event Action? Changed;

    private readonly DispatcherTimer _timer;
    private DateTime _mtime;
    private bool _pausado;
    private int _ciclo;

    public GrafiteWatcher()
    {
        _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(4) };
        _timer.Tick += (_, _) => Refresh(forcar: false);
    }

    public void Start()
    {
        if (_pausado) return;
        Refresh(forcar: true);
        _timer.Start();
    }

    public void SetPaused(bool p) { _pausado = p; if (p) _timer.Stop(); else if (!_timer.IsEnabled) Start(); }

    /// <summary>
    /// Returns whichever existing candidate was written most recently, or null if none exists. The
    /// candidates are the roaming AppData file and, when an AUMID is found, the packaged copy under
    /// LocalCache, whose package folder is the AUMID text before '!'.
    /// </summary>
    private static string? Sessao()
    {
        var cand = new List<string>
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                         "Grafite", "session.json"),
        };
        var aumid = Aumid;
        if (aumid != null)
        {
            var pkg = aumid.Split('!')[0];
            cand.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                  "Packages", pkg, "LocalCache", "Roaming", "Grafite", "session.json"));
        }
        return cand.Where(File.Exists).OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
    }

    public void Refresh(bool forcar)
    {
        bool rodando;
        // Forced calls short-circuit before the counter, so only unforced ticks advance it. Ticks
        // 0, 6, 12 and so on query processes, about every 24 seconds at the 4-second interval; the
        // other ticks reuse Rodando.
        if (!forcar && (_ciclo++ % 6) != 0) rodando = Rodando;
        else rodando = Process.GetProcessesByName("Grafite").Length > 0;

        var arq = Sessao();
        var m = arq == null ? DateTime.MinValue : File.GetLastWriteTimeUtc(arq);
        if (!forcar && m == _mtime && rodando == Rodando) { return; }
        _mtime = m;
        Rodando = rodando;

        var lista = new List<GrafiteNota>();
        if (arq != null)
        {
            try
            {
                // O app tem o arquivo aberto na hora de gravar: precisa dividir a leitura
                using var fs = new FileStream(arq, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var j = JsonDocument.Parse(fs);
                var ativo = j.RootElement.TryGetProperty("Active", out var av) && av.ValueKind == JsonValueKind.Number
                    ? av.GetInt32() : -1;
                int i = 0;
                foreach (var aba in j.RootElement.GetProperty("Tabs").EnumerateArray())
                {
                    var caminho = aba.TryGetProperty("Path", out var p) && p.ValueKind == JsonValueKind.String
                        ? p.GetString() : null;
                    var texto = aba.TryGetProperty("Content", out var c) && c.ValueKind == JsonValueKind.String
                        ? c.GetString()! : "";
                    // Each line is trimmed and stripped of leading '#', '-', '*' and spaces, and
                    // blank results are dropped. Without a Path, the first line is the title and
                    // the next two form the preview; with a Path, the file name is the title and
                    // the first two lines are the preview.
                    var linhas = texto.Split('\n')
                        .Select(x => x.Trim().TrimStart('#', ' ', '-', '*')).Where(x => x.Length > 0).ToList();
                    var titulo = string.IsNullOrEmpty(caminho)
                        ? (linhas.FirstOrDefault() ?? "Nota vazia")
                        : Path.GetFileName(caminho);
                    var rest = linhas.Skip(string.IsNullOrEmpty(caminho) ? 1 : 0).Take(2);
                    // A missing or non-numeric Active gives -1, so no tab is marked active.
                    lista.Add(new GrafiteNota
                    {
                        Titulo = Cortar(titulo, 42), Previa = Cortar(string.Join(" · ", rest), 64),
                        Suja = aba.TryGetProperty("Dirty", out var d) && d.ValueKind == JsonValueKind.True,
                        Ativa = i == ativo,
                    });
                    i++;
                }
            }
            catch { }
        }
        // A parse failure partway through keeps the tabs read before it; with no file, the list is
        // empty.
        Notas = lista;
        Changed?.Invoke();
    }

    /// <summary>
    /// Keeps at most n characters: with n = 42, a 50-character title becomes its first 41
    /// characters, trailing spaces trimmed, plus '…'.
    /// </summary>
    private static string Cortar(string s, int n) => s.Length > n ? s[..(n - 1)].TrimEnd() + "…" : s;
}
