/*
 * Lists the entries stored by `FilaOffline` and resends those returned by `Reenviaveis`, choosing
 * the API call from each entry's `Tipo`. A resend can start on load, on each timer tick, through
 * `AtualizarAsync` or from the button. Everything runs on the UI thread, but the awaits let these
 * triggers interleave, so the `_reenviando` flag keeps only one pass running at a time. Each pass
 * ends by rebuilding the list from storage.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Sentinel.Core.Api;
using Sentinel.Core.Armazenamento;
using Sentinel.UI.Servicos;
using Sentinel.UI.Shell;

namespace Sentinel.UI.Paginas;

/// <summary>
/// Fila offline: exibe os cadastros que ficaram salvos localmente por falta de conexão e
/// permite reenviá-los. Tenta reenviar sozinho a cada 20s enquanto a página estiver aberta,
/// além de ao ser aberta e ao clicar em "Tentar enviar agora".
/// </summary>
public partial class PaginaFila : System.Windows.Controls.UserControl, IPaginaAtualizavel
{
    private readonly ISentinelApiClient _api;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// True while a resend pass is running. A tick or click during a pass returns immediately
    /// instead of starting a second pass.
    /// </summary>
    private bool _reenviando;

    public PaginaFila(ISentinelApiClient api)
    {
        InitializeComponent();
        _api = api;

        _timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(20),
        };
        _timer.Tick += async (_, _) => await TentarReenviarAsync(automatico: true);

        Loaded += async (_, _) =>
        {
            Recarregar();
            _timer.Start();
            // The list is reloaded before the first network attempt, so the stored entries appear
            // without waiting for the API.
            await TentarReenviarAsync(automatico: true);
        };
        // The timer is stopped when the page is unloaded and restarted by `Loaded`, so automatic
        // resends happen only while the page is shown.
        Unloaded += (_, _) => _timer.Stop();
    }

    public async Task AtualizarAsync()
    {
        Recarregar();
        await TentarReenviarAsync(automatico: true);
    }

    private void Recarregar()
    {
        var itens = FilaOffline.Carregar();
        ListaFila.ItemsSource = itens.OrderByDescending(i => i.CriadoEmUtc).Select(i => new ItemFilaView(i)).ToList();

        // `pendentes` counts entries with status Pendente or Erro. `travados` counts entries that
        // have reached `TentativasMaximas`, whatever their status. Example: 4 pending with 1 at
        // the limit gives "4 pendente(s), sendo 1 que precisa(m) de correção manual."
        var pendentes = itens.Count(i => i.Status is "Pendente" or "Erro");
        var travados = itens.Count(i => i.Tentativas >= FilaOffline.TentativasMaximas);

        TxtContagem.Text = pendentes == 0
            ? "Tudo sincronizado."
            : travados > 0
                ? $"{pendentes} pendente(s), sendo {travados} que precisa(m) de correção manual."
                : $"{pendentes} pendente(s) - serão enviados assim que houver conexão.";

        TxtVazio.Visibility = itens.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The button is disabled while a pass is running, even if entries are still pending.
        BtnReenviar.IsEnabled = pendentes > 0 && !_reenviando;
    }

    private async void BtnReenviar_Click(object sender, RoutedEventArgs e)
    {
        await TentarReenviarAsync(automatico: false);
    }

    private async Task TentarReenviarAsync(bool automatico)
    {
        if (_reenviando)
        {
            return;
        }

        var reenviaveis = FilaOffline.Reenviaveis();
        if (reenviaveis.Count == 0)
        {
            // When nothing is resendable, the display is still refreshed so counts and statuses
            // stay current.
            Recarregar();
            return;
        }

        _reenviando = true;
        BtnReenviar.IsEnabled = false;
        // Automatic passes leave the count text as it is; only a manual click shows
        // "Reenviando...".
        if (!automatico)
        {
            TxtContagem.Text = "Reenviando...";
        }

        try
        {
            foreach (var item in reenviaveis)
            {
                // "Devolucao" and "IncluirUsuario" each have their own call. Any other `Tipo` goes
                // to `RegistrarTermoAsync`. For "IncluirUsuario", the equipment id is read back
                // out of the stored payload.
                var resultado = item.Tipo switch
                {
                    "Devolucao" => await _api.RegistrarDevolucaoAsync((Dictionary<string, object?>)item.Payload),
                    "IncluirUsuario" => await _api.IncluirUsuarioAsync(
                        FilaOffline.LerEquipmentId((Dictionary<string, object?>)item.Payload),
                        (Dictionary<string, object?>)item.Payload),
                    _ => await _api.RegistrarTermoAsync((Dictionary<string, object?>)item.Payload),
                };

                if (resultado.Sucesso)
                {
                    FilaOffline.MarcarEnviado(item.Id);
                    continue;
                }

                if (resultado.FalhaConexao)
                {
                    break; // Sem rede no meio do caminho - para de tentar, mantém o restante na fila
                }

                // A server rejection marks only that entry as an error, and the loop moves on to
                // the next one.
                FilaOffline.MarcarErro(item.Id, resultado.Mensagem);
            }
        }
        finally
        {
            // The flag is cleared and the list reloaded even if an API call throws, so later
            // passes are not blocked.
            _reenviando = false;
            Recarregar();
        }
    }

    private void BtnDescartar_Click(object sender, RoutedEventArgs e)
    {
        // The button's `Tag` carries the queue entry id as a string. Any other sender is ignored.
        if (sender is not System.Windows.Controls.Button { Tag: string id })
        {
            return;
        }

        var confirmacao = System.Windows.MessageBox.Show(
            Window.GetWindow(this),
            "Descartar este cadastro? Ele não será enviado ao servidor e não há como recuperá-lo.",
            "Descartar cadastro",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (confirmacao != MessageBoxResult.Yes)
        {
            return;
        }

        // The entry is removed only after the user answers Yes.
        FilaOffline.Remover(id);
        Recarregar();
    }
}
