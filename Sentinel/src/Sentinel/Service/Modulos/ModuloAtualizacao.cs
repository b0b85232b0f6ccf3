using Microsoft.Extensions.Options;
using Sentinel.Core.Api;
using Sentinel.Core.Armazenamento;
using Sentinel.Core.Atualizacao;
using Sentinel.Core.Configuracao;

namespace Sentinel.Service.Modulos;

/// <summary>
/// Applies a downloaded update when it is requested, forced or too old, and otherwise checks for
/// new versions on its own schedule.
/// </summary>
public sealed class ModuloAtualizacao : ModuloBase
{
    private static readonly TimeSpan PrazoMaximoPendente = TimeSpan.FromHours(24);

    private readonly IAutoAtualizador _atualizador;
    private readonly IOptionsMonitor<SentinelOptions> _opcoes;
    /// <summary>
    /// The first regular check happens no earlier than 2 minutes after construction, unless the
    /// site forces one sooner.
    /// </summary>
    private DateTime _proximaVerificacao = DateTime.UtcNow.AddMinutes(2);

    public ModuloAtualizacao(
        IAutoAtualizador atualizador,
        IOptionsMonitor<SentinelOptions> opcoes,
        ISentinelApiClient api,
        ILogger<ModuloAtualizacao> log)
        : base(log)
    {
        // Must run before any cycle or remote action calls ProgressoAtualizacao.Reportar.
        ProgressoAtualizacao.Configurar(api);
        _atualizador = atualizador;
        _opcoes = opcoes;
    }

    public override string Nome => "Auto-atualização";

    // Ciclo rápido para reagir logo ao pedido "Atualizar agora" vindo do site.
    public override TimeSpan Intervalo => TimeSpan.FromSeconds(60);

    // Atualização nunca é urgente na partida - o ciclo normal resolve.
    public override bool ExecutarNaPartida => false;

    protected override async Task ExecutarCicloAsync(CancellationToken ct)
    {
        // 1ª prioridade: aplicar o que o usuário confirmou pela notificação, o que o site
        // forçou, ou o que passou do prazo de 24 h.
        if (_atualizador.AtualizacaoPendente)
        {
            var estado = EstadoAgenteStore.Ler();
            // The persisted flag keeps a forced install alive across a restart, where the
            // in-memory ForcarAgora would be false.
            var forcadaDoSite = ProgressoAtualizacao.ForcarAgora || estado.AtualizacaoForcada;
            // A forced install waits until the package has been downloaded for more than 75 s.
            // With 60 s cycles, a package downloaded at T is applied on the first cycle after T+75
            // s.
            var instalarAgora = forcadaDoSite
                && estado.AtualizacaoBaixadaEmUtc is { } t && DateTime.UtcNow - t > TimeSpan.FromSeconds(75);
            var pedidoUsuario = AtualizacaoAgoraStore.Existe || instalarAgora;
            // Example: a package downloaded 25 h ago is applied even if nobody asked for it.
            var expirado = estado.AtualizacaoBaixadaEmUtc is { } baixadaDesde
                && DateTime.UtcNow - baixadaDesde > PrazoMaximoPendente;
            if (!pedidoUsuario && !expirado)
            {
                return;
            }
            // Cleared before applying, so a request that was already used cannot trigger the apply
            // again.
            AtualizacaoAgoraStore.Limpar();
            Log.LogInformation("Aplicando a atualização {Versao} ({Motivo}).", estado.VersaoPendente,
                instalarAgora ? "forçada pelo site" : (pedidoUsuario ? "pedido do usuário" : "prazo de 24 h"));
            ProgressoAtualizacao.Reportar("aplicando", estado.VersaoPendente, 100,
                "Reiniciando o agente na versão nova.");
            if (_atualizador.AplicarSePendente(_opcoes.CurrentValue.NomeServicoWindows))
            {
                // Exits only when the apply reported success; on failure the package stays pending
                // and the next cycle tries again.
                Environment.Exit(0);
            }
            return;
        }

        // 2ª prioridade: checagem periódica, ou antecipada por um pedido "Atualizar agora" vindo do site.
        if (DateTime.UtcNow < _proximaVerificacao && !ProgressoAtualizacao.ForcarAgora)
        {
            return;
        }

        // Moved forward before downloading, so a failed check is not repeated every 60 s unless
        // the site forces it.
        _proximaVerificacao = DateTime.UtcNow.AddSeconds(_opcoes.CurrentValue.Coleta.AtualizacaoSegundos);
        var forcada = ProgressoAtualizacao.ForcarAgora;
        if (await _atualizador.VerificarEBaixarAsync(ct))
        {
            if (forcada)
            {
                // O pedido "Atualizar agora" segue ativo até efetivamente trocar: o ciclo seguinte
                // pega o pacote baixado e aplica.
                return;
            }
            Log.LogInformation("Atualização baixada - aguardando o usuário confirmar na notificação (ou reinício / 24 h).");
        }
        else if (forcada && !_atualizador.AtualizacaoPendente
            && ProgressoAtualizacao.UltimaFase != "erro")
        {
            // Nada novo para baixar e sem erro: o pedido foi atendido. Com erro, o pedido
            // fica pro próximo ciclo tentar de novo.
            ProgressoAtualizacao.ForcarAgora = false;
            ProgressoAtualizacao.Reportar("atual", _atualizador.VersaoAtual, 100,
                "Já está na versão mais recente disponível.");
        }
    }
}
