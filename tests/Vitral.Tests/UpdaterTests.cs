/*
 * Drives Updater.Verificar against the stub's update feed. The feed scans Ambiente.Atualizacoes
 * for Vitral-<version>.exe files on every request, so each test republishes the folder first.
 */
using Vitral.Services;

namespace Vitral.Tests;

public class UpdaterTests
{
    static void Publicar(params string[] arquivos)
    {
        // Clears out files from earlier tests so they cannot become the newest version.
        foreach (var velho in Directory.GetFiles(Ambiente.Atualizacoes)) File.Delete(velho);
        foreach (var a in arquivos) File.WriteAllText(Path.Combine(Ambiente.Atualizacoes, a), a);
    }

    [Fact]
    public async Task Verificar_oferece_a_versao_nova_do_feed()
    {
        Publicar("Vitral-0.9.0.exe", "Vitral-1.2.0.exe");
        File.WriteAllText(Path.Combine(Ambiente.Atualizacoes, "Vitral-1.2.0.txt"), "Pills mais rápidas.");
        var rel = await Updater.Verificar();
        Assert.NotNull(rel);
        // The feed offers the highest version, 1.2.0 over 0.9.0, and serves the .txt file with the
        // same name as the release notes.
        Assert.Equal("1.2.0", rel.Versao.ToString(3));
        Assert.Equal("Pills mais rápidas.", rel.Notas);
        using var http = new HttpClient();
        // Publicar writes each file's own name as its content, so downloading the offered URL must
        // give back that name.
        Assert.Equal("Vitral-1.2.0.exe", await http.GetStringAsync(rel.Url));
    }

    [Fact]
    public async Task Verificar_nao_oferece_nada_sem_versao_mais_nova()
    {
        Publicar();
        // With an empty folder the feed answers 404, and Verificar gives null. With 1.0.0 as the
        // newest file it must still give null, which together with the test above expects the
        // Vitral assembly's version to be at least 1.0.0 and below 1.2.0.
        Assert.Null(await Updater.Verificar());
        Publicar("Vitral-0.9.5.exe", "Vitral-1.0.0.exe");
        Assert.Null(await Updater.Verificar());
    }
}
