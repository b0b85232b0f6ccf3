/*
 * Defines the telemetry sent each collection cycle, mapping each property to a fixed snake_case
 * JSON name; only agent and machine are required, and every other section may be null.
 */
using System.Text.Json.Serialization;

namespace Sentinel.Core.Modelos;

/// <summary>Payload enviado pelo agente a cada ciclo de coleta.</summary>
public sealed record TelemetriaPayload
{
    /// <summary>
    /// Defaults to 1, so a payload that omits schema_version deserializes with 1.
    /// </summary>
    [JsonPropertyName("schema_version")] public int SchemaVersion { get; init; } = 1;
    [JsonPropertyName("agent")] public required AgenteInfo Agente { get; init; }
    [JsonPropertyName("machine")] public required MaquinaInfo Maquina { get; init; }
    [JsonPropertyName("inventory")] public InventarioInfo? Inventario { get; init; }
    [JsonPropertyName("metrics")] public MetricasInfo? Metricas { get; init; }
    [JsonPropertyName("battery")] public BateriaInfo? Bateria { get; init; }
    [JsonPropertyName("location")] public LocalizacaoInfo? Localizacao { get; init; }
    [JsonPropertyName("security")] public SegurancaInfo? Seguranca { get; init; }
    [JsonPropertyName("disks")] public IReadOnlyList<DiscoInfo>? Discos { get; init; }
    [JsonPropertyName("top_processes")] public IReadOnlyList<ProcessoInfo>? TopProcessos { get; init; }
    [JsonPropertyName("events")] public IReadOnlyList<EventoWindows>? Eventos { get; init; }
    [JsonPropertyName("diagnostics")] public DiagnosticoAgente? Diagnostico { get; init; }
}
