// Servidor substituto, para testes e para experimentar o Vitral sem os servidores de verdade.
// Faz o papel de três: o site e a API da Evrator (login e notificações), o servidor de licenças
// do Vitral (que aqui SEMPRE recusa: nunca entrega licença) e o feed de atualizações.
using System.Net;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Vitral.Stubs;

public static class Servidor
{
    private static readonly JsonSerializerOptions Opcoes = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,   // acentos legíveis no curl
    };

    // Estado de uma instância: uma conta só, os tokens que emitiu e os avisos dela.
    private sealed class Conta(string nome, string? atualizacoes)
    {
        public readonly string Nome = nome;
        public readonly string? Atualizacoes = atualizacoes;
        public readonly HashSet<string> Tokens = new();
        public readonly List<Aviso> Avisos = new();
        public int Proximo = 1;
    }

    private sealed record Aviso(int Id, string Type, string Content, DateTimeOffset CreatedAt) { public bool Read { get; set; } }

    static async Task Main(string[] args)
    {
        string prefixo = "http://127.0.0.1:5080/", nome = "Visitante";
        string? atualizacoes = null;
        for (var i = 0; i < args.Length; i++)
            if (args[i] == "--nome" && i + 1 < args.Length) nome = args[++i];
            else if (args[i] == "--atualizacoes" && i + 1 < args.Length) atualizacoes = args[++i];
            else prefixo = args[i];

        using var l = Iniciar(prefixo, nome, atualizacoes);
        var b = l.Prefixes.First().TrimEnd('/');
        Console.WriteLine($"Ouvindo em {b}/ (conta \"{nome}\", atualizações: {atualizacoes ?? "nenhuma pasta"})");
        Console.WriteLine($"Na máquina do Vitral:\n  VITRAL_EVRATOR_API={b}/api\n  VITRAL_EVRATOR_SITE={b}\n  VITRAL_LICENCA_API={b}/api/vitral\nCtrl+C para sair.");
        var fim = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; fim.TrySetResult(); };
        await fim.Task;
        l.Close();
    }

    /// <summary>Sobe o servidor no prefixo e atende em segundo plano até o listener ser parado ou fechado.</summary>
    public static HttpListener Iniciar(string prefixo, string nome, string? atualizacoes)
    {
        var l = new HttpListener();
        l.Prefixes.Add(prefixo.EndsWith('/') ? prefixo : prefixo + "/");
        l.Start();
        _ = Laco(l, new Conta(nome, atualizacoes));
        return l;
    }

    private static async Task Laco(HttpListener l, Conta c)
    {
        while (l.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await l.GetContextAsync(); }
            catch when (!l.IsListening) { break; }   // parado ou fechado
            catch { continue; }
            _ = Task.Run(() => Atender(ctx, c));
        }
    }

    private static void Atender(HttpListenerContext ctx, Conta c)
    {
        var res = ctx.Response;
        try { Rotear(ctx.Request, res, c); }
        catch (Exception e) { try { Json(res, 500, new { error = "Erro no servidor: " + e.Message }); } catch { } }
        finally { try { res.Close(); } catch { } }
    }

    private static void Rotear(HttpListenerRequest req, HttpListenerResponse res, Conta c)
    {
        var b = req.Url!.GetLeftPart(UriPartial.Authority);
        var p = req.Url.AbsolutePath.TrimEnd('/').Split('/').Skip(1).Select(Uri.UnescapeDataString).ToArray();
        var rota = $"{req.HttpMethod} /{string.Join('/', p.Length > 0 && p[0] == "atualizacoes" ? p.Take(1) : p)}";
        switch (rota)
        {
            // ---- site da Evrator: login que devolve para o vitral://auth
            case "GET /autorizar-app":
                var volta = req.QueryString["callback"];
                if (string.IsNullOrEmpty(volta)) { Json(res, 400, new { error = "Falta o callback." }); return; }
                var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
                lock (c) c.Tokens.Add(token);
                var user = JsonSerializer.Serialize(new { displayName = c.Nome }, Opcoes);
                res.StatusCode = 302;
                // o state vai de volta como veio: é ele que o Vitral confere
                res.RedirectLocation = $"{volta}?token={Uri.EscapeDataString(token)}&user={Uri.EscapeDataString(user)}"
                    + $"&state={Uri.EscapeDataString(req.QueryString["state"] ?? "")}";
                return;

            // ---- API da Evrator: notificações da conta
            case "GET /api/notifications":
                if (!Autorizado(req, c)) { Json(res, 401, new { error = "Token inválido ou ausente." }); return; }
                List<Aviso> lista;
                lock (c) lista = c.Avisos.OrderByDescending(a => a.Id).ToList();   // mais novas primeiro
                Json(res, 200, lista);
                return;
            case "POST /api/notifications":
                var corpo = Corpo(req);
                var conteudo = corpo is { } o && o.TryGetProperty("content", out var co)
                    ? co.ValueKind == JsonValueKind.String ? co.GetString()
                    : co.ValueKind == JsonValueKind.Object ? co.GetRawText() : null   // objeto: guarda o JSON como texto
                    : null;
                if (conteudo is null) { Json(res, 400, new { error = "Mande um JSON com \"content\" (texto)." }); return; }
                var tipo = corpo!.Value.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString()! : "SYSTEM";
                Aviso novo;
                lock (c) c.Avisos.Add(novo = new Aviso(c.Proximo++, tipo, conteudo, DateTimeOffset.Now));
                Json(res, 201, novo);
                return;
            case var _ when req.HttpMethod == "PUT" && p is ["api", "notifications", var id, "read"]:
                if (!Autorizado(req, c)) { Json(res, 401, new { error = "Token inválido ou ausente." }); return; }
                lock (c)
                {
                    var a = c.Avisos.Find(x => x.Id.ToString() == id);
                    if (a is null) { Json(res, 404, new { error = $"Notificação {id} não existe." }); return; }
                    a.Read = true;
                }
                res.StatusCode = 204;
                return;

            // ---- servidor de licenças: aqui sempre recusa
            case "POST /api/vitral/checkout":
                Json(res, 402, new { error = $"Pagamento indisponível: {b} é um servidor de testes e não vende licenças." });
                return;
            case "POST /api/vitral/resgatar":
                var codigo = Campo(Corpo(req), "codigo");
                Json(res, codigo is null ? 400 : 404, new { error = codigo is null ? "Digite o código." : $"O código \"{codigo}\" não existe ou já foi usado." });
                return;
            case "POST /api/vitral/restaurar":
                var email = Campo(Corpo(req), "email");
                Json(res, email is null ? 400 : 404, new { error = email is null ? "Digite o e-mail da compra." : $"Nenhuma compra encontrada para {email}." });
                return;
            case "GET /api/vitral/status":
                var pid = req.QueryString["id"];
                Json(res, string.IsNullOrEmpty(pid) ? 400 : 404, new { error = string.IsNullOrEmpty(pid) ? "Falta o id do pagamento." : $"Pagamento \"{pid}\" não encontrado." });
                return;

            // ---- feed de atualizações: lê a pasta a cada pedido
            case "GET /api/vitral/versao":
                var ultima = c.Atualizacoes is { } d && Directory.Exists(d)
                    ? Directory.GetFiles(d, "Vitral-*.exe")
                        .Select(f => (f, n: Path.GetFileName(f)))
                        .Where(x => x.n.StartsWith("Vitral-") && x.n.EndsWith(".exe"))   // o Windows casa ".exe*" também
                        .Select(x => (x.f, x.n, v: Version.TryParse(x.n[7..^4], out var v) ? v : null))
                        .Where(x => x.v is not null)
                        .OrderByDescending(x => x.v).FirstOrDefault()
                    : default;
                if (ultima.f is null) { Json(res, 404, new { error = "Nenhuma atualização publicada." }); return; }
                var notas = Path.ChangeExtension(ultima.f, ".txt");
                Json(res, 200, new
                {
                    versao = ultima.v!.ToString(),
                    notas = File.Exists(notas) ? File.ReadAllText(notas) : null,
                    url = $"{b}/atualizacoes/{Uri.EscapeDataString(ultima.n)}",
                });
                return;
            case "GET /atualizacoes":
                var arq = c.Atualizacoes is null || p.Length != 2 ? null : Path.Combine(c.Atualizacoes, Path.GetFileName(p[1]));
                if (arq is null || !File.Exists(arq)) { Json(res, 404, new { error = "Arquivo não encontrado." }); return; }
                res.ContentType = "application/octet-stream";
                using (var f = File.OpenRead(arq)) { res.ContentLength64 = f.Length; f.CopyTo(res.OutputStream); }
                return;

            default:
                Json(res, 404, new { error = $"Nada aqui: {req.HttpMethod} {req.Url.AbsolutePath}" });
                return;
        }
    }

    // Bearer com um token que esta instância emitiu.
    private static bool Autorizado(HttpListenerRequest req, Conta c)
    {
        var h = req.Headers["Authorization"];
        if (h is null || !h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return false;
        lock (c) return c.Tokens.Contains(h[7..].Trim());
    }

    // Corpo JSON como objeto; null se vazio ou inválido.
    private static JsonElement? Corpo(HttpListenerRequest req)
    {
        using var sr = new StreamReader(req.InputStream, req.ContentEncoding);
        try { var e = JsonSerializer.Deserialize<JsonElement>(sr.ReadToEnd()); return e.ValueKind == JsonValueKind.Object ? e : null; }
        catch (JsonException) { return null; }
    }

    private static string? Campo(JsonElement? e, string nome) =>
        e is { } o && o.TryGetProperty(nome, out var v) && v.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(v.GetString())
            ? v.GetString()!.Trim() : null;

    private static void Json(HttpListenerResponse res, int status, object corpo)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(corpo, Opcoes);
        res.StatusCode = status;
        res.ContentType = "application/json; charset=utf-8";
        res.ContentLength64 = bytes.Length;
        res.OutputStream.Write(bytes);
    }
}
