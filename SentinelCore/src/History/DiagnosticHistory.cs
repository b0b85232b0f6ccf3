using Sentinel.Core.Diagnostics;

namespace Sentinel.Core.History;

/// <summary>
/// Pairs a diagnostic result with its numeric storage identifier.
/// </summary>
public sealed record StoredDiagnostic(long Id, DiagnosticResult Diagnostic);

/// <summary>Maxima de température d'une journée UTC. Null pour une capacité absente.</summary>
public sealed record TemperatureMaximum(DateOnly DayUtc, double? CpuMaximumCelsius, double? GpuMaximumCelsius, DateTime UpdatedUtc);
