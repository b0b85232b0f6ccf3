/*
 * On each LocalizacaoSegundos cycle, collects the machine's location. The result goes to the
 * payload builder for the next telemetry, and into the persisted agent state when one was
 * obtained.
 */
using Microsoft.Extensions.Options;
using Sentinel.Core.Armazenamento;
using Sentinel.Core.Coleta;
using Sentinel.Core.Configuracao;

namespace Sentinel.Service.Modulos;

public sealed class ModuloLocalizacao : ModuloBase
{
    private readonly ILocalizacaoColetor _localizacao;
    private readonly MontadorPayload _montador;
    private readonly IOptionsMonitor<SentinelOptions> _opcoes;

    public ModuloLocalizacao(
        ILocalizacaoColetor localizacao,
        MontadorPayload montador,
        IOptionsMonitor<SentinelOptions> opcoes,
        ILogger<ModuloLocalizacao> log)
        : base(log)
    {
        _localizacao = localizacao;
        _montador = montador;
        _opcoes = opcoes;
    }

    public override string Nome => "Localização";
    public override TimeSpan Intervalo => TimeSpan.FromSeconds(_opcoes.CurrentValue.Coleta.LocalizacaoSegundos);

    protected override async Task ExecutarCicloAsync(CancellationToken ct)
    {
        var localizacao = await _localizacao.ColetarAsync(ct);
        // The builder receives the result even when it is null, so the next telemetry carries no
        // location.
        _montador.DefinirLocalizacao(localizacao);
        // The persisted state only changes on a non-null result, so it keeps the last known
        // location when a collection yields nothing.
        if (localizacao != null)
        {
            EstadoAgenteStore.Atualizar(e => e.UltimaLocalizacao = localizacao);
        }
    }
}
