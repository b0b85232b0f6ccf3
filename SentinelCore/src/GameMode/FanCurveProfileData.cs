using System;
using System.Collections.Generic;

namespace Sentinel.Core.GameMode;

/// <summary>
/// Une courbe de ventilation nommée.
/// </summary>
public sealed record FanCurveProfileData(
    Guid Id,
    string Name,
    bool PerRole,
    IReadOnlyList<FanCurvePoint> Points,
    IReadOnlyList<FanCurvePoint>? CpuPoints = null,
    IReadOnlyList<FanCurvePoint>? GpuPoints = null,
    IReadOnlyList<FanCurvePoint>? CasePoints = null,
    FanSmoothing Smoothing = FanSmoothing.Off);

/// <summary>
/// Plage quotidienne, en minutes depuis minuit.
/// </summary>
public sealed record FanNightSchedule(
    bool Enabled,
    int FromMinute,
    int ToMinute,
    Guid? ProfileId)
{
    /// <summary>
    /// Default window is 23:00 to 07:00, that is minutes 1380 to 420.
    /// </summary>
    public static FanNightSchedule Disabled { get; } = new(false, 23 * 60, 7 * 60, null);

    /// <summary>Vrai si l’heure locale donnée tombe dans la plage quotidienne.</summary>
    public bool Contains(DateTime localTime)
    {
        // Seconds are ignored: 06:59:59 counts as minute 419.
        var minute = localTime.Hour * 60 + localTime.Minute;
        // From at or after To wraps past midnight: with 1380 to 420, 23:30 and 06:59 match and
        // 07:00 does not. Equal bounds match every minute.
        return FromMinute >= ToMinute
            ? minute >= FromMinute || minute < ToMinute
            : minute >= FromMinute && minute < ToMinute;
    }
}
