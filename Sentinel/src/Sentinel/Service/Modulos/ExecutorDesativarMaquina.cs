using Sentinel.Core.Armazenamento;
using Sentinel.Core.Modelos;

namespace Sentinel.Service.Modulos;

/// <summary>
/// Ação <c>deactivate_machine</c> (botão "Desativar máquina" do dashboard): NÃO destrói aqui -
/// só cria o gatilho local de desativação e confirma o sucesso. É o ModuloDesativacao que, no
/// seu ciclo, vê o gatilho e roda o script de remoção completa.
/// Não mata o processo na hora de propósito: a confirmação só é enviada ao site DEPOIS que o
/// executor retorna - se o processo morresse antes, a ação ficaria presa em "Pendente" pra sempre.
/// </summary>
public sealed class ExecutorDesativarMaquina : IExecutorAcaoRemota
{
    private readonly ILogger<ExecutorDesativarMaquina> _log;

    public string Tipo => "deactivate_machine";

    public ExecutorDesativarMaquina(ILogger<ExecutorDesativarMaquina> log)
    {
        _log = log;
    }

    public Task<ResultadoAcaoRemota> ExecutarAsync(AcaoRemota acao, CancellationToken ct)
    {
        _log.LogWarning("Desativação solicitada pelo dashboard - criando o gatilho local.");
        // The trigger is the only work done here. ModuloDesativacao checks it even without
        // activation, so removal follows on its next cycle.
        DesativacaoStore.Criar();
        return Task.FromResult(ResultadoAcaoRemota.Ok());
    }
}
