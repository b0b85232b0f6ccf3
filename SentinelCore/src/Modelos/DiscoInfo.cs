/*
 * Immutable per-drive usage record; Unidade is required, so it must be set at creation and present
 * when deserializing.
 */
using System.Text.Json.Serialization;

namespace Sentinel.Core.Modelos;

public sealed record DiscoInfo
{
    [JsonPropertyName("drive")] public required string Unidade { get; init; }
    [JsonPropertyName("percent")] public double UsadoPercent { get; init; }
    [JsonPropertyName("free_gb")] public double LivreGb { get; init; }
    [JsonPropertyName("total_gb")] public double TotalGb { get; init; }
}
