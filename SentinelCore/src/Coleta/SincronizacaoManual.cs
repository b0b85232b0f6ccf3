using Microsoft.Extensions.Logging;
using Sentinel.Core.Api;
using Sentinel.Core.Armazenamento;
using Sentinel.Core.Modelos;

using System.Diagnostics;

namespace Sentinel.Core.Coleta;

/// <summary>
/// Lê em paralelo os hardwares coletáveis, monta a telemetria e envia ao Sentinel imediatamente.
/// Usada pela ação "Sincronizar agora" na bandeja, para checagens de estação e inventário.
/// </summary>
public sealed class SincronizacaoManual
{
    private readonly IIdentidadeColetor _identidade;
    private readonly IInventarioColetor _inventario;
    private readonly IMetricasColetor _metricas;
    private readonly ISegurancaColetor _seguranca;
    private readonly IBateriaColetor _bateria;
    private readonly ILocalizacaoColetor _localizacao;
    private readonly MontadorPayload _montador;
    private readonly ISentinelApiClient _api;
    private readonly ILogger<SincronizacaoManual> _log;

    public SincronizacaoManual(
        IIdentidadeColetor identidade,
        IInventarioColetor inventario,
        IMetricasColetor metricas,
        ISegurancaColetor seguranca,
        IBateriaColetor bateria,
        ILocalizacaoColetor localizacao,
        MontadorPayload montador,
        ISentinelApiClient api,
        ILogger<SincronizacaoManual> log)
    {
        _identidade = identidade;
        _inventario = inventario;
        _metricas = metricas;
        _seguranca = seguranca;
        _bateria = bateria;
        _localizacao = localizacao;
        _montador = montador;
        _api = api;
        _log = log;
    }

    /// <summary>Coleta tudo e envia. Lança <see cref="OperationCanceledException"/> se cancelado.</summary>
    public async Task<ResultadoSincronizacao> ExecutarAsync(CancellationToken ct = default)
    {
        // The same stopwatch times both the success result and the failure result, so Duracao
        // always covers the whole attempt, including a failed send.
        var relogio = Stopwatch.StartNew();
        _log.LogInformation("Sincronização manual iniciada.");

        try
        {
            // Leituras independentes rodam em paralelo.
            var tarefaMaquina = _identidade.ColetarAsync(ct);
            var tarefaInventario = _inventario.ColetarAsync(ct);
            var tarefaMetricas = _metricas.ColetarAsync(ct);
            var tarefaSeguranca = _seguranca.ColetarAsync(ct);
            // Disks and top processes come from the security collector but are separate tasks, so
            // one slow query does not hold up the others.
            var tarefaDiscos = _seguranca.ColetarDiscosAsync(ct);
            // Asks for the top 5 processes; changing this count changes what the payload and the
            // interface show.
            var tarefaProcessos = _seguranca.ColetarTopProcessosAsync(5, ct);
            var tarefaBateria = _bateria.ColetarAsync(ct);
            var tarefaLocalizacao = _localizacao.ColetarAsync(ct);

            // WhenAll surfaces the first failure, so if any single reading throws, the whole sync
            // falls to the generic catch and nothing is sent.
            await Task.WhenAll(
                tarefaMaquina, tarefaInventario, tarefaMetricas, tarefaSeguranca, tarefaDiscos, tarefaProcessos,
                tarefaBateria, tarefaLocalizacao);

            // Each await here finishes at once because WhenAll has already completed; the order
            // only sets the order of the builder calls.
            _montador.DefinirMaquina(await tarefaMaquina);
            _montador.DefinirInventario(await tarefaInventario);
            _montador.DefinirMetricas(await tarefaMetricas);
            _montador.DefinirBateria(await tarefaBateria);
            _montador.DefinirLocalizacao(await tarefaLocalizacao);
            _montador.DefinirSeguranca(await tarefaSeguranca, await tarefaDiscos, await tarefaProcessos);

            // A null payload means the machine identity could not be built; in that case nothing
            // is sent and the store is left untouched.
            var payload = _montador.Montar();
            if (payload is null)
                return new ResultadoSincronizacao(false, "Não foi possível identificar esta máquina.", relogio.Elapsed);

            ResultadoApi resultado = await _api.EnviarTelemetriaAsync(payload, ct);

            // Reflete na interface o último envio (inclusive as checagens desta coleta).
            EstadoAgenteStore.Atualizar(estado =>
            {
                estado.UltimasMetricas = payload.Metricas;
                estado.UltimaBateria = payload.Bateria;
                estado.UltimoInventario = payload.Inventario;
                estado.UltimaSeguranca = payload.Seguranca;
                estado.UltimaLocalizacao = payload.Localizacao;
                estado.UltimosDiscos = payload.Discos;
                estado.RegistrarEnvio(resultado);
            });

            relogio.Stop();
            _log.LogInformation("Sincronização manual concluída em {Segundos:F1}s: {Resultado}",
                relogio.Elapsed.TotalSeconds, resultado.Sucesso ? "enviado" : resultado.Mensagem);

            return new ResultadoSincronizacao(
                resultado.Sucesso,
                resultado.Sucesso ? "Dados coletados e enviados com sucesso." : resultado.Mensagem,
                relogio.Elapsed);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            relogio.Stop();
            _log.LogError(ex, "Sincronização manual falhou.");
            return new ResultadoSincronizacao(false, ex.Message, relogio.Elapsed);
        }
    }
}
