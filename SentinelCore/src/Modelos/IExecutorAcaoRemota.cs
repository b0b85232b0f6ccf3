namespace Sentinel.Core.Modelos;

/// <summary>
/// Estratégia de execução para um tipo de ação remota (<see cref="AcaoRemota.Tipo"/>). Cada
/// implementação concreta nova vira uma classe nova no Worker e entra no DI, sem reescrever a
/// lógica de roteamento nem o ciclo.
/// </summary>
public interface IExecutorAcaoRemota
{
    /// <summary>Tipo de ação que esta estratégia sabe executar (ex.: "forcar-coleta").</summary>
    string Tipo { get; }

    /// <summary>
    /// Executa a ação na máquina local. Nunca lança — falha vira <see cref="ResultadoAcaoRemota"/> com
    /// <c>sucesso=false</c> e mensagem, para o ciclo de telemetria não ser derrubado por uma
    /// ação de terceiro.
    /// </summary>
    Task<ResultadoAcaoRemota> ExecutarAsync(AcaoRemota acao, CancellationToken ct);
}
