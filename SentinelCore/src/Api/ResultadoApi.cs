namespace Sentinel.Core.Api;

using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Text.Json;

/// <summary>
/// Resultado de uma chamada à API Node.js.
/// <see cref="Dados"/> carrega o objeto "data" do JSON de resposta do Express,
/// preservando a UI leiga: mensagem orientada, sem stack trace.
/// </summary>
public sealed record ResultadoApi(
    bool Sucesso,
    string Mensagem,
    JsonElement? Dados = null,
    bool FalhaConexao = false,
    HttpStatusCode? Status = null)
{
    /// <summary>Resultado de sucesso, com mensagem opcional para a UI leiga.</summary>
    public static ResultadoApi Ok(string mensagem = "Enviado com sucesso.", JsonElement? dados = null)
        => new(Sucesso: true, Mensagem: mensagem, Dados: dados);

    /// <summary>Falha de conexão (DNS/timeout/queda) — tela pode habilitar a fila offline.</summary>
    public static ResultadoApi SemConexao(string mensagem = "Sem conexão com o servidor.")
        => new(Sucesso: false, Mensagem: mensagem, FalhaConexao: true);

    /// <summary>Resposta de erro da API.</summary>
    public static ResultadoApi Erro(string mensagem, HttpStatusCode? status = null)
        => new(Sucesso: false, Mensagem: mensagem, Status: status);

    /// <summary>Extrai {message} do JSON de erro do Express, com fallback robusto.</summary>
    public static string ExtrairMensagem(string corpo, HttpStatusCode status)
    {
        try
        {
            // An empty or non-JSON body makes Parse throw, and the catch below turns that into the
            // fallback text.
            using var doc = JsonDocument.Parse(corpo);
            // If the root is not an object (an array, for example), TryGetProperty throws, and
            // that is caught as well.
            if (doc.RootElement.TryGetProperty("message", out var msg))
            {
                // A JSON null gives the fallback text. A non-string value makes GetString throw,
                // which is caught. Example: 503 gives "Erro HTTP 503".
                return msg.GetString() ?? $"Erro HTTP {(int)status}";
            }
        }
        catch
        {
            // corpo não é JSON válido — cai no fallback abaixo.
        }

        // Reached when the body is not valid JSON or has no "message" property.
        return $"Erro HTTP {(int)status}";
    }
}
