using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Sentinel.Core.Api;
using Sentinel.Core.Armazenamento;
using Sentinel.Core.Autenticacao;
using Sentinel.Core.Configuracao;
using Sentinel.Core.Seguranca;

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

    /// <summary>
    /// Envia o snapshot (<c>POST {site}/api/agent/keys</c>, com o token do login pelo site como
    /// Bearer): hostname, serial, chave de recuperação do BitLocker e chave backup do painel.
    /// Nunca lança, salvo cancelamento.
    /// </summary>
    public async Task<ResultadoEnvioChaves> EnviarAsync(CancellationToken ct = default)
    {
        var token = _sessao.TokenSite;
        if (string.IsNullOrWhiteSpace(token))
        {
            return new ResultadoEnvioChaves(false, "Entre pelo site para enviar as chaves.");
        }

        var corpo = new Dictionary<string, object?>
        {
            ["hostname"] = _identidade.Hostname,
            ["serial"] = _identidade.Serial,
            ["bitlocker_recovery_key"] = ChavesBackupStore.LerBitLocker(),
            ["panel_backup_key"] = ChaveBackupPainel.Ler(),
            ["collected_at"] = DateTime.UtcNow,
        };

        try
        {
            var http = _fabrica.CreateClient(AutenticadorAdminApi.NomeHttpClient);
            using var requisicao = new HttpRequestMessage(HttpMethod.Post, BaseAutenticacao() + "/api/agent/keys")
            {
                Content = JsonContent.Create(corpo),
            };
            requisicao.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            using var resposta = await http.SendAsync(requisicao, ct);
            if (resposta.IsSuccessStatusCode)
            {
                _log.LogInformation("Chaves enviadas ao site.");
                return new ResultadoEnvioChaves(true, null);
            }

            var mensagem = LerMensagem(await resposta.Content.ReadAsStringAsync(ct))
                ?? $"O site recusou o envio das chaves (HTTP {(int)resposta.StatusCode}).";
            _log.LogWarning("Envio de chaves recusado: {Mensagem}", mensagem);
            return new ResultadoEnvioChaves(false, mensagem);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _log.LogWarning(ex, "Envio de chaves ao site falhou.");
            return new ResultadoEnvioChaves(false, "Site inacessível - as chaves não foram enviadas.");
        }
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
