namespace Sentinel.Core.Ativacao;

/// <summary>Contrato do fluxo de ativação — interface pequena para o Worker/painel apenas consumirem.</summary>
public interface IServicoAtivacao
{
    /// <summary>
    /// Envia a ativação ao servidor e, se aprovada, grava a identidade local.
    /// Nunca lança: qualquer falha de conexão/formato volta como <see cref="RespostaAtivacao"/>.
    /// </summary>
    Task<RespostaAtivacao> AtivarAsync(string chaveProduto, string origem, CancellationToken ct = default);

    /// <summary>
    /// Reenvia uma ativação pendente gravada. Nunca lança: falha de conexão/formato mantém a
    /// pendência no disco e volta como <see cref="RespostaAtivacao"/>.
    /// </summary>
    Task<RespostaAtivacao> RetomarPendenteAsync(CancellationToken ct = default);
}
