using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Sentinel.Core.Modelos;

namespace Sentinel.Core.Coleta.Localizacao;

/// <summary>
/// Último recurso da cadeia: geolocalização por IP público.
///
/// Precisão é ordem de QUILÔMETROS - por isso prioridade 30 e a precisão estimada é fixa,
/// declarada conservadoramente. Nunca cacheada.
/// </summary>
public sealed class LocalizacaoIpProvider : ILocalizacaoProvider
{
    /// <summary>Nome do cliente HTTP dedicado a esta consulta.</summary>
    public const string NomeHttpClient = "geolocalizacao-ip";

    /// <summary>
    /// The fields parameter limits the reply to the properties mapped in RespostaIpApi.
    /// </summary>
    private const string Endpoint = "http://ip-api.com/json/?fields=status,message,lat,lon,city,regionName,country";

    /// <summary>
    /// Fixed at 25 000 m, well above the 1000 m cache limit, so even a Windows-style path would not
    /// cache this value; the collector also caches only Windows positions.
    /// </summary>
    private const double PrecisaoEstimadaMetros = 25000; // ~25 km - ordem de cidade.

    private readonly IHttpClientFactory _fabricaHttp;
    private readonly ILogger<LocalizacaoIpProvider> _log;

    public int Prioridade => 30;
    public string Nome => "IP público";
    public bool DisponivelNesteContexto => true;

    /// <param name="fabricaHttp">Fábrica de HttpClients.</param>
    /// <param name="log">Logger.</param>
    public LocalizacaoIpProvider(IHttpClientFactory fabricaHttp, ILogger<LocalizacaoIpProvider> log)
    {
        _fabricaHttp = fabricaHttp;
        _log = log;
    }

    /// <inheritdoc />
    public async Task<LocalizacaoInfo?> ObterAsync(CancellationToken ct = default)
    {
        try
        {
            var cliente = _fabricaHttp.CreateClient(NomeHttpClient);
            // GetFromJsonAsync throws on a non-success HTTP status or malformed JSON; the general
            // catch below turns both into null so the chain moves on.
            var resposta = await cliente.GetFromJsonAsync<RespostaIpApi>(Endpoint, ct);

            // The service can answer 200 with status other than "success" and a message field, so
            // a successful HTTP call alone does not mean a position was returned.
            if (resposta is null || !string.Equals(resposta.Status, "success", StringComparison.OrdinalIgnoreCase))
            {
                _log.LogDebug("Geolocalização por IP recusada: {Mensagem}", resposta?.Mensagem ?? "sem resposta");
                return null;
            }

            // Coordinates are nullable because a failed lookup omits them; zero is a valid
            // coordinate, so only absence is rejected.
            if (!resposta.Latitude.HasValue || !resposta.Longitude.HasValue)
            {
                return null;
            }

            _log.LogInformation(
                "Localização aproximada por IP: {Cidade}/{Regiao} - precisão de ordem de quilômetros.",
                resposta.Cidade, resposta.Regiao);

            return new LocalizacaoInfo
            {
                Latitude = resposta.Latitude.Value,
                Longitude = resposta.Longitude.Value,
                PrecisaoMetros = PrecisaoEstimadaMetros,
                Fonte = FonteLocalizacao.Ip,
                CapturadoEmUtc = DateTime.UtcNow,
            };
        }
        catch (OperationCanceledException)
        {
            // Rethrown so the collector can tell cancellation from an ordinary failure.
            throw;
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Geolocalização por IP indisponível neste ciclo.");
            return null;
        }
    }

    // Resposta da ip-api.com.
    private sealed record RespostaIpApi
    {
        [JsonPropertyName("status")] public string? Status { get; init; }
        [JsonPropertyName("message")] public string? Mensagem { get; init; }
        [JsonPropertyName("lat")] public double? Latitude { get; init; }
        [JsonPropertyName("lon")] public double? Longitude { get; init; }
        [JsonPropertyName("city")] public string? Cidade { get; init; }
        [JsonPropertyName("regionName")] public string? Regiao { get; init; }
        [JsonPropertyName("country")] public string? Pais { get; init; }
    }
}
