/*
 * Windows licensing page. AtualizarAsync reads license data off the UI thread through
 * LicencaWindows.Ler, then fills in the edition, the masked key ending, a coloured activation
 * status and an edition-dependent hint. Activation normalizes the typed key, asks for confirmation
 * when the last reading says Home, and runs AtivadorWindows.Ativar in the background before
 * reading again. The activation and terminal actions first call _sessao.Renovar.
 */
using System.Windows;
using System.Windows.Controls;
using Sentinel.Core.Autenticacao;
using Sentinel.Core.Coleta;
using Sentinel.UI.Servicos;
using Sentinel.UI.Shell;

namespace Sentinel.UI.Paginas;

public partial class PaginaWindows : UserControl, IPaginaAtualizavel
{
    private readonly SessaoAdmin _sessao;
    /// <summary>
    /// This holds the last reading from AtualizarAsync. It is null before the first read or after a
    /// failed one, and Ativar_Click uses it to choose the Home-to-Pro path.
    /// </summary>
    private LicencaWindowsInfo? _licenca;

    public PaginaWindows(SessaoAdmin sessao)
    {
        InitializeComponent();
        _sessao = sessao;
    }

    // A leitura pode levar segundos ou falhar - nunca bloqueia a pagina.
    public async Task AtualizarAsync()
    {
        TxtEdicao.Text = "Carregando...";
        try
        {
            // Any exception from the background read is swallowed and shown as "Não foi possível
            // ler".
            _licenca = await Task.Run(LicencaWindows.Ler);
        }
        catch
        {
            _licenca = null;
        }

        TxtEdicao.Text = _licenca?.Edicao ?? "Não foi possível ler";

        TxtChaveFinal.Text = string.IsNullOrWhiteSpace(_licenca?.FinalChave)
            ? "—"
            : "XXXXX-XXXXX-XXXXX-XXXXX-" + _licenca.FinalChave;

        // The colour is three-way: Ativado true gives green, false gives red, and null gives
        // muted, including when the read failed.
        DefinirTexto(TxtAtivacao,
            _licenca?.Status ?? "Desconhecido",
            _licenca?.Ativado == true ? "SuccessGreen" :
            _licenca?.Ativado == false ? "ErrorRed" : "TextMuted");

        TxtDicaEdicao.Text = _licenca?.EhHome == true
            ? "Esta máquina está com Windows HOME. Uma chave do Windows Pro troca a edição para Pro (changepk) e o computador REINICIA para concluir - salve o trabalho aberto antes."
            : "Instala a chave e ativa online (slmgr). Precisa de internet.";
        BtnAtivar.Content = _licenca?.EhHome == true ? "Atualizar para Pro e ativar" : "Ativar Windows";
    }

    private async void Atualizar_Click(object sender, RoutedEventArgs e) => await AtualizarAsync();

    private async void Ativar_Click(object sender, RoutedEventArgs e)
    {
        _sessao.Renovar();

        var chave = AtivadorWindows.Normalizar(TxtChaveWindows.Text);
        // A null result from Normalizar means the key was rejected, and nothing runs.
        if (chave is null)
        {
            DefinirTexto(TxtResultadoAtivacao,
                "Chave inválida - são 25 caracteres (XXXXX-XXXXX-XXXXX-XXXXX-XXXXX).",
                "ErrorRed");
            return;
        }

        // This relies on the last reading, so a failed read, which leaves it null, is treated as
        // not Home.
        var homeParaPro = _licenca?.EhHome == true;

        // Confirmation is asked only for Home, and any answer but Yes returns before the button is
        // disabled.
        if (homeParaPro && MessageBox.Show(
                "A troca de Home para Pro REINICIA o computador ao final.\n\nSalve o trabalho aberto. Continuar?",
                "Atualizar para Windows Pro",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        BtnAtivar.IsEnabled = false;
        DefinirTexto(TxtResultadoAtivacao, "Executando... confirme a janela do Windows (UAC).", "TextMuted");

        try
        {
            // Activation runs off the UI thread; the message tells the user to expect a UAC prompt
            // meanwhile.
            var resultado = await Task.Run(() => AtivadorWindows.Ativar(chave, homeParaPro));
            DefinirTexto(TxtResultadoAtivacao, resultado.Mensagem,
                resultado.Sucesso ? "SuccessGreen" : "ErrorRed");

            if (resultado.Sucesso)
            {
                TxtChaveWindows.Clear();   // nao deixa a chave na tela ao fim
            }
        }
        finally
        {
            // Even when Ativar throws, the finally block re-enables the button and re-reads the
            // license, so the page shows the state after the attempt.
            BtnAtivar.IsEnabled = true;
            await AtualizarAsync();       // reflete a nova edicao/status
        }
    }

    private void PowerShell_Click(object sender, RoutedEventArgs e) => AbrirTerminal(powershell: true);
    private void Cmd_Click(object sender, RoutedEventArgs e) => AbrirTerminal(powershell: false);

    private void AbrirTerminal(bool powershell)
    {
        _sessao.Renovar();
        // A null return means success, and any other value is the error text shown.
        var erro = AtivadorWindows.AbrirTerminal(powershell);
        DefinirTexto(TxtResultadoTerminal,
            erro ?? "Terminal aberto.",
            erro is null ? "SuccessGreen" : "ErrorRed");
    }

    private void DefinirTexto(TextBlock bloco, string mensagem, string cor)
    {
        bloco.Text = mensagem;
        bloco.Foreground = (System.Windows.Media.Brush)FindResource(cor);
    }
}
