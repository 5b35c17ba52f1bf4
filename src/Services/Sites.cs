/*
 * Gives browser notifications an identity: it finds a text line that looks like a domain, removes
 * it, and rewrites the alert's title, body, name, link, grouping key, color and icon. The identity
 * comes from a fixed host table, or is built from the host itself when the host isn't listed.
 * Aplicar changes the passed alert in place. LiberarNavegadores re-enables browser entries in the
 * current user's notification settings and records each changed value through Recovery. Both use
 * the same browser test, EhNavegador.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Media;
using Microsoft.Win32;

namespace Vitral.Services;

/// <summary>
/// Recognises that a browser notification comes from a specific site and gives it a
/// beautiful identity: name, color, icon and, when possible, a shortcut that opens the site.
/// </summary>
public static class Sites
{
    /// <summary>
    /// Identity handed to an alert; the table entries are shared, so Aplicar only reads from them.
    /// </summary>
    private sealed class Site
    {
        public string Nome = "";
        public string Url = "";
        public string? IconeAumid;   // real icon of an equivalent desktop app, when it exists
        public Color Cor;
    }

    private static readonly Dictionary<string, Site> _tabela = new(StringComparer.OrdinalIgnoreCase)
    {
        ["web.whatsapp.com"] = new() { Nome = "WhatsApp", Url = "https://web.whatsapp.com",
            Cor = Color.FromRgb(0x25,0xD3,0x66), IconeAumid = "5319275A.WhatsAppDesktop_cv1g1gvanyjgm!App" },
        ["mail.google.com"]        = new() { Nome = "Gmail",   Url = "https://mail.google.com",        Cor = Color.FromRgb(0xEA,0x43,0x35) },
        ["calendar.google.com"]    = new() { Nome = "Google Agenda", Url = "https://calendar.google.com", Cor = Color.FromRgb(0x42,0x85,0xF4) },
        ["outlook.live.com"]       = new() { Nome = "Outlook", Url = "https://outlook.live.com",       Cor = Color.FromRgb(0x0F,0x78,0xD4) },
        ["outlook.office.com"]     = new() { Nome = "Outlook", Url = "https://outlook.office.com",     Cor = Color.FromRgb(0x0F,0x78,0xD4) },
        ["discord.com"]            = new() { Nome = "Discord", Url = "https://discord.com/app",        Cor = Color.FromRgb(0x58,0x65,0xF2) },
        ["web.telegram.org"]       = new() { Nome = "Telegram",Url = "https://web.telegram.org",       Cor = Color.FromRgb(0x2A,0xAB,0xEE) },
        ["teams.microsoft.com"]    = new() { Nome = "Teams",   Url = "https://teams.microsoft.com",    Cor = Color.FromRgb(0x7B,0x83,0xEB) },
        ["teams.live.com"]         = new() { Nome = "Teams",   Url = "https://teams.live.com",         Cor = Color.FromRgb(0x7B,0x83,0xEB) },
        ["app.slack.com"]          = new() { Nome = "Slack",   Url = "https://app.slack.com",          Cor = Color.FromRgb(0xE0,0x1E,0x5A) },
        ["www.instagram.com"]      = new() { Nome = "Instagram",Url= "https://www.instagram.com/direct/inbox/",Cor = Color.FromRgb(0xE1,0x30,0x6C) },
        ["x.com"]                  = new() { Nome = "X",       Url = "https://x.com/notifications",    Cor = Color.FromRgb(0xE7,0xE9,0xEA) },
        ["www.youtube.com"]        = new() { Nome = "YouTube", Url = "https://www.youtube.com",        Cor = Color.FromRgb(0xFF,0x33,0x33) },
        ["www.tryrovex.com"]       = new() { Nome = "Evrator",   Url = "https://www.tryrovex.com/notifications", Cor = Color.FromRgb(0x74,0x39,0xE7) },
        ["tryrovex.com"]           = new() { Nome = "Evrator",   Url = "https://www.tryrovex.com/notifications", Cor = Color.FromRgb(0x74,0x39,0xE7) },
        ["github.com"]             = new() { Nome = "GitHub",  Url = "https://github.com/notifications", Cor = Color.FromRgb(0xE6,0xED,0xF3) },
        ["app.asana.com"]          = new() { Nome = "Asana",   Url = "https://app.asana.com",          Cor = Color.FromRgb(0xF0,0x6A,0x6A) },
        ["www.notion.so"]          = new() { Nome = "Notion",  Url = "https://www.notion.so",          Cor = Color.FromRgb(0xE6,0xE6,0xE6) },
    };

    /// <summary>
    /// Optional http/https scheme, one or more labels each ending in a dot, a final part of two or
    /// more letters, and an optional path with no spaces: "example.com/inbox" matches, "see you
    /// soon" doesn't.
    /// </summary>
    private static readonly Regex Dominio = new(@"^(https?://)?([a-z0-9-]+\.)+[a-z]{2,}(/\S*)?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static bool EhNavegador(string? aumid)
    {
        var s = (aumid ?? "").ToLowerInvariant();
        // Plain substring tests on the lowercased id, except "arc", which must stand between
        // non-letters so ids like "search" aren't taken for a browser.
        return s.Contains("chrome") || s.Contains("msedge") || s.Contains("brave")
            || s.Contains("opera") || s.Contains("firefox") || s.Contains("vivaldi") || Regex.IsMatch(s, "(^|[^a-z])arc([^a-z]|$)");
    }

    /// <summary>If the alert is from one of the listed sites, gives it identity. Modifies the record.</summary>
    public static void Aplicar(Alerta a, List<string> textos)
    {
        // Alerts from anything other than a browser are left untouched.
        if (!EhNavegador(a.Aumid)) return;

        // body line with the site (e.g. web.whatsapp.com)
        var linha = textos.FirstOrDefault(t => Dominio.IsMatch(t.Trim()));
        if (linha is null) return;

        var site = Regex.Replace(linha.Trim(), @"^https?://", "", RegexOptions.IgnoreCase).Split('/')[0].ToLowerInvariant();
        // ReferenceEquals drops only the matched entry, so another text with the same content
        // stays.
        var resto = textos.Where(t => !ReferenceEquals(t, linha)).ToList();
        // When the domain was the only text, the existing title and body are kept.
        if (resto.Count > 0)
        {
            a.Titulo = resto[0];
            a.Corpo = string.Join("\n", resto.Skip(1));
        }

        a.Site = site;
        if (!_tabela.TryGetValue(site, out var s))
        {
            // generic: capitalize the name between the dots (firstname.com → Firstname)
            var nome = string.Join(" ", site.Replace("www.", "").Split('.').Reverse().Skip(1).Reverse()
                .Select(p => p.Length > 0 ? char.ToUpper(p[0]) + p[1..] : p));
            s = new Site { Nome = nome, Url = "https://" + site, Cor = Icons.CorDoNome(nome) };
        }

        a.AppName = s.Nome;
        a.SiteUrl = s.Url;
        a.AppKey = "site:" + site;                 // groups in its own pill
        // The "site:" prefix keeps each site in its own pill, apart from the browser's own alerts.
        a.Cor = s.Cor;
        // Only table entries with an app id get a real icon; every other site gets null here.
        a.Icone = s.IconeAumid != null ? Icons.ForAumid(s.IconeAumid) : null;
    }

    /// <summary>Allows native notifications from browsers back. Remembers the previous
    /// state (Recovery) so it can be restored later.</summary>
    public static void LiberarNavegadores()
    {
        // Any registry failure silently abandons the remaining entries.
        try
        {
            const string raiz = @"Software\Microsoft\Windows\CurrentVersion\Notifications\Settings";
            using var k = Registry.CurrentUser.OpenSubKey(raiz);
            if (k is null) return;
            // The same browser test is applied to the settings subkey names.
            foreach (var sub in k.GetSubKeyNames().Where(EhNavegador))
            {
                using var s = Registry.CurrentUser.OpenSubKey($@"{raiz}\{sub}", true);
                // Only a DWORD that is exactly 0 is changed; a missing value or any other value is
                // left as is.
                if (s?.GetValue("Enabled") is int atual && atual == 0)
                {
                    // Recorded before the write, so the previous value can still be restored if
                    // the write succeeds.
                    Recovery.RememberEnabled(sub, 0);
                    s.SetValue("Enabled", 1, RegistryValueKind.DWord);
                }
            }
        }
        catch { }
    }
}
