using System.Net.Http;

namespace Sentinel.Core.Api.Transporte;

/// <summary>Envio de uma requisição pelo cliente da API (assinada), usado pelos transportes para escolher o destino.</summary>
public delegate Task<ResultadoApi> EnvioAssinado(HttpMethod metodo, string caminho, object? corpo = null, string? mensagemSucesso = null, CancellationToken ct = default);
