/*
 * Modal login that ends with DialogResult true only after a successful authentication. That
 * authentication comes either from LoginNavegador's browser flow or from a machine key checked by
 * IAutenticadorAdmin together with the Windows user name. Both paths end in Concluir, which starts
 * the SessaoAdmin and exposes Resultado to the caller. A CancellationTokenSource exists only while
 * the browser wait runs, so Cancel or closing the window can abort that wait. Separately, a
 * machine QR is drawn from cache and then refreshed from the API.
 */
using System.Windows;
using System.Windows.Media.Imaging;
using Sentinel.Core.Api;
using Sentinel.Core.Armazenamento;
using Sentinel.Core.Autenticacao;
using Sentinel.Core.Atualizacao;

namespace Sentinel.UI.Login;

// Porta de entrada do app: so libera o acesso se concluir o login pelo site ou pela chave.
public partial class JanelaLogin : Window
{
    private readonly LoginNavegador _navegador;
    private readonly IAutenticadorAdmin _autenticador;
    private readonly SessaoAdmin _sessao;
    /// <summary>
    /// This is non-null only while EntrarPeloSiteAsync is waiting. That is why the Closed handler
    /// and Cancel use ?. to skip when no wait is running.
    /// </summary>
    private CancellationTokenSource? _ctsLogin;

    /// <summary>
    /// It stays null until a login succeeds, and Cancel sets it back to null.
    /// </summary>
    public ResultadoAutenticacao? Resultado { get; private set; }

    public JanelaLogin(
        LoginNavegador navegador,
        IAutenticadorAdmin autenticador,
        SessaoAdmin sessao,
        IIdentidadeMaquina identidade,
        IAutoAtualizador atualizador,
        ISentinelApiClient api)
    {
        InitializeComponent();
        // This is not awaited. The cached QR is drawn synchronously before the method's first
        // await, and the API refresh finishes later.
        _ = CarregarQrAsync(api);
        _navegador = navegador;
        _autenticador = autenticador;
        _sessao = sessao;

        TxtSubtitulo.Text = $"Painel de gerenciamento - {identidade.Hostname}";
        TxtRodape.Text = $"Sentinel Agent {atualizador.VersaoAtual}  •  Serial {ResumirSerial(identidade.Serial)}";

        // It runs before the window is loaded, so AtualizarMetodo skips focusing the key box here.
        AtualizarMetodo();

        // Fechar a janela no X aborta a espera do login pelo site.
        Closed += (_, _) => _ctsLogin?.Cancel();
    }

    /// <summary>
    /// Only the last four characters are kept; for example, "ABC12345" becomes "…2345". A serial of
    /// four characters or fewer is shown whole, and a blank one shows "indisponível".
    /// </summary>
    private static string ResumirSerial(string? serial) =>
        string.IsNullOrWhiteSpace(serial) ? "indisponível" :
        serial.Length > 4 ? "…" + serial[^4..] : serial;

    private void Metodo_Alterado(object sender, RoutedEventArgs e)
    {
        // The constructor already applies the initial mode, so option changes raised while the
        // window is still loading are ignored.
        if (IsLoaded)
        {
            AtualizarMetodo();
        }
    }

    private void AtualizarMetodo()
    {
        // Unless the key option is checked, the site path is used.
        var usarChave = OpcaoChave.IsChecked == true;

        PainelSite.Visibility = usarChave ? Visibility.Collapsed : Visibility.Visible;
        PainelChave.Visibility = usarChave ? Visibility.Visible : Visibility.Collapsed;
        BtnEntrar.Content = usarChave ? "Entrar" : "Entrar pelo site";
        TxtAjuda.Text = usarChave
            ? "Esta chave é específica desta máquina e só é aceita quando o site está inacessível. Peça à TI informando o final do serial mostrado abaixo."
            : "A autenticação é feita no site do Sentinel, com o mesmo login e a verificação em duas etapas.";
        EsconderErro();

        if (IsLoaded && usarChave)
        {
            TxtChave.Focus();
        }
    }

    private void Campo_TeclaPressionada(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            _ = ProsseguirAsync();
        }
    }

    /// <summary>
    /// The task is not awaited; Enter in a field starts the same path through
    /// Campo_TeclaPressionada.
    /// </summary>
    private void BtnEntrar_Click(object sender, RoutedEventArgs e) => _ = ProsseguirAsync();

    private async Task ProsseguirAsync()
    {
        if (OpcaoChave.IsChecked == true)
        {
            await EntrarPorChaveAsync();
        }
        else
        {
            await EntrarPeloSiteAsync();
        }
    }

    // Caminho principal: login pelo navegador do usuario.
    private async Task EntrarPeloSiteAsync()
    {
        DefinirOcupado(true, "Abrindo o navegador...");
        EsconderErro();

        // A new source is created per attempt. The finally block disposes it and resets the field,
        // so a later Cancel never reaches a disposed source.
        _ctsLogin = new CancellationTokenSource();

        try
        {
            var resultado = await _navegador.AutenticarAsync(_ctsLogin.Token);

            if (!resultado.Sucesso)
            {
                // A failure leaves the dialog open with the message, and the finally block still
                // re-enables the controls.
                MostrarErro(resultado.Mensagem);
                return;
            }

            Concluir(resultado);
        }
        finally
        {
            _ctsLogin?.Dispose();
            _ctsLogin = null;
            DefinirOcupado(false);
        }
    }

    // Contingencia para site indisponivel: chave + usuario Windows.
    private async Task EntrarPorChaveAsync()
    {
        // Trimming leaves an all-blank key empty, so it is rejected before any call.
        var chave = TxtChave.Text.Trim();

        if (string.IsNullOrWhiteSpace(chave))
        {
            MostrarErro("Informe a chave de acesso ao painel.");
            return;
        }

        DefinirOcupado(true, "Verificando...");
        EsconderErro();

        try
        {
            // The process's Windows user name goes with the key. Because the token is
            // CancellationToken.None, Cancel or closing cannot abort this check.
            var resultado = await _autenticador.AutenticarAsync(
                Environment.UserName, chave, CancellationToken.None);

            if (!resultado.Sucesso)
            {
                MostrarErro(resultado.Mensagem);
                // Clearing the key after a failure makes the next attempt start blank.
                TxtChave.Clear();
                return;
            }

            Concluir(resultado);
        }
        finally
        {
            DefinirOcupado(false);
        }
    }

    private void Concluir(ResultadoAutenticacao resultado)
    {
        // The session starts and Resultado is set before DialogResult, so the caller finds both
        // ready when ShowDialog returns true.
        _sessao.Iniciar(resultado);
        Resultado = resultado;
        DialogResult = true;
    }

    private void DefinirOcupado(bool ocupado, string? textoOcupado = null)
    {
        BtnEntrar.IsEnabled = !ocupado;
        // When busy, the label defaults to "Aguarde...". When idle, it is rebuilt from the
        // selected option, matching AtualizarMetodo.
        BtnEntrar.Content = ocupado
            ? textoOcupado ?? "Aguarde..."
            : (OpcaoChave.IsChecked == true ? "Entrar" : "Entrar pelo site");

        OpcaoSite.IsEnabled = !ocupado;
        OpcaoChave.IsEnabled = !ocupado;
        // Setting Cursor to null removes the window's wait cursor.
        Cursor = ocupado ? System.Windows.Input.Cursors.Wait : null;
    }

    private void MostrarErro(string mensagem)
    {
        TxtErro.Text = mensagem;
        TxtErro.Visibility = Visibility.Visible;
    }

    private void EsconderErro() => TxtErro.Visibility = Visibility.Collapsed;

    private void BtnCancelar_Click(object sender, RoutedEventArgs e)
    {
        _ctsLogin?.Cancel();	// aborta a espera do login pelo site, se houver
        Resultado = null;
        // A false DialogResult closes the dialog as not authenticated.
        DialogResult = false;
    }

    // QR do patrimonio da maquina.
    private async Task CarregarQrAsync(ISentinelApiClient api)
    {
        // Cache primeiro (instantaneo, funciona offline); depois tenta atualizar da API.
        MostrarQr(QrCacheStore.Ler());

        try
        {
            var qr = await api.BuscarQrMaquinaAsync();
            if (qr is null)
            {
                // A null answer keeps the cached QR or the placeholder instead of clearing it.
                return;   // ja mostrando o cache (ou placeholder) - nao apaga
            }

            // The QR is saved before being displayed, so the next opening starts with it even
            // offline.
            QrCacheStore.Salvar(qr);
            MostrarQr(qr);
        }
        catch
        {
            // fica no que ja ta mostrando
        }
    }

    private void MostrarQr(QrMaquina? qr)
    {
        if (qr is null)
        {
            // ImgQr is not touched here, so it keeps whatever source it already had.
            TxtQrPatrimonio.Text = "";
            TxtQrInfo.Text = "QR ainda não disponível - conecte à internet uma vez para buscá-lo no site.";
            return;
        }

        var bmp = new BitmapImage();
        bmp.BeginInit();
        // PngBase64 must be valid base64; otherwise Convert.FromBase64String throws.
        bmp.StreamSource = new MemoryStream(Convert.FromBase64String(qr.PngBase64));
        // OnLoad decodes the whole stream during EndInit, so the image no longer depends on the
        // MemoryStream afterwards.
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.EndInit();
        ImgQr.Source = bmp;

        TxtQrPatrimonio.Text = qr.Patrimonio ?? "Sem patrimônio";
        TxtQrInfo.Text = $"Escaneie para abrir o patrimônio e registrar manutenção no site. Código {qr.Codigo}";
    }
}
