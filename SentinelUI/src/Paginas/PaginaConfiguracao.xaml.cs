using System.Windows;
using Sentinel.Core.Autenticacao;
using Sentinel.Core.Chaves;
using Sentinel.Core.Configuracao;
using Sentinel.UI.Shell;

namespace Sentinel.UI.Paginas;

/// <summary>
/// Página "Configuração": o envio das chaves ao site ao entrar (configuração local desta máquina,
/// gravada com o pedido de administrador) e o envio manual das chaves.
/// </summary>
public partial class PaginaConfiguracao : UserControl, IPaginaAtualizavel
{
    private readonly EnvioChavesSite _envio;
    private readonly SessaoAdmin _sessao;

    public PaginaConfiguracao(EnvioChavesSite envio, SessaoAdmin sessao)
    {
        InitializeComponent();
        _envio = envio;
        _sessao = sessao;
    }

    public Task AtualizarAsync()
    {
        ChkEnviarChaves.IsChecked = ConfiguracaoLocalStore.Ler().EnviarChavesAoEntrar == true;
        return Task.CompletedTask;
    }

    private void BtnSalvar_Click(object sender, RoutedEventArgs e)
    {
        _sessao.Renovar();
        // Relida antes de gravar, para não desfazer o que a página de provisionamento salvou.
        var local = ConfiguracaoLocalStore.Ler();
        local.EnviarChavesAoEntrar = ChkEnviarChaves.IsChecked == true;
        var salvo = ConfiguracaoLocalStore.Salvar(local, _sessao.Identificacao);
        DefinirTexto(salvo
            ? "Configuração salva."
            : "Configuração não salva: é preciso confirmar o pedido de administrador (UAC).",
            salvo ? "SuccessGreen" : "ErrorRed");
    }

    private async void BtnEnviarChaves_Click(object sender, RoutedEventArgs e)
    {
        _sessao.Renovar();
        BtnEnviarChaves.IsEnabled = false;
        DefinirTexto("Enviando...", "TextMuted");
        try
        {
            var resultado = await _envio.EnviarAsync();
            DefinirTexto(resultado.Mensagem ?? "Chaves enviadas ao site.", resultado.Sucesso ? "SuccessGreen" : "ErrorRed");
        }
        finally
        {
            BtnEnviarChaves.IsEnabled = true;
        }
    }

    private void DefinirTexto(string mensagem, string cor)
    {
        TxtResultado.Text = mensagem;
        TxtResultado.Foreground = (Brush)FindResource(cor);
    }
}
