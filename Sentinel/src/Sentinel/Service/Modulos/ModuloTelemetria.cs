using Microsoft.Extensions.Options;
using Sentinel.Core.Api;
using Sentinel.Core.Armazenamento;
using Sentinel.Core.Coleta;
using Sentinel.Core.Configuracao;

namespace Sentinel.Service.Modulos;

/// <summary>
/// Envia a telemetria no ritmo do status: identidade e métricas do momento, mais o que os outros
/// módulos já deixaram no montador. O resultado do envio fica no estado do agente.
/// </summary>
public sealed class ModuloTelemetria : ModuloBase
{
    private readonly IIdentidadeColetor _identidade;
    private readonly IMetricasColetor _metricas;
    private readonly MontadorPayload _montador;
    private readonly ISentinelApiClient _api;
    private readonly IOptionsMonitor<SentinelOptions> _opcoes;

    public ModuloTelemetria(
        IIdentidadeColetor identidade,
        IMetricasColetor metricas,
        MontadorPayload montador,
        ISentinelApiClient api,
        IOptionsMonitor<SentinelOptions> opcoes,
        ILogger<ModuloTelemetria> log)
        : base(log)
    {
        _identidade = identidade;
        _metricas = metricas;
        _montador = montador;
        _api = api;
        _opcoes = opcoes;
    }

    public override string Nome => "Telemetria";
    public override TimeSpan Intervalo => TimeSpan.FromSeconds(_opcoes.CurrentValue.Coleta.StatusSegundos);

    protected override async Task ExecutarCicloAsync(CancellationToken ct)
    {
        _montador.DefinirMaquina(await _identidade.ColetarAsync(ct));
        var metricas = await _metricas.ColetarAsync(ct);
        _montador.DefinirMetricas(metricas!);

        var resultado = await _api.EnviarTelemetriaAsync(_montador.Montar()!, ct);
        EstadoAgenteStore.Atualizar(e =>
        {
            e.UltimasMetricas = metricas;
            e.RegistrarEnvio(resultado);
        });
        if (!resultado.Sucesso)
        {
            Log.LogWarning("Envio da telemetria falhou: {Mensagem}", resultado.Mensagem);
        }
    }
}
