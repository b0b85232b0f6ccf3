using Microsoft.Extensions.Logging;
using Sentinel.Core.Armazenamento;
using Sentinel.Core.Modelos;

namespace Sentinel.Core.Coleta.Localizacao;

/// <summary>
/// Último fixo gravado por uma coleta na interface do usuário (área do usuário
/// logado). O serviço de coleta roda sob a conta SYSTEM e não vê os perfis Wi-Fi
/// daquela área, então pede este cache antes de desistir: se a máquina acabou de
/// reconectar o mesmo Wi-Fi, o inventário fica preciso sem esperar a próxima
/// renovação pela interface. <see cref="LocalizacaoStore.LerSeFresco"/> já descarta
/// posições absurdas, de outro arquivo ou escritas depois do relógio.
/// </summary>
public sealed class LocalizacaoCacheProvider : ILocalizacaoProvider
{
    private readonly ILogger<LocalizacaoCacheProvider> _log;

    /// <summary>
    /// The providers are queried in order of priority, lowest first; 20 puts the cache after the
    /// faster sources.
    /// </summary>
    public int Prioridade => 20; // consultado assim que as fontes rápidas falham
    public string Nome => "Cache da interface";
    public bool DisponivelNesteContexto => true; // serve tanto ao serviço quanto à interface
    public LocalizacaoCacheProvider(ILogger<LocalizacaoCacheProvider> log) => _log = log;

    public Task<LocalizacaoInfo?> ObterAsync(CancellationToken ct = default)
    {
        var cache = LocalizacaoStore.LerSeFresco();
        if (cache is null)
            return Task.FromResult<LocalizacaoInfo?>(null);

        // The age is logged only; freshness has already been checked by LerSeFresco.
        var idade = DateTime.UtcNow - cache.CapturadoEmUtc;
        _log.LogDebug("Usando posição em cache obtida há {Minutos:F0} min pela interface.", idade.TotalMinutes);
        // Fonte real (Wi-Fi/GPS/WinRT) fica só para diagnóstico; o contexto deste
        // leitor é a origem de fato do dado e a confiança é rebaixada para a prova
        // local: o fixo de outro contexto é usado, mas não vale por si só.
        return Task.FromResult<LocalizacaoInfo?>(cache with
        {
            Fonte = FonteLocalizacao.Cache,
            ContextoCapturaUsuario = true,
            Confianca = cache.Origem == OrigemPosicao.Desconhecida
                ? ConfiancaLocalizacao.Desconhecida
                : ConfiancaLocalizacao.LocalVerificada,
        });
    }
}
