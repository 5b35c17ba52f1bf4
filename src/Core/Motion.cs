using System.Windows;
using System.Windows.Media;

namespace Vitral.Core;

/// <summary>
/// O relógio de todas as molas: segue o CompositionTarget.Rendering só enquanto alguma se move
/// (ou há quadros pedidos por Kick). Parado, não custa nada.
/// </summary>
public static class Motion
{
    private static readonly HashSet<Spring> _ativas = new();
    private static int _quadros;          // quadros extras pedidos por Kick
    private static bool _ligado;
    private static TimeSpan _anterior;

    /// <summary>Depois de cada quadro animado (o vidro recorta de novo).</summary>
    public static event Action? Frame;

    /// <summary>Modo Economia: sem animação, seja qual for o Windows.</summary>
    public static bool ForceReduced { get; set; }

    /// <summary>Sem animação: forçado, ou com os efeitos de animação do Windows desligados.</summary>
    public static bool Reduced => ForceReduced || !SystemParameters.ClientAreaAnimation;

    public static void Add(Spring s) { _ativas.Add(s); Ligar(); }

    public static void Remove(Spring s) => _ativas.Remove(s);

    public static bool IsActive(Spring s) => _ativas.Contains(s);

    /// <summary>Roda ao menos mais <paramref name="frames"/> quadros, mesmo sem mola andando.</summary>
    public static void Kick(int frames)
    {
        _quadros = Math.Max(_quadros, frames);
        Ligar();
    }

    private static void Ligar()
    {
        if (_ligado) return;
        _ligado = true;
        _anterior = TimeSpan.Zero;
        CompositionTarget.Rendering += Quadro;
    }

    private static void Quadro(object? sender, EventArgs e)
    {
        var agora = ((RenderingEventArgs)e).RenderingTime;
        // Rendering can fire more than once for the same frame; only a new frame time steps.
        if (agora == _anterior) return;
        // The first frame after waking assumes 60 Hz. A stalled frame is capped at 1/30 s so
        // nothing jumps.
        double dt = _anterior == TimeSpan.Zero ? 1.0 / 60 : Math.Min(1.0 / 30, (agora - _anterior).TotalSeconds);
        _anterior = agora;
        // Over a copy: Settled handlers start and stop other springs.
        foreach (var s in _ativas.ToArray())
        {
            if (!_ativas.Contains(s) || s.Step(dt)) continue;
            _ativas.Remove(s);
            s.Settled?.Invoke();
        }
        Frame?.Invoke();
        if (_quadros > 0) _quadros--;
        if (_ativas.Count > 0 || _quadros > 0) return;
        CompositionTarget.Rendering -= Quadro;
        _ligado = false;
    }
}
