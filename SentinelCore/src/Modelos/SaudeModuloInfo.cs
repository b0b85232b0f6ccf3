/*
 * Records one module's health as an immutable record with snake_case JSON names; only Nome is
 * required.
 */
using System.Text.Json.Serialization;

namespace Sentinel.Core.Modelos;

/// <summary>
/// Estado de saude de um unico modulo do agente.
/// </summary>
public sealed record SaudeModuloInfo
{
    [JsonPropertyName("name")]                  public required string Nome { get; init; }
    [JsonPropertyName("last_success_at")]       public DateTime? UltimoSucessoUtc { get; init; }
    [JsonPropertyName("last_failure_at")]       public DateTime? UltimaFalhaUtc { get; init; }
    [JsonPropertyName("last_error")]            public string? UltimoErro { get; init; }
    /// <summary>
    /// A plain int, so an unset count is 0 rather than null.
    /// </summary>
    [JsonPropertyName("consecutive_failures")]  public int FalhasConsecutivas { get; init; }
}
