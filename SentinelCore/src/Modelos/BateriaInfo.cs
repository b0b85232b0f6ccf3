/*
 * Immutable battery snapshot mapped to snake_case JSON keys through JsonPropertyName; only the
 * presence flag is non-nullable, so every other reading can stay null when it was not obtained.
 */
using System.Text.Json.Serialization;

namespace Sentinel.Core.Modelos;

public sealed record BateriaInfo
{
    /// <summary>
    /// Defaults to false when the key is absent, so a missing battery and an omitted field look the
    /// same.
    /// </summary>
    [JsonPropertyName("present")] public bool Presente { get; init; }
    [JsonPropertyName("percent")] public int? Percent { get; init; }
    [JsonPropertyName("charging")] public bool? Carregando { get; init; }
    [JsonPropertyName("ac_connected")] public bool? NaTomada { get; init; }
    [JsonPropertyName("design_capacity_mwh")] public long? CapacidadeProjetoMwh { get; init; }
    [JsonPropertyName("full_charge_capacity_mwh")] public long? CapacidadeCargaCompletaMwh { get; init; }
    [JsonPropertyName("health_percent")] public double? SaudePercent { get; init; }
    [JsonPropertyName("cycle_count")] public int? CiclosDeCarga { get; init; }
    [JsonPropertyName("chemistry")] public string? Quimica { get; init; }
    [JsonPropertyName("estimated_runtime_minutes")] public int? AutonomiaEstimadaMinutos { get; init; }
}
