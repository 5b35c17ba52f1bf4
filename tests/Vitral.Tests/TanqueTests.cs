/*
 * Checks the wording TanqueWatcher.Quando gives for a local time today, tomorrow and on another
 * day.
 */
using Vitral.Services;

namespace Vitral.Tests;

public class TanqueTests
{
    [Fact]
    public void Quando_diz_hoje_amanha_ou_o_dia_da_semana()
    {
        Assert.Equal("hoje às 14h30", TanqueWatcher.Quando(new DateTimeOffset(DateTime.Today.AddHours(14.5))));
        Assert.Equal("amanhã às 09h05", TanqueWatcher.Quando(new DateTimeOffset(DateTime.Today.AddDays(1).AddHours(9).AddMinutes(5))));
        // 2 de março de 2026 é segunda-feira
        var outro = TanqueWatcher.Quando(new DateTimeOffset(new DateTime(2026, 3, 2, 8, 0, 0, DateTimeKind.Local)));
        // Only the start and the end are checked, so the exact spelling of the weekday beyond
        // "seg" is left open.
        Assert.StartsWith("seg", outro);
        Assert.EndsWith(", 02/03 às 08h00", outro);
    }
}
