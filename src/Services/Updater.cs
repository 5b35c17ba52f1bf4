using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;

namespace Vitral.Services;

/// <summary>Uma versão oferecida pelo servidor do Vitral.</summary>
public sealed class Release
{
    public Version Versao = new();
    public string? Notas;
    public string Url = "";
}

/// <summary>Procura versão nova no servidor do Vitral (o mesmo da licença) e se troca por ela.</summary>
public static class Updater
{
    /// <summary>
    /// GET {Licenca.Api}/versao. Only a version newer than the running assembly is offered; any
    /// network or parse failure gives null. Touches no WPF type.
    /// </summary>
    public static async Task<Release?> Verificar()
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            using var doc = JsonDocument.Parse(await http.GetStringAsync(Licenca.Api + "/versao"));
            var r = doc.RootElement;
            var v = Version.Parse(r.GetProperty("versao").GetString()!);
            // Missing parts count as 0, so "1.2" reads as 1.2.0 and ToString(3) works.
            v = new Version(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));
            if (v <= typeof(Updater).Assembly.GetName().Version) return null;
            return new Release
            {
                Versao = v,
                Notas = r.TryGetProperty("notas", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() : null,
                Url = r.GetProperty("url").GetString()!,
            };
        }
        catch { return null; }
    }

    /// <summary>
    /// Baixa a versão nova e deixa um script escondido trocando o executável quando este processo
    /// sair; ele abre o Vitral de novo com --background. false se o download ou a preparação falhou,
    /// e a barra segue como está.
    /// </summary>
    public static async Task<bool> Aplicar(Release rel)
    {
        try
        {
            var exe = Environment.ProcessPath!;
            var baixado = Path.Combine(Path.GetTempPath(), $"Vitral-{rel.Versao}.exe");
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) })
            using (var r = await http.GetAsync(rel.Url))
            {
                r.EnsureSuccessStatusCode();
                await using var f = File.Create(baixado);
                await r.Content.CopyToAsync(f);
            }
            static string Q(string s) => "'" + s.Replace("'", "''") + "'";
            var script = $"Wait-Process -Id {Environment.ProcessId} -ErrorAction SilentlyContinue; " +
                         $"Copy-Item -LiteralPath {Q(baixado)} -Destination {Q(exe)} -Force; " +
                         $"Start-Process -FilePath {Q(exe)} -ArgumentList '--background'";
            Process.Start(new ProcessStartInfo("powershell.exe")
            {
                ArgumentList = { "-NoProfile", "-WindowStyle", "Hidden", "-Command", script },
                CreateNoWindow = true,
                UseShellExecute = false,
            });
            Application.Current.Dispatcher.Invoke(Application.Current.Shutdown);
            return true;
        }
        catch { return false; }
    }
}
