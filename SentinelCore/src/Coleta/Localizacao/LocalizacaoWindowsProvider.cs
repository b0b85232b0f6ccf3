using Microsoft.Extensions.Logging;
using Sentinel.Core.Modelos;
using Windows.Devices.Geolocation;

namespace Sentinel.Core.Coleta.Localizacao;

/// <summary>
/// Primeira tentativa da cadeia: a API de localização do Windows.
///
/// Informa a origem da posição (<c>PositionSource</c>), que distingue GPS de
/// Wi-Fi/celular/IP.
///
/// <c>Geolocator.RequestAccessAsync()</c> é chamado SEMPRE antes de
/// <c>GetGeopositionAsync()</c>, e se o usuário negar este último NUNCA é chamado -
/// a cadeia segue para o próximo provedor.
/// </summary>
public sealed class LocalizacaoWindowsProvider : ILocalizacaoProvider
{
    private readonly ILogger<LocalizacaoWindowsProvider> _log;
    private readonly bool _sessaoInterativa;

    public int Prioridade => 10;
    public string Nome => "Windows (GPS/Wi-Fi)";
    public bool DisponivelNesteContexto => _sessaoInterativa;

    /// <param name="log">Logger.</param>
    /// <param name="sessaoInterativa">
    /// Se este processo roda em uma sessão interativa; fora dela o provedor fica indisponível.
    /// </param>
    public LocalizacaoWindowsProvider(
        ILogger<LocalizacaoWindowsProvider> log,
        bool sessaoInterativa)
    {
        _log = log;
        _sessaoInterativa = sessaoInterativa;
    }

    /// <inheritdoc />
    public async Task<LocalizacaoInfo?> ObterAsync(CancellationToken ct = default)
    {
        // Repeated here because a caller other than the collector may call ObterAsync without
        // first checking DisponivelNesteContexto.
        if (!DisponivelNesteContexto)
        {
            return null;
        }

        try
        {
            // Access must be requested before any position read; a refusal ends here, so
            // GetGeopositionAsync is never reached without permission.
            var status = await Geolocator.RequestAccessAsync().AsTask(ct);
            if (status != GeolocationAccessStatus.Allowed)
            {
                _log.LogInformation(
                    "Permissão de localização do Windows não concedida ({Status}). " +
                    "Ative em Configurações > Privacidade e segurança > Localização.",
                    status);
                return null;
            }

            // High accuracy asks for GPS where present; the result may still come from Wi-Fi, cell
            // or IP, which OrigemWindows records.
            var geolocator = new Geolocator { DesiredAccuracy = PositionAccuracy.High };
            var posicao = await geolocator
                .GetGeopositionAsync(TimeSpan.FromMinutes(5), TimeSpan.FromSeconds(30))
                .AsTask(ct);

            var ponto = posicao.Coordinate.Point.Position;
            return new LocalizacaoInfo
            {
                Latitude = ponto.Latitude,
                Longitude = ponto.Longitude,
                PrecisaoMetros = posicao.Coordinate.Accuracy,
                Fonte = FonteLocalizacao.Windows,
                OrigemWindows = posicao.Coordinate.PositionSource.ToString(),
                CapturadoEmUtc = DateTime.UtcNow,
            };
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Logged at Debug only, since a missing fix is an expected outcome that passes the
            // chain to the next provider.
            _log.LogDebug(ex, "API de localização do Windows não devolveu posição.");
            return null;
        }
    }
}
