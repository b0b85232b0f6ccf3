using System.Text.Json.Serialization;

namespace Sentinel.Core.Modelos;

/// <summary>
/// Identifica o software cliente que esta falando com a API.
/// </summary>
public sealed record AgenteInfo
{
    /// <summary>
    /// Defaults to "sentinel" unless set explicitly.
    /// </summary>
    [JsonPropertyName("component")]
    public string Componente { get; init; } = "sentinel";

    [JsonPropertyName("version")]
    public required string Versao { get; init; }

    [JsonPropertyName("mode")]
    public required string Modo { get; init; }

    /// <summary>
    /// The initializer runs at construction, so a deserialized payload without this key gets the
    /// local receive time instead.
    /// </summary>
    [JsonPropertyName("collected_at")]
    public DateTime ColetadoEmUtc { get; init; } = DateTime.UtcNow;
}
