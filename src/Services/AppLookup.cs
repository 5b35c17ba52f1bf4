using System.Threading.Tasks;
using Windows.Management.Deployment;

namespace Vitral.Services;

/// <summary>
/// "Aberto no {app}" tem que ser o app da SUA instalação: pela Microsoft Store é o Application ID
/// da entrada do pacote com aquele nome de exibição.
/// </summary>
public static class AppLookup
{
    /// <summary>
    /// Keys ignore case, matching the comparison used in the scan.
    /// </summary>
    static readonly Dictionary<string, string> _cache = new(StringComparer.OrdinalIgnoreCase);
    static Task? _carga;

    /// <summary>Mapeamento nome → Application ID das entradas de início do sistema.</summary>
    public static Task Warmup(params string[] nomes)
    {
        // Only the first call scans. Later calls get the same task, and their names are never
        // added.
        _carga ??= Task.Run(() =>
        {
            try
            {
                foreach (var pkg in new PackageManager().FindPackagesForUser(""))
                {
                    // A failing package is skipped without stopping the scan.
                    try
                    {
                        // Pacotes de framework e de recursos não trazem apps próprios.
                        if (pkg.IsFramework || pkg.IsResourcePackage) continue;
                        foreach (var app in pkg.GetAppListEntries())
                        {
                            string nome = app.DisplayInfo.DisplayName;
                            // If two entries share a display name, the last one found wins.
                            foreach (var alvo in nomes)
                                if (string.Equals(nome, alvo, StringComparison.OrdinalIgnoreCase))
                                    lock (_cache) _cache[alvo] = app.AppUserModelId;
                        }
                    }
                    catch { }
                }
            }
            catch { }
        });
        return _carga;
    }

    public static string? Find(string nome)
    {
        // Returns null until the scan has finished or when no entry matched. The lock is needed
        // because the scan writes from a pool thread.
        lock (_cache) return _cache.TryGetValue(nome, out var id) ? id : null;
    }
}
