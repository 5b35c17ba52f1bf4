/*
 * Builds a fresh TanqueStatus every six seconds from usage figures and the open chat's context
 * size. Refresh reads three JSON files from one temp folder, each in its own try, so a missing or
 * malformed file only leaves its fields at their defaults. The third file points to a transcript,
 * and Contexto scans its tail for the latest prompt size. After Status is replaced, Avisar raises
 * Alert for thresholds that have just been crossed, and Changed fires on every pass.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Threading;

namespace Vitral.Services;

/// <summary>Lê o uso real (janelas do Claude e da semana) e o contexto do chat aberto.</summary>
public sealed class TanqueWatcher
{
    /// <summary>
    /// Folder under the user's temp path that holds uso.json, uso-copilot.json and atual.json.
    /// </summary>
    private static readonly string Dir = Path.Combine(Path.GetTempPath(), "claude-context-alert");
    public static string? Aumid => AppLookup.Find("Tanque do Claude");

    private readonly DispatcherTimer _timer;
    private bool _pausado;
    private int _ciclo;
    private bool _rodando;
    public TanqueStatus Status { get; private set; } = new();
    public event Action? Changed;
    public event Action<string, string, string>? Alert;
    /// <summary>
    /// Keys of thresholds already announced. A key stays here while its condition holds, which
    /// keeps Alert from repeating.
    /// </summary>
    private readonly HashSet<string> _avisados = new();

    public TanqueWatcher()
    {
        _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(6) };
        _timer.Tick += (_, _) => Refresh();
    }

    public void Start()
    {
        if (_pausado) return;
        Refresh();
        _timer.Start();
    }

    public void SetPaused(bool p) { _pausado = p; if (p) _timer.Stop(); else if (!_timer.IsEnabled) Start(); }

    public void Refresh()
    {
        // A new object on each pass, so values from an earlier read never linger once a file
        // disappears or stops parsing.
        var st = new TanqueStatus();
        try
        {
            using var j = JsonDocument.Parse(File.ReadAllText(Path.Combine(Dir, "uso.json")));
            var d = j.RootElement.GetProperty("dados");
            Ler(d, "sessao", out st.SessaoPct, out st.SessaoRenova);
            Ler(d, "semana", out st.SemanaPct, out st.SemanaRenova);
        }
        catch { /* sem leitura ainda - o tanque fica vazio */ }

        try
        {
            using var j = JsonDocument.Parse(File.ReadAllText(Path.Combine(Dir, "uso-copilot.json")));
            var d = j.RootElement.GetProperty("dados");
            if (d.ValueKind == JsonValueKind.Object)
            {
                st.CopilotPct = Num(d, "pct");
                // Spent and total fall back to 0, while the percentage stays null when absent.
                st.CopilotGastos = Num(d, "gastos") ?? 0;
                st.CopilotTotal = Num(d, "total") ?? 0;
                if (d.TryGetProperty("renova", out var r) && r.ValueKind == JsonValueKind.String &&
                    DateTimeOffset.TryParse(r.GetString(), out var dt)) st.CopilotRenova = dt;
            }
        }
        catch { }

        try
        {
            using var j = JsonDocument.Parse(File.ReadAllText(Path.Combine(Dir, "atual.json")));
            var r = j.RootElement;
            st.ChatOrigem = Str(r, "origem") ?? "claude";
            var cwd = Str(r, "cwd");
            // Only the last folder name of cwd is kept; trailing slashes are trimmed first, so
            // C:\x\proj\ yields proj.
            st.ChatPasta = string.IsNullOrEmpty(cwd) ? null
                : Path.GetFileName(cwd.TrimEnd('\\', '/'));
            // Either property name is accepted. The transcript is scanned only if the file exists,
            // and the "copilot" origin selects the other record format.
            var path = Str(r, "transcript") ?? Str(r, "transcriptPath");
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
                Contexto(path, st.ChatOrigem == "copilot", st);
        }
        catch { }

        // Processes are checked on every fifth pass, about every 30 seconds at the 6-second
        // interval; the other passes reuse the last result.
        if (_ciclo++ % 5 == 0)
            _rodando = Process.GetProcessesByName("Tanque do Claude").Length > 0;
        st.Rodando = _rodando;
        Status = st;
        Avisar(st);
        Changed?.Invoke();
    }

    /// <summary>Um aviso por marco, só na hora em que o trinco vira - não a cada ciclo.</summary>
    private void Avisar(TanqueStatus st)
    {
        // Latch per key: Alert fires only when Add succeeds, on the first pass where cond is true.
        // For example, context at 70% alerts once, stays silent at 72%, re-arms when it drops to
        // 60%, and alerts again at 66%. A null percentage counts as false and also re-arms.
        void Uma(string chave, bool cond, string titulo, string corpo)
        {
            if (!cond) { _avisados.Remove(chave); return; }      // baixou: pode avisar de novo depois
            if (_avisados.Add(chave)) Alert?.Invoke(chave, titulo, corpo);
        }
        Uma("ctx65", st.ChatPct is >= 65,
            $"Contexto em {st.ChatPct:0}%",
            "Hora de fazer o handoff no vault e abrir um chat novo.");
        // The renew time renders as, for example, 14h30; the body is empty when no renew time was
        // read.
        Uma("sessao75", st.SessaoPct is >= 75,
            $"Sessão de 5 h em {st.SessaoPct:0}%",
            st.SessaoRenova is { } r ? $"Renova às {r.ToLocalTime():HH\\hmm}." : "");
        Uma("semana75", st.SemanaPct is >= 75,
            $"Semana em {st.SemanaPct:0}%",
            st.SemanaRenova is { } w ? $"Renova {Quando(w)}." : "");
    }

    /// <summary>
    /// Formats a moment in local time as "hoje às 14h30" or "amanhã às 14h30", or, for any other
    /// day, with the pt-BR abbreviated weekday and day/month.
    /// </summary>
    public static string Quando(DateTimeOffset d)
    {
        var local = d.ToLocalTime();
        if (local.Date == DateTime.Today) return $"hoje às {local:HH\\hmm}";
        if (local.Date == DateTime.Today.AddDays(1)) return $"amanhã às {local:HH\\hmm}";
        return local.ToString("ddd, dd/MM 'às' HH'h'mm",
            new System.Globalization.CultureInfo("pt-BR"));
    }

    /// <summary>
    /// Both outputs start null and stay null unless the named property is a JSON object. Inside it,
    /// pct must be a number and renova a parseable string, each checked independently.
    /// </summary>
    private static void Ler(JsonElement d, string nome,
        out double? pct, out DateTimeOffset? renova)
    {
        pct = null; renova = null;
        if (!d.TryGetProperty(nome, out var o) || o.ValueKind != JsonValueKind.Object) return;
        pct = Num(o, "pct");
        if (o.TryGetProperty("renova", out var r) && r.ValueKind == JsonValueKind.String
            && DateTimeOffset.TryParse(r.GetString(), out var dt)) renova = dt;
    }

    /// <summary>
    /// Null for missing or non-numeric properties, which lets callers chain ?? defaults.
    /// </summary>
    private static double? Num(JsonElement o, string p) =>
        o.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;

    private static string? Str(JsonElement o, string p) =>
        o.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>Última requisição do chat atual. Os dois clientes guardam por jeitos diferentes,
    /// mas ambos têm o tamanho do prompt: o Copilot anota em session.usage_record e o Claude,
    /// em cada resposta do transcript.</summary>
    private static void Contexto(string arq, bool copilot, TanqueStatus st)
    {
        string tudo;
        using (var fs = new FileStream(arq, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        {
            // Only the last 1 MiB (1 << 20 bytes) is read, with shared access so the writer can
            // keep the file open. A cut mid-line leaves a partial first line that fails to parse
            // and is skipped by the catch.
            long leia = Math.Min(fs.Length, 1 << 20);
            fs.Seek(-leia, SeekOrigin.End);
            var bytes = new byte[leia];
            int n = fs.Read(bytes, 0, bytes.Length);
            tudo = Encoding.UTF8.GetString(bytes, 0, n);
        }
        var linhas = tudo.Split('\n');
        // Walks from the newest line backwards and stops at the first record with a positive token
        // count; lines that throw are skipped.
        for (int i = linhas.Length - 1; i >= 0; i--)
        {
            var t = linhas[i];
            try
            {
                if (copilot)
                {
                    // A cheap substring test runs first, so most lines are never parsed.
                    if (!t.Contains("\"session.usage_record\"")) continue;
                    using var j = JsonDocument.Parse(t);
                    var d = j.RootElement.GetProperty("data");
                    var uso = d.GetProperty("usage");
                    var tam = (long?)Num(uso, "inputTokens") ?? 0;
                    if (tam <= 0) continue;
                    // The window defaults to 128000 when maxPromptTokens is absent, so 64000 input
                    // tokens give 50%.
                    var janela = (long?)Num(uso, "maxPromptTokens") ?? 128000;
                    st.ChatTokens = tam; st.ChatJanela = janela;
                    st.ChatPct = tam * 100.0 / janela;
                    st.ChatModelo = Str(uso, "model") ?? "copilot";
                    break;
                }
                if (!t.Contains("\"usage\"") || !t.Contains("\"assistant\"")) continue;
                using var doc = JsonDocument.Parse(t);
                var root = doc.RootElement;
                if (Str(root, "type") != "assistant") continue;
                // Entries flagged isSidechain are skipped.
                if (root.TryGetProperty("isSidechain", out var sc) && sc.ValueKind == JsonValueKind.True) continue;
                var msg = root.GetProperty("message");
                var u = msg.GetProperty("usage");
                // Prompt size is fresh input plus cache-read plus cache-creation tokens.
                long tam2 = (long)((Num(u, "input_tokens") ?? 0) + (Num(u, "cache_read_input_tokens") ?? 0)
                          + (Num(u, "cache_creation_input_tokens") ?? 0));
                if (tam2 <= 0) continue;
                var modelo = Str(msg, "model") ?? "";
                // Model names matching the pattern get a 400,000 window and others get 200,000. A
                // count above the window lifts it to 1,000,000, so 250,000 tokens on a 200,000
                // model reads as 25%.
                long janela2 = Regex.IsMatch(modelo, @"\[1m\]|opus-5|fable", RegexOptions.IgnoreCase) ? 400_000 : 200_000;
                if (tam2 > janela2) janela2 = 1_000_000;
                st.ChatTokens = tam2; st.ChatJanela = janela2;
                st.ChatPct = tam2 * 100.0 / janela2;
                st.ChatModelo = modelo;
                break;
            }
            catch { }
        }
    }
}
