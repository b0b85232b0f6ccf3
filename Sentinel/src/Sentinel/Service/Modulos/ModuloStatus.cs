/*
 * On each StatusSegundos cycle, gathers security state, disks and the top five processes. These
 * are queued in the payload builder, and security and disks are also saved to the agent state.
 * While no asset ID is stored locally, the cycle then tries asset self-registration. This needs
 * the BIOS serial and sends inventory and battery presence to the API. The returned ID is
 * persisted to PatrimonioStore and the agent state, and later cycles skip registration.
 */
using Microsoft.Extensions.Options;
using Sentinel.Core.Api;
using Sentinel.Core.Armazenamento;
using Sentinel.Core.Coleta;
using Sentinel.Core.Configuracao;

namespace Sentinel.Service.Modulos;

public sealed class ModuloStatus : ModuloBase
{
    private readonly ISegurancaColetor _seguranca;
    private readonly IIdentidadeColetor _identidade;
    private readonly IInventarioColetor _inventario;
    private readonly IBateriaColetor _bateria;
    private readonly MontadorPayload _montador;
    private readonly ISentinelApiClient _api;
    private readonly IOptionsMonitor<SentinelOptions> _opcoes;

    public ModuloStatus(
        ISegurancaColetor seguranca,
        IIdentidadeColetor identidade,
        IInventarioColetor inventario,
        IBateriaColetor bateria,
        MontadorPayload montador,
        ISentinelApiClient api,
        IOptionsMonitor<SentinelOptions> opcoes,
        ILogger<ModuloStatus> log)
        : base(log)
    {
        _seguranca = seguranca;
        _identidade = identidade;
        _inventario = inventario;
        _bateria = bateria;
        _montador = montador;
        _api = api;
        _opcoes = opcoes;
    }

    public override string Nome => "Status";
    public override TimeSpan Intervalo => TimeSpan.FromSeconds(_opcoes.CurrentValue.Coleta.StatusSegundos);

    protected override async Task ExecutarCicloAsync(CancellationToken ct)
    {
        var seguranca = await _seguranca.ColetarAsync(ct);
        var discos = await _seguranca.ColetarDiscosAsync(ct);
        // The top processes reach only the payload builder; they are not written to the agent
        // state.
        var top = await _seguranca.ColetarTopProcessosAsync(5, ct);
        _montador.DefinirSeguranca(seguranca, discos, top);                        // entra na PRÓXIMA telemetria
        EstadoAgenteStore.Atualizar(e => { e.UltimaSeguranca = seguranca; e.UltimosDiscos = discos; });

        // Auto-cadastro de patrimônio: se ainda não há ID salvo, tenta de novo a cada ciclo
        // até o servidor reconhecer o serial. Sucesso → salva localmente e segue a vida.
        await AutoRegistrarPatrimonioAsync(ct);
    }

    private async Task AutoRegistrarPatrimonioAsync(CancellationToken ct)
    {
        // Once an ID is stored, no collection or API call happens here.
        if (PatrimonioStore.Ler() != null) return;  // já tem ID

        var maquina = await _identidade.ColetarAsync(ct);
        if (string.IsNullOrWhiteSpace(maquina.Serial))
        {
            // Without a serial the API is not called; the next cycle tries again.
            Log.LogDebug("Auto-cadastro de patrimônio adiado - serial da BIOS indisponível.");
            return;
        }

        var inventario = await _inventario.ColetarAsync(ct);
        var bateria = await _bateria.ColetarAsync(ct);
        // bateria?.Presente passes null when the battery collector returns nothing.
        var (ok, patrimonio, msg) = await _api.AutoRegistrarPatrimonioAsync(
            maquina, inventario, bateria?.Presente, ct);

        // A success with an empty ID saves nothing and logs nothing, so registration is retried
        // next cycle.
        if (ok && !string.IsNullOrWhiteSpace(patrimonio))
        {
            PatrimonioStore.Salvar(patrimonio);
            EstadoAgenteStore.Atualizar(e => e.Patrimonio = patrimonio);
            Log.LogInformation("Máquina cadastrada como patrimônio {Patrimonio}.", patrimonio);
        }
        else if (!ok)
        {
            // Logged only at Debug because this failure recurs every cycle until the server
            // accepts the serial.
            Log.LogDebug("Auto-cadastro de patrimônio não concluído: {Mensagem}", msg);
        }
    }
}
