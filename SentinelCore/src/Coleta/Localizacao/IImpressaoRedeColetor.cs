using Sentinel.Core.Modelos;

namespace Sentinel.Core.Coleta.Localizacao;

/// <summary>
/// Never returns null, unlike the area collectors.
/// </summary>
public interface IImpressaoRedeColetor
{
    /// <summary>Coleta a impressão da rede atual.</summary>
    Task<ImpressaoRedeInfo> ColetarAsync(CancellationToken ct = default);
}
