using Microsoft.Extensions.Options;
using Sentinel.Core.Api;
using Sentinel.Core.Armazenamento;
using Sentinel.Core.Coleta;
using Sentinel.Core.Configuracao;

namespace Sentinel.Service.Modulos;

/// <summary>
/// Sends Windows error events gathered since the persisted checkpoint, at most once per
/// EventosSegundos.
/// </summary>
public sealed class ModuloEventos : ModuloBase
{
    private readonly IEventosColetor _eventos;
    private readonly MontadorPayload _montador;
    private readonly ISentinelApiClient _api;
    private readonly IOptionsMonitor<SentinelOptions> _opcoes;

    public ModuloEventos(
        IEventosColetor eventos,
        MontadorPayload montador,
        ISentinelApiClient api,
        IOptionsMonitor<SentinelOptions> opcoes,
        ILogger<ModuloEventos> log)
        : base(log)
    {
        _eventos = eventos;
        _montador = montador;
        _api = api;
        _opcoes = opcoes;
    }

    public override string Nome => "Eventos do Windows";

    // O TimeSpan do timer é só a "checagem de hora em hora"; a frequência real do envio quem
    // governa é EventosSegundos (lida no ciclo via checkpoint no disco - sobrevive reinício).
    public override TimeSpan Intervalo => TimeSpan.FromHours(1);

    // Nada urgente para enviar na partida: o checkpoint persistido já guarda o último envio.
    public override bool ExecutarNaPartida => false;

    protected override async Task ExecutarCicloAsync(CancellationToken ct)
    {
        var ultimoEnvio = CheckpointEventosStore.LerUltimoEnvio();
        var intervalo = TimeSpan.FromSeconds(_opcoes.CurrentValue.Coleta.EventosSegundos);
        // Example: with EventosSegundos = 21600, the last send 5 h ago returns here; at 6 h or
        // more the cycle proceeds. Since the timer ticks hourly, a send can be up to an hour late.
        if (DateTime.UtcNow - ultimoEnvio < intervalo)
        {
            return;  // ainda não é hora do próximo envio de eventos
        }

        // Taken before collecting, so the next window starts no later than this collection did;
        // events written during the collection fall into the next window too.
        var agora = DateTime.UtcNow;
        var eventos = await _eventos.ColetarDesdeAsync(ultimoEnvio, ct);
        if (eventos.Count > 0)
        {
            var payload = _montador.Montar(eventos);
            if (payload == null)
            {
                // Returns without moving the checkpoint, so these events are collected again on
                // the next cycle.
                return;  // sem dados no estado para montar o payload
            }

            var resultado = await _api.EnviarTelemetriaAsync(payload, ct);
            if (!resultado.Sucesso)
            {
                // Sem checkpoint avançado: na próxima hora o ciclo tenta de novo (a janela inteira)
                Log.LogWarning("Envio de eventos falhou: {Mensagem}. Tentando de novo na próxima hora.", resultado.Mensagem);
                // The checkpoint is left unchanged, so a failed send is retried with the whole
                // window.
                return;
            }

            Log.LogInformation("{Quantidade} evento(s) de erro do Windows enviados.", eventos.Count);
        }

        // Avança o checkpoint mesmo sem eventos novos: a janela "desde" precisa andar para frente,
        // caso contrário a próxima coleta refaria a mesma varrida pesada para nada.
        CheckpointEventosStore.SalvarUltimoEnvio(agora);
        EstadoAgenteStore.Atualizar(e =>
        {
            e.UltimoEnvioEventosUtc = agora;
            e.UltimoTotalEventosEnviados = eventos.Count;
        });
    }
}
