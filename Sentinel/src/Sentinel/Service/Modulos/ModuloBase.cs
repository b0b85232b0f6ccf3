using Sentinel.Core.Ativacao;
using Sentinel.Core.Registro;

namespace Sentinel.Service.Modulos;

/// <summary>
/// Base dos módulos do serviço: cada um entra no DI e só escreve o próprio ciclo. O laço (primeiro
/// ciclo na partida, depois a cada <see cref="Intervalo"/>), a trava de ativação e o registro de
/// saúde ficam aqui.
/// </summary>
public abstract class ModuloBase
{
    protected ModuloBase(ILogger log)
    {
        Log = log;
    }

    protected ILogger Log { get; }

    public abstract string Nome { get; }

    /// <summary>Lido de novo a cada espera: mudar a configuração vale para a próxima.</summary>
    public abstract TimeSpan Intervalo { get; }

    public virtual bool ExecutarNaPartida => true;

    /// <summary>Sem ativação concluída, o ciclo não roda.</summary>
    public virtual bool ExigeAtivacao => true;

    protected abstract Task ExecutarCicloAsync(CancellationToken ct);

    /// <summary>Roda o módulo até o cancelamento; um ciclo que falha não interrompe o laço.</summary>
    public async Task RodarAsync(RegistroSaudeModulos saude, CancellationToken ct)
    {
        try
        {
            if (!ExecutarNaPartida)
            {
                await Task.Delay(Intervalo, ct);
            }
            while (true)
            {
                await ExecutarUmCicloAsync(saude, ct);
                await Task.Delay(Intervalo, ct);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
    }

    /// <summary>Um ciclo, como o laço o executa: trava de ativação, registro de saúde e log da falha.</summary>
    public async Task ExecutarUmCicloAsync(RegistroSaudeModulos saude, CancellationToken ct)
    {
        if (ExigeAtivacao && AtivacaoStore.Ler().Estado != EstadoAtivacao.Ativado)
        {
            saude.RegistrarDormente(Nome);
            return;
        }

        try
        {
            await ExecutarCicloAsync(ct);
            saude.RegistrarSucesso(Nome);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "Ciclo do módulo {Modulo} falhou - segue no próximo.", Nome);
            saude.RegistrarFalha(Nome, ex.Message);
        }
    }
}
