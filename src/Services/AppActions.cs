/*
 * Builds the action buttons for a toast-derived alert by searching a lowercase key, made of its
 * AUMID and app name, for groups of substrings. The first group that matches wins, so the branch
 * order decides ties. Each branch relabels the primary "Abrir" action, and some also give it a new
 * target or add a "Copiar" action. A "Dispensar" action is appended last to every alert.
 */
using System.Windows;

namespace Vitral.Services;

/// <summary>
/// Um verbo por tipo de app: escolhe a ação principal (e se há "Copiar") pelo AUMID e nome do app.
/// </summary>
public static class AppActions
{
    public static void Fill(Alerta a, NotificationHub hub)
    {
        // Lowercasing lets the all-lowercase terms match regardless of case. The space joins AUMID
        // and name into one searchable string.
        var chave = (a.Aumid + " " + a.AppName).ToLowerInvariant();
        // This is the default primary action and opens the app through the hub. The branches below
        // only change its label and glyph, and in two cases its Run.
        var abrir = new AlertAction
        {
            Label = "Abrir",
            Glyph = "\uE8A7",
            Primary = true,
            Run = () => hub.OpenApp(a)
        };

        // Branches are tested top to bottom. A key containing both "teams" and "mail" lands here
        // and never reaches the e-mail branch.
        if (Has(chave, "whatsapp", "telegram", "discord", "teams", "slack", "signal", "messenger", "evrator connect"))
        {
            abrir.Label = "Responder";
            abrir.Glyph = "\uE97A";
            a.Acoes.Add(abrir);
            a.Acoes.Add(Copiar(a));
        }
        else if (Has(chave, "outlook", "mail", "gmail", "thunderbird"))
        {
            abrir.Label = "Ler e-mail";
            abrir.Glyph = "\uE715";
            a.Acoes.Add(abrir);
            a.Acoes.Add(Copiar(a));
        }
        else if (Has(chave, "chrome", "msedge", "edge", "firefox", "opera", "brave"))
        {
            abrir.Label = "Ver no navegador";
            abrir.Glyph = "\uE774";
            a.Acoes.Add(abrir);
            a.Acoes.Add(Copiar(a));
        }
        else if (Has(chave, "securitycenter", "defender", "segurança do windows"))
        {
            abrir.Label = "Abrir Segurança";
            abrir.Glyph = "\uE83D";
            // Replaces Run so the button opens the protocol URI instead of the app that raised the
            // toast.
            abrir.Run = () => Launch.Uri("windowsdefender:");
            a.Acoes.Add(abrir);
        }
        else if (Has(chave, "windowsupdate", "windows update", "atualiza"))
        {
            abrir.Label = "Windows Update";
            abrir.Glyph = "\uE895";
            abrir.Run = () => Launch.Uri("ms-settings:windowsupdate");
            a.Acoes.Add(abrir);
        }
        else if (Has(chave, "spotify", "cider", "music", "mídia", "media"))
        {
            abrir.Label = "Abrir player";
            abrir.Glyph = "\uE768";
            a.Acoes.Add(abrir);
        }
        else if (Has(chave, "tanque", "claude"))
        {
            abrir.Label = "Ver o tanque";
            abrir.Glyph = "\uE9D9";
            a.Acoes.Add(abrir);
        }
        else if (Has(chave, "grafite"))
        {
            abrir.Label = "Abrir notas";
            abrir.Glyph = "\uE70F";
            a.Acoes.Add(abrir);
        }
        else
        {
            a.Acoes.Add(abrir);
            a.Acoes.Add(Copiar(a));
        }

        // Its Run is empty. Unlike Copiar, it does not set Dismisses to false.
        a.Acoes.Add(new AlertAction { Label = "Dispensar", Glyph = "\uE711", Run = () => { } });
    }

    /// <summary>
    /// Copies the title alone when the body is empty, otherwise title and body. For example, Titulo
    /// "Ana" and Corpo "oi" become "Ana\noi". Clipboard exceptions are swallowed, so a failed copy
    /// does nothing.
    /// </summary>
    static AlertAction Copiar(Alerta a) => new()
    {
        Label = "Copiar",
        Glyph = "\uE8C8",
        Dismisses = false,
        Run = () =>
        {
            try { Clipboard.SetText(string.IsNullOrEmpty(a.Corpo) ? a.Titulo : $"{a.Titulo}\n{a.Corpo}"); }
            catch { }
        }
    };

    /// <summary>
    /// True when any term is a substring of k. With no terms it is false.
    /// </summary>
    static bool Has(string k, params string[] termos) => termos.Any(k.Contains);
}
