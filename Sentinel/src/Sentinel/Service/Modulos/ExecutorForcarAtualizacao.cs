using Sentinel.Core.Armazenamento;
using Sentinel.Core.Atualizacao;
using Sentinel.Core.Modelos;

namespace Sentinel.Service.Modulos;

// Ação remota "atualizar agora" pelo site: liga o flag ForcarAgora (o ModuloAtualizacao
// verifica e baixa no ciclo seguinte) e já reporta o progresso inicial.
public sealed class ExecutorForcarAtualizacao : IExecutorAcaoRemota
{
    private readonly IAutoAtualizador _atualizador;

    public ExecutorForcarAtualizacao(IAutoAtualizador atualizador)
    {
        _atualizador = atualizador;
    }

    public string Tipo => "force_update";

    public Task<ResultadoAcaoRemota> ExecutarAsync(AcaoRemota acao, CancellationToken ct)
    {
        // The in-memory flag makes the next ModuloAtualizacao cycle skip its wait for the next
        // scheduled check. The persisted flag below keeps a forced install alive across a restart.
        ProgressoAtualizacao.ForcarAgora = true;
        EstadoAgenteStore.Atualizar(e => e.AtualizacaoForcada = true);
        // The version is null because no new version is known yet. Progress starts at 0.
        ProgressoAtualizacao.Reportar("verificando", null, 0,
            "Atualização forçada pelo site.");
        return Task.FromResult(ResultadoAcaoRemota.OkCom(
            "Atualização forçada (versão atual " + _atualizador.VersaoAtual + ")."));
    }
}
