using Microsoft.Extensions.Logging;
using Sentinel.Core.Armazenamento;
using Sentinel.Core.Modelos;

namespace Sentinel.Core.Coleta.Localizacao;

/// <summary>
/// Orquestra a cadeia de provedores de localização, em ordem de prioridade.
///
/// Regras da cadeia:
/// 1. Sem consentimento ativo (<see cref="Consentimento"/>), não coleta nada e não toca em disco.
/// 2. O primeiro provedor que devolve posição encerra a cadeia; falhas passam ao próximo.
/// 3. Só cacheia posições de precisão útil (<see cref="PrecisaoMaximaParaCacheMetros"/>).
/// </summary>
public sealed class LocalizacaoColetor : ILocalizacaoColetor
{
    /// <summary>
    /// Precisão máxima aceitável para regravar o cache de localização.
    /// </summary>
    public const double PrecisaoMaximaParaCacheMetros = 1000;

    private readonly IReadOnlyList<ILocalizacaoProvider> _provedores;
    private readonly IImpressaoRedeColetor _rede;
    private readonly ILogger<LocalizacaoColetor> _log;

    public LocalizacaoColetor(
        IEnumerable<ILocalizacaoProvider> provedores,
        IImpressaoRedeColetor rede,
        ILogger<LocalizacaoColetor> log)
    {
        // Sorting once here fixes the chain order for every cycle; a lower Prioridade runs first,
        // so the Windows provider (10) always precedes the IP lookup (30).
        _provedores = provedores.OrderBy(p => p.Prioridade).ToList();
        _rede = rede;
        _log = log;
    }

    public async Task<LocalizacaoInfo?> ColetarAsync(CancellationToken ct = default)
    {
        // Consent is reread on every cycle rather than captured in the constructor, so a revoked
        // consent stops collection on the very next call without a restart.
        var consentimento = ConsentimentoStore.Ler();
        if (!consentimento.Aceito || !consentimento.Ativo)
        {
            _log.LogDebug("Coleta de localização ignorada - sem consentimento ativo.");
            return null;
        }

        foreach (var provedor in _provedores)
        {
            if (!provedor.DisponivelNesteContexto)
            {
                _log.LogTrace("Provedor {Provedor} indisponível neste contexto - pulando.", provedor.Nome);
                continue;
            }

            // Checked between providers so a cancelled cycle does not start another provider's
            // lookup after the previous one failed.
            ct.ThrowIfCancellationRequested();

            LocalizacaoInfo? info;
            try
            {
                info = await provedor.ObterAsync(ct);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown instead of counted as a provider failure; otherwise a
                // cancelled cycle would silently move on to the next provider.
                throw;
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Provedor de localização {Provedor} lançou exceção - tentando o próximo.", provedor.Nome);
                continue;
            }

            if (info is null)
            {
                continue;
            }

            // Registra o instante do consentimento que autorizou esta posição e anexa
            // a impressão de rede coletada no mesmo ciclo.
            var informado = info with { ConsentimentoEmUtc = consentimento.AceitoEmUtc };
            // The network fingerprint is collected only after a provider has returned a position,
            // so a cycle with no position gathers no fingerprint.
            informado = informado with { Rede = await _rede.ColetarAsync(ct) };

            // Cacheia só posições do Windows que não vieram de IP e têm boa precisão;
            // a posição vai ao cache sem a impressão de rede.
            if (informado.Fonte == FonteLocalizacao.Windows
                && !string.Equals(informado.OrigemWindows, "IPAddress", StringComparison.OrdinalIgnoreCase)
                && (informado.PrecisaoMetros ?? double.MaxValue) <= PrecisaoMaximaParaCacheMetros)
            {
                // A missing accuracy counts as double.MaxValue and is never cached; the Rede field
                // is cleared so the stored position carries no network data.
                LocalizacaoStore.Salvar(informado with { Rede = null });
            }

            _log.LogDebug(
                "Localização obtida via {Provedor}: {Lat:F4},{Lng:F4} (±{Precisao:F0}m).",
                provedor.Nome, informado.Latitude, informado.Longitude, informado.PrecisaoMetros ?? 0);
            return informado;
        }

        // Reached when every provider was skipped, threw, or returned null.
        _log.LogDebug("Nenhum provedor de localização devolveu posição neste ciclo.");
        return null;
    }
}
