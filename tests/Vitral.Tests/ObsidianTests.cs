/*
 * Checks that ObsidianWatcher.Cofres reads vault paths from obsidian/obsidian.json under the test
 * config folder. It should keep only folders that exist, and give none when the file is missing or
 * cannot be parsed.
 */
using System.Text.Json;
using Vitral.Services;

namespace Vitral.Tests;

public class ObsidianTests
{
    static readonly string Relativo = Path.Combine("obsidian", "obsidian.json");

    [Fact]
    public void Cofres_le_os_vaults_e_pula_o_que_sumiu()
    {
        var cofre = Directory.CreateTempSubdirectory("cofre-").FullName;
        Ambiente.Gravar(Relativo, JsonSerializer.Serialize(new
        {
            vaults = new Dictionary<string, object>
            {
                ["a1"] = new { path = cofre, ts = 1700000000000, open = true },
                ["b2"] = new { path = Path.Combine(cofre, "apagado"), ts = 1700000000001 },
            }
        }));
        // Only the real folder is expected; the b2 entry points at a subfolder that was never
        // created.
        Assert.Equal([cofre], ObsidianWatcher.Cofres());
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ \"vaults\": ")]
    public void Cofres_sem_arquivo_ou_com_arquivo_quebrado_nao_devolve_nenhum(string? conteudo)
    {
        Ambiente.Gravar(Relativo, conteudo);
        Assert.Empty(ObsidianWatcher.Cofres());
    }
}
