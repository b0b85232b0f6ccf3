/*
 * Carries a machine's identity as an immutable record whose JSON names come from the attributes;
 * only Hostname and Serial must be set at construction.
 */
using System.Text.Json.Serialization;

namespace Sentinel.Core.Modelos;

/// <summary>
/// Identifica a maquina: hostname, serial, IP, MAC, dominio.
/// </summary>
public sealed record MaquinaInfo
{
    [JsonPropertyName("hostname")]
    public required string Hostname { get; init; }

    [JsonPropertyName("serial")]
    public required string Serial { get; init; }

    [JsonPropertyName("patrimony")]
    public string? Patrimonio { get; init; }

    [JsonPropertyName("os")]
    public string? SistemaOperacional { get; init; }

    [JsonPropertyName("ip")]
    public string? Ip { get; init; }

    [JsonPropertyName("mac")]
    public string? Mac { get; init; }

    [JsonPropertyName("domain")]
    public string? Dominio { get; init; }

    [JsonPropertyName("logged_user")]
    public string? UsuarioLogado { get; init; }

    /// <summary>
    /// Nullable, so an unknown boot time stays null rather than taking a default.
    /// </summary>
    [JsonPropertyName("last_boot_at")]
    public DateTime? UltimoBootUtc { get; init; }

    /// <summary>
    /// Is "online" unless the creator sets it in an object initializer.
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; init; } = "online";
}
