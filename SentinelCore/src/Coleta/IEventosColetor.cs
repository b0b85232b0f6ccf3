namespace Sentinel.Core.Coleta;

/// <summary>
/// Returns only events after desdeUtc; the caller owns the time cursor, which is passed as UTC.
/// </summary>
public interface IEventosColetor
{
    /// <summary>Eventos ocorridos desde <paramref name="desdeUtc"/>.</summary>
    Task<IReadOnlyList<Modelos.EventoWindows>> ColetarDesdeAsync(DateTime desdeUtc, CancellationToken ct = default);
}
