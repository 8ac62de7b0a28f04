using System;

namespace OvrPager.Client.Ui;

/// <summary>Easing / envelope helpers.</summary>
public static class Easing
{
    public static float Sat(float x) => x < 0f ? 0f : (x > 1f ? 1f : x);

    /// <summary>Normalized phase of <paramref name="now"/> within [start, start+duration].</summary>
    public static float Phase(double now, double start, double duration)
    {
        // A start of zero or less means the interval is unset, so the phase stays 0 and the
        // element rests at its initial pose. A duration of zero or less returns 0 rather than
        // dividing by zero.
        if (start <= 0 || duration <= 0) return 0f;
        return Sat((float)((now - start) / duration));
    }

    /// <summary>Hermite smoothstep, 0 → 1.</summary>
    public static float Smooth(float t)
    {
        t = Sat(t);
        return t * t * (3f - 2f * t);
    }

    /// <summary>Decelerate: fast start, gentle end. 0 → 1.</summary>
    public static float OutCubic(float t) { t = Sat(t) - 1f; return t * t * t + 1f; }

    /// <summary>Accelerate: gentle start, fast end. 0 → 1.</summary>
    public static float InCubic(float t) { t = Sat(t); return t * t * t; }

    /// <summary>Quartic ease-out.</summary>
    public static float OutQuart(float t) { t = 1f - Sat(t); return 1f - t * t * t * t; }

    /// <summary>Overshoot then settle.</summary>
    public static float OutBack(float t, float amp = 1.70158f)
    {
        t = Sat(t) - 1f;
        // Ends meet exactly. At t=0 this gives 1-(amp+1)+amp=0, and at t=1 it gives 1. The default
        // amp peaks about 10% past 1.
        return 1f + (amp + 1f) * t * t * t + amp * t * t;
    }

    /// <summary>Damped elastic settle.</summary>
    public static float OutElastic(float t, float freq = 3f, float decay = 6f)
    {
        t = Sat(t);
        if (t <= 0f) return 0f;
        if (t >= 1f) return 1f;
        // The trailing (1-t) pulls the wobble to zero at t=1, so the curve lands on 1 without a
        // jump.
        return 1f - MathF.Cos(t * MathF.PI * 2f * freq) * MathF.Exp(-decay * t) * (1f - t);
    }

    /// <summary>Linear mix.</summary>
    public static float Lerp(float a, float b, float t) => a + (b - a) * t;

    /// <summary>0 → 1 → 0 over t (peak at t=0.5), smoothed.</summary>
    public static float Bell(float t)
    {
        t = Sat(t);
        // Folds t so both halves rise to 1 at 0.5. For example, t=0.25 gives Smooth(0.5)=0.5.
        return Smooth(t < 0.5f ? t * 2f : (1f - t) * 2f);
    }

    /// <summary>Slow continuous oscillation 0..1.</summary>
    public static float Osc(double now, double hz, double phase = 0d)
        => 0.5f + 0.5f * MathF.Sin((float)((now * hz + phase) * System.Math.PI * 2d));
}
