using System.Text.Json.Serialization;

namespace Sentinel.Core.Modelos;

/// <summary>Evento crítico ou de erro dos logs do Windows.</summary>
public sealed record EventoWindows
{
    [JsonPropertyName("log_name")] public required string Log { get; init; }
    [JsonPropertyName("provider_name")] public string? Provedor { get; init; }
    [JsonPropertyName("event_id")] public int EventoId { get; init; }

    /// <summary>"Critical" ou "Error" (nomes dos níveis 1 e 2 do Windows).</summary>
    [JsonPropertyName("level")] public required string Nivel { get; init; }
    [JsonPropertyName("message")] public string? Mensagem { get; init; }
    [JsonPropertyName("occurred_at")] public DateTime OcorreuEmUtc { get; init; }
}
