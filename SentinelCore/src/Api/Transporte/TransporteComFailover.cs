using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Sentinel.Core.Configuracao;
using Sentinel.Core.Modelos;

namespace Sentinel.Core.Api.Transporte;

/// <summary>
/// Decorador de failover de <see cref="ITelemetriaTransporte"/> entre os dois endpoints do Sentinel:
/// a VPS de métricas (transporte principal) e o site principal (transporte alternativo, em
/// <c>SentinelOptions.AuthBaseUrl</c>), para blindar o cliente contra a queda da VPS.
/// </summary>
/// <remarks>
/// Política:
/// <list type="number">
///   <item>Tenta a VPS; <see cref="FalhasParaFailover"/> falhas seguidas (falha de conexão ou HTTP 5xx)
///         entram em estado "VPS fora" e o failover começa.
///         Um envio bem-sucedido zera o contador e encerra o failover.</item>
///   <item>Estando fora e passado o intervalo de nova tentativa, a VPS é sondada de novo: se voltou,
///         tudo retorna à VPS; se não, a telemetria segue pelo site enquanto a sondagem se repete.</item>
///   <item>Se o próprio site não puder ser usado como alternativa (<c>AuthBaseUrl</c> vazio ou
///         <i>igual</i> ao <c>BaseUrl</c> da VPS — o transporte principal já é o endpoint do site,
///         então não há outro canal para onde migrar) ou a falha for do payload (4xx da VPS), o
///         resultado original é retornado como está.</item>
/// </list>
/// </remarks>
public sealed class TransporteComFailover : ITelemetriaTransporte
{
    /// <summary>Intervalo entre as novas tentativas de retorno à VPS enquanto em failover.</summary>
    public static readonly TimeSpan IntervaloNovaTentativaVps = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Quantidade de falhas seguidas na VPS antes de entrar em failover. Padrão de produção: 3, para
    /// blindar também contra uma queda momentânea da rede/DNS — um único erro transitório não deve
    /// rotear a telemetria da máquina para o site por 5 minutos.
    /// </summary>
    public const int FalhasParaFailover = 3;

    private readonly TransporteUnificado _vps;
    private readonly TransporteLegado _site;
    private readonly IOptionsMonitor<SentinelOptions> _opcoes;
    private readonly ILogger<TransporteComFailover> _log;
    private readonly Func<DateTime> _agora;
    private int _falhasSeguidas;
    private DateTime _proximaTentativaVps = DateTime.MinValue;

    /// <summary>True enquanto a VPS está fora e a telemetria segue pelo site.</summary>
    public bool EmFailover { get; private set; }

    /// <inheritdoc />
    public string Nome => "unificado (POST /api/telemetry) com failover para o site";

    /// <summary>
    /// <paramref name="agora"/> é injetável apenas para testes criarem uma linha do tempo artificial
    /// (nunca passe o argumento em código de produção).
    /// </summary>
    public TransporteComFailover(
        TransporteUnificado vps,
        TransporteLegado site,
        IOptionsMonitor<SentinelOptions> opcoes,
        ILogger<TransporteComFailover> log,
        Func<DateTime>? agora = null)
    {
        _vps = vps;
        _site = site;
        _opcoes = opcoes;
        _log = log;
        _agora = agora ?? (() => DateTime.UtcNow);
    }

    /// <inheritdoc />
    public async Task<ResultadoApi> EnviarAsync(TelemetriaPayload payload, CancellationToken ct = default)
    {
        ResultadoApi? ultimoDaVps = null;

        // Enters the VPS branch when not in failover, or when in failover and the retry time has
        // come; otherwise the VPS is skipped and ultimoDaVps stays null.
        if (!EmFailover || _agora() >= _proximaTentativaVps)
        {
            ultimoDaVps = await _vps.EnviarAsync(payload, ct).ConfigureAwait(false);
            // Any VPS success ends failover and resets the counter, so one good send is enough to
            // return to the VPS.
            if (ultimoDaVps.Sucesso)
            {
                if (EmFailover)
                    _log.LogWarning("VPS de métricas voltou - saindo do failover.");
                EmFailover = false;
                _falhasSeguidas = 0;
                return ultimoDaVps;
            }

            // Só falhas da VPS que indicam indisponibilidade (conexão ou 5xx) contam para o failover.
            // 4xx são erros do nosso lado — repetir em outro servidor não ajuda.
            if (!VpsIndisponivel(ultimoDaVps))
                return ultimoDaVps;

            // The counter keeps growing during failover; the FalhasParaFailover check below only
            // gates entering failover, not staying in it.
            _falhasSeguidas++;
            // With FalhasParaFailover = 3, the first and second straight failures return the VPS
            // result; the third enters failover.
            if (!EmFailover && _falhasSeguidas < FalhasParaFailover)
                return ultimoDaVps;

            if (!EmFailover)
                _log.LogWarning("VPS de métricas indisponível ({Falhas} falhas seguidas) - entrando em failover para o site.", _falhasSeguidas);
            EmFailover = true;
            // Each failed probe during failover pushes the next one 5 minutes out, so the VPS is
            // probed at most once per interval.
            _proximaTentativaVps = _agora() + IntervaloNovaTentativaVps;
        }

        // Read on every send, so changing AuthBaseUrl at runtime takes effect with no restart.
        if (!SiteDisponivelComoAlternativa())
        {
            // When the VPS was skipped this cycle, there is no VPS result to return, so a
            // no-connection result is built instead.
            return ultimoDaVps ?? ResultadoApi.SemConexao(
                "VPS de métricas fora e sem site configurado para failover.");
        }

        var aoSite = await _site.EnviarAoSiteAsync(payload, ct).ConfigureAwait(false);
        // A site success is reported as Ok, but EmFailover stays true; only a VPS success clears
        // it.
        return aoSite.Sucesso
            ? ResultadoApi.Ok("Telemetria enviada ao site (failover - VPS de métricas fora).")
            : aoSite;
    }

    /// <summary>
    /// A null Status without a connection failure does not count as unavailability.
    /// </summary>
    private static bool VpsIndisponivel(ResultadoApi r) =>
        r.FalhaConexao || (r.Status is { } s && (int)s >= 500);

    /// <summary>
    /// Checa, em tempo de execução, se <c>SentinelOptions.AuthBaseUrl</c> aponta para um endpoint
    /// <i>diferente</i> do <c>BaseUrl</c> da VPS de métricas. Releitura pelo <c>IOptionsMonitor</c>
    /// (em vez de uma constante fixa no construtor) captura uma reconfiguração do <c>AuthBaseUrl</c>
    /// feita com o agente já em execução.
    /// </summary>
    private bool SiteDisponivelComoAlternativa()
    {
        var opcoes = _opcoes.CurrentValue;
        return !string.IsNullOrWhiteSpace(opcoes.AuthBaseUrl)
               && !string.Equals(
                   opcoes.AuthBaseUrl.TrimEnd('/'),
                   opcoes.BaseUrl.TrimEnd('/'),
                   StringComparison.OrdinalIgnoreCase);
    }
}
