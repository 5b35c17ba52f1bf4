using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Vitral.Stubs;

// Os testes dividem o %AppData% temporário e o servidor: um de cada vez.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Vitral.Tests;

/// <summary>
/// Antes de qualquer teste: %AppData% numa pasta temporária (XDG_CONFIG_HOME no Linux) e o
/// servidor de stubs/ numa porta livre do loopback, com VITRAL_LICENCA_API apontando para ele
/// antes de a Licenca ser tocada.
/// </summary>
static class Ambiente
{
    public static string Dados = "";
    public static string Atualizacoes = "";

    [ModuleInitializer]
    internal static void Preparar()
    {
        var raiz = Directory.CreateTempSubdirectory("vitral-testes-").FullName;
        Dados = Directory.CreateDirectory(Path.Combine(raiz, "config")).FullName;
        Atualizacoes = Directory.CreateDirectory(Path.Combine(raiz, "atualizacoes")).FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Dados);
        var livre = new TcpListener(IPAddress.Loopback, 0);
        livre.Start();
        var prefixo = $"http://127.0.0.1:{((IPEndPoint)livre.LocalEndpoint).Port}/";
        livre.Stop();
        Servidor.Iniciar(prefixo, "Ana", Atualizacoes);
        Environment.SetEnvironmentVariable("VITRAL_LICENCA_API", prefixo + "api/vitral");
    }

    /// <summary>Escreve um arquivo sob o %AppData% de teste; null apaga.</summary>
    public static void Gravar(string relativo, string? conteudo)
    {
        var arq = Path.Combine(Dados, relativo);
        Directory.CreateDirectory(Path.GetDirectoryName(arq)!);
        if (conteudo is null) File.Delete(arq);
        else File.WriteAllText(arq, conteudo);
    }
}
