using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Sentinel.Core.Api;
using Sentinel.Core.Autenticacao;
using Sentinel.Core.Configuracao;

namespace Sentinel.Core.Chaves;

/// <summary>Resultado do envio do snapshot ao site da equipe.</summary>
/// <param name="Sucesso">Se o site confirmou o recebimento.</param>
/// <param name="Mensagem">Motivo da falha em pt-BR, ou aviso. <c>null</c> no sucesso.</param>
public sealed record ResultadoEnvioChaves(bool Sucesso, string? Mensagem);

/// <summary>
/// Envia o snapshot de chaves ao site da equipe.
/// </summary>
public sealed class EnvioChavesSite
{
    private readonly IHttpClientFactory _fabrica;
    private readonly IOptionsMonitor<SentinelOptions> _opcoes;
    private readonly IIdentidadeMaquina _identidade;
    private readonly SessaoAdmin _sessao;
    private readonly ILogger<EnvioChavesSite> _log;

    /// <summary>
    /// Constrói o cliente de envio.
    /// </summary>
    /// <param name="fabrica">Fábrica de clientes HTTP.</param>
    /// <param name="opcoes">Opções do Sentinel.</param>
    /// <param name="identidade">Identidade da máquina enviadora.</param>
    /// <param name="sessao">Sessão admin.</param>
    /// <param name="log">Logger.</param>
    public EnvioChavesSite(
        IHttpClientFactory fabrica,
        IOptionsMonitor<SentinelOptions> opcoes,
        IIdentidadeMaquina identidade,
        SessaoAdmin sessao,
        ILogger<EnvioChavesSite> log)
    {
        _fabrica = fabrica;
        _opcoes = opcoes;
        _identidade = identidade;
        _sessao = sessao;
        _log = log;
    }

    private string BaseAutenticacao()
    {
        var o = _opcoes.CurrentValue;
        return (string.IsNullOrWhiteSpace(o.AuthBaseUrl) ? o.BaseUrl : o.AuthBaseUrl).TrimEnd('/');
    }

    /// <summary>
    /// Pulls the "message" string from an error body; returns null when the body is not JSON, the
    /// root is not an object, or the property is missing or not a string.
    /// </summary>
    private static string? LerMensagem(string json)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            return doc.RootElement.TryGetProperty("message", out var m)
                && m.ValueKind == System.Text.Json.JsonValueKind.String
                    ? m.GetString()
                    : null;
        }
        catch
        {
            return null;
        }
    }
}
