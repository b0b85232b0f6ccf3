using Microsoft.Extensions.Logging;
using Sentinel.Core.Modelos;

namespace Sentinel.Core.Api.Transporte;

/// <summary>
/// Transporte principal: manda o envelope unificado inteiro para <c>POST /api/telemetry</c> pelo
/// pipeline de envio existente (<c>ISentinelApiClient.EnviarAsync</c>). Esta classe não conta
/// falhas — só representa uma tentativa íntegra do envelope contra o endpoint novo.
/// </summary>
public sealed class TransporteUnificado : ITelemetriaTransporte
{
    private readonly Func<ISentinelApiClient> _cliente;
    private readonly ILogger<TransporteUnificado> _log;

    /// <inheritdoc />
    public string Nome => "unificado (POST /api/telemetry)";

    public TransporteUnificado(Func<ISentinelApiClient> cliente, ILogger<TransporteUnificado> log)
    {
        _cliente = cliente;
        _log = log;
    }

    /// <inheritdoc />
    public async Task<ResultadoApi> EnviarAsync(TelemetriaPayload payload, CancellationToken ct = default)
    {
        // A fresh client is resolved for every attempt.
        var cliente = _cliente();
        var resultado = await cliente.EnviarAsync(
            HttpMethod.Post,
            "/api/telemetry",
            payload,
            mensagemSucesso: "Telemetria enviada.",
            ct: ct).ConfigureAwait(false);

        // Only success is logged here; failures are passed back untouched so that the caller
        // classifies them.
        if (resultado.Sucesso)
        {
            _log.LogDebug("Telemetria unificada enviada (schema v{Versao}).", payload.SchemaVersion);
        }

        return resultado;
    }
}
