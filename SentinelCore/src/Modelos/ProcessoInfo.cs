using System.Text.Json.Serialization;

namespace Sentinel.Core.Modelos;

/// <summary>Um dos processos que mais consomem memória: só nome, tempo de CPU e memória.</summary>
public sealed record ProcessoInfo
{
    [JsonPropertyName("name")] public required string Nome { get; init; }

    /// <summary>Tempo de CPU acumulado desde o início do processo, em segundos.</summary>
    [JsonPropertyName("cpu_seconds")] public double CpuSegundos { get; init; }

    [JsonPropertyName("memory_mb")] public double MemoriaMb { get; init; }
}
