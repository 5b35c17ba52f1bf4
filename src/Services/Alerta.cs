using System.Windows.Media;

namespace Vitral.Services;

/// <summary>Uma notificação: toast do Windows lido pelo hub ou alerta sintético do próprio Vitral.</summary>
public sealed class Alerta
{
    public uint Id;
    public string AppKey = "";      // agrupa as pills: aumid, "site:host" ou "vitral.*"
    public string? Aumid;
    public string AppName = "";
    public string Titulo = "";
    public string Corpo = "";
    public DateTimeOffset Quando;
    public AppIcon? Icone;
    public bool Sintetico;
    public bool Peek;               // estica a pill mostrando o assunto
    public int AutoFecharMs;        // 0 = fica até ser dispensado
    public Color? Cor;
    public string? Site;
    public string? SiteUrl;
    public List<AlertAction> Acoes = new();
}
