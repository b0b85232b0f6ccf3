namespace Sentinel.Core.Autenticacao;

/// <summary>
/// Resultado de uma tentativa de destravar o painel administrativo.
/// </summary>
public sealed record ResultadoAutenticacao(
    bool Sucesso,
    string Mensagem,
    MetodoAutenticacao? Metodo = null,
    string? Identificacao = null,
    string? TokenSite = null)
{
    /// <summary>Sucesso com método e identificação do autenticado.</summary>
    public static ResultadoAutenticacao Ok(
        MetodoAutenticacao metodo, string identificacao, string? tokenSite = null)
        => new(true, "Autenticado.", metodo, identificacao, tokenSite);

    /// <summary>Falha com motivo legível para o painel.</summary>
    public static ResultadoAutenticacao Falha(string mensagem)
        => new(false, mensagem, null, null, null);
}
