/*
 * Registers the admin panel's tray icon, windows and pages in the dependency injection container
 * so they can later be resolved with their own dependencies; the method returns the same
 * collection so calls can be chained.
 */
using Microsoft.Extensions.DependencyInjection;
using Sentinel.UI.Bandeja;
using Sentinel.UI.Login;
using Sentinel.UI.Paginas;
using Sentinel.UI.Shell;

namespace Sentinel.UI;

/// <summary>
/// Registro das janelas e páginas do painel admin no contêiner de DI do agente.
/// </summary>
public static class ServicosUI
{
    public static IServiceCollection AdicionarSentinelUI(this IServiceCollection servicos)
    {
        // The tray icon is a singleton, so the whole app shares one instance; windows and pages
        // are transient, so each resolve builds a new instance, and JanelaPrincipal caches its
        // pages itself.
        servicos.AddSingleton<IconeBandeja>();
        servicos.AddTransient<JanelaLogin>();
        servicos.AddTransient<JanelaPrincipal>();

        servicos.AddTransient<PaginaStatus>();
        servicos.AddTransient<PaginaCadastro>();
        servicos.AddTransient<PaginaIncluirUsuario>();
        servicos.AddTransient<PaginaDevolucao>();
        servicos.AddTransient<PaginaFila>();
        servicos.AddTransient<PaginaProvisionamento>();
        servicos.AddTransient<PaginaWindows>();
        servicos.AddTransient<PaginaQr>();
        servicos.AddTransient<PaginaConfiguracao>();

        return servicos;
    }
}
