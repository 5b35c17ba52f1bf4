using Microsoft.Win32;

namespace Vitral.Services;

/// <summary>
/// Silencia o banner (pop-up) dos toasts do Windows para só a pill do Vitral aparecer; a
/// notificação continua chegando à central, onde o NotificationHub a lê. O ShowBanner original de
/// cada app fica no arquivo do Recovery até ser devolvido.
/// </summary>
public static class Banners
{
    /// <summary>Silence and SilenceAll act only while this is on.</summary>
    public static bool Enabled { get; set; }

    public static void Silence(string aumid)
    {
        if (!Enabled || string.IsNullOrEmpty(aumid) || Recovery.Atual.Banners.ContainsKey(aumid)) return;
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey($@"{Recovery.Notificacoes}\{aumid}");
            // The original is on disk before the change, so a crash right after still restores it.
            Recovery.Atual.Banners[aumid] = k.GetValue("ShowBanner") as int?;
            Recovery.Gravar();
            k.SetValue("ShowBanner", 0, RegistryValueKind.DWord);
        }
        catch { }
    }

    public static void SilenceAll()
    {
        if (!Enabled) return;
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(Recovery.Notificacoes);
            foreach (var app in k?.GetSubKeyNames() ?? []) Silence(app);
        }
        catch { }
    }

    /// <summary>Puts every kept ShowBanner back (deleting it where there was none), whatever Enabled says.</summary>
    public static void RestoreAll()
    {
        if (Recovery.Atual.Banners.Count == 0) return;
        foreach (var (app, valor) in Recovery.Atual.Banners)
        {
            try
            {
                using var k = Registry.CurrentUser.OpenSubKey($@"{Recovery.Notificacoes}\{app}", true);
                if (k == null) continue;
                if (valor is int v) k.SetValue("ShowBanner", v, RegistryValueKind.DWord);
                else k.DeleteValue("ShowBanner", false);
            }
            catch { }
        }
        Recovery.Atual.Banners.Clear();
        Recovery.Gravar();
    }
}
