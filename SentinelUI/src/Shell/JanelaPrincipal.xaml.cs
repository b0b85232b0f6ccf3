/*
 * Hosts the admin panel pages: a navigation radio button's Tag picks a section key, and Navegar
 * resolves that page from the service provider on first use, caches it, starts its refresh and
 * shows it. A 15-second timer updates the header with server status and the session's remaining
 * time. The window listens to the session's Encerrada event and closes itself on the UI thread
 * when the session ends. On load it opens the status section and may start sending keys to the
 * site.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Sentinel.Core.Api;
using Sentinel.Core.Autenticacao;
using Sentinel.Core.Chaves;
using Sentinel.Core.Configuracao;
using Sentinel.UI.Paginas;

namespace Sentinel.UI.Shell;

/// <summary>
/// Janela principal do painel admin. Fecha quando a <see cref="SessaoAdmin"/> é encerrada.
/// </summary>
public partial class JanelaPrincipal : Window
{
    private readonly IServiceProvider _servicos;
    private readonly ISentinelApiClient _api;
    private readonly SessaoAdmin _sessao;
    
    private readonly DispatcherTimer _timerCabecalho;
    /// <summary>
    /// One page per section key, created on first visit and reused afterwards, so a page keeps its
    /// state when the user switches away and back.
    /// </summary>
    private readonly Dictionary<string, UserControl> _paginas = new();

    public JanelaPrincipal(IServiceProvider servicos, ISentinelApiClient api, SessaoAdmin sessao)
    {
        InitializeComponent();
        _servicos = servicos;
        _api = api;
        _sessao = sessao;

        _timerCabecalho = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        // DispatcherTimer ticks on the UI thread, so AtualizarCabecalhoAsync resumes there after
        // awaiting and can set the header controls directly.
        _timerCabecalho.Tick += async (_, _) => await AtualizarCabecalhoAsync();

        Loaded += async (_, _) =>
        {
            // The header is refreshed right away instead of waiting 15 seconds for the first tick.
            Navegar("status", "Status do agente");
            _timerCabecalho.Start();
            await AtualizarCabecalhoAsync();

            // Envia as chaves ao site ao entrar, se configurado.
            EnviarChavesSePedido();
        };

        Closed += (_, _) => _timerCabecalho.Stop();

        _sessao.Encerrada += AoEncerrarSessao;
    }

    private void AoEncerrarSessao()
    {
        // SessaoAdmin.Encerrada pode ser disparada de outra thread -
        // nunca mexer na UI daqui sem Dispatcher.
        Dispatcher.Invoke(() =>
        {
            // If the window is not loaded, for example because it has already closed, no message
            // box is shown and Close is not called.
            if (!IsLoaded)
            {
                return;
            }

            MessageBox.Show(this, "A sessão administrativa expirou. O painel será fechado.",
                "Sentinel", MessageBoxButton.OK, MessageBoxImage.Warning);
            Close();
        });
    }

    /// <summary>
    /// Se "enviar ao entrar" estiver ligado e houver token do site, envia as chaves ao site.
    /// </summary>
    private void EnviarChavesSePedido()
    {
        try
        {
            var cfg = ConfiguracaoLocalStore.Ler();
            if (cfg.EnviarChavesAoEntrar != true || string.IsNullOrWhiteSpace(_sessao.TokenSite))
            {
                return;
            }

            // The call is not awaited, so only exceptions thrown before it returns reach the catch
            // below.
            _servicos.GetRequiredService<EnvioChavesSite>().EnviarAsync();
        }
        catch
        {
            // o envio manual continua disponível.
        }
    }

    private void Nav_Alterado(object sender, RoutedEventArgs e)
    {
        // Events raised before the window has loaded are dropped, and the sender must be a
        // RadioButton whose Tag is a string section key.
        if (!IsLoaded || sender is not RadioButton { Tag: string chave } botao)
        {
            return;
        }

        _sessao.Renovar(); // interação do usuário com o painel conta como atividade
        // The section title comes from the button's ToolTip, or is empty when there is none.
        Navegar(chave, botao.ToolTip?.ToString() ?? "");
    }

    private void Navegar(string chave, string titulo)
    {
        if (!_paginas.TryGetValue(chave, out var pagina))
        {
            pagina = CriarPagina(chave);
            _paginas[chave] = pagina;
        }

        // The refresh runs on every visit, including the first, and is not awaited, so the page is
        // shown at once and fills in when the update finishes.
        if (pagina is IPaginaAtualizavel atualizavel)
        {
            _ = atualizavel.AtualizarAsync();
        }

        ConteudoPagina.Content = pagina;
        TxtTituloSecao.Text = titulo;
    }

    /// <summary>
    /// Keys must match the Tag values of the navigation buttons; an unknown key throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    private UserControl CriarPagina(string chave) => chave switch
    {
        "status"           => _servicos.GetRequiredService<PaginaStatus>(),
        "cadastro"         => _servicos.GetRequiredService<PaginaCadastro>(),
        "incluir"          => _servicos.GetRequiredService<PaginaIncluirUsuario>(),
        "devolucao"        => _servicos.GetRequiredService<PaginaDevolucao>(),
        "fila"             => _servicos.GetRequiredService<PaginaFila>(),
        "provisionamento"  => _servicos.GetRequiredService<PaginaProvisionamento>(),
        "windows"          => _servicos.GetRequiredService<PaginaWindows>(),
        "qr"               => _servicos.GetRequiredService<PaginaQr>(),
        "config"           => _servicos.GetRequiredService<PaginaConfiguracao>(),
        _ => throw new ArgumentOutOfRangeException(nameof(chave), chave, "Seção desconhecida."),
    };

    private async System.Threading.Tasks.Task AtualizarCabecalhoAsync()
    {
        var online = await _api.ServidorOnlineAsync();
        DotConexao.Fill = (System.Windows.Media.Brush)FindResource(online ? "SuccessGreen" : "ErrorRed");
        TxtConexao.Text = online ? "Online" : "Offline";

        if (_sessao.Ativa)
        {
            var restante = _sessao.TempoRestante;
            // F0 rounds the minutes, so 4 min 40 s left (4.67 minutes) is shown as "5 min".
            TxtSessao.Text = $"{_sessao.Identificacao}  •  sessão expira em {restante.TotalMinutes:F0} min";
        }
    }

    private void BtnSair_Click(object sender, RoutedEventArgs e)
    {
        _sessao.Encerrar();
        Close();
    }
}
