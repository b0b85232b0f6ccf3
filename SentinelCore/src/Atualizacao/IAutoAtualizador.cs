namespace Sentinel.Core.Atualizacao;

/// <summary>Modo silencioso: o Worker baixa o pacote publicado pelo servidor e aplica.</summary>
public interface IAutoAtualizador
{
    /// <summary>Versão atual do Core em execução.</summary>
    string VersaoAtual { get; }

    /// <summary>True quando já existe um pacote baixado de versão maior que a atual, pronto para aplicar.</summary>
    bool AtualizacaoPendente { get; }

    /// <summary>Consulta a versão publicada pelo servidor → se houver versão maior, baixa o pacote e marca pendência. Nunca lança.</summary>
    Task<bool> VerificarEBaixarAsync(CancellationToken ct = default);

    /// <summary>
    /// Aplica a atualização pendente, se houver. <paramref name="nomeServicoWindows"/> identifica o
    /// serviço do Windows do agente, quando ele roda como serviço.
    /// </summary>
    bool AplicarSePendente(string? nomeServicoWindows = null);
}
