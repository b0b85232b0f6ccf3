namespace Sentinel.Core.Api;

using System.Net;
using Microsoft.Extensions.Logging;
using Polly;
using Polly.Retry;

/// <summary>
/// Política de retentativa para <see cref="HttpClient"/>.
/// Faz até 2 retentativas em falhas transitórias (timeouts, 408, 429, 5xx) com
/// backoff exponencial + jitter — recomendação da Microsoft para resiliência.
/// Erros do cliente (4xx) NÃO são retentados — refletem problema na requisição.
/// </summary>
public static class PoliticaHttp
{
    /// <summary>
    /// Two retries means at most three calls in total. Before jitter the waits are about 2s and
    /// then 4s.
    /// </summary>
    private const int MaximoRetentativas = 2;

    /// <summary>Constrói o pipeline. <paramref name="log"/> registra cada retentativa em modo debug.</summary>
    public static ResiliencePipeline<HttpResponseMessage> Criar(ILogger log)
    {
        // Only the exceptions and statuses listed below are retried. Any other status comes back
        // as a normal result, and any other exception passes through untouched.
        return new ResiliencePipelineBuilder<HttpResponseMessage>()
            .AddRetry(new RetryStrategyOptions<HttpResponseMessage>
            {
                ShouldHandle = new PredicateBuilder<HttpResponseMessage>()
                    .Handle<HttpRequestException>()       // queda de conexão / DNS
                    .Handle<TaskCanceledException>()      // timeout do cliente
                    .HandleResult(resposta => DeveRetentar(resposta.StatusCode)),
                MaxRetryAttempts = MaximoRetentativas,
                BackoffType = DelayBackoffType.Exponential,  // 2s, 4s
                UseJitter = true,                            // evita thundering herd
                Delay = TimeSpan.FromSeconds(2),             // base do backoff
                // Registra cada retentativa (nível debug) para diagnóstico no suporte
                // sem poluir o log em produção. AttemptNumber começa em 0.
                OnRetry = argumentos =>
                {
                    // AttemptNumber is zero-based, so the log shows 1 and 2. The reason is the
                    // exception text, or the status code when the call returned a response
                    // instead.
                    log.LogDebug(
                        "Retentativa {Tentativa} após {Atraso}ms. Motivo: {Motivo}",
                        argumentos.AttemptNumber + 1,
                        argumentos.RetryDelay.TotalMilliseconds,
                        argumentos.Outcome.Exception?.Message ?? argumentos.Outcome.Result?.StatusCode.ToString());
                    // Logging is synchronous, so an already completed task is enough.
                    return ValueTask.CompletedTask;
                },
            })
            .Build();
    }

    /// <summary>Indica se o status HTTP justifica retentar (falha transitória ou do servidor).</summary>
    private static bool DeveRetentar(HttpStatusCode status) => status switch
    {
        HttpStatusCode.RequestTimeout => true,        // 408
        HttpStatusCode.TooManyRequests => true,       // 429
        HttpStatusCode.InternalServerError => true,   // 500 (servidor transitório)
        HttpStatusCode.BadGateway => true,            // 502
        HttpStatusCode.ServiceUnavailable => true,    // 503
        HttpStatusCode.GatewayTimeout => true,        // 504
        _ => false,
    };
}
