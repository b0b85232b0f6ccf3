using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Sentinel.Core.Configuracao;

namespace Sentinel.Core.Autenticacao;

/// <summary>
/// Autenticação HÍBRIDA: o servidor central é a fonte da identidade e a
/// chave de acesso ao painel é só o backup. A regra acompanha a alcançabilidade:
/// <list type="bullet">
///   <item><description>Servidor respondendo → o login passa pela API
///   (usuário, senha e código de verificação).</description></item>
///   <item><description>Servidor inacessível → chave de acesso ao painel
///   offline, se a configuração permitir.</description></item>
/// </list>
/// </summary>
public sealed class AutenticadorCombinado : IAutenticadorAdmin
{
    private readonly AutenticadorAdminApi _servidor;
    private readonly AutenticadorChavePainel _offline;
    private readonly IOptionsMonitor<SentinelOptions> _opcoes;
    private readonly ILogger<AutenticadorCombinado> _log;

    public AutenticadorCombinado(
        AutenticadorAdminApi servidor,
        AutenticadorChavePainel offline,
        IOptionsMonitor<SentinelOptions> opcoes,
        ILogger<AutenticadorCombinado> log)
    {
        _servidor = servidor;
        _offline = offline;
        _opcoes = opcoes;
        _log = log;
    }

    /// <inheritdoc />
    public Task<ResultadoLoginServidor> IniciarLoginAsync(
        string usuario, string senha, CancellationToken ct = default)
        => _servidor.IniciarLoginAsync(usuario, senha, ct);

    /// <inheritdoc />
    public Task<ResultadoAutenticacao> ConfirmarSegundoFatorAsync(
        string pendingId, string codigo, string usuario, CancellationToken ct = default)
        => _servidor.ConfirmarSegundoFatorAsync(pendingId, codigo, usuario, ct);

    public async Task<ResultadoAutenticacao> AutenticarAsync(
        string usuario, string segredo, CancellationToken ct = default)
    {
        // Servidor alcançável = o servidor é a fonte da verdade; a chave
        // offline não é aceita.
        if (await _servidor.ServidorAlcancavelAsync(ct))
        {
            // Refuses here, even for a correct offline key, so that the offline key is never a way
            // around the server while the server answers.
            return ResultadoAutenticacao.Falha(
                "O servidor está acessível. Entre com usuário, senha e o código de verificação.");
        }

        // Servidor inacessível: chave de acesso ao painel, se permitida.
        if (!_opcoes.CurrentValue.Autenticacao.PermitirChavePainelOffline)
        {
            return ResultadoAutenticacao.Falha(
                "Servidor inacessível e a entrada por chave de acesso ao painel está desabilitada nesta instalação.");
        }

        _log.LogInformation("Servidor inacessível - validando pela chave de acesso ao painel offline.");
        // Reached only when the server is unreachable and the policy allows the offline key. The
        // backup key, then the machine key, decide the result.
        return await _offline.AutenticarAsync(usuario, segredo, ct);
    }
}
