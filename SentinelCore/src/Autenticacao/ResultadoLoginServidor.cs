namespace Sentinel.Core.Autenticacao;

/// <summary>
/// Resultado intermediário do login unificado: distingue "credencial
/// aceita, pede código" de "acesso concedido".
/// </summary>
public sealed record ResultadoLoginServidor(
    FaseLogin Fase,
    string Mensagem,
    string? PendingId = null,
    string? DicaEmail = null,
    ResultadoAutenticacao? Autenticacao = null)
{
    /// <summary>Acesso concedido.</summary>
    public static ResultadoLoginServidor ComSucesso(ResultadoAutenticacao auth)
        => new(FaseLogin.Sucesso, auth.Mensagem, null, null, auth);

    /// <summary>Credenciais aceitas; falta o código de verificação.</summary>
    public static ResultadoLoginServidor SegundoFator(string pendingId, string? dicaEmail)
        => new(FaseLogin.PrecisaSegundoFator, "Código de verificação enviado.", pendingId, dicaEmail, null);

    /// <summary>Credencial recusada pelo servidor.</summary>
    public static ResultadoLoginServidor Invalida(string mensagem)
        => new(FaseLogin.CredencialInvalida, mensagem, null, null, null);

    /// <summary>Servidor inacessível pela rede.</summary>
    public static ResultadoLoginServidor Inacessivel(string mensagem)
        => new(FaseLogin.ServidorInacessivel, mensagem, null, null, null);

    /// <summary>Login alcançou o servidor, mas não pôde concluir.</summary>
    public static ResultadoLoginServidor Erro(string mensagem)
        => new(FaseLogin.Erro, mensagem, null, null, null);
}
