namespace Sentinel.Core.Ativacao;

/// <summary>
/// Resultado de uma tentativa de ativação. <see cref="CodigoSaida"/> segue a
/// convenção: o que distingue “precisa de internet” de
/// “recuse e contate” é código de saída, nunca matiz de texto.
/// </summary>
public sealed record RespostaAtivacao(
    ResultadoAtivacao Resultado,
    string Mensagem,
    string? Patrimonio = null)
{
    /// <summary>
    /// Format errors and refusals share code 2; only lack of connection gets 3, so callers can tell
    /// "retry online" apart.
    /// </summary>
    public int CodigoSaida => Resultado switch
    {
        ResultadoAtivacao.Ativado => 0,
        ResultadoAtivacao.SemConexao => 3,
        ResultadoAtivacao.FormatoInvalido => 2,
        ResultadoAtivacao.Recusado => 2,
        _ => 1,
    };
}
