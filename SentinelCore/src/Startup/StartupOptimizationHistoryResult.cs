using System.Text.Json;
using Microsoft.Win32;

namespace Sentinel.Core.Startup;

/// <summary>Résultat d'écriture dans l'historique d'optimisation.</summary>
public sealed record StartupOptimizationHistoryResult(
    bool Success,
    string? Message);
