using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Sentinel.Core.Api;
using Sentinel.Core.Configuracao;

namespace Sentinel.Core.Autenticacao;

/// <summary>
/// Login do painel pelo navegador do usuário, com retorno numa porta local: abre
/// <c>{site}/agent/login?redirect_uri=http://127.0.0.1:{porta}/&amp;state=…&amp;machine=…</c>; concluído o
/// login (com a verificação em duas etapas), o site redireciona o navegador para a porta local com
/// <c>state</c>, <c>token</c> e <c>username</c> (ou <c>error</c>).
/// </summary>
public sealed class LoginNavegador
{
    public static readonly TimeSpan EsperaMaxima = TimeSpan.FromMinutes(5);

    private readonly IOptionsMonitor<SentinelOptions> _opcoes;
    private readonly IIdentidadeMaquina _identidade;
    private readonly ILogger<LoginNavegador> _log;

    public LoginNavegador(IOptionsMonitor<SentinelOptions> opcoes, IIdentidadeMaquina identidade, ILogger<LoginNavegador> log)
    {
        _opcoes = opcoes;
        _identidade = identidade;
        _log = log;
    }

    /// <summary>Nunca lança: cancelamento (janela fechada), tempo esgotado e recusa voltam como falha.</summary>
    public async Task<ResultadoAutenticacao> AutenticarAsync(CancellationToken ct = default)
    {
        var estado = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        using var ouvinte = new HttpListener();
        string retorno;
        try
        {
            retorno = $"http://127.0.0.1:{PortaLivre()}/";
            ouvinte.Prefixes.Add(retorno);
            ouvinte.Start();
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Porta local do login pelo site indisponível.");
            return ResultadoAutenticacao.Falha("Não foi possível preparar o login pelo site neste computador.");
        }

        var o = _opcoes.CurrentValue;
        var site = (string.IsNullOrWhiteSpace(o.AuthBaseUrl) ? o.BaseUrl : o.AuthBaseUrl).TrimEnd('/');
        var url = $"{site}/agent/login?redirect_uri={Uri.EscapeDataString(retorno)}&state={estado}"
            + $"&machine={Uri.EscapeDataString(_identidade.Hostname)}";
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Não foi possível abrir o navegador.");
            return ResultadoAutenticacao.Falha("Não foi possível abrir o navegador.");
        }

        using var limite = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limite.CancelAfter(EsperaMaxima);
        try
        {
            while (true)
            {
                var contexto = await ouvinte.GetContextAsync().WaitAsync(limite.Token);
                var consulta = contexto.Request.QueryString;
                // Outros pedidos do navegador (favicon, aba antiga) não encerram a espera.
                if (consulta["state"] != estado)
                {
                    Responder(contexto, 400, "Pedido de login desconhecido.");
                    continue;
                }

                var token = consulta["token"];
                var usuario = consulta["username"];
                if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(usuario))
                {
                    var erro = consulta["error"] ?? "O site não concluiu o login.";
                    Responder(contexto, 400, erro);
                    return ResultadoAutenticacao.Falha(erro);
                }

                Responder(contexto, 200, "Login concluído. Pode fechar esta aba e voltar ao Sentinel.");
                _log.LogInformation("Painel administrativo destravado por '{Usuario}' pelo site.", usuario);
                return ResultadoAutenticacao.Ok(MetodoAutenticacao.CredencialServidor, usuario, token);
            }
        }
        catch (OperationCanceledException)
        {
            return ResultadoAutenticacao.Falha(ct.IsCancellationRequested
                ? "Login pelo site cancelado."
                : "Tempo esgotado aguardando o login no site.");
        }
    }

    private static int PortaLivre()
    {
        var sonda = new TcpListener(IPAddress.Loopback, 0);
        sonda.Start();
        var porta = ((IPEndPoint)sonda.LocalEndpoint).Port;
        sonda.Stop();
        return porta;
    }

    private static void Responder(HttpListenerContext contexto, int status, string texto)
    {
        var corpo = Encoding.UTF8.GetBytes(texto);
        contexto.Response.StatusCode = status;
        contexto.Response.ContentType = "text/plain; charset=utf-8";
        contexto.Response.OutputStream.Write(corpo);
        contexto.Response.Close();
    }
}
