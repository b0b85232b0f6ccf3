using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Sentinel.Core;
using Sentinel.Core.Coleta.Localizacao;
using Sentinel.Core.Configuracao;
using Sentinel.Core.Provisionamento;
using Sentinel.Core.Registro;
using Sentinel.UI.Bandeja;
using Sentinel.UI.Login;
using Sentinel.UI.Shell;

namespace Sentinel.UI;

/// <summary>
/// Início do Sentinel na sessão do usuário: ícone da bandeja, painel admin depois do login e os
/// verbos com que o gravador-auxiliar (<see cref="Core.Seguranca.GravacaoElevada"/>) reabre este exe.
/// </summary>
public partial class App : Application
{
    private IHost? _host;
    private IconeBandeja? _icone;
    /// <summary>Login ou painel aberto: um segundo pedido só o traz à frente.</summary>
    private Window? _janela;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Processo elevado do gravador-auxiliar: grava na pasta protegida e sai (0 = gravado).
        if (ExecutarVerbo(e.Args) is { } codigo)
        {
            Shutdown(codigo);
            return;
        }

        var construtor = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            Args = e.Args,
            ContentRootPath = AppContext.BaseDirectory,
        });
        construtor.Logging.AddProvider(new LogArquivoProvider());
        construtor.Services.AdicionarSentinelCore(construtor.Configuration, sessaoInterativa: true).AdicionarSentinelUI();
        _host = construtor.Build();

        _host.Services.GetRequiredService<AtualizadorLocalizacaoInterface>().Iniciar();

        // A configuração local desta máquina prevalece sobre o appsettings.json.
        var ocultar = ConfiguracaoLocalStore.Ler().OcultarBandeja
            ?? _host.Services.GetRequiredService<IOptions<SentinelOptions>>().Value.OcultarBandeja;
        if (!ocultar)
        {
            _icone = _host.Services.GetRequiredService<IconeBandeja>();
            _icone.PainelSolicitado += AbrirPainel;
            _icone.SaidaSolicitada += () => Shutdown();
        }

        // "--tray": reaberto pela própria bandeja (depois de atualizar), fica só no ícone.
        if (!e.Args.Contains("--tray"))
        {
            AbrirPainel();
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _host?.Dispose();
        base.OnExit(e);
    }

    private void AbrirPainel()
    {
        if (_janela is not null)
        {
            _janela.Activate();
            return;
        }

        var login = _host!.Services.GetRequiredService<JanelaLogin>();
        _janela = login;
        var entrou = login.ShowDialog() == true;
        _janela = null;
        if (!entrou)
        {
            SairSemBandeja();
            return;
        }

        var painel = _host.Services.GetRequiredService<JanelaPrincipal>();
        painel.Closed += (_, _) =>
        {
            _janela = null;
            SairSemBandeja();
        };
        _janela = painel;
        painel.Show();
    }

    /// <summary>Sem o ícone não há como reabrir o painel: fechá-lo encerra o Sentinel.</summary>
    private void SairSemBandeja()
    {
        if (_icone is null) Shutdown();
    }

    /// <summary>Verbos do gravador-auxiliar; null quando os argumentos não são um deles.</summary>
    private static int? ExecutarVerbo(string[] args)
    {
        try
        {
            return args switch
            {
                ["provisionamento", var json, ..] =>
                    ProvisionamentoStore.GravarSolicitacaoDeOrigem(json, args.ElementAtOrDefault(2)) ? 0 : 1,
                [ConfiguracaoLocalStore.Verbo, var json] => ConfiguracaoLocalStore.GravarDeOrigem(json) ? 0 : 1,
                _ => null,
            };
        }
        catch
        {
            return 1;
        }
    }
}
