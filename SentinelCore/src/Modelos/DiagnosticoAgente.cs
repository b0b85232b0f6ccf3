/*
 * Holds a point-in-time snapshot of the agent's internal state as an immutable record. Its JSON
 * field names come from the attributes, and it nests a list of SaudeModuloInfo entries for module
 * health.
 */
using System.Text.Json.Serialization;

namespace Sentinel.Core.Modelos;

/// <summary>
/// Instantaneo do estado interno do agente.
/// </summary>
public sealed record DiagnosticoAgente
{
    /// <summary>
    /// Nullable, so an unset uptime stays null instead of becoming 0.
    /// </summary>
    [JsonPropertyName("uptime_seconds")]
    public long? UptimeSegundos { get; init; }

    [JsonPropertyName("started_at")]   
    public DateTime? IniciadoEmUtc { get; init; }

    [JsonPropertyName("activation_state")]
    public string? EstadoAtivacao { get; init; }

    [JsonPropertyName("update_pending")]
    public bool AtualizacaoPendente { get; init; }

    /// <summary>
    /// A plain int defaults to 0 when not set, so an empty queue and an unset value look the same
    /// in JSON.
    /// </summary>
    [JsonPropertyName("offline_queue_pending")]
    public int FilaOfflinePendentes { get; init; }

    [JsonPropertyName("sends_ok")]
    public int EnviosComSucesso { get; init; }

    [JsonPropertyName("sends_failed")]
    public int EnviosComFalha { get; init; }

    [JsonPropertyName("last_send_error")]
    public string? UltimoErroEnvio { get; init; }

    [JsonPropertyName("modules")]
    public IReadOnlyList<SaudeModuloInfo> Modulos { get; init; }
}
