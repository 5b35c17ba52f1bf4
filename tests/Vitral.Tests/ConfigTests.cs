/*
 * Checks that Config survives a trip through Vitral/config.json under the temporary data folder
 * set up by Ambiente, for four cases: a missing file, an empty pin list, a file that is not valid
 * JSON, and a full save followed by a load. Each test first writes or deletes that file through
 * Ambiente.Gravar, because the folder is shared and tests run one at a time.
 */
using Vitral.Services;

namespace Vitral.Tests;

public class ConfigTests
{
    static readonly string Relativo = Path.Combine("Vitral", "config.json");

    [Fact]
    public void Primeira_execucao_semeia_o_Explorador_e_grava_os_fixados()
    {
        // Deleting the file makes this a first run. The second Load then has to read the same
        // single pin back from the file the first Load wrote.
        Ambiente.Gravar(Relativo, null);
        var pin = Assert.Single(Config.Load().Pins);
        Assert.EndsWith("explorer.exe", pin.Target);
        Assert.True(File.Exists(Path.Combine(Ambiente.Dados, Relativo)));
        Assert.Equal(pin.Target, Assert.Single(Config.Load().Pins).Target);
    }

    [Fact]
    public void Lista_de_fixados_vazia_continua_vazia()
    {
        // An explicit empty list is the user's choice and must not be refilled with the default
        // pin.
        Ambiente.Gravar(Relativo, "{\"Pins\": []}");
        Assert.Empty(Config.Load().Pins);
    }

    [Fact]
    public void Arquivo_quebrado_volta_ao_padrao()
    {
        Ambiente.Gravar(Relativo, "{ isto não é json");
        var c = Config.Load();
        // These are the defaults expected when the file cannot be parsed: 5 pills, "normal" mode,
        // banners silenced and one seeded pin.
        Assert.Equal(5, c.MaxPills);
        Assert.Equal("normal", c.Modo);
        Assert.True(c.SilenceBanners);
        Assert.Single(c.Pins);
    }

    [Fact]
    public void Save_e_Load_mantem_os_ajustes_e_os_fixados()
    {
        new Config
        {
            Modo = "foco", MaxPills = 8, Faixa = "mica", Paleta = "ameixa", Intensidade = 0.85,
            AutoOcultar = true, Compacta = true, MostrarEvrator = false, SilenceBanners = false,
            Pins = [new Pin { Name = "Bloco", Path = @"C:\bloco.lnk", Target = @"C:\Windows\notepad.exe", Aumid = "Bloco!App" }],
        }.Save();
        var c = Config.Load();
        Assert.Equal(("foco", 8, "mica", "ameixa", 0.85), (c.Modo, c.MaxPills, c.Faixa, c.Paleta, c.Intensidade));
        Assert.True(c.AutoOcultar && c.Compacta);
        Assert.False(c.MostrarEvrator || c.SilenceBanners);
        var pin = Assert.Single(c.Pins);
        Assert.Equal(("Bloco", @"C:\bloco.lnk", @"C:\Windows\notepad.exe", "Bloco!App"), (pin.Name, pin.Path, pin.Target, pin.Aumid));
    }
}
