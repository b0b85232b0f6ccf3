namespace Sentinel.Core.Coleta;

/// <summary>Contrato de coleta de uma área da telemetria do desktop (inventário: CPU, memória, discos, BIOS/UEFI).</summary>
/// <remarks>
/// Cada coletor devolve o que conseguiu ler e nunca propaga exceção de I/O do host (WMI indisponível,
/// LibreHardwareMonitorLib sem driver, etc.) — em vez disso o campo fica <c>null</c> e o ciclo segue,
/// para <i>nenhuma leitura falhar derrubar as outras</i> nem o envio da telemetria. Campos não
/// implementados nesta fase <b>nunca</b> são preenchidos com valor falso: quem não consegue ler deixa
/// <c>null</c>, e o servidor/dashboard mostra "Sem informação".
/// </remarks>
public interface IInventarioColetor
{
    /// <summary>
    /// Null when the inventory cannot be read, and the legacy transport then leaves out the
    /// inventory warning item.
    /// </summary>
    Task<Modelos.InventarioInfo?> ColetarAsync(CancellationToken ct = default);
}
