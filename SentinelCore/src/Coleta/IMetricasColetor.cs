namespace Sentinel.Core.Coleta;

/// <summary>Contrato de coleta de uma área da telemetria do desktop (métricas em tempo real).</summary>
/// <remarks>
/// Cada coletor devolve o que conseguiu ler e nunca propaga exceção de I/O do host
/// (WMI indisponível, LibreHardwareMonitorLib sem driver, etc.) — em vez disso o campo fica
/// <c>null</c> e o ciclo segue, para <i>nenhuma leitura falhar derrubar as outras</i> nem o envio
/// da telemetria. Campos não implementados nesta fase <b>nunca</b> são preenchidos com valor falso:
/// quem não consegue ler deixa <c>null</c>, e o servidor/dashboard mostra "Sem informação".
/// </remarks>
public interface IMetricasColetor
{
    /// <summary>
    /// Null skips the legacy metrics route entirely, while the machine and events are still sent.
    /// </summary>
    Task<Modelos.MetricasInfo?> ColetarAsync(CancellationToken ct = default);
}
