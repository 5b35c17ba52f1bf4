using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Vitral.Core;

namespace Vitral.Services;

// Licença do Vitral.
//
// Assinatura offline: o servidor assina com ECDSA P-256 e o Vitral verifica com a chave PÚBLICA embutida
// abaixo. Nada de segredo no app nem rede na hora de validar.
public static class Licenca
{
    // Chave PÚBLICA de verificação (ECDSA P-256, SubjectPublicKeyInfo em Base64).
    private const string ChavePublica =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE/0m1no85OsTYDDO+fU20+NUanedhpo05k2wrNnHqFUvKWmOj0nLjv5vwT9VI0yMUcTmTnYJHMvUd5Z3LyFesXg==";

    public const int DiasDeTeste = 7;
    public static readonly string Api = Environment.GetEnvironmentVariable("VITRAL_LICENCA_API") ?? "https://licenca-api.example/api/vitral";
    private const string Reg = "Software\\Vitral";   // HKCU; valor "i" = início do teste

    private static string Arq => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Vitral", "licenca.txt");

    public static event Action? Mudou;
    public static string? Email { get; private set; }

    public static bool Ativa
    {
        get
        {
            // Re-reads and re-verifies the file on every access; any read or parse failure counts
            // as not active. Email is not filled here.
            try { return File.Exists(Arq) && Valida(File.ReadAllText(Arq).Trim(), out var _); }
            catch { return false; }
        }
    }

    // Data de PRIMEIRA abertura: o TESTE DE 7 DIAS conta a partir daqui.
    // Guardada no HKCU e num arquivo oculto ao lado da licença; vale a mais antiga das duas,
    // nunca no futuro, e as duas são regravadas com ela.
    public static DateTime Inicio
    {
        get
        {
            DateTime? r = null, l = null;
            // Stored with ToBinary, which keeps the DateTime kind. An unreadable value in either
            // store is ignored.
            try { using var k = Registry.CurrentUser.OpenSubKey(Reg); if (k?.GetValue("i") is long t) r = DateTime.FromBinary(t); } catch { }
            var f = Path.Combine(Path.GetDirectoryName(Arq)!, ".i");   // carimbo escondido (atributo Oculto)
            try { if (File.Exists(f)) l = DateTime.FromBinary(long.Parse(File.ReadAllText(f))); } catch { }
            // With neither store present, the trial starts now.
            var d = r ?? l ?? DateTime.UtcNow;
            if (r.HasValue && l.HasValue && l.Value < r.Value) d = l.Value;   // vale a mais antiga
            if (d > DateTime.UtcNow) d = DateTime.UtcNow;                   // hora adiantada: nunca futuro
            // Both stores are rewritten on every read, so the earliest value also fills whichever
            // one was missing.
            try { using var k = Registry.CurrentUser.CreateSubKey(Reg); k!.SetValue("i", d.ToBinary(), RegistryValueKind.QWord); } catch { }
            try { Directory.CreateDirectory(Path.GetDirectoryName(f)!); File.WriteAllText(f, d.ToBinary().ToString()); File.SetAttributes(f, FileAttributes.Hidden); } catch { }
            return d;
        }
    }

    /// <summary>
    /// Only whole elapsed days count: after 2.9 days 5 remain, and from day 7 on it stays at 0.
    /// Never above 7: UtcNow is read before Inicio, which may then be a tick later.
    /// </summary>
    public static int DiasRestantes => Math.Clamp(DiasDeTeste - (int)Math.Floor((DateTime.UtcNow - Inicio).TotalDays), 0, DiasDeTeste);
    public static bool TesteAcabou => !Ativa && DiasRestantes <= 0;

    public static bool Valida(string licenca, out string? email)
    {
        email = null;
        try
        {
            // The format is payload.signature, both base64url. The signature covers the ASCII text
            // of the encoded payload, not the decoded JSON.
            var p = licenca.Trim().Split('.');
            if (p.Length != 2) return false;
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(ChavePublica), out _);
            // VerifyData expects the IEEE P1363 form, r and s concatenated, 64 bytes for P-256.
            if (!ecdsa.VerifyData(Encoding.ASCII.GetBytes(p[0]), B64Url(p[1]), HashAlgorithmName.SHA256)) return false;
            using var doc = JsonDocument.Parse(B64Url(p[0]));
            // The payload must carry "p" equal to "vitral"; "e" is optional. A missing "p" throws
            // and ends as false.
            if (doc.RootElement.GetProperty("p").GetString() != "vitral") return false;
            email = doc.RootElement.TryGetProperty("e", out var e) ? e.GetString() : null;
            return true;
        }
        catch { return false; }
    }

    private static byte[] B64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Restores padding: a 10-character segment gets "==", a 12-character one gets none.
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }

    public static bool Gravar(string licenca)
    {
        // Only a licence that verifies is written, so an invalid one leaves the stored file
        // untouched. Email and Mudou change only on success.
        if (!Valida(licenca, out var e)) return false;
        Directory.CreateDirectory(Path.GetDirectoryName(Arq)!);
        File.WriteAllText(Arq, licenca.Trim());
        Email = e;
        Mudou?.Invoke();
        return true;
    }

    // ---- rede (tudo devolve mensagem de erro humana, null quando deu certo) ----

    private static HttpClient Http() => new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

    // Fluxo de compra: abre o pagamento no navegador e espera confirmar. null se deu certo ou se foi cancelado.
    public static async Task<string?> Comprar(Action<string>? status, CancellationToken ct)
    {
        using var http = Http();
        string id;
        try
        {
            var r = await http.PostAsync(Api + "/checkout", new StringContent("{}", Encoding.UTF8, "application/json"), ct);
            using var doc = JsonDocument.Parse(await r.Content.ReadAsStringAsync(ct));
            if (!r.IsSuccessStatusCode) return Erro(doc, "Não deu para abrir o pagamento.");
            id = doc.RootElement.GetProperty("id").GetString()!;
            Launch.Uri(doc.RootElement.GetProperty("url").GetString());
        }
        catch (OperationCanceledException) { return null; }
        catch { return "Sem conexão com o servidor. Confira a internet."; }

        status?.Invoke("Termine o pagamento no navegador. O Vitral ativa sozinho.");
        // Polls every 3 s, waiting before the first request, for up to 20 minutes, about 400
        // requests. Each request has the 15 s client timeout.
        var fim = DateTime.UtcNow.AddMinutes(20);
        while (DateTime.UtcNow < fim && !ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(3000, ct);
                using var doc = JsonDocument.Parse(await http.GetStringAsync(Api + "/status?id=" + Uri.EscapeDataString(id), ct));
                // Payment counts as done only when the status reply carries a licence that
                // verifies and is saved.
                if (doc.RootElement.TryGetProperty("licenca", out var lic) && Gravar(lic.GetString()!)) return null;
            }
            catch (OperationCanceledException) { return null; }
            catch { /* oscilação de rede durante o polling: tenta de novo */ }
        }
        // Null means cancelled as well as paid; Ativa tells the two apart.
        return ct.IsCancellationRequested ? null : "O pagamento não foi confirmado. Se já pagou, use “Restaurar compra”.";
    }

    // Resgata um código.
    public static Task<string?> Resgatar(string codigo) => Pedir("/resgatar", new { codigo });

    // Restaura a licença de quem já pagou (por exemplo, em outra máquina).
    public static Task<string?> Restaurar(string email) => Pedir("/restaurar", new { email });

    private static async Task<string?> Pedir(string rota, object corpo)
    {
        try
        {
            using var http = Http();
            var r = await http.PostAsync(Api + rota,
                new StringContent(JsonSerializer.Serialize(corpo), Encoding.UTF8, "application/json"));
            using var doc = JsonDocument.Parse(await r.Content.ReadAsStringAsync());
            // A licence is taken only from a 2xx reply. One that fails to verify gets its own
            // message.
            if (r.IsSuccessStatusCode && doc.RootElement.TryGetProperty("licenca", out var lic))
                return Gravar(lic.GetString()!) ? null : "A licença recebida não confere. Fale com o suporte.";
            return Erro(doc, "Não deu certo. Tente de novo.");
        }
        catch { return "Sem conexão com o servidor. Confira a internet."; }
    }

    /// <summary>
    /// The server's "error" text is used only when it is a string; otherwise the fixed message is
    /// returned.
    /// </summary>
    private static string Erro(JsonDocument doc, string padrao) =>
        doc.RootElement.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String ? e.GetString()! : padrao;
}
