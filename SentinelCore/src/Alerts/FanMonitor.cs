namespace Sentinel.Core.Alerts;

/// <summary>
/// Une lecture RPM d'un ventilateur, dans une forme stable pour la détection et pour
/// l'état lisible.
/// </summary>
public sealed record FanReading(
    string Id,
    string Name,
    FanReadingRole Role,
    double? Rpm);

/// <summary>
/// Un ventilateur observé à l'arrêt, résumé pour l'état public du domaine d'alertes.
/// </summary>
public sealed record FanAnomaly(
    string Id,
    string Name,
    FanReadingRole Role,
    double Rpm,
    AlertSeverity Severity,
    DateTime StoppedSince);
