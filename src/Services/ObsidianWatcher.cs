using System.IO;
using System.Text.Json;
using System.Windows.Threading;

namespace Vitral.Services;

/// <summary>
/// Olha os cofres do Obsidian (vaults cadastrados em %AppData%\obsidian\obsidian.json)
/// e avisa quando uma nota (.md) é criada ou alterada em QUALQUER pasta dentro do cofre,
/// não só na raiz. Claude, Copilot e os scripts editam por fora, então o app não
/// tem como saber sozinho — observa o disco.
///
/// Em vez de alertar por qualquer mudança, alerta por NOTA NOVA ou por nota editada
/// enquanto há um AUTOR IDENTIFICADO (Claude ou Copilot). Edição do próprio usuário
/// não gera aviso.
/// </summary>
public sealed class ObsidianWatcher : IDisposable
{
    private readonly List<FileSystemWatcher> _vigias = new();
    // hora em que cada nota ficou pronta, para juntar as gravações em sequência de um save
    private readonly Dictionary<string, (bool Nova, DateTime Quando)> _pendentes =
        new(StringComparer.OrdinalIgnoreCase);
    // último aviso de cada nota, para não repetir enquanto a nota é reeditada
    private readonly Dictionary<string, DateTime> _avisadas = new(StringComparer.OrdinalIgnoreCase);
    private readonly DispatcherTimer _junta;
    /// <summary>
    /// Captures the dispatcher of the constructing thread, so the watcher must be created on the UI
    /// thread. Both dictionaries and the timer are only touched there.
    /// </summary>
    private readonly System.Windows.Threading.Dispatcher _ui = Dispatcher.CurrentDispatcher;

    /// <summary>nota a avisar: cofre, caminho, título, prévia, autor detectado (ou null), nova?</summary>
    public event Action<Nota>? Mudou;

    public bool Ativo => _vigias.Count > 0;

    public ObsidianWatcher()
    {
        // Every write restarts this timer, so a burst of saves to the same note produces one
        // dispatch, 900 ms after the last write.
        _junta = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(900) };
        _junta.Tick += (_, _) => Despachar();
    }

    /// <summary>
    /// Returns an empty list when obsidian.json is missing or unparsable. Vaults whose folder no
    /// longer exists are skipped.
    /// </summary>
    public static List<string> Cofres()
    {
        var caminhos = new List<string>();
        try
        {
            var arq = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "obsidian", "obsidian.json");
            if (!File.Exists(arq)) return caminhos;
            using var doc = JsonDocument.Parse(File.ReadAllText(arq));
            if (!doc.RootElement.TryGetProperty("vaults", out var vaults)) return caminhos;
            foreach (var v in vaults.EnumerateObject())
                if (v.Value.TryGetProperty("path", out var p) && Directory.Exists(p.GetString()))
                    caminhos.Add(p.GetString()!);
        }
        catch { }
        return caminhos;
    }

    public void Start()
    {
        foreach (var cofre in Cofres())
        {
            try
            {
                // Each vault gets its own watcher. A vault that fails to open is skipped, so Ativo
                // is false only when every vault failed or none exist.
                var v = new FileSystemWatcher(cofre, "*.md")
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
                    InternalBufferSize = 16 * 1024, // buffer maior que o padrão de 8 KB
                };
                v.Created += (_, e) => Anotar(e.FullPath, nova: true);
                v.Changed += (_, e) => Anotar(e.FullPath, nova: false);
                // A rename reports the new path as a new note.
                v.Renamed += (_, e) => Anotar(e.FullPath, nova: true);
                v.EnableRaisingEvents = true;
                _vigias.Add(v);
            }
            catch { }
        }
    }

    /// <summary>Pausa durante o /ferias: scripts mexem no cofre dezenas de vezes
    /// seguidas e o aviso viraria metralhadora.</summary>
    public void SetPaused(bool p)
    {
        // A disabled watcher drops changes instead of queuing them, so edits made during the pause
        // are never reported.
        foreach (var v in _vigias) v.EnableRaisingEvents = !p;
    }

    private void Anotar(string arq, bool nova)
    {
        // .obsidian é configuração (mexe sozinho); .trash é a lixeira interna
        if (arq.Contains(Path.DirectorySeparatorChar + ".obsidian") ||
            arq.Contains(Path.DirectorySeparatorChar + ".trash")) return;
        // Watcher events arrive on thread-pool threads. Posting to the UI dispatcher keeps
        // _pendentes and the timer single-threaded.
        _ui.BeginInvoke(() =>
        {
            // Once a path is marked new, it stays new until dispatched, even if later Changed
            // events arrive for it.
            _pendentes[arq] = (nova || (_pendentes.TryGetValue(arq, out var p) && p.Nova), DateTime.Now);
            _junta.Stop();
            _junta.Start();
        });
    }

    private void Despachar()
    {
        _junta.Stop();
        // The author is read once per batch and applies to every note in it.
        var autorAgora = AutorAtual();
        // só roda depois que as gravações param por 900ms
        foreach (var kv in _pendentes.ToList())
        {
            // Every pending entry is cleared here, whether reported or not. Edits made with no
            // active author are dropped for good.
            _pendentes.Remove(kv.Key);
            if (kv.Value.Nova || autorAgora is not null)
            {
                // trava de repetição: uma nota de autor continua sendo reescrita por várias
                // sessões ao longo do dia, e cada uma viraria badge novo
                if (_avisadas.TryGetValue(kv.Key, out var foiHa) &&
                    (DateTime.Now - foiHa).TotalSeconds < 90) continue;
                // Paths deleted or renamed away during the quiet period are skipped.
                if (!File.Exists(kv.Key)) continue;
                // The timestamp is stored before the read, so a note whose read fails is also held
                // back for 90 seconds.
                _avisadas[kv.Key] = DateTime.Now;
                if (Ler(kv.Key, kv.Value.Nova, autorAgora) is { } nota) Mudou?.Invoke(nota);
            }
        }
    }

    private Nota? Ler(string arq, bool nova, string? autor)
    {
        try
        {
            // Folder prefix match against the vault list, so C:\Notas doesn't claim C:\Notas2. A note
            // outside every vault falls back to its own folder, which makes Relativo just the file name.
            var cofre = Cofres().FirstOrDefault(c => arq.StartsWith(Path.TrimEndingDirectorySeparator(c) + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase))
                ?? Path.GetDirectoryName(arq)!;
            // lê o começo sem travar com FileShare amplo (Obsidian escreve constantemente)
            string inicio;
            using (var fs = new FileStream(arq, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var sr = new StreamReader(fs))
            {
                // Only the first 2000 characters are read, and the preview comes from that slice
                // alone.
                var buf = new char[2000];
                var n = sr.Read(buf, 0, buf.Length);
                inicio = new string(buf, 0, n);
            }
            // pula o frontmatter (--- ... ---) e linhas vazias
            if (inicio.StartsWith("---"))
            {
                var fim = inicio.IndexOf("\n---", 3);
                // The +4 skips the "\n---" itself. For "---\ntags: x\n---\nBody", fim is 11 and
                // the text resumes at "\nBody".
                if (fim > 0) inicio = inicio[(fim + 4)..];
            }
            // Heading, list and quote markers are stripped and blank lines dropped. At most three
            // lines are kept, joined with " · ".
            var linhas = inicio.Split('\n')
                .Select(l => l.Trim().TrimStart('#', ' ', '-', '*', '>'))
                .Where(l => l.Length > 0).Take(3).ToList();
            return new Nota
            {
                Cofre = Path.GetFileName(cofre.TrimEnd('\\', '/')),
                Caminho = arq,
                Relativo = Path.GetRelativePath(cofre, arq),
                Titulo = Path.GetFileNameWithoutExtension(arq),
                Previa = string.Join(" · ", linhas),
                Autor = autor,
                Nova = nova,
            };
        }
        catch { return null; }
    }

    /// <summary>Quem EDITA a nota agora (Claude ou Copilot) ou null se foi o usuário.
    /// Só vale se a última marca do alert-context foi escrita há pouco, senão a sessão de
    /// ontem ainda "mandaria" em toda nota nova que aparecer.</summary>
    private static string? AutorAtual()
    {
        try
        {
            var arq = Path.Combine(Path.GetTempPath(), "claude-context-alert", "atual.json");
            // The file's write time decides, not its content: a marker older than 3 minutes means
            // no session is active.
            if (!File.Exists(arq) || DateTime.Now - File.GetLastWriteTime(arq) > TimeSpan.FromMinutes(3))
                return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(arq));
            // Any origem other than "copilot", including a missing one, is reported as Claude.
            return doc.RootElement.TryGetProperty("origem", out var o) && o.GetString() == "copilot"
                ? "Copilot" : "Claude";
        }
        catch { return null; }
    }

    public void Dispose()
    {
        foreach (var v in _vigias) v.Dispose();
        _vigias.Clear();
    }

    public sealed class Nota
    {
        public string Cofre = "", Caminho = "", Relativo = "", Titulo = "", Previa = "";
        public string? Autor;
        public bool Nova;
    }
}
