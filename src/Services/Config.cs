using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Vitral.Services;

public sealed class Pin
{
    public string Name { get; set; }
    public string Path { get; set; }       // .lnk kept as backup
    /// <summary>
    /// This can be null when the shortcut's target is unreadable, so matches compare against
    /// (Target ?? "").
    /// </summary>
    public string Target { get; set; }     // target .exe (for match and launch)
    public string? Aumid { get; set; }           // preferred launch when present
}

public sealed class Config
{
    public bool SilenceBanners { get; set; } = true;
    public int MaxPills { get; set; } = 5;                 // pills in the dock (not counting the clock)
    public string Fundo { get; set; } = "vidro";          // vidro | solido
    public string Modo { get; set; } = "normal";          // normal = Windows cedes space | flutuante = floats on top
    public bool Compacta { get; set; } = false;           // "pills only" preference (set from the panel)
    public bool AutoOcultar { get; set; } = false;        // vanishes at rest; comes back by itself on a new alert
    public bool RenderLeve { get; set; } = false;         // on weak PCs: software render, no glass and no animation
    public string Faixa { get; set; } = "flutuante";       // flutuante | encostada
    public string Paleta { get; set; } = "grafite";        // grafite | aurora | carvao
    public double Intensidade { get; set; } = 0.5;         // background visibility 0..1 (only in vidro mode)

    public bool MostrarTanque { get; set; } = true;
    public bool MostrarGrafite { get; set; } = true;
    public bool MostrarPesquisa { get; set; } = true;
    public bool MostrarMusica { get; set; } = true;
    public bool MostrarObsidian { get; set; } = true;
    public bool MostrarEvrator { get; set; } = true;

    /// <summary>
    /// Null means the list was never seeded. Load fills it once and saves, so an empty list stays
    /// empty and is not imported again.
    /// </summary>
    public List<Pin> Pins { get; set; }

    /// <summary>Glass background unless the solid one is chosen.</summary>
    [JsonIgnore] public bool Vidro => !string.Equals(Fundo, "solido", StringComparison.OrdinalIgnoreCase);

    private static string Dir => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Vitral");
    private static string Arq => System.IO.Path.Combine(Dir, "config.json");
    private static readonly JsonSerializerOptions Opt = new() { WriteIndented = true };

    public static Config Load()
    {
        Config? c = null;
        bool ilegivel = false;
        // A missing, unreadable or malformed file falls back to defaults. Properties absent from
        // the JSON keep their initializers. An existing file that can't be read isn't saved over.
        try { if (File.Exists(Arq)) c = JsonSerializer.Deserialize<Config>(File.ReadAllText(Arq)); } catch { ilegivel = true; }
        c ??= new Config();
        if (c.Pins == null)   // first run: borrow the Windows taskbar pins
        {
            c.Pins = ImportarFixadosDoWindows();
            if (!ilegivel) c.Save();
        }
        return c;
    }

    public void Save()
    {
        // Write failures are swallowed, so changes then last only for this session.
        try { Directory.CreateDirectory(Dir); File.WriteAllText(Arq, JsonSerializer.Serialize(this, Opt)); } catch { }
    }

    /// <summary>Reads the taskbar pins from Windows 11 (which are no longer exposed via API).</summary>
    private static List<Pin> ImportarFixadosDoWindows()
    {
        var lista = new List<Pin>();
        var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            @"Microsoft\Internet Explorer\Quick Launch\User Pinned\TaskBar");
        try
        {
            // Ordering by creation time approximates the order of the taskbar pins.
            foreach (var lnk in Directory.GetFiles(dir, "*.lnk").OrderBy(f => File.GetCreationTime(f)))
            {
                var alvo = Shortcut.Target(lnk);
                lista.Add(new Pin { Name = System.IO.Path.GetFileNameWithoutExtension(lnk), Path = lnk, Target = alvo });
            }
        }
        catch { }
        // If no pin targets explorer.exe, a File Explorer pin is added at the front.
        if (!lista.Any(p => (p.Target ?? "").EndsWith("explorer.exe", StringComparison.OrdinalIgnoreCase)))
            lista.Insert(0, new Pin { Name = "Explorador de Arquivos", Path = @"C:\Windows\explorer.exe", Target = @"C:\Windows\explorer.exe" });
        return lista;
    }
}
