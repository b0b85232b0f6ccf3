/*
 * Lets a technician find equipment that has no employee assigned and link a new employee to it
 * through the API. The search handler queries by asset number or host name and keeps only
 * unassigned machines. Picking a list item stores it in _selecionado and shows the data panel. The
 * include handler builds one payload for the send. If the connection fails, it queues that same
 * payload offline. Both success and offline queuing reset the form so the next machine starts
 * clean.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Sentinel.Core.Api;
using Sentinel.Core.Armazenamento;
using Sentinel.UI.Servicos;

namespace Sentinel.UI.Paginas;

public partial class PaginaIncluirUsuario : UserControl
{
    private readonly ISentinelApiClient _api;
    /// <summary>
    /// Set by the list selection handler and cleared by each new search and by LimparFormulario;
    /// BtnIncluir_Click does nothing while it is null.
    /// </summary>
    private ItemEquipamento? _selecionado;

    public PaginaIncluirUsuario(ISentinelApiClient api)
    {
        InitializeComponent();
        _api = api;
        // Prefilled with the logged-on Windows user name; it is sent trimmed as "technician" and
        // is not cleared by LimparFormulario.
        TxtTecnico.Text = System.Environment.UserName;
    }

    private void TxtBusca_TeclaPressionada(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // KeyEventArgs derives from RoutedEventArgs, so Enter in the search box runs exactly
            // the button's search.
            BtnBuscar_Click(sender, e);
        }
    }

    private async void BtnBuscar_Click(object sender, RoutedEventArgs e)
    {
        var busca = TxtBusca.Text.Trim();
        if (string.IsNullOrWhiteSpace(busca))
        {
            DefinirStatus("Digite um patrimônio ou nome/hostname da máquina.", "ErrorRed");
            return;
        }

        // Disabled while the request runs; the finally block re-enables it on every return path,
        // including early returns.
        BtnBuscar.IsEnabled = false;
        PainelDados.Visibility = Visibility.Collapsed;
        ListaResultados.Visibility = Visibility.Collapsed;
        // Dropping the previous selection keeps a machine from an older search from being
        // submitted.
        _selecionado = null;
        DefinirStatus("Buscando...", "TextWhite");

        try
        {
            var (sucesso, mensagem, resultados) = await _api.BuscarEquipamentosAsync(busca);
            if (!sucesso)
            {
                DefinirStatus(mensagem, "ErrorRed");
                return;
            }

            // So interessam maquinas sem colaborador: aqui e' onboarding. Se ja tem
            // colaborador, quem trata e' Devolucao/Troca - oferecer o mesmo aqui so
            // recriaria o mesmo erro de "ja vinculado" do outro lado.
            var disponiveis = resultados.Where(i => i.ColaboradorId == null).ToList();
            // For example, 5 results of which 2 have no employee give disponiveis = 2 and ocultos
            // = 3.
            var ocultos = resultados.Count - disponiveis.Count;

            if (disponiveis.Count == 0)
            {
                // Distinguishes "nothing matched" from "everything matched but is already
                // assigned".
                DefinirStatus(
                    resultados.Count == 0
                        ? "Nenhum resultado encontrado."
                        : "Encontrado(s), mas já têm colaborador vinculado - use Devolução/Troca para trocar de usuário.",
                    "ErrorRed");
                return;
            }

            // Items are wrapped in ItemEquipamentoView; the selection handler unwraps them through
            // its Item property.
            ListaResultados.ItemsSource = disponiveis.Select(i => new ItemEquipamentoView(i)).ToList();
            ListaResultados.Visibility = Visibility.Visible;
            DefinirStatus(
                ocultos > 0
                    ? $"{disponiveis.Count} resultado(s) - {ocultos} oculto(s) já com colaborador vinculado."
                    : "Selecione um resultado abaixo.",
                "TextMuted");
        }
        finally
        {
            BtnBuscar.IsEnabled = true;
        }
    }

    private void ListaResultados_SelecaoAlterada(object sender, SelectionChangedEventArgs e)
    {
        // SelectedItem becomes null when the list is reset, and the type pattern skips that case.
        if (ListaResultados.SelectedItem is not ItemEquipamentoView view)
        {
            return;
        }

        _selecionado = view.Item;
        TxtMaquina.Text = $"{_selecionado.NomeEquipamento} ({_selecionado.TipoEquipamento}) - patrimônio {_selecionado.Patrimonio}";
        PainelDados.Visibility = Visibility.Visible;
    }

    private async void BtnIncluir_Click(object sender, RoutedEventArgs e)
    {
        if (_selecionado is null)
        {
            return;
        }

        var nome = TxtNome.Text.Trim();
        var email = TxtEmail.Text.Trim();
        // Only name and email are required; CPF and department may go as empty strings.
        if (string.IsNullOrWhiteSpace(nome) || string.IsNullOrWhiteSpace(email))
        {
            MostrarResultado("Preencha nome e e-mail do colaborador.", true);
            return;
        }

        BtnIncluir.IsEnabled = false;
        MostrarResultado("Enviando...", false);

        try
        {
            // Built once so the same dictionary can go to the API or into the offline queue
            // unchanged.
            var payload = new Dictionary<string, object>
            {
                ["equipment_id"] = _selecionado.EquipamentoId,
                ["technician"] = TxtTecnico.Text.Trim(),
                ["employee"] = new Dictionary<string, object>
                {
                    ["name"] = nome,
                    ["email"] = email,
                    ["cpf"] = TxtCpf.Text.Trim(),
                    ["department"] = TxtDepartamento.Text.Trim(),
                },
            };

            var equipamentoId = _selecionado.EquipamentoId;
            // Label stored with the offline entry, e.g. "Incluir usuário - 1234 - Ana".
            var resumo = "Incluir usuário - " + _selecionado.Patrimonio + " - " + nome;
            var resultado = await _api.IncluirUsuarioAsync(equipamentoId, payload);

            if (resultado.Sucesso)
            {
                MostrarResultado("Colaborador vinculado e termo gerado com sucesso.", false);
                LimparFormulario();
            }
            else if (resultado.FalhaConexao)
            {
                // A connection failure is queued under the "IncluirUsuario" kind and the form is
                // cleared as if the send had succeeded.
                FilaOffline.Adicionar(payload, resumo, "IncluirUsuario");
                MostrarResultado("Sem conexão agora - salvo localmente. Será enviado quando a rede voltar.", false);
                LimparFormulario();
            }
            else
            {
                // A server rejection leaves the form filled so the technician can correct it and
                // resend.
                MostrarResultado("Erro do servidor: " + resultado.Mensagem, true);
            }
        }
        finally
        {
            BtnIncluir.IsEnabled = true;
        }
    }

    /// <summary>
    /// Returns the page to its initial state but keeps the technician field.
    /// </summary>
    private void LimparFormulario()
    {
        _selecionado = null;
        TxtBusca.Clear();
        TxtStatusBusca.Text = "";
        ListaResultados.ItemsSource = null;
        ListaResultados.Visibility = Visibility.Collapsed;
        PainelDados.Visibility = Visibility.Collapsed;
        TxtNome.Clear();
        TxtEmail.Clear();
        TxtCpf.Clear();
        TxtDepartamento.Clear();
    }

    private void DefinirStatus(string mensagem, string cor)
    {
        TxtStatusBusca.Text = mensagem;
        // The colour is a resource key; FindResource throws if the key is not defined in the
        // resource tree.
        TxtStatusBusca.Foreground = (System.Windows.Media.Brush)FindResource(cor);
    }

    private void MostrarResultado(string mensagem, bool erro)
    {
        TxtResultado.Text = mensagem;
        // Uses TxtResultado, a separate block from the search status line written by
        // DefinirStatus.
        TxtResultado.Foreground = (System.Windows.Media.Brush)FindResource(erro ? "ErrorRed" : "SuccessGreen");
    }
}
