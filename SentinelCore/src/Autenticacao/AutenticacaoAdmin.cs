namespace Sentinel.Core.Autenticacao;

/// <summary>Fase do login escalonado (v2.0.1).</summary>
public enum FaseLogin
{
    /// <summary>Login concluído.</summary>
    Sucesso,

    /// <summary>Credencial válida, mas o servidor exige um 2º fator antes da sessão.</summary>
    PrecisaSegundoFator,

    /// <summary>Credencial recusada explicitamente pelo servidor (401/403).</summary>
    CredencialInvalida,

    /// <summary>Sem conexão ou timeout: nunca bloqueia o uso offline nem espera o humano.</summary>
    ServidorInacessivel,

    /// <summary>Qualquer outra falha inesperada — degrada para uso não autenticado, nunca derruba o app.</summary>
    Erro,
}

/// <summary>Como a autenticação do painel admin foi feita.</summary>
public enum MetodoAutenticacao
{
    /// <summary>Credencial conferida pelo servidor.</summary>
    CredencialServidor,

    /// <summary>Chave do painel.</summary>
    ChavePainel,
}

/// <summary>
/// Autenticação do painel admin (painel "Administração do Sistema" no app), com
/// <c>POST /api/auth/admin/login</c> (<c>username</c>/<c>password</c>/<c>authenticator_code</c>)
/// assinado com os mesmos headers de agente.
/// </summary>
public interface IAutenticadorAdmin
{
    /// <summary>Login via <c>POST /api/auth/admin/login</c> (<c>username</c>/<c>password</c>/<c>authenticator_code</c>).</summary>
    Task<ResultadoAutenticacao> AutenticarAsync(string usuario, string segredo, CancellationToken ct = default);

    /// <summary>
    /// Primeiro passo do login escalonado (v2.0.1): senha e, se o servidor exigir, 2º fator
    /// rotativo — devolve já com o desfecho real, sem uma etapa intermediária.
    /// </summary>
    /// <param name="usuario">Usuário (e-mail normalmente) usado pelo provedor para destino/identificação do 2º fator.</param>
    /// <param name="senha">Senha de login.</param>
    Task<ResultadoLoginServidor> IniciarLoginAsync(string usuario, string senha, CancellationToken ct = default);

    /// <summary>
    /// Segundo passo do login escalonado: envia o código do 2º fator junto da pendência
    /// (<paramref name="pendingId"/>) aberta no primeiro passo. O código nunca é exibido na UI.
    /// </summary>
    Task<ResultadoAutenticacao> ConfirmarSegundoFatorAsync(string pendingId, string codigo, string usuario, CancellationToken ct = default);
}
