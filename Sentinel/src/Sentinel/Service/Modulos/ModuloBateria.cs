using Microsoft.Extensions.Options;
using Sentinel.Core.Armazenamento;
using Sentinel.Core.Coleta;
using Sentinel.Core.Configuracao;

namespace Sentinel.Service.Modulos;

/// <summary>
/// Lê a saúde da bateria local no intervalo de Coleta.BateriaSegundos e injeta no payload
/// da próxima telemetria.
/// </summary>
public sealed class ModuloBateria : ModuloBase
{
    private readonly IBateriaColetor _bateria;
    private readonly MontadorPayload _montador;
    private readonly IOptionsMonitor<SentinelOptions> _opcoes;

    public ModuloBateria(
        IBateriaColetor bateria,
        MontadorPayload montador,
        IOptionsMonitor<SentinelOptions> opcoes,
        ILogger<ModuloBateria> log)
        : base(log)
    {
        _bateria = bateria;
        _montador = montador;
        _opcoes = opcoes;
    }

    public override string Nome => "Bateria";
    /// <summary>
    /// Read on every access, so a changed BateriaSegundos applies to the next wait.
    /// </summary>
    public override TimeSpan Intervalo => TimeSpan.FromSeconds(_opcoes.CurrentValue.Coleta.BateriaSegundos);

    // A saúde da bateria muda devagar - não precisa coletar na partida.
    public override bool ExecutarNaPartida => false;

    protected override async Task ExecutarCicloAsync(CancellationToken ct)
    {
        var bateria = await _bateria.ColetarAsync(ct);
        // Stored even when SaudePercent is null; only the log line depends on it.
        _montador.DefinirBateria(bateria);
        EstadoAgenteStore.Atualizar(e => e.UltimaBateria = bateria);
        if (bateria?.SaudePercent is { } saude)
        {
            // The threshold is strict: 69.9 logs a Warning and 70.0 logs at Debug.
            var nivel = saude < 70 ? LogLevel.Warning : LogLevel.Debug;
            Log.Log(nivel, "Saúde da bateria: {Saude:F1}% da capacidade de projeto.", saude);
        }
    }
}
