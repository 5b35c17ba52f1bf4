using System.Diagnostics;

namespace Vitral.Services;

/// <summary>
/// Abre apps por AUMID e alvos por protocolo via Shell.
/// </summary>
public static class Launch
{
    public static void Aumid(string aumid)
    {
        if (string.IsNullOrEmpty(aumid)) return;
        // shell:AppsFolder\<AUMID> lets the shell start an app by its AppUserModelId.
        Shell($"shell:AppsFolder\\{aumid}");
    }

    public static void Shell(string target, string args = null)
    {
        try
        {
            // Shell execute is what resolves protocol targets such as ms-settings: and shell:
            // paths. Launch failures are ignored.
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true, Arguments = args ?? "" });
        }
        catch { }
    }

    public static void Uri(string uri) => Shell(uri);
}
