namespace Sentinel.Core.Coleta;

/// <summary>Contrato de coleta de uma área da telemetria do desktop (segurança).</summary>
/// <remarks>
/// Cada coletor devolve o que conseguiu ler e nunca propaga exceção de I/O do host
/// (WMI indisponível, LibreHardwareMonitorLib sem driver, etc.) — em vez disso o campo fica
/// <c>null</c> e o ciclo segue, para <i>nenhuma leitura falhar derrubar as outras</i> nem o envio
/// da telemetria. Campos não implementados nesta fase <b>nunca</b> são preenchidos com valor falso:
/// quem não consegue ler deixa <c>null</c>, e o servidor/dashboard mostra "Sem informação".
/// </remarks>
public interface ISegurancaColetor
{
    /// <summary>Estado de segurança básico (antivírus/atualizações).</summary>
    Task<Modelos.SegurancaInfo?> ColetarAsync(CancellationToken ct = default);

    /// <summary>
    /// Disks reported here go to the legacy machine body only when the list is not empty.
    /// </summary>
    Task<IReadOnlyList<Modelos.DiscoInfo>> ColetarDiscosAsync(CancellationToken ct = default);

    /// <summary>
    /// quantidade sets how many processes are returned, five by default; an empty list leaves
    /// top_processes out.
    /// </summary>
    Task<IReadOnlyList<Modelos.ProcessoInfo>> ColetarTopProcessosAsync(int quantidade = 5, CancellationToken ct = default);
}
