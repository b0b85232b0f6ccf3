using System.Net;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Sentinel.Core;
using Sentinel.Core.Api;
using Sentinel.Core.Armazenamento;
using Sentinel.Core.Coleta.Localizacao;
using Sentinel.Core.Modelos;
using Sentinel.Service;

// Os stores gravam num diretório compartilhado apontado por variável de ambiente: um teste por vez.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Sentinel.Tests;

/// <summary>
/// Cada teste roda com o diretório compartilhado redirecionado para uma pasta temporária (o modo
/// de teste da Core) e monta os serviços como o programa monta, com o portal respondido localmente.
/// </summary>
public abstract class TesteComDiretorio : IDisposable
{
    private readonly string _diretorio = Directory.CreateTempSubdirectory("sentinel-teste").FullName;

    protected TesteComDiretorio() =>
        Environment.SetEnvironmentVariable(DiretorioCompartilhado.VariavelOverride, _diretorio);

    /// <summary>Pedidos que chegaram ao portal local.</summary>
    protected int Chamadas { get; private set; }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(DiretorioCompartilhado.VariavelOverride, null);
        Directory.Delete(_diretorio, recursive: true);
    }

    protected ServiceProvider Montar(
        Func<HttpRequestMessage, HttpResponseMessage> portal, Dictionary<string, string?>? configuracao = null)
    {
        var config = new ConfigurationBuilder()
            .AddInMemoryCollection(configuracao ?? new() { ["Sentinel:BaseUrl"] = "http://127.0.0.1:5999" })
            .Build();
        var servicos = new ServiceCollection().AddLogging();
        servicos.AdicionarSentinelCore(config, sessaoInterativa: false).AdicionarModulos();
        servicos.AddSingleton<IIdentidadeMaquina>(new IdentidadeMaquina("PC-01", "SER123"));
        // A impressão de rede lê o Wi-Fi por um tipo do Windows Runtime cujo finalizador encerra o processo fora
        // do Windows, na primeira coleta de lixo: aqui a rede não tem gateway nem SSID.
        servicos.AddSingleton<IImpressaoRedeColetor, RedeSemImpressao>();
        foreach (var nome in new[] { "sentinel", "sentinel-auth" })
        {
            servicos.AddHttpClient(nome).ConfigurePrimaryHttpMessageHandler(() => new PortalLocal(pedido =>
            {
                Chamadas++;
                return portal(pedido);
            }));
        }
        return servicos.BuildServiceProvider();
    }

    protected static HttpResponseMessage Resposta(int status, string corpo = "") =>
        new((HttpStatusCode)status) { Content = new StringContent(corpo, Encoding.UTF8, "application/json") };

    private sealed class RedeSemImpressao : IImpressaoRedeColetor
    {
        public Task<ImpressaoRedeInfo> ColetarAsync(CancellationToken ct = default) => Task.FromResult(new ImpressaoRedeInfo());
    }

    private sealed class PortalLocal(Func<HttpRequestMessage, HttpResponseMessage> responder) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage pedido, CancellationToken ct) =>
            Task.FromResult(responder(pedido));
    }
}
