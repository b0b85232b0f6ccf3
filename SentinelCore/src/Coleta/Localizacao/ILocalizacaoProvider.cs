using Sentinel.Core.Modelos;

namespace Sentinel.Core.Coleta.Localizacao;

/// <summary>
/// Contrato de uma fonte de localização, em ordem de prioridade (Windows → IP → cache).
/// O primeiro provider com <see cref="DisponivelNesteContexto"/>=true cuja <see cref="ObterAsync"/>
/// devolve uma leitura válida vence o ciclo — os seguintes nem são consultados.
/// </summary>
public interface ILocalizacaoProvider
{
    /// <summary>1 = Windows, 2 = IP, 3 = cache. Quanto menor, mais preferido.</summary>
    int Prioridade { get; }

    /// <summary>Nome da fonte (<see cref="FonteLocalizacao"/>) quando este provider fornece a leitura.</summary>
    string Nome { get; }

    /// <summary>
    /// Pode tentar obter no contexto atual? Nunca dispara um pedido de permissão que esperaria o humano.
    /// </summary>
    bool DisponivelNesteContexto { get; }

    /// <summary>Nunca lança: devolve <c>null</c> se não der para obter (sensor fechado, cliente HTTP falhou, cache vazio).</summary>
    Task<LocalizacaoInfo?> ObterAsync(CancellationToken ct = default);
}
