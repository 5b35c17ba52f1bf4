using System.IO;
using System.Text.Json;
using Microsoft.Win32;

namespace Vitral.Services;

/// <summary>
/// O que o Vitral muda no Windows fica anotado em %AppData%\Vitral\recovery.json até ser
/// devolvido, então uma saída repentina não deixa nada para trás: a próxima partida devolve.
/// </summary>
public static class Recovery
{
    internal const string Notificacoes = @"Software\Microsoft\Windows\CurrentVersion\Notifications\Settings";

    internal sealed class Estado
    {
        public int? Taskbar { get; set; }                                  // ABS_* original da barra do Windows
        public Dictionary<string, int> Enabled { get; set; } = new();      // navegador → Enabled original
        public Dictionary<string, int?> Banners { get; set; } = new();     // app → ShowBanner original (null: não havia)
    }

    private static string Arq => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Vitral", "recovery.json");
    private static Estado? _estado;

    /// <summary>Read once from disk; a missing or malformed file is an empty state.</summary>
    internal static Estado Atual
    {
        get
        {
            if (_estado != null) return _estado;
            try { if (File.Exists(Arq)) _estado = JsonSerializer.Deserialize<Estado>(File.ReadAllText(Arq)); } catch { }
            return _estado ??= new Estado();
        }
    }

    /// <summary>Rewritten at every change, so a sudden exit leaves it behind.</summary>
    internal static void Gravar()
    {
        try { Directory.CreateDirectory(Path.GetDirectoryName(Arq)!); File.WriteAllText(Arq, JsonSerializer.Serialize(Atual)); } catch { }
    }

    public static void SaveTaskbarState(int estado) { Atual.Taskbar = estado; Gravar(); }

    public static void ClearTaskbarState() { Atual.Taskbar = null; Gravar(); }

    /// <summary>The first value kept wins: a later start must not take Vitral's own 1 for the original.</summary>
    public static void RememberEnabled(string app, int valor)
    {
        if (!Atual.Enabled.TryAdd(app, valor)) return;
        Gravar();
    }

    public static void RestoreEnabled()
    {
        if (Atual.Enabled.Count == 0) return;
        foreach (var (app, valor) in Atual.Enabled)
        {
            try
            {
                using var k = Registry.CurrentUser.OpenSubKey($@"{Notificacoes}\{app}", true);
                k?.SetValue("Enabled", valor, RegistryValueKind.DWord);
            }
            catch { }
        }
        Atual.Enabled.Clear();
        Gravar();
    }

    /// <summary>Depois de uma saída repentina: devolve a barra, os navegadores e os banners.</summary>
    public static void RestoreLeftovers()
    {
        if (Atual.Taskbar is int estado)
        {
            try { ShellBar.RestaurarWindows(estado); } catch { }
            ClearTaskbarState();
        }
        RestoreEnabled();
        Banners.RestoreAll();
    }
}
