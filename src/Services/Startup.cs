using System;
using Microsoft.Win32;

namespace Vitral.Services;

/// <summary>
/// Automatically run at Windows startup. The packaged APP uses the
/// StartupTask (the official way for MSIX — it appears in Task Manager → Startup apps and
/// the user can disable it there).
/// Outside a package, the classic Run key in the registry (HKCU).
/// </summary>
public static class Startup
{
    private const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string TaskId = "VitralStartup";

    /// <summary>We're running "installed" as an APP (MSIX).</summary>
    public static bool Packaged
    {
        // Package.Current throws outside a package, so an exception means the app is unpackaged.
        get { try { return Windows.ApplicationModel.Package.Current != null; } catch { return false; } }
    }

    public static bool IsEnabled()
    {
        if (Packaged)
        {
            try
            {
                // This blocks on the WinRT call. Any failure is reported as disabled.
                var task = Windows.ApplicationModel.StartupTask.GetAsync(TaskId).AsTask().GetAwaiter().GetResult();
                return task.State is Windows.ApplicationModel.StartupTaskState.Enabled
                                  or Windows.ApplicationModel.StartupTaskState.EnabledByPolicy;
            }
            catch { return false; }
        }

        using var key = Registry.CurrentUser.OpenSubKey(Run);
        // Only the presence of the value is checked, not the path it holds.
        return key?.GetValue("Vitral") != null;
    }

    /// <summary>Enables/disables autostart.</summary>
    public static async void Set(bool on)
    {
        if (Packaged)
        {
            try
            {
                var task = await Windows.ApplicationModel.StartupTask.GetAsync(TaskId);
                if (on)
                {
                    // If the user had disabled it in Task Manager, the system requires asking
                    // first; if it's denied, we keep it clean without fighting the decision.
                    await task.RequestEnableAsync();
                }
                else
                {
                    task.Disable();
                }
            }
            catch { }
            return;
        }

        // Outside a package: only touches Windows' classic autostart.
        using var key = Registry.CurrentUser.CreateSubKey(Run);
        // The path is quoted so one containing spaces runs as a single command. DeleteValue with
        // false does not throw when the value is absent.
        if (on) key.SetValue("Vitral", $"\"{Environment.ProcessPath}\"");
        else key.DeleteValue("Vitral", false);
    }
}
