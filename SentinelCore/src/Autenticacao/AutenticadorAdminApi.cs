/*
 * Authenticates the admin panel against the central server over HTTP. IniciarLoginAsync posts the
 * username and password and sorts the reply into success, a pending second factor, a rejected
 * credential, an error or an unreachable server; ConfirmarSegundoFatorAsync then posts the
 * returned pendingId with the code. Each request takes a named client from the factory and builds
 * its URL through BaseAutenticacao, which reads the current options every time, so a reloaded
 * configuration applies to the next request. Response bodies are read leniently: unparsable JSON
 * and missing or non-string fields become null, and callers fall back to default messages. Network
 * failures come back as result values, not exceptions.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Sentinel.Core.Api;
using Sentinel.Core.Configuracao;

namespace Sentinel.Core.Autenticacao;

/// <summary>
/// Autenticador principal do painel administrativo: delega à API central
/// do Sentinel (<c>POST /api/login</c> e <c>POST /api/login/2fa</c>).
/// Sucesso → o painel destrava durante a sessão.
/// </summary>
public sealed class AutenticadorAdminApi : IAutenticadorAdmin
{
    /// <summary>Nome do <see cref="HttpClient"/> nomeado usado nas chamadas.</summary>
    public const string NomeHttpClient = "sentinel-auth";

    private readonly IHttpClientFactory _fabrica;
    private readonly IOptionsMonitor<SentinelOptions> _opcoes;
    private readonly IIdentidadeMaquina _identidade;
    private readonly ILogger<AutenticadorAdminApi> _log;

    public AutenticadorAdminApi(
        IHttpClientFactory fabrica,
        IOptionsMonitor<SentinelOptions> opcoes,
        IIdentidadeMaquina identidade,
        ILogger<AutenticadorAdminApi> log)
    {
        _fabrica = fabrica;
        _opcoes = opcoes;
        _identidade = identidade;
        _log = log;
    }

    /// <summary>
    /// AuthBaseUrl wins when it has non-whitespace text; otherwise BaseUrl is used. Trailing
    /// slashes are trimmed so appending a path gives a single slash, e.g. "srv/" plus "/api/login"
    /// becomes "srv/api/login".
    /// </summary>
    private string BaseAutenticacao()
    {
        SentinelOptions op = _opcoes.CurrentValue;
        string baseUrl = string.IsNullOrWhiteSpace(op.AuthBaseUrl) ? op.BaseUrl : op.AuthBaseUrl;
        return baseUrl.TrimEnd('/');
    }

    /// <inheritdoc />
    public async Task<ResultadoLoginServidor> IniciarLoginAsync(
        string usuario, string senha, CancellationToken ct = default)
    {
        // Dictionary keys are serialized exactly as written, so the server receives the lowercase
        // names "username" and "password".
        var corpo = JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["username"] = usuario,
            ["password"] = senha
        });

        try
        {
            var (status, json) = await PostJsonAsync("/api/login", corpo, ct);
            JsonElement? raiz = TentarParse(json);

            // 202 has to be tested before EhSucessoHttp, which would otherwise treat it as a
            // completed login.
            if (status == 202)
            {
                string? pendingId = LerTexto(raiz, "pendingId");
                string? dica = LerTexto(raiz, "email");
                // Without a pendingId the code could never be confirmed, so this is reported as an
                // error instead of asking the user for a code.
                if (pendingId is null)
                {
                    return ResultadoLoginServidor.Erro(
                        "O servidor não devolveu a identificação do segundo fator.");
                }

                return ResultadoLoginServidor.SegundoFator(pendingId, dica);
            }

            if (EhSucessoHttp(status))
            {
                // The username in the response is preferred; if it is absent or not a string, the
                // name the user typed is used.
                string nome = LerTexto(raiz, "username") ?? usuario;
                return ResultadoLoginServidor.ComSucesso(ResultadoAutenticacao.Ok(
                    MetodoAutenticacao.CredencialServidor, nome));
            }

            // Only 401/403 count as a rejected credential; any other status is an operational
            // error. The server's "message" is shown when it is a JSON string, otherwise the
            // status code is.
            string mensagem = LerTexto(raiz, "message") ?? $"Login recusado (HTTP {status}).";
            return status is 401 or 403
                ? ResultadoLoginServidor.Invalida(mensagem)
                : ResultadoLoginServidor.Erro(mensagem);
        }
        catch (Exception ex) when (
            ex is HttpRequestException or TaskCanceledException or System.Net.Sockets.SocketException)
        {
            _log.LogWarning(ex, "Servidor de autenticação inacessível em {Base}", BaseAutenticacao());
            return ResultadoLoginServidor.Inacessivel(
                $"Servidor inacessível - não foi possível alcançar {BaseAutenticacao()}.");
        }
    }

    /// <inheritdoc />
    public async Task<ResultadoAutenticacao> ConfirmarSegundoFatorAsync(
        string pendingId, string codigo, string usuario, CancellationToken ct = default)
    {
        // A blank code is rejected locally without a request, and the code is trimmed before it is
        // sent.
        if (string.IsNullOrWhiteSpace(codigo))
        {
            return ResultadoAutenticacao.Falha("Informe o código de verificação.");
        }

        var corpo = JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["pendingId"] = pendingId,
            ["code"] = codigo.Trim()
        });

        try
        {
            var (status, json) = await PostJsonAsync("/api/login/2fa", corpo, ct);
            // On success the identity is the caller's usuario, not anything from the body; the
            // body is parsed only to explain a failure.
            if (EhSucessoHttp(status))
            {
                _log.LogInformation(
                    "Painel administrativo destravado por '{Usuario}' (credencial + verificação em duas etapas).",
                    usuario);
                return ResultadoAutenticacao.Ok(MetodoAutenticacao.CredencialServidor, usuario);
            }

            JsonElement? raiz = TentarParse(json);
            return ResultadoAutenticacao.Falha(
                LerTexto(raiz, "message") ?? $"Código inválido (HTTP {status}).");
        }
        catch (Exception ex) when (
            ex is HttpRequestException or TaskCanceledException or System.Net.Sockets.SocketException)
        {
            return ResultadoAutenticacao.Falha("Servidor inacessível - não foi possível confirmar o código.");
        }
    }

    /// <inheritdoc />
    public async Task<bool> ServidorAlcancavelAsync(CancellationToken ct = default)
    {
        try
        {
            // Any completed response counts as reachable, whatever its status; only the three
            // caught exception types mean unreachable.
            HttpClient http = _fabrica.CreateClient(NomeHttpClient);
            using HttpResponseMessage resposta = await http.GetAsync(
                BaseAutenticacao() + "/api/agent/latest-version", ct);
            return true;
        }
        catch (Exception ex) when (
            ex is HttpRequestException or TaskCanceledException or System.Net.Sockets.SocketException)
        {
            return false;
        }
    }

    /// <inheritdoc />
    public async Task<ResultadoAutenticacao> AutenticarAsync(
        string usuario, string segredo, CancellationToken ct = default)
    {
        // Single-step login: a 202 becomes a failure asking for the code. Rejected credentials and
        // errors pass the server's message through the default arm. Sucesso always comes from
        // ComSucesso, so Autenticacao is set there.
        ResultadoLoginServidor login = await IniciarLoginAsync(usuario, segredo, ct);
        return login.Fase switch
        {
            FaseLogin.Sucesso => login.Autenticacao!,
            FaseLogin.PrecisaSegundoFator =>
                ResultadoAutenticacao.Falha("Esta conta exige código de verificação."),
            FaseLogin.ServidorInacessivel =>
                ResultadoAutenticacao.Falha("Servidor inacessível."),
            _ => ResultadoAutenticacao.Falha(login.Mensagem)
        };
    }

    /// <summary>
    /// PostAsync does not throw on error statuses, so the status code and the body are returned for
    /// every reply, and callers decide from them.
    /// </summary>
    private async Task<(int Status, string Json)> PostJsonAsync(
        string caminho, string json, CancellationToken ct)
    {
        HttpClient http = _fabrica.CreateClient(NomeHttpClient);
        using var conteudo = new StringContent(json, Encoding.UTF8, "application/json");
        using var resposta = await http.PostAsync(BaseAutenticacao() + caminho, conteudo, ct);
        string corpo = await resposta.Content.ReadAsStringAsync(ct);
        return ((int)resposta.StatusCode, corpo);
    }

    private static bool EhSucessoHttp(int status) => status is >= 200 and < 300;

    /// <summary>
    /// Clone is needed because the document is disposed when this method returns. Any parse
    /// failure, an empty body included, yields null.
    /// </summary>
    private static JsonElement? TentarParse(string json)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            return doc.RootElement.Clone();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A missing root, a missing property and a non-string value all give null, e.g. a numeric
    /// "message" falls back to the default text.
    /// </summary>
    private static string? LerTexto(JsonElement? raiz, string propriedade)
    {
        if (raiz is null || !raiz.Value.TryGetProperty(propriedade, out JsonElement el)
            || el.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return el.GetString();
    }
}
