/*
 * Each cycle asks the server for the pending remote actions and handles them one at a time, in the
 * order returned. Each action goes to the executor registered for its type, and the result is
 * confirmed back to the server. Unknown types and executor exceptions both become failure
 * confirmations, so the action still leaves the pending state. Cancellation of the cycle token is
 * rethrown and stops the loop without confirming the current action.
 */
using Microsoft.Extensions.Options;
using Sentinel.Core.Api;
using Sentinel.Core.Configuracao;
using Sentinel.Core.Modelos;

namespace Sentinel.Service.Modulos;

public sealed class ModuloAcoesRemotas : ModuloBase
{
    private readonly ISentinelApiClient _api;
    private readonly IReadOnlyDictionary<string, IExecutorAcaoRemota> _executores;
    private readonly IOptionsMonitor<SentinelOptions> _opcoes;

    public ModuloAcoesRemotas(
        ISentinelApiClient api,
        IEnumerable<IExecutorAcaoRemota> executores,
        IOptionsMonitor<SentinelOptions> opcoes,
        ILogger<ModuloAcoesRemotas> log)
        : base(log)
    {
        _api = api;
        // Lookup by Tipo ignores case, and ToDictionary throws on duplicate keys, so two executors
        // whose types differ only by case would fail construction.
        _executores = executores.ToDictionary(e => e.Tipo, StringComparer.OrdinalIgnoreCase);
        _opcoes = opcoes;
    }

    public override string Nome => "Ações remotas";
    /// <summary>
    /// Recomputed from the current options each time it is read.
    /// </summary>
    public override TimeSpan Intervalo => TimeSpan.FromSeconds(_opcoes.CurrentValue.Coleta.AcoesRemotasSegundos);

    protected override async Task ExecutarCicloAsync(CancellationToken ct)
    {
        var acoes = await _api.BuscarAcoesPendentesAsync(ct);
        foreach (var acao in acoes)
        {
            // Checked between actions so a shutdown does not start the next one.
            ct.ThrowIfCancellationRequested();

            if (!_executores.TryGetValue(acao.Tipo, out var executor))
            {
                // Ação que esta versão do agente ainda não sabe executar: confirma como
                // falha explícita - sem isto a ação fica presa em "Pendente" pra sempre.
                Log.LogWarning("Ação remota de tipo desconhecido: {Tipo} (id={Id}).", acao.Tipo, acao.Id);
                await _api.ConfirmarAcaoAsync(acao.Id, false, "Tipo de ação não suportado por esta versão do agente: " + acao.Tipo, ct);
                continue;
            }

            ResultadoAcaoRemota resultado;
            try
            {
                resultado = await executor.ExecutarAsync(acao, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only the cycle's own cancellation is rethrown. A cancellation from any other
                // source falls to the generic catch and is reported as a failed action.
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception becomes a failed result carrying its message, so the
                // confirmation below still runs.
                resultado = ResultadoAcaoRemota.Erro(ex.Message);
            }

            // If this call throws, the rest of this batch is left for a later cycle.
            await _api.ConfirmarAcaoAsync(acao.Id, resultado.Sucesso, resultado.MensagemErro, ct);
            if (resultado.Sucesso)
            {
                Log.LogInformation("Ação remota '{Tipo}' (id={Id}) aplicada.", acao.Tipo, acao.Id);
            }
            else
            {
                Log.LogWarning("Ação remota '{Tipo}' (id={Id}) falhou: {Erro}", acao.Tipo, acao.Id, resultado.MensagemErro);
            }
        }
    }
}
