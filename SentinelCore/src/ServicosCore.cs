/*
 * Registers the agent's core services in the dependency-injection container and returns the same
 * collection so calls can be chained. SentinelOptions are bound from the "Sentinel" configuration
 * section and validated. Nearly everything is a singleton, so factory lambdas run once, on first
 * resolution, and whatever they read at that moment stays fixed. The sessaoInterativa flag passes
 * into two registrations: the Windows location provider and the origin tag "ui" or "service" given
 * to MontadorPayload. The named HTTP clients that the API client obtains through
 * IHttpClientFactory are registered alongside.
 */
using System.Management;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Sentinel.Core.Api;
using Sentinel.Core.Api.Transporte;
using Sentinel.Core.Ativacao;
using Sentinel.Core.Atualizacao;
using Sentinel.Core.Autenticacao;
using Sentinel.Core.Chaves;
using Sentinel.Core.Configuracao;
using Sentinel.Core.Coleta;
using Sentinel.Core.Coleta.Localizacao;
using Sentinel.Core.Registro;

namespace Sentinel.Core;

public static class ServicosCore
{
    public static IServiceCollection AdicionarSentinelCore(
        this IServiceCollection servicos,
        IConfiguration configuracao,
        bool sessaoInterativa)
    {
        servicos.AddOptions<SentinelOptions>().Bind(configuracao.GetSection("Sentinel"));
        // The options framework runs this validator when it creates the SentinelOptions value, so
        // bad configuration surfaces on first access rather than at registration.
        servicos.AddSingleton<IValidateOptions<SentinelOptions>, ValidadorSentinelOptions>();
        servicos.AddSingleton<RegistroSaudeModulos>();

        // Identidade coletada uma vez só por processo: a serial da BIOS (via WMI) e o nome da máquina
        // não mudam em runtime.
        servicos.AddSingleton<IIdentidadeMaquina>(_ =>
        {
            string? serial = Wmi.Primeiro(
                "SELECT SerialNumber FROM Win32_BIOS",
                item => Wmi.Texto(item, "SerialNumber"));
            // If WMI returns no BIOS serial, the identity still gets the machine name and an empty
            // serial instead of null.
            return new IdentidadeMaquina(Environment.MachineName, serial ?? string.Empty);
        });

        RegistrarClientesHttp(servicos);
        // Fábrica, não instância: cada chamada constrói um novo cliente da API.
        servicos.AddSingleton<Func<ISentinelApiClient>>(sp => () => new SentinelApiClient(
            sp.GetRequiredService<IHttpClientFactory>(),
            sp.GetRequiredService<IOptionsMonitor<SentinelOptions>>(),
            sp.GetRequiredService<IIdentidadeMaquina>(),
            sp.GetRequiredService<TransporteUnificado>(),
            sp.GetRequiredService<SessaoAdmin>(),
            sp.GetRequiredService<ILogger<SentinelApiClient>>()));

        // Transportes de telemetria. O ITelemetriaTransporte aponta para o escolhido pela opção
        // UsarTransporteLegado.
        servicos.AddSingleton<TransporteUnificado>();
        servicos.AddSingleton<TransporteLegado>();
        servicos.AddSingleton<TransporteComFailover>();
        // The choice is made once, when ITelemetriaTransporte is first resolved; changing
        // UsarTransporteLegado later through IOptionsMonitor does not switch the transport until
        // the process restarts.
        servicos.AddSingleton<ITelemetriaTransporte>(sp =>
        {
            IOptionsMonitor<SentinelOptions> opcoes = sp.GetRequiredService<IOptionsMonitor<SentinelOptions>>();
            ILogger<ITelemetriaTransporte> log = sp.GetRequiredService<ILogger<ITelemetriaTransporte>>();
            ITelemetriaTransporte escolhido = opcoes.CurrentValue.UsarTransporteLegado
                ? sp.GetRequiredService<TransporteLegado>()
                : sp.GetRequiredService<TransporteComFailover>();

            // Logged once per process, so the log records which transport the singleton settled
            // on.
            log.LogInformation(
                "Transporte de telemetria: {Transporte}.",
                escolhido.Nome);
            return escolhido;
        });

        // This container-managed singleton is separate from the Func factory above, whose clients
        // are built with new and so are not disposed by the container.
        servicos.AddSingleton<ISentinelApiClient, SentinelApiClient>();

        // Coletores.
        servicos.AddSingleton<IIdentidadeColetor, IdentidadeColetor>();
        servicos.AddSingleton<IInventarioColetor, InventarioColetor>();
        servicos.AddSingleton<IMetricasColetor, MetricasColetor>();
        servicos.AddSingleton<ISegurancaColetor, SegurancaColetor>();
        servicos.AddSingleton<IBateriaColetor, BateriaColetor>();
        servicos.AddSingleton<IEventosColetor, EventosColetor>();

        // Localização do usuário logado: o provider do Windows precisa saber se roda na sessão
        // interativa (o serviço passa false).
        servicos.AddSingleton<ILocalizacaoProvider>(sp => new LocalizacaoWindowsProvider(
            sp.GetRequiredService<ILogger<LocalizacaoWindowsProvider>>(),
            sessaoInterativa));
        // Together with the line above and the one below, this gives three ILocalizacaoProvider
        // registrations: an IEnumerable resolves all of them in registration order (Windows,
        // cache, IP), while resolving a single ILocalizacaoProvider returns only the last one, the
        // IP provider.
        servicos.AddSingleton<ILocalizacaoProvider, LocalizacaoCacheProvider>();
        servicos.AddSingleton<ILocalizacaoProvider, LocalizacaoIpProvider>();
        servicos.AddSingleton<IImpressaoRedeColetor, ImpressaoRedeColetor>();
        servicos.AddSingleton<ILocalizacaoColetor, LocalizacaoColetor>();
        servicos.AddSingleton<AtualizadorLocalizacaoInterface>();

        servicos.AddSingleton<IServicoAtivacao, ServicoAtivacao>();

        servicos.AddSingleton<IAutoAtualizador, AutoAtualizador>();
        servicos.AddSingleton<AutenticadorAdminApi>();
        servicos.AddSingleton<AutenticadorChavePainel>();
        // Quem pedir IAutenticadorAdmin recebe a composta.
        servicos.AddSingleton<IAutenticadorAdmin, AutenticadorCombinado>();
        servicos.AddSingleton<LoginNavegador>();
        servicos.AddSingleton<SessaoAdmin>();

        servicos.AddSingleton<EnvioChavesSite>();

        // A factory is needed because the origin string depends on sessaoInterativa: true gives
        // "ui", false gives "service".
        servicos.AddSingleton<MontadorPayload>(sp => new MontadorPayload(
            sp.GetRequiredService<IAutoAtualizador>(),
            sessaoInterativa ? "ui" : "service",
            // Uma instância do quadro de saúde por processo.
            sp.GetRequiredService<RegistroSaudeModulos>()));
        servicos.AddSingleton<SincronizacaoManual>();

        return servicos;
    }

    /// <summary>
    /// Clientes HTTP nomeados. O cliente principal renova o handler a cada 2h, para que mudanças de
    /// DNS sejam percebidas em conexões reusadas.
    /// </summary>
    private static void RegistrarClientesHttp(IServiceCollection servicos)
    {
        // The main API client allows 30 seconds per request and accepts gzip or deflate responses,
        // which the handler decompresses automatically.
        servicos.AddHttpClient("sentinel", http =>
        {
            http.Timeout = TimeSpan.FromSeconds(30);
            http.DefaultRequestHeaders.UserAgent.ParseAdd("SentinelAgent/2.0");
        }).ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
        {
            AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate,
        }).SetHandlerLifetime(TimeSpan.FromHours(2));

        // Cliente do login, com timeout mais curto.
        servicos.AddHttpClient("sentinel-auth", http =>
        {
            // Login requests fail after 15 seconds instead of 30; this client keeps the factory's
            // default handler lifetime.
            http.Timeout = TimeSpan.FromSeconds(15);
            http.DefaultRequestHeaders.UserAgent.ParseAdd("SentinelAgent/2.0");
        });

        // The IP geolocation lookup gets the shortest timeout, 10 seconds, and sends the same user
        // agent as the other clients.
        servicos.AddHttpClient("geolocalizacao-ip", http =>
        {
            http.Timeout = TimeSpan.FromSeconds(10);
            http.DefaultRequestHeaders.UserAgent.ParseAdd("SentinelAgent/2.0");
        });
    }
}
