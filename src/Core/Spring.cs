using System.Windows;
using Vitral.Core;

namespace Vitral.Core;

/// <summary>Mola que insiste até o alvo. Passo adaptativo e snap ao assentar.</summary>
public sealed class Spring
{
    public double Value;
    public double Velocity;
    public double Target;
    private readonly Action<double>? _apply;
    public Action? Settled;
    public double Damping = 1.0;
    public double Response = 0.34;
    public double Epsilon = 0.002;

    public Spring(double initial, Action<double>? apply)
    {
        // The initial value is applied at once, so the target starts in its resting state.
        Value = Target = initial;
        _apply = apply;
        _apply?.Invoke(initial);
    }

    public bool IsMoving => Motion.IsActive(this);

    /// <summary>Anda até o alvo. Com "reduzir movimento" ligado, pula direto.</summary>
    public Spring To(double target, double? response = null, double? bounce = null)
    {
        if (response is double r) Response = r;
        if (bounce is double d) Damping = d;   // razão de amortecimento: 1 sem passar do alvo, 0.82 quica um pouco
        Target = target;
        if (Motion.Reduced) { Snap(target); return this; }
        // Already at rest on the target, so it snaps without registering for motion, and Settled
        // still fires.
        if (Math.Abs(Value - target) < Epsilon && Math.Abs(Velocity) < Epsilon) { Snap(target); return this; }
        Motion.Add(this);
        return this;
    }

    /// <summary>
    /// Always invokes apply and Settled, even when the value does not change.
    /// </summary>
    public void Snap(double v)
    {
        Motion.Remove(this);
        Value = Target = v;
        Velocity = 0;
        _apply?.Invoke(v);
        Settled?.Invoke();
    }

    /// <summary>Um passo de integração. Devolve false quando assentou.</summary>
    internal bool Step(double dt)
    {
        // Em unidades de resposta: o mesmo amortecimento vale qualquer distância
        double omega = 2 * Math.PI / Math.Max(0.01, Response);
        double k = omega * omega;
        double c = 2 * Damping * omega;
        // Passos curtos estabilizam força alta: sub-passo explícito
        int n = Math.Max(1, (int)Math.Ceiling(dt / (1.0 / 240)));
        double h = dt / n;
        for (int i = 0; i < n; i++)
        {
            double accel = -k * (Value - Target) - c * Velocity;
            Velocity += accel * h;
            Value += Velocity * h;
        }
        // Tolerance grows with the target's size. With target 500 and Epsilon 0.002, settling
        // needs |error| < 1.0 and |velocity| < 4.0.
        double scale = Math.Max(1, Math.Abs(Target));
        if (Math.Abs(Value - Target) < Epsilon * scale && Math.Abs(Velocity) < Epsilon * scale * 4)
        {
            Value = Target; Velocity = 0;
            _apply?.Invoke(Value);
            return false;
        }
        _apply?.Invoke(Value);
        return true;
    }
}
