/*
 * Records the return of a piece of equipment in three steps: search, pick a result, then submit. A
 * search asks the API for matches and lists only those linked to a collaborator. Picking one
 * stores it in `_selecionado` and shows its details panel. Registering turns that item and the
 * form fields into a payload and sends it. If the connection fails, the same payload goes into the
 * offline queue under type "Devolucao". A new search clears `_selecionado`, so registering only
 * works after the latest search has been followed by a selection.
 */
using System.Windows;
using System.Windows.Input;
using Sentinel.Core.Api;
using Sentinel.Core.Armazenamento;
using Sentinel.UI.Servicos;

namespace Sentinel.UI.Paginas;

public partial class PaginaDevolucao : System.Windows.Controls.UserControl
{
    private readonly ISentinelApiClient _api;
    /// <summary>
    /// The result chosen in the list. It is null until a selection is made, and it is reset by each
    /// new search and by `LimparFormulario`; `BtnRegistrar_Click` does nothing while it is null.
    /// </summary>
    private ItemEquipamento? _selecionado;

    public PaginaDevolucao(ISentinelApiClient api)
    {
        InitializeComponent();
        _api = api;

        // The receiver defaults to the operating-system user name. The same value is later sent as
        // both `received_by` and `technician`.
        TxtRecebidoPor.Text = Environment.UserName;
        DataDevolucao.SelectedDate = DateTime.Today;
    }

    private void TxtBusca_TeclaPressionada(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Enter reuses the search handler. `KeyEventArgs` derives from `RoutedEventArgs`, so
            // it can be passed straight through.
            BtnBuscar_Click(sender, e);
        }
    }

    private async void BtnBuscar_Click(object sender, RoutedEventArgs e)
    {
        var termo = TxtBusca.Text.Trim();
        if (string.IsNullOrWhiteSpace(termo))
        {
            DefinirStatus("Digite um patrimônio, nome de equipamento ou nome de pessoa.", "ErrorRed");
            return;
        }

        // The old results and the selection are cleared before the await. This stops a stale item
        // from being registered while the new search is running.
        BtnBuscar.IsEnabled = false;
        PainelDados.Visibility = Visibility.Collapsed;
        ListaResultados.Visibility = Visibility.Collapsed;
        _selecionado = null;
        DefinirStatus("Buscando...", "TextWhite");

        try
        {
            var (sucesso, mensagem, itens) = await _api.BuscarEquipamentosAsync(termo);
            if (!sucesso)
            {
                DefinirStatus(mensagem, "ErrorRed");
                return;
            }

            // Only items with a `ColaboradorId` can be returned; the rest are just counted.
            // Example: 5 matches with 3 linked shows 3 rows and the status "3 resultado(s) - 2
            // oculto(s) sem colaborador vinculado."
            var comColaborador = itens.Where(i => i.ColaboradorId is not null).ToList();
            var semColaborador = itens.Count - comColaborador.Count;

            if (comColaborador.Count == 0)
            {
                DefinirStatus(
                    itens.Count == 0
                        ? "Nenhum resultado encontrado."
                        : "Encontrado(s), mas sem colaborador vinculado - não é possível registrar devolução.",
                    "ErrorRed");
                return;
            }

            ListaResultados.ItemsSource = comColaborador.Select(i => new ItemEquipamentoView(i)).ToList();
            ListaResultados.Visibility = Visibility.Visible;
            DefinirStatus(
                semColaborador > 0
                    ? $"{comColaborador.Count} resultado(s) - {semColaborador} oculto(s) sem colaborador vinculado."
                    : "Selecione um resultado abaixo.",
                "TextMuted");
        }
        finally
        {
            // The button is re-enabled on every path out of the try block, including the early
            // returns after a failed or empty search and any exception.
            BtnBuscar.IsEnabled = true;
        }
    }

    private void ListaResultados_SelecaoAlterada(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // This handler also fires when the list is cleared or its source replaced. A selection
        // that is not an `ItemEquipamentoView` is ignored and the details panel is left as it was.
        if (ListaResultados.SelectedItem is not ItemEquipamentoView view)
        {
            return;
        }

        _selecionado = view.Item;
        TxtEquipamento.Text = $"{_selecionado.NomeEquipamento} ({_selecionado.TipoEquipamento}) - patrimônio {_selecionado.Patrimonio}";
        TxtColaborador.Text = $"{_selecionado.NomeColaborador} <{_selecionado.EmailColaborador}>";
        PainelDados.Visibility = Visibility.Visible;
    }

    private async void BtnRegistrar_Click(object sender, RoutedEventArgs e)
    {
        if (_selecionado is null || _selecionado.ColaboradorId is null)
        {
            return;
        }

        var itens = TxtItensDevolvidos.Text.Trim();
        if (string.IsNullOrWhiteSpace(itens))
        {
            MostrarResultado("Descreva os itens devolvidos.", erro: true);
            return;
        }

        // The button stays disabled until the request finishes, which prevents a double
        // submission.
        BtnRegistrar.IsEnabled = false;
        MostrarResultado("Enviando...", erro: false);

        try
        {
            var recebidoPor = TxtRecebidoPor.Text.Trim();

            // This dictionary is what gets sent now and also what gets queued. `PaginaFila` later
            // resends it unchanged through `RegistrarDevolucaoAsync`, so the keys must suit that
            // call in both paths.
            var payload = new Dictionary<string, object?>
            {
                ["term_id"] = _selecionado.TermoId,
                ["equipment_id"] = _selecionado.EquipamentoId,
                ["employee_id"] = _selecionado.ColaboradorId,
                ["return_type"] = OpcaoTroca.IsChecked == true ? "troca" : "devolucao",
                ["returned_items"] = itens,
                ["condition_notes"] = TxtObservacoes.Text.Trim(),
                ["return_date"] = (DataDevolucao.SelectedDate ?? DateTime.Today).ToString("yyyy-MM-dd"),
                ["received_by"] = recebidoPor,
                ["technician"] = recebidoPor,
            };

            var resumo = $"Devolução {_selecionado.Patrimonio} - {_selecionado.NomeColaborador}";

            var resultado = await _api.RegistrarDevolucaoAsync(payload);

            if (resultado.Sucesso)
            {
                MostrarResultado("Devolução registrada com sucesso no servidor.", erro: false);
                LimparFormulario();
            }
            else if (resultado.FalhaConexao)
            {
                // A connection failure queues the payload and clears the form as if it had been
                // sent. The "Devolucao" type is what tells the queue page which API call to use
                // when resending.
                FilaOffline.Adicionar(payload, resumo, "Devolucao");
                MostrarResultado("Sem conexão agora - salvo localmente. Será enviado quando a rede voltar.", erro: false);
                LimparFormulario();
            }
            else
            {
                // A server rejection keeps the form filled so the user can correct it and
                // resubmit.
                MostrarResultado($"Erro do servidor: {resultado.Mensagem}", erro: true);
            }
        }
        finally
        {
            BtnRegistrar.IsEnabled = true;
        }
    }

    /// <summary>
    /// Returns the page to its freshly constructed state, except the receiver field, which keeps
    /// whatever was typed.
    /// </summary>
    private void LimparFormulario()
    {
        _selecionado = null;
        TxtBusca.Clear();
        TxtStatusBusca.Text = "";
        ListaResultados.ItemsSource = null;
        ListaResultados.Visibility = Visibility.Collapsed;
        PainelDados.Visibility = Visibility.Collapsed;
        TxtItensDevolvidos.Clear();
        TxtObservacoes.Clear();
        OpcaoDevolucao.IsChecked = true;
        DataDevolucao.SelectedDate = DateTime.Today;
    }

    private void DefinirStatus(string mensagem, string cor)
    {
        TxtStatusBusca.Text = mensagem;
        // `FindResource` throws if the key is missing. The keys used here are ErrorRed, TextWhite,
        // TextMuted and SuccessGreen.
        TxtStatusBusca.Foreground = (System.Windows.Media.Brush)FindResource(cor);
    }

    private void MostrarResultado(string mensagem, bool erro)
    {
        TxtResultado.Text = mensagem;
        TxtResultado.Foreground = (System.Windows.Media.Brush)FindResource(erro ? "ErrorRed" : "SuccessGreen");
    }
}
