namespace Sentinel.Core.Coleta;

/// <summary>Contrato de coleta de uma área da telemetria do desktop (localização geográfica com fallback).</summary>
/// <remarks>
/// Cada coletor devolve o que conseguiu ler e nunca propaga exceção de I/O do host
/// (WMI indisponível, LibreHardwareMonitorLib sem driver, etc.) — em vez disso o campo fica
/// <c>null</c> e o ciclo segue, para <i>nenhuma leitura falhar derrubar as outras</i> nem o envio
/// da telemetria. Campos não implementados nesta fase <b>nunca</b> são preenchidos com valor falso:
/// quem não consegue ler deixa <c>null</c>, e o servidor/dashboard mostra "Sem informação".
/// </remarks>
public interface ILocalizacaoColetor
{
    /// <summary>
    /// Null when no provider gave a reading; on the legacy transport the coordinates then leave the
    /// machine body.
    /// </summary>
    Task<Modelos.LocalizacaoInfo?> ColetarAsync(CancellationToken ct = default);
}
