using System;

namespace Vitral.Services;

/// <summary>Reads the target of a .lnk via WScript.Shell (dynamic, no extra dependency).</summary>
public static class Shortcut
{
    public static string? Target(string lnk)
    {
        try
        {
            // The COM object is late-bound by ProgID. Any failure, or an empty target, yields
            // null.
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
            dynamic atalho = shell.CreateShortcut(lnk);
            string t = atalho.TargetPath;
            return string.IsNullOrWhiteSpace(t) ? null : t;
        }
        catch { return null; }
    }
}
