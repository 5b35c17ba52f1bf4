namespace Vitral.Services;

/// <summary>Uma leitura do Tanque. Campos, porque o TanqueWatcher os preenche com out.</summary>
public sealed class TanqueStatus
{
    public double? SessaoPct, SemanaPct, CopilotPct, ChatPct;
    public DateTimeOffset? SessaoRenova, SemanaRenova, CopilotRenova;
    public double CopilotGastos, CopilotTotal;
    public string ChatOrigem = "claude";
    public string? ChatPasta, ChatModelo;
    public long ChatTokens, ChatJanela;
    public bool Rodando;

    /// <summary>O maior percentual presente (o que enche o anel), 0 sem nenhum.</summary>
    public double Pico => new[] { SessaoPct, SemanaPct, CopilotPct, ChatPct }.Max() ?? 0;
}
