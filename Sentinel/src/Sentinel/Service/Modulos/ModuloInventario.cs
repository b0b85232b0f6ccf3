/*
 * On each InventarioSegundos cycle, collects the inventory and stores the result in two places.
 * The payload builder gets it for the next telemetry send, and the persisted agent state keeps it
 * as the last known inventory.
 */
using Microsoft.Extensions.Options;
using Sentinel.Core.Armazenamento;
using Sentinel.Core.Coleta;
using Sentinel.Core.Configuracao;

namespace Sentinel.Service.Modulos;

public sealed class ModuloInventario : ModuloBase
{
    private readonly IInventarioColetor _inventario;
    private readonly MontadorPayload _montador;
    private readonly IOptionsMonitor<SentinelOptions> _opcoes;

    public ModuloInventario(
        IInventarioColetor inventario,
        MontadorPayload montador,
        IOptionsMonitor<SentinelOptions> opcoes,
        ILogger<ModuloInventario> log)
        : base(log)
    {
        _inventario = inventario;
        _montador = montador;
        _opcoes = opcoes;
    }

    public override string Nome => "Inventário";
    public override TimeSpan Intervalo => TimeSpan.FromSeconds(_opcoes.CurrentValue.Coleta.InventarioSegundos);

    protected override async Task ExecutarCicloAsync(CancellationToken ct)
    {
        var inventario = await _inventario.ColetarAsync(ct);
        // No null check here, unlike the location module. Whatever the collector returns replaces
        // the previous value in both the builder and the state.
        _montador.DefinirInventario(inventario);
        EstadoAgenteStore.Atualizar(e => e.UltimoInventario = inventario);
    }
}
