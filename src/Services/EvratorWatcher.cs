using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Vitral.Services;

/// <summary>
/// Central de Notificações da Evrator no Vitral. Faz polling na mesma API que o site usa.
/// </summary>
public sealed class EvratorWatcher
{
    public static readonly string Api = Environment.GetEnvironmentVariable("VITRAL_EVRATOR_API") ?? "https://api.evrator.example/api";
    public static readonly string Site = Environment.GetEnvironmentVariable("VITRAL_EVRATOR_SITE") ?? "https://www.evrator.example";
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Prevents overlapping polls when the immediate poll from Start meets a timer tick or a
    /// request runs long.
    /// </summary>
    private bool _ocupado;

    /// <summary>chegou aviso novo</summary>
    public event Action<Aviso>? Novo;
    /// <summary>marcado como lido em outro lugar: some do painel</summary>
    public event Action<string>? Lido;
    public event Action? Mudou;

    private static string Arq => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Vitral", "evrator.bin");

    public string? Nome { get; private set; }
    /// <summary>
    /// Decrypts the stored file on every read. A missing or undecryptable file counts as
    /// disconnected.
    /// </summary>
    public bool Conectado => Token() is not null;

    // ---------------------------------------------------------------- conexão

    public EvratorWatcher()
    {
        _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(30) };
        _timer.Tick += async (_, _) => await Buscar();
    }

    public void Start()
    {
        // Without a stored token the timer never starts. ReceberLink calls Start again after a
        // login.
        if (!Conectado) return;
        _timer.Start();
        _ = Buscar();
    }

    public void Stop() => _timer.Stop();

    /// <summary>Reduz o ritmo no modo /ferias: continua consultando, só que mais devagar.</summary>
    public void SetSlow(bool lento) => _timer.Interval = TimeSpan.FromSeconds(lento ? 120 : 30);

    /// <summary>vitral://auth?token=…&user=…&state=… — o site monta a URL, o Windows abre o Vitral com ela</summary>
    public static void RegistrarProtocolo()
    {
        try
        {
            using var root = Registry.CurrentUser.CreateSubKey(@"Software\Classes\vitral");
            root.SetValue("", "URL:Vitral");
            root.SetValue("URL Protocol", "");
            using var cmd = root.CreateSubKey(@"shell\open\command");
            cmd.SetValue("", $"\"{Environment.ProcessPath}\" \"%1\"");
        }
        catch { }
    }

    /// <summary>O state do último Entrar: só o link que o devolve conecta a conta, uma vez.</summary>
    private static string? _estado;

    public static void Entrar()
    {
        _estado = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        Launch.Uri($"{Site}/autorizar-app?app=vitral&state={_estado}&callback={Uri.EscapeDataString("vitral://auth")}");
    }

    /// <summary>Chega o vitral://auth?token=…&user=…&state=…. Devolve true quando deu certo.</summary>
    public bool ReceberLink(string link)
    {
        if (string.IsNullOrEmpty(link) || !link.StartsWith("vitral://auth", StringComparison.OrdinalIgnoreCase)) return false;
        var i = link.IndexOf('?');
        if (i < 0) return false;
        string? token = null, nome = null, estado = null;
        // Pairs without '=' or with an empty key are skipped. A repeated key keeps its last value.
        foreach (var par in link[(i + 1)..].Split('&'))
        {
            var k = par.IndexOf('=');
            if (k <= 0) continue;
            var chave = par[..k];
            var valor = Uri.UnescapeDataString(par[(k + 1)..]);
            if (chave == "token") token = valor;
            if (chave == "state") estado = valor;
            if (chave == "user")
                try
                {
                    using var u = JsonDocument.Parse(valor);
                    // displayName wins over name. A user value that parses as JSON but has neither
                    // leaves the name null.
                    nome = u.RootElement.TryGetProperty("displayName", out var d) && d.ValueKind == JsonValueKind.String
                        ? d.GetString()
                        : u.RootElement.TryGetProperty("name", out var n) ? n.GetString() : null;
                }
                catch { /* user não é JSON: segue sem o nome */ }
        }
        // Um link que não devolve o state do Entrar deste Vitral não é a resposta dele.
        if (string.IsNullOrEmpty(token) || _estado is null || estado != _estado) return false;
        _estado = null;
        Guardar(token, nome);
        // Resets the window and the seen set so a new login starts fresh. Only notifications from
        // the last 30 minutes count as new.
        _desde = DateTimeOffset.Now.AddMinutes(-30); // não despeja o histórico inteiro do login
        _vistos.Clear();
        Start();
        Mudou?.Invoke();
        return true;
    }

    public void Sair()
    {
        try { File.Delete(Arq); } catch { }
        Nome = null;
        _timer.Stop();
        Mudou?.Invoke();
    }

    // ---------------------------------------------------------------- token guardado

    private void Guardar(string token, string? nome)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Arq)!);
        var json = JsonSerializer.Serialize(new { t = token, n = nome });
        // DPAPI with CurrentUser scope means only the same Windows account can decrypt the file.
        // For anyone else, Token returns null.
        var protegido = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(Arq, protegido);
        Nome = nome;
    }

    private string? Token()
    {
        try
        {
            if (!File.Exists(Arq)) return null;
            using var doc = JsonDocument.Parse(ProtectedData.Unprotect(File.ReadAllBytes(Arq), null, DataProtectionScope.CurrentUser));
            // Reading the token also restores Nome, so the display name survives a restart.
            if (doc.RootElement.TryGetProperty("n", out var n) && n.ValueKind == JsonValueKind.String) Nome = n.GetString();
            return doc.RootElement.GetProperty("t").GetString();
        }
        catch { return null; }
    }

    private HttpClient Http(string token)
    {
        // A new client is made per call and disposed by the caller's using. The 12-second timeout
        // keeps one request shorter than the 30-second tick.
        var h = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
        h.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        h.DefaultRequestHeaders.Add("X-Evrator-App", "vitral"); // a API é compartilhada com o site da Evrator
        return h;
    }

    // ---------------------------------------------------------------- polling

    private readonly HashSet<string> _vistos = new();
    private DateTimeOffset _desde = DateTimeOffset.Now.AddMinutes(-30);

    private async Task Buscar()
    {
        var token = Token();
        if (token is null || _ocupado) return;
        _ocupado = true;
        try
        {
            using var http = Http(token);
            var r = await http.GetAsync($"{Api}/notifications");
            // A 401 deletes the stored token and stops the timer. Polling resumes only after a new
            // login.
            if (r.StatusCode == System.Net.HttpStatusCode.Unauthorized) { Sair(); return; }
            if (!r.IsSuccessStatusCode) return;
            using var doc = JsonDocument.Parse(await r.Content.ReadAsStringAsync());
            // The endpoint may answer with a bare array or with an object holding "notifications".
            // Any other shape ends the poll.
            var lista = doc.RootElement.ValueKind == JsonValueKind.Array ? doc.RootElement
                      : doc.RootElement.TryGetProperty("notifications", out var p) ? p : default;
            if (lista.ValueKind != JsonValueKind.Array) return;

            var novas = new List<Aviso>();
            foreach (var item in lista.EnumerateArray())
            {
                // An item without an id is skipped, so it can't end the poll after others were seen.
                if (!item.TryGetProperty("id", out var idp)) continue;
                // ToString accepts numeric and string ids alike.
                var id = idp.ToString();
                if (item.TryGetProperty("read", out var r0) && r0.ValueKind == JsonValueKind.True)
                {
                    // Lido fires only for ids this app already reported. Read items it never
                    // showed are ignored.
                    if (_vistos.Remove(id)) Lido?.Invoke(id); // leu no app da Evrator: some daqui também
                    continue;
                }
                if (_vistos.Contains(id)) continue;
                // A createdAt that isn't a date string counts as now, like a missing one.
                var quando = item.TryGetProperty("createdAt", out var c) && c.ValueKind == JsonValueKind.String
                    && DateTimeOffset.TryParse(c.GetString(), out var dt) ? dt : DateTimeOffset.Now;
                if (quando < _desde) continue; // histórico de antes de abrir o app não conta como novo
                _vistos.Add(id);
                var tipo = item.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString()! : "";
                var bruto = item.TryGetProperty("content", out var co) && co.ValueKind == JsonValueKind.String ? co.GetString()! : "";
                var (titulo, texto, link) = Ler(tipo, bruto);
                novas.Add(new Aviso { Id = id, Tipo = tipo, Titulo = titulo, Texto = texto, Link = link, Quando = quando });
            }
            // Raised oldest first, whatever order the API returned.
            foreach (var n in novas.OrderBy(x => x.Quando)) Novo?.Invoke(n);
        }
        catch { /* sem rede/offline: tenta no próximo tique */ }
        finally { _ocupado = false; }
    }

    /// <summary>
    /// This is async void, so callers cannot await it. The response status is not inspected.
    /// </summary>
    public async void MarcarLido(string id)
    {
        var token = Token();
        if (token is null) return;
        try
        {
            using var http = Http(token);
            await http.PutAsync($"{Api}/notifications/{Uri.EscapeDataString(id)}/read", new StringContent(""));
        }
        catch { /* melhor esforço: o site também marca como lido */ }
    }

    // ---------------------------------------------------------------- leitura do conteúdo

    /// <summary>
    /// O campo content vem cru do banco, não só texto: pode ser um objeto
    /// com actor/message/link. Pega os campos bons, senão o toast mostrava o JSON inteiro.
    /// </summary>
    public static (string titulo, string texto, string? link) Ler(string tipo, string? bruto)
    {
        var titulo = Titulo(tipo);
        bruto = (bruto ?? "").Trim();
        // Content that is not a JSON object becomes the text as-is, under the type's generic
        // title.
        if (!bruto.StartsWith("{"))
            return (titulo, bruto, null);
        try
        {
            using var doc = JsonDocument.Parse(bruto);
            var e = doc.RootElement;
            string? autor = null;
            // The first of actor, sender, user or from that yields a name wins. Flat fields such
            // as actorName are the fallback.
            foreach (var chave in new[] { "actor", "sender", "user", "from" })
                if (e.TryGetProperty(chave, out var a) && (autor = Pega(a, "displayName", "name", "username")) is not null) break;
            autor ??= Pega(e, "actorName", "senderName", "userName");
            var conteudo = Pega(e, "text", "message", "body", "description", "preview", "content");
            var cabec = Pega(e, "title", "titulo");
            var link = Pega(e, "link", "url", "href");
            // Title priority is the explicit title field, then an action phrase built from the
            // author, then the type's generic title. For example, type "COMMENT_LIKE" with
            // {"actor":{"name":"N"}} gives title "N curtiu" and empty text.
            titulo = cabec ?? (autor is not null ? Acao(tipo, autor) : titulo);
            // With both a title and an author but no body, the author becomes the text.
            conteudo ??= cabec is not null && autor is not null ? autor : "";
            return (titulo, conteudo, link);
        }
        catch { return (titulo, bruto, null); }
    }

    private static string Acao(string tipo, string autor)
    {
        var t = (tipo ?? "").ToUpperInvariant();
        // Order matters because one type can hold several keywords. "COMMENT_LIKE" matches LIKE
        // before COMMENT.
        if (t.Contains("MESSAGE") || t.Contains("CHAT")) return autor;
        if (t.Contains("LIKE") || t.Contains("REACTION")) return $"{autor} curtiu";
        if (t.Contains("COMMENT")) return $"{autor} comentou";
        if (t.Contains("MENTION")) return $"{autor} mencionou você";
        if (t.Contains("FOLLOW")) return $"{autor} começou a seguir você";
        if (t.Contains("FRIEND")) return $"{autor} quer ser seu amigo";
        return autor;
    }

    /// <summary>Endereço seguro para o navegador externo: só o próprio site, por https.</summary>
    public static string Endereco(string? link)
    {
        if (string.IsNullOrEmpty(link)) return $"{Site}/notifications";
        // Absolute links are kept only when they use https and the host is the site's domain or
        // one of its subdomains. Anything else falls back to the notifications page.
        if (link.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            // campo vem do banco: só aceita https no próprio domínio
            return Uri.TryCreate(link, UriKind.Absolute, out var u)
                && u.Scheme == Uri.UriSchemeHttps
                && (u.Host == "evrator.example" || u.Host.EndsWith(".evrator.example"))
                ? link : $"{Site}/notifications";
        }
        // A relative link is joined to Site with a single slash: "post/9" and "/post/9" both
        // become Site + "/post/9".
        return Site + (link.StartsWith("/") ? "" : "/") + link;
    }

    public static string Titulo(string? tipo)
    {
        var t = (tipo ?? "").ToUpperInvariant();
        // FRIEND is tested before LIKE here, and LIKE before COMMENT, so "COMMENT_LIKE" yields
        // "Curtida".
        if (t.Contains("MESSAGE") || t.Contains("CHAT")) return "Mensagem nova";
        if (t.Contains("FRIEND")) return "Amizade";
        if (t.Contains("LIKE") || t.Contains("REACTION")) return "Curtida";
        if (t.Contains("COMMENT")) return "Comentário";
        if (t.Contains("MENTION")) return "Menção";
        if (t.Contains("FOLLOW")) return "Novo seguidor";
        if (t.Contains("EVENT") || t.Contains("BOSS")) return "Evento";
        if (t.Contains("ZION") || t.Contains("PAYMENT") || t.Contains("ORDER")) return "Zions e compras";
        if (t.Contains("LEVEL") || t.Contains("ACHIEV") || t.Contains("TROPH")) return "Conquista";
        return "Evrator";
    }

    /// <summary>
    /// Returns the first listed property holding a non-blank string, trimmed. A non-object element
    /// yields null.
    /// </summary>
    internal static string? Pega(JsonElement e, params string[] nomes)
    {
        foreach (var n in nomes)
            if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v)
                && v.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(v.GetString()))
                return v.GetString()!.Trim();
        return null;
    }

    public sealed class Aviso
    {
        public string Id = "", Tipo = "", Titulo = "", Texto = "";
        public string? Link;
        public DateTimeOffset Quando;
    }
}
