/*
 * Immutable security-status record; every property is nullable, so a check that could not be read
 * stays null instead of being reported as false or zero.
 */
using System.Text.Json.Serialization;

namespace Sentinel.Core.Modelos;

public sealed record SegurancaInfo
{
    [JsonPropertyName("antivirus_name")] public string? AntivirusNome { get; init; }
    [JsonPropertyName("antivirus_enabled")] public bool? AntivirusAtivo { get; init; }
    [JsonPropertyName("antivirus_up_to_date")] public bool? AntivirusAtualizado { get; init; }
    [JsonPropertyName("pending_updates_count")] public int? AtualizacoesPendentes { get; init; }
    [JsonPropertyName("firewall_enabled")] public bool? FirewallAtivo { get; init; }
    [JsonPropertyName("disk_encrypted")] public bool? DiscoCriptografado { get; init; }
}
