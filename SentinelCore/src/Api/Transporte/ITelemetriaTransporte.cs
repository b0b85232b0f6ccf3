using Sentinel.Core.Modelos;

namespace Sentinel.Core.Api.Transporte;

/// <summary>Forma de entregar o envelope de telemetria ao servidor.</summary>
public interface ITelemetriaTransporte
{
    /// <summary>Descrição curta do transporte, para log.</summary>
    string Nome { get; }

    /// <summary>Envia o envelope de telemetria.</summary>
    Task<ResultadoApi> EnviarAsync(TelemetriaPayload payload, CancellationToken ct = default);
}
