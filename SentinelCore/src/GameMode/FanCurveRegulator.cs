using System;

namespace Sentinel.Core.GameMode;

/// <summary>
/// Pure closed-loop fan speed decision.
///
/// This intentionally sits outside <see cref="FanArbiter"/>'s phase policy so other Game Mode extensions can
/// ask for an independent profile without borrowing and racing the existing temporary peak/relief state.
/// </summary>
public static class FanCurveRegulator
{
    /// <summary>
    /// Percent points a falling speed may drop per cycle: Soft 2, otherwise 1.
    /// </summary>
    public const double SoftFallPointsPerCycle = 2.0;
    public const double SlowFallPointsPerCycle = 1.0;

    public static double? TemperatureFor(
        FanChannelKind kind,
        (double? Cpu, double? Gpu) temperatures) => kind switch
    {
        FanChannelKind.Cpu => FanCustomCurve.HottestOf((temperatures.Cpu, null)) ?? FanCustomCurve.HottestOf(temperatures),
        FanChannelKind.Gpu => FanCustomCurve.HottestOf((null, temperatures.Gpu)) ?? FanCustomCurve.HottestOf(temperatures),
        _ => FanCustomCurve.HottestOf(temperatures),
    };

    public static double TargetFor(
        FanCurveProfile profile,
        FanChannelKind kind,
        (double? Cpu, double? Gpu) temperatures)
    {
        var hottest = FanCustomCurve.HottestOf(temperatures);

        // Reliability always outranks body noise: once any telemetry crosses the final ramp, force maximum for
        // every channel.
        if (hottest is { } value && value >= FanCustomCurve.EmergencyTemperatureC)
        {
            return FanCustomCurve.MaxPercent;
        }

        // Per-role channels read their own sensor and fall back to both readings when it gives
        // nothing; Case and single-curve profiles use the hottest.
        var curveTemperature = profile.PerRole ? TemperatureFor(kind, temperatures) : hottest;
        return profile.CurveFor(kind).PercentFor(curveTemperature);
    }

    public static double NextPercent(double? previous, double target, FanSmoothing smoothing)
    {
        // Rises and first readings apply at once; only falls are paced.
        if (previous is not { } prior || smoothing == FanSmoothing.Off || target >= prior)
        {
            return target;
        }

        var fallStep = smoothing == FanSmoothing.Soft ? SoftFallPointsPerCycle : SlowFallPointsPerCycle;
        // Max keeps the step from passing the target: prior 41, target 40, Soft gives 40, not 39.
        return Math.Max(target, prior - fallStep);
    }
}
