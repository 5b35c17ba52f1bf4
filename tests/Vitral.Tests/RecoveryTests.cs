/*
 * Checks that Recovery writes the original taskbar value and each app's enabled value to
 * recovery.json, and clears them once they are restored.
 */
using System.Text.Json;
using Vitral.Services;

namespace Vitral.Tests;

public class RecoveryTests
{
    static JsonElement Guardado() =>
        JsonDocument.Parse(File.ReadAllText(Path.Combine(Ambiente.Dados, "Vitral", "recovery.json"))).RootElement;

    [Fact]
    public void Guarda_em_disco_o_estado_original_ate_devolver()
    {
        Recovery.SaveTaskbarState(2);
        Recovery.RememberEnabled("Chrome", 0);
        Recovery.RememberEnabled("Chrome", 1);   // uma partida depois vê o 1 do próprio Vitral: não é o original
        Assert.Equal(2, Guardado().GetProperty("Taskbar").GetInt32());
        Assert.Equal(0, Guardado().GetProperty("Enabled").GetProperty("Chrome").GetInt32());

        Recovery.RestoreEnabled();
        Recovery.ClearTaskbarState();
        // After restoring, the file is expected to remain with Taskbar as JSON null and Enabled as
        // an empty object.
        Assert.Equal(JsonValueKind.Null, Guardado().GetProperty("Taskbar").ValueKind);
        Assert.Empty(Guardado().GetProperty("Enabled").EnumerateObject());
    }
}
