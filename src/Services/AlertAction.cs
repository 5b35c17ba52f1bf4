namespace Vitral.Services;

/// <summary>Um botão no card do alerta.</summary>
public sealed class AlertAction
{
    public string Label = "";
    public string Glyph = "";
    public bool Primary;
    public bool Dismisses = true;   // dispensa o alerta depois de rodar
    public Action? Run;
}
