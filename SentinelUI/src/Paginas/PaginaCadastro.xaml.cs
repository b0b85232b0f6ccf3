/*
 * Drives a registration page where a technician links this computer, under an asset number, to an
 * employee and a location, and records a delivery or return term with its peripherals. On first
 * load it collects the machine's identity and inventory, then checks the asset number and loads
 * the location list in parallel. Registering validates the form, builds a nested dictionary
 * payload and sends it through the API client. On a connection failure the payload goes to the
 * offline queue instead. After success or queueing, the form is cleared and the user is offered a
 * rename of the computer to the asset number. `_maquina` stays null until collection finishes, and
 * the register handler refuses to run before then.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Sentinel.Core.Api;
using Sentinel.Core.Armazenamento;
using Sentinel.Core.Coleta;
using Sentinel.UI.Servicos;

namespace Sentinel.UI.Paginas;

public partial class PaginaCadastro : UserControl
{
    private readonly ISentinelApiClient _api;
    private readonly IIdentidadeColetor _identidadeColetor;
    private readonly IInventarioColetor _inventarioColetor;
    private readonly IIdentidadeMaquina _identidade;

    /// <summary>
    /// Filled once by `InicializarAsync`. While `_maquina` is null the register button only shows a
    /// "still collecting" message.
    /// </summary>
    private Core.Modelos.MaquinaInfo? _maquina;
    private Core.Modelos.InventarioInfo? _inventario;
    /// <summary>
    /// `Loaded` can fire again each time the control re-enters the visual tree, so this flag makes
    /// initialization run once.
    /// </summary>
    private bool _inicializado;

    public PaginaCadastro(ISentinelApiClient api, IIdentidadeColetor identidadeColetor,
        IInventarioColetor inventarioColetor, IIdentidadeMaquina identidade)
    {
        InitializeComponent();
        _api = api;
        _identidadeColetor = identidadeColetor;
        _inventarioColetor = inventarioColetor;
        _identidade = identidade;
        // Usuário logado no Windows = técnico que está registrando o termo
        TxtTecnico.Text = Environment.UserName;
        // The handler is async void through the lambda, so exceptions from initialization are not
        // observed by any caller here.
        Loaded += async (_, _) => await InicializarAsync();
    }

    private async Task InicializarAsync()
    {
        if (_inicializado)
            return;
        // The flag is set before the first await so that a second `Loaded` arriving while
        // collection is still pending returns at once.
        _inicializado = true;

        _maquina = await _identidadeColetor.ColetarAsync();
        // Identity and inventory are awaited one after the other. The asset check and the location
        // load start only once both are stored.
        _inventario = await _inventarioColetor.ColetarAsync();
        // Verificação e carregamento em paralelo
        await Task.WhenAll(VerificarPatrimonioAsync(), CarregarLocaisAsync());
    }

    private async Task CarregarLocaisAsync()
    {
        var (sucesso, _, locais) = await _api.ListarLocaisAlocacaoAsync();
        // Both a failed call and an empty server list fall back to the built-in defaults, so the
        // combo is never left empty by the server.
        var usarLista = sucesso && locais.Count > 0;
        CmbLocal.ItemsSource = LocaisAlocacaoPadrao.ComOutros(usarLista ? locais : LocaisAlocacaoPadrao.Lista);
        CmbLocal.SelectedIndex = -1;     // sem seleção inicial - forçamos escolha explícita
        TxtStatusLocal.Text = usarLista ? "" : "Lista padrão (servidor indisponível).";
    }

    private void CmbLocal_SelecaoAlterada(object sender, SelectionChangedEventArgs e)
    {
        // A null or non-`LocalAlocacao` selection counts as "no description needed", which hides
        // the panel.
        var mostrar = CmbLocal.SelectedItem is LocalAlocacao l && l.ExigeDescricao;
        PainelLocalOutro.Visibility = mostrar ? Visibility.Visible : Visibility.Collapsed;
        // When the panel is hidden the free text is cleared, so a stale description cannot reach
        // the payload later.
        if (mostrar)
            TxtLocalOutro.Focus();
        else
            TxtLocalOutro.Clear();
    }

    /// <summary>Local selecionado como dicionário {codigo,nome,descricao} - null se inválido.</summary>
    private Dictionary<string, object?>? LerLocalSelecionado()
    {
        // Returns null after showing the error message itself, so callers only need to abort.
        if (CmbLocal.SelectedItem is not LocalAlocacao l)
        {
            MostrarResultado("Selecione o local onde a máquina ficará.", true);
            return null;
        }
        var desc = TxtLocalOutro.Text.Trim();
        if (l.ExigeDescricao && string.IsNullOrWhiteSpace(desc))
        {
            MostrarResultado($"Informe o local (\"{l.Nome}\" exige preenchimento manual).", true);
            TxtLocalOutro.Focus();
            return null;
        }
        // "descricao" is set only for locations that demand it. An ordinary location sends null
        // even if text is typed.
        return new Dictionary<string, object?>
        {
            ["codigo"] = l.Codigo,
            ["nome"] = l.Nome,
            ["descricao"] = l.ExigeDescricao ? desc : null
        };
    }

    /// <summary>
    /// The button is disabled during the check so repeated clicks do not stack overlapping API
    /// calls.
    /// </summary>
    private async void BtnVerificar_Click(object sender, RoutedEventArgs e)
    {
        BtnVerificar.IsEnabled = false;
        DefinirStatusPatrimonio("Verificando...", "TextMuted");
        await VerificarPatrimonioAsync();
        BtnVerificar.IsEnabled = true;
    }

    private async Task VerificarPatrimonioAsync()
    {
        var r = await _api.VerificarPatrimonioAsync();

        // A failed call or a blank suggested number leaves `TxtPatrimonio` untouched, so any value
        // typed manually survives.
        if (!r.Sucesso || string.IsNullOrWhiteSpace(r.Patrimonio))
        {
            DefinirStatusPatrimonio("Não foi possível verificar agora - preencha manualmente.", "ErrorRed");
            return;
        }

        // The server's number overwrites the text box in both the new and the already-registered
        // cases.
        TxtPatrimonio.Text = r.Patrimonio;

        if (!r.JaRegistrado)
        {
            DefinirStatusPatrimonio($"Sem cadastro anterior - próximo número sequencial: {r.Patrimonio}.", "TextMuted");
            return;
        }

        // The comparison ignores case, and a blank registered hostname counts as a mismatch. For
        // example, "PC-01" against "pc-01" reads as already correct.
        var mesmoHostname = !string.IsNullOrWhiteSpace(r.HostnameRegistrado)
                            && string.Equals(r.HostnameRegistrado, _identidade.Hostname, StringComparison.OrdinalIgnoreCase);

        DefinirStatusPatrimonio(mesmoHostname
            ? $"✓ Máquina já cadastrada como {r.Patrimonio}, nome já está correto."
            : $"✓ Máquina já cadastrada como {r.Patrimonio} - nome será atualizado ao registrar.",
            "SuccessGreen");
    }

    private void TxtBuscaPerifericos_TeclaPressionada(object sender, KeyEventArgs e)
    {
        // Enter reuses the click handler, so both paths share the same disable/re-enable and
        // status logic.
        if (e.Key == Key.Enter)
            BtnBuscarPerifericos_Click(sender, e);
    }

    private async void BtnBuscarPerifericos_Click(object sender, RoutedEventArgs e)
    {
        BtnBuscarPerifericos.IsEnabled = false;
        TxtStatusPerifericos.Text = "Buscando...";
        try
        {
            var termo = TxtBuscaPerifericos.Text.Trim();
            // A blank search term is sent as null rather than an empty string.
            var (sucesso, mensagem, itens) =
                await _api.BuscarPerifericosDisponiveisAsync(string.IsNullOrWhiteSpace(termo) ? null : termo);

            if (!sucesso)
            {
                TxtStatusPerifericos.Text = mensagem;
                ListaPerifericos.ItemsSource = null;
                return;
            }

            if (itens.Count == 0)
            {
                TxtStatusPerifericos.Text = "Nenhum periférico disponível encontrado - escreva abaixo como texto livre.";
                ListaPerifericos.ItemsSource = null;
                return;
            }

            // Items are wrapped in `ItemPerifericoView`. `MontarPayload` later reads the selection
            // back through `OfType<ItemPerifericoView>()` and `.Item`.
            ListaPerifericos.ItemsSource = itens.Select(i => new ItemPerifericoView(i)).ToList();
            TxtStatusPerifericos.Text = $"{itens.Count} encontrado(s) - selecione um ou mais (Ctrl+clique para vários).";
        }
        finally
        {
            // The finally block restores the button even when the API call throws.
            BtnBuscarPerifericos.IsEnabled = true;
        }
    }

    private void ChkSemTermo_Alterado(object sender, RoutedEventArgs e)
    {
        // A null (indeterminate) check state counts as unchecked.
        var semTermo = ChkSemTermo.IsChecked == true;
        TxtBuscaPerifericos.IsEnabled = !semTermo;
        BtnBuscarPerifericos.IsEnabled = !semTermo;
        ListaPerifericos.IsEnabled = !semTermo;
        TxtItensLivres.IsEnabled = !semTermo;
    }

    private async void BtnRegistrar_Click(object sender, RoutedEventArgs e)
    {
        // Checks run in a fixed order: machine data collected, then required text fields, then
        // location. Each failure stops before the button is disabled.
        if (_maquina == null)
        {
            MostrarResultado("Ainda coletando os dados desta máquina - aguarde um instante.", true);
            return;
        }

        var patrimonio = TxtPatrimonio.Text.Trim();
        var nome = TxtNome.Text.Trim();
        var email = TxtEmail.Text.Trim();

        if (string.IsNullOrWhiteSpace(patrimonio) || string.IsNullOrWhiteSpace(nome) || string.IsNullOrWhiteSpace(email))
        {
            MostrarResultado("Preencha patrimônio, nome e e-mail do colaborador.", true);
            return;
        }

        // `LerLocalSelecionado` has already shown the reason when it returns null.
        var local = LerLocalSelecionado();
        if (local == null)
            return;

        BtnRegistrar.IsEnabled = false;
        MostrarResultado("Enviando...", false);

        try
        {
            // Termo sem periféricos: mantém a máquina vinculada ao colaborador e adiciona o termo depois
            var semTermo = ChkSemTermo.IsChecked == true;
            var payload = MontarPayload(patrimonio, nome, email, semTermo, local);
            // The summary prefers the typed description over the location name. For example,
            // "Patrimônio 123 - Ana - Sala 4" for a location that requires a description.
            var resumo = $"Patrimônio {patrimonio} - {nome} - {local["descricao"] ?? local["nome"]}";
            var resultado = await _api.RegistrarTermoAsync(payload);

            if (resultado.Sucesso)
            {
                MostrarResultado(semTermo
                    ? "Máquina vinculada ao colaborador (sem termo) - adicione o termo pelo dashboard."
                    : "Termo registrado com sucesso no servidor.", false);
                LimparFormulario();
                PerguntarRenomear(patrimonio);
            }
            else if (resultado.FalhaConexao)
            {
                // Only a connection failure is queued. A server-side rejection falls through to
                // the error branch and keeps the form filled for correction.
                FilaOffline.Adicionar(payload, resumo, "Termo");
                MostrarResultado("Sem conexão agora - salvo localmente. Será enviado automaticamente quando a rede voltar.", false);
                LimparFormulario();
                // The rename prompt follows both a server success and a local queueing.
                PerguntarRenomear(patrimonio);
            }
            else
            {
                MostrarResultado($"Erro do servidor: {resultado.Mensagem}", true);
            }
        }
        finally
        {
            BtnRegistrar.IsEnabled = true;
        }
    }

    /// <summary>
    /// Corpo do POST /api/termos: a máquina (patrimônio, identidade e inventário), o colaborador, o
    /// local e, quando há termo, os periféricos selecionados e os itens em texto livre.
    /// </summary>
    private Dictionary<string, object?> MontarPayload(string patrimonio, string nome, string email, bool semTermo,
        Dictionary<string, object?> local) => new()
    {
        ["patrimony"] = patrimonio,
        ["term_type"] = CmbTipo.SelectedIndex == 1 ? "devolucao" : "entrega",
        ["technician"] = TxtTecnico.Text.Trim(),
        ["without_term"] = semTermo,
        ["employee"] = new Dictionary<string, object?>
        {
            ["name"] = nome,
            ["email"] = email,
            ["cpf"] = TxtCpf.Text.Trim(),
            ["department"] = TxtDepartamento.Text.Trim(),
        },
        ["location"] = local,
        ["machine"] = new Dictionary<string, object?>
        {
            ["hostname"] = _maquina?.Hostname,
            ["serial"] = _maquina?.Serial,
            ["os"] = _maquina?.SistemaOperacional,
            ["manufacturer"] = _inventario?.Fabricante,
            ["model"] = _inventario?.Modelo,
            ["cpu"] = _inventario?.Cpu,
            ["ram_gb"] = _inventario?.RamGb,
        },
        ["peripherals"] = semTermo
            ? new List<Dictionary<string, object?>>()
            : ListaPerifericos.SelectedItems.OfType<ItemPerifericoView>().Select(p => new Dictionary<string, object?>
            {
                ["id"] = p.Item.Id,
                ["patrimony"] = p.Item.Patrimonio,
                ["name"] = p.Item.Nome,
                ["type"] = p.Item.Tipo,
            }).ToList(),
        ["free_items"] = semTermo ? null : TxtItensLivres.Text.Trim(),
    };

    private void PerguntarRenomear(string patrimonio)
    {
        // The asset number is passed through `RenomeadorComputador.Sanitizar` first, and that
        // sanitized value is both compared and offered.
        var nome = RenomeadorComputador.Sanitizar(patrimonio);
        // No prompt appears when sanitizing yields nothing or the machine already has that name,
        // compared ignoring case.
        if (string.IsNullOrWhiteSpace(nome) || string.Equals(Environment.MachineName, nome, StringComparison.OrdinalIgnoreCase))
            return;

        var confirma = MessageBox.Show(Window.GetWindow(this),
            $"Deseja renomear este computador de \"{Environment.MachineName}\" para \"{nome}\" " +
            "(mesmo número do patrimônio)?\n\nIsso mantém o equipamento sincronizado com o mesmo registro no Sentinel.\n" +
            "A alteração só entra em vigor no próximo reinício, e será pedida uma confirmação de administrador (UAC).",
            "Renomear computador", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirma != MessageBoxResult.Yes)
            return;

        // Only the `Renomeado` and `Falhou` results produce a message. Any other result returns
        // silently.
        switch (RenomeadorComputador.Renomear(nome))
        {
            case RenomeadorComputador.Resultado.Renomeado:
                MessageBox.Show(Window.GetWindow(this),
                    $"Nome alterado para \"{nome}\". A mudança será aplicada no próximo reinício.",
                    "Renomear computador", MessageBoxButton.OK, MessageBoxImage.Information);
                break;
            case RenomeadorComputador.Resultado.Falhou:
                MessageBox.Show(Window.GetWindow(this),
                    "Não foi possível renomear automaticamente. Renomeie pelas Configurações do Windows, se necessário.",
                    "Renomear computador", MessageBoxButton.OK, MessageBoxImage.Warning);
                break;
        }
    }

    /// <summary>
    /// The technician, the location selection and `TxtLocalOutro` are kept, so consecutive
    /// registrations can reuse them.
    /// </summary>
    private void LimparFormulario()
    {
        TxtPatrimonio.Clear();
        TxtNome.Clear();
        TxtEmail.Clear();
        TxtCpf.Clear();
        TxtDepartamento.Clear();
        TxtBuscaPerifericos.Clear();
        TxtItensLivres.Clear();
        TxtStatusPatrimonio.Text = "";
        TxtStatusPerifericos.Text = "";
        ListaPerifericos.ItemsSource = null;
        ChkSemTermo.IsChecked = false;
        // Index 0 maps to "entrega" in `MontarPayload`. Any index other than 1 is sent as a
        // delivery.
        CmbTipo.SelectedIndex = 0;
    }

    private void DefinirStatusPatrimonio(string mensagem, string cor)
    {
        TxtStatusPatrimonio.Text = mensagem;
        // `cor` must be a resource key holding a Brush. `FindResource` throws when the key is not
        // found.
        TxtStatusPatrimonio.Foreground = (System.Windows.Media.Brush)FindResource(cor);
    }

    private void MostrarResultado(string mensagem, bool erro)
    {
        TxtResultado.Text = mensagem;
        // Error messages use the "ErrorRed" brush and all others "SuccessGreen", including the
        // neutral "Enviando...".
        TxtResultado.Foreground = (System.Windows.Media.Brush)FindResource(erro ? "ErrorRed" : "SuccessGreen");
    }
}
