/*
 * Unlocks the panel offline without the server. AutenticarAsync first checks the installation's
 * backup key, then the key stored for this machine together with the machine serial. The server
 * login and second-factor methods answer with a fixed failure and do no I/O. Every result is
 * completed synchronously and wrapped in Task.FromResult.
 */
using Microsoft.Extensions.Logging;
using Sentinel.Core.Api;
using Sentinel.Core.Seguranca;

namespace Sentinel.Core.Autenticacao;

/// <summary>
/// Fallback offline: valida o código de desbloqueio do painel contra a
/// chave backup da instalação ou, em seguida, a chave desta máquina.
/// </summary>
public sealed class AutenticadorChavePainel : IAutenticadorAdmin
{
    private readonly IIdentidadeMaquina _identidade;
    private readonly ILogger<AutenticadorChavePainel> _log;

    public AutenticadorChavePainel(
        IIdentidadeMaquina identidade,
        ILogger<AutenticadorChavePainel> log)
    {
        _identidade = identidade;
        _log = log;
    }

    public Task<ResultadoAutenticacao> AutenticarAsync(
        string usuario, string segredo, CancellationToken ct = default)
    {
        // The backup key is checked first, so it unlocks the panel even when no machine key is
        // stored. A blank usuario is replaced by a placeholder label.
        if (ChaveBackupPainel.Conferir(segredo))
        {
            _log.LogInformation("Painel administrativo destravado pela chave backup da instalação offline.");
            return Task.FromResult(ResultadoAutenticacao.Ok(
                MetodoAutenticacao.ChavePainel,
                string.IsNullOrWhiteSpace(usuario) ? "(chave backup)" : usuario.Trim()));
        }

        // A null key means this machine has none stored. If a backup key exists, the secret has
        // just failed it, which is why that message is chosen.
        string? chaveMaquina = ChaveMaquinaStore.Ler();
        if (chaveMaquina is null)
        {
            return Task.FromResult(ResultadoAutenticacao.Falha(
                ChaveBackupPainel.Existe
                    ? "Chave backup inválida para esta máquina."
                    : "Esta máquina ainda não tem chave de acesso configurada - não é possível validar a chave de acesso ao painel."));
        }

        // The secret is checked against this machine's serial and its stored key.
        if (!ChavePainel.Conferir(segredo, _identidade.Serial, chaveMaquina))
        {
            _log.LogWarning("Chave de acesso ao painel inválida informada no painel.");
            return Task.FromResult(ResultadoAutenticacao.Falha("Chave de acesso ao painel inválida para esta máquina."));
        }

        _log.LogInformation("Painel administrativo destravado por chave de acesso ao painel offline.");
        return Task.FromResult(ResultadoAutenticacao.Ok(
            MetodoAutenticacao.ChavePainel,
            string.IsNullOrWhiteSpace(usuario) ? "(chave de acesso ao painel)" : usuario.Trim()));
    }

    /// <summary>
    /// No server is involved, so this returns a fixed Erro.
    /// </summary>
    public Task<ResultadoLoginServidor> IniciarLoginAsync(
        string usuario, string senha, CancellationToken ct = default)
        => Task.FromResult(ResultadoLoginServidor.Erro("A chave de acesso ao painel não usa login pelo servidor."));

    public Task<ResultadoAutenticacao> ConfirmarSegundoFatorAsync(
        string pendingId, string codigo, string usuario, CancellationToken ct = default)
        => Task.FromResult(ResultadoAutenticacao.Falha("A chave de acesso ao painel não usa código de verificação."));
}
