/*
 * Collects workstation provisioning options: tray visibility, a new local account, a wallpaper and
 * program installation. The tray setting is saved directly. The other options go into a
 * SolicitacaoProvisionamento that ProvisionamentoStore writes for a separate service to carry out.
 * A two-second DispatcherTimer then polls the stored result until one carries the awaited request
 * Id, or until MaxTentativas ticks pass. _idAguardado, _tentativas and _papelAplicado are shared
 * between the send and the polling. Unloading the page stops the timer, and loading it restarts
 * polling if a request is still pending. The send must delete the old result before saving the new
 * request; otherwise the poll could match a stale result.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Extensions.Options;
using Microsoft.Win32;
using Sentinel.Core.Api;
using Sentinel.Core.Autenticacao;
using Sentinel.Core.Configuracao;
using Sentinel.Core.Provisionamento;
using Sentinel.Core.Seguranca;
using Sentinel.UI.Servicos;
using Sentinel.UI.Shell;

namespace Sentinel.UI.Paginas;

public partial class PaginaProvisionamento : UserControl, IPaginaAtualizavel
{
    // Tempo máximo de espera = tentativas × intervalo do timer (2s, abaixo) = 2 min.
    private int MaxTentativas = 60;
    private readonly IOptionsMonitor<SentinelOptions> _opcoes;
    private readonly SessaoAdmin _sessao;
    private readonly IIdentidadeMaquina _identidade;
    /// <summary>
    /// DispatcherTimer ticks on the UI thread, so VerificarResultado can update controls directly.
    /// </summary>
    private readonly DispatcherTimer _timerResultado;
    /// <summary>
    /// Id of the request being awaited; non-null means polling is in progress, and it is cleared on
    /// a match or a timeout.
    /// </summary>
    private string? _idAguardado;
    /// <summary>
    /// Counts ticks since the last send; reset to zero on each send.
    /// </summary>
    private int _tentativas;
    /// <summary>
    /// Path of the prepared wallpaper, applied to the current session only after a successful
    /// result.
    /// </summary>
    private string? _papelAplicado;

    public PaginaProvisionamento(IOptionsMonitor<SentinelOptions> opcoes, SessaoAdmin sessao, IIdentidadeMaquina identidade)
    {
        InitializeComponent();
        _opcoes = opcoes;
        _sessao = sessao;
        _identidade = identidade;

        _timerResultado = new DispatcherTimer { Interval = System.TimeSpan.FromSeconds(2) };
        _timerResultado.Tick += (_, _) => VerificarResultado();

        Loaded += (_, _) =>
        {
            CarregarEstado();
            // Resumes polling if a request was still waiting when the page was unloaded.
            if (_idAguardado is not null)
            {
                _timerResultado.Start();
            }
        };
        // Only the timer stops; _idAguardado survives, so the Loaded handler can resume waiting.
        Unloaded += (_, _) => _timerResultado.Stop();
    }

    // Re-le a configuracao toda vez que a pagina aparece.
    public System.Threading.Tasks.Task AtualizarAsync()
    {
        // All the work is synchronous, so an already completed task is returned.
        CarregarEstado();
        return System.Threading.Tasks.Task.CompletedTask;
    }

    private void CarregarEstado()
    {
        var local = ConfiguracaoLocalStore.Ler();
        // A stored local value overrides the configured default; null falls back to the option.
        ChkOcultarBandeja.IsChecked = local.OcultarBandeja ?? _opcoes.CurrentValue.OcultarBandeja;

        CarregarChaveOffline();
        PreencherPapelPadrao();

        // Filled only when empty, so a URL the user edited survives later reloads.
        if (string.IsNullOrWhiteSpace(TxtUrlSharePoint.Text))
        {
            TxtUrlSharePoint.Text = "https://go.microsoft.com/fwlink/?linkid=2325550&clcid=0x416&culture=pt-br&country=br";
        }

        // Resultado anterior do serviço, se existir (provisionamento feito sem esta janela aberta).
        if (_idAguardado is null)
        {
            // Skipped while a request is pending so the "Aplicando..." message is not replaced by
            // an older result.
            var ultimo = ProvisionamentoStore.LerResultado();
            if (ultimo is not null)
            {
                MostrarResultado(ultimo, historico: true);
            }
        }
    }

    private void CarregarChaveOffline()
    {
        try
        {
            var chave = ChaveMaquinaStore.Ler();
            // Both a stored key and a machine serial are needed; otherwise a placeholder text is
            // shown.
            if (string.IsNullOrWhiteSpace(chave) || string.IsNullOrWhiteSpace(_identidade.Serial))
            {
                TxtChaveOffline.Text = "Disponível após a ativação do produto.";
                return;
            }

            // Any exception from reading the key or generating it falls into the catch below and
            // shows a fallback message.
            TxtChaveOffline.Text = ChavePainel.Gerar(_identidade.Serial, chave);
        }
        catch
        {
            TxtChaveOffline.Text = "(não foi possível gerar a chave nesta máquina)";
        }
    }

    private void CmbEstilo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection can change during initialization, before the page is loaded; the guard skips
        // the preview then.
        if (IsLoaded)
        {
            MostrarPrevia();
        }
    }

    /// <summary>Estilo na ordem dos itens da caixa (Preencher, Ajustar, Estender, Lado a lado, Centralizar).</summary>
    private string EstiloSelecionado() => CmbEstilo.SelectedIndex switch
    {
        1 => "fit",
        2 => "stretch",
        3 => "tile",
        4 => "center",
        _ => "fill",
    };

    private void MostrarPrevia()
    {
        var imagem = TxtCaminhoImagem.Text;
        // A missing or nonexistent path silently skips the preview.
        if (string.IsNullOrWhiteSpace(imagem) || !File.Exists(imagem))
        {
            return;
        }

        // Previa cobrindo a tela. Se nao conseguir gerar, cai na imagem original com o estilo.
        var cache = Path.Combine(Path.GetTempPath(), "sentinel_previa_papel.jpg");
        // The temp cache file is overwritten on every preview; if generation returns false, the
        // original image is used.
        PreviaPapelParede.Aplicar(
            PreviaPapelParede.GerarCobrindoTela(imagem, cache) ? cache : imagem,
            EstiloSelecionado());
    }

    private void BtnProcurarImagem_Click(object sender, RoutedEventArgs e)
    {
        // Each user action renews the admin session.
        _sessao.Renovar();

        var dialogo = new OpenFileDialog
        {
            Title = "Escolher imagem do papel de parede",
            Filter = "Imagens (*.jpg;*.jpeg;*.png;*.bmp)|*.jpg;*.jpeg;*.png;*.bmp|Todos os arquivos (*.*)|*.*",
        };

        if (dialogo.ShowDialog() == true)
        {
            TxtCaminhoImagem.Text = dialogo.FileName;
            MostrarPrevia();
            // Picking an image also ticks the wallpaper option.
            ChkPapelParede.IsChecked = true;
        }
    }

    private void BtnAplicar_Click(object sender, RoutedEventArgs e)
    {
        _sessao.Renovar();

        var criarUsuario = ChkCriarUsuario.IsChecked == true;
        var definirPapel = ChkPapelParede.IsChecked == true;
        var instalarProgramas = ChkProgramas.IsChecked == true;

        // A visibilidade e' salva aqui, direto, antes de enfileirar as demais acoes.
        if (!SalvarVisibilidade())
        {
            // If the visibility save fails (UAC declined), nothing else is sent.
            return;
        }

        // With only visibility changed, no request is written and the step list is cleared.
        if (!criarUsuario && !definirPapel && !instalarProgramas)
        {
            DefinirTexto(TxtResultado, "Visibilidade salva. Nenhuma outra ação foi solicitada.", "SuccessGreen");
            ListaPassos.ItemsSource = null;
            return;
        }

        var solicitacao = new SolicitacaoProvisionamento
        {
            SolicitadoPor = _sessao.Identificacao,
        };

        // Each Preparar method writes its own error to TxtResultado and returns false; the request
        // is then abandoned.
        if (criarUsuario && !PrepararUsuario(solicitacao))
        {
            return;
        }

        if (definirPapel && !PrepararPapelDeParede(solicitacao))
        {
            return;
        }

        if (instalarProgramas)
        {
            solicitacao.InstalarProgramas = true;
            solicitacao.UrlSharePoint = TxtUrlSharePoint.Text.Trim();
            // Installing programs reuses the account name set by PrepararUsuario, or takes the
            // field value even when account creation is unchecked.
            if (string.IsNullOrWhiteSpace(solicitacao.NomeUsuario))
            {
                solicitacao.NomeUsuario = TxtNomeUsuario.Text.Trim();
            }
        }

        // The timeout is ticks × 2 s: 1200 gives 40 minutes when programs are installed, and 60
        // gives 2 minutes otherwise.
        MaxTentativas = instalarProgramas ? 1200 : 60;

        // Apaga o resultado antigo ANTES de enviar, para o timer nao ler o resultado
        // de um provisionamento anterior.
        ProvisionamentoStore.ExcluirResultado();

        if (!ProvisionamentoStore.SalvarSolicitacao(solicitacao))
        {
            // Sem gravar a solicitação o serviço nunca a vê: falha de cara, com o motivo,
            // em vez de esperar o timeout.
            DefinirTexto(
                TxtResultado,
                "Solicitação não gravada: é preciso confirmar o pedido de administrador (UAC). " +
                "Se confirmou, verifique o log.",
                "ErrorRed");
            return;
        }

        // Polling starts only after the request was saved; its Id is what VerificarResultado
        // matches.
        _idAguardado = solicitacao.Id;
        _tentativas = 0;
        ListaPassos.ItemsSource = null;
        // Stays disabled until a matching result arrives or the wait times out.
        BtnAplicar.IsEnabled = false;
        DefinirTexto(TxtResultado, "Enviado ao serviço. Aplicando...", "TextMuted");
        _timerResultado.Start();
    }

    // Salva ANTES de enfileirar o provisionamento; exige a confirmação do pedido de
    // administrador (UAC).
    private bool SalvarVisibilidade()
    {
        var local = ConfiguracaoLocalStore.Ler();
        local.OcultarBandeja = ChkOcultarBandeja.IsChecked == true;

        if (!ConfiguracaoLocalStore.Salvar(local, _sessao.Identificacao))
        {
            DefinirTexto(TxtResultado, "Visibilidade não salva: é preciso confirmar o pedido de administrador (UAC).", "ErrorRed");
            return false;
        }

        return true;
    }

    private bool PrepararUsuario(SolicitacaoProvisionamento solicitacao)
    {
        var nome = TxtNomeUsuario.Text.Trim();
        if (string.IsNullOrWhiteSpace(nome))
        {
            DefinirTexto(TxtResultado, "Informe o nome de usuário da conta a criar.", "ErrorRed");
            return false;
        }

        var senha = PwdSenha.Password;
        // IsNullOrEmpty, unlike the name check, so a password made only of spaces is accepted.
        if (string.IsNullOrEmpty(senha))
        {
            DefinirTexto(TxtResultado, "Informe a senha da nova conta.", "ErrorRed");
            return false;
        }

        if (senha != PwdSenhaConfirma.Password)
        {
            DefinirTexto(TxtResultado, "As senhas não conferem.", "ErrorRed");
            return false;
        }

        solicitacao.CriarUsuario = true;
        solicitacao.NomeUsuario = nome;
        solicitacao.NomeCompleto = TxtNomeCompleto.Text.Trim();
        solicitacao.Administrador = ChkAdmin.IsChecked == true;
        solicitacao.SenhaNuncaExpira = ChkSenhaNuncaExpira.IsChecked == true;

        try
        {
            // Only the protected form of the password is placed on the request; if protection
            // throws, the request is abandoned.
            solicitacao.SenhaProtegida = ProvisionamentoStore.ProtegerSenha(senha);
        }
        catch (System.Exception erro)
        {
            DefinirTexto(TxtResultado, "Não foi possível proteger a senha: " + erro.Message, "ErrorRed");
            return false;
        }

        return true;
    }

    private void PreencherPapelPadrao()
    {
        // An existing path, whether chosen by the user or loaded earlier, is kept.
        if (!string.IsNullOrWhiteSpace(TxtCaminhoImagem.Text))
        {
            return;
        }

        var padrao = CaminhoPapelPadrao();
        if (padrao is not null)
        {
            TxtCaminhoImagem.Text = padrao;
        }
    }

    /// <summary>Caminho da imagem de papel de parede padrão, ou null se não encontrar.</summary>
    public static string? CaminhoPapelPadrao()
    {
        try
        {
            // Lookup order is a file next to the executable first, then a copy in the temp folder;
            // any exception yields null.
            var ao_lado = Path.Combine(System.AppContext.BaseDirectory, NomePapelPadrao);
            if (File.Exists(ao_lado))
            {
                return ao_lado;
            }

            var temp = Path.Combine(Path.GetTempPath(), NomePapelPadrao);
            // An existing temp copy is reused; otherwise it is extracted from the embedded
            // resource, and failure yields null.
            if (!File.Exists(temp) && !ExtrairPapelPadrao(temp))
            {
                return null;
            }

            return temp;
        }
        catch
        {
            return null;
        }
    }

    // Nome do recurso embutido.
    public const string NomePapelPadrao = "papel-parede-dalsanor.jpg";

    /// <summary>
    /// Grava a imagem de papel de parede padrão no destino a partir do recurso embutido no EXE.
    /// </summary>
    public static bool ExtrairPapelPadrao(string destino)
    {
        // The manifest resource name must match the constant exactly; if no resource is found, no
        // file is created and false is returned.
        using var origem = typeof(PaginaProvisionamento).Assembly.GetManifestResourceStream(NomePapelPadrao);
        if (origem is null)
        {
            return false;
        }

        // File.Create truncates any existing file at the destination.
        using var arquivo = File.Create(destino);
        origem.CopyTo(arquivo);
        return true;
    }

    // O papel de parede vai como imagem unica: a UI prepara o arquivo e pede ao
    // servico para instalar na sessao do usuario logado.
    private bool PrepararPapelDeParede(SolicitacaoProvisionamento solicitacao)
    {
        var origem = TxtCaminhoImagem.Text.Trim();
        if (string.IsNullOrWhiteSpace(origem) || !File.Exists(origem))
        {
            DefinirTexto(TxtResultado, "Escolha uma imagem existente para o papel de parede.", "ErrorRed");
            return false;
        }

        // The generated image is always JPEG. The fallback copy keeps the source extension in
        // lower case, e.g. "Foto.PNG" becomes "papel_de_parede.png", and a file with no extension
        // gets ".jpg".
        var destinoNome = "papel_de_parede.jpg";
        var destinoCaminho = ProvisionamentoStore.CaminhoPreparo(destinoNome);

        try
        {
            // Tenta gerar a imagem cobrindo a tela. Se a conversao falhar, copia a
            // imagem original no formato de origem.
            if (!PreviaPapelParede.GerarCobrindoTela(origem, destinoCaminho))
            {
                var extensao = Path.GetExtension(origem);
                if (string.IsNullOrWhiteSpace(extensao))
                {
                    extensao = ".jpg";
                }

                destinoNome = "papel_de_parede" + extensao.ToLowerInvariant();
                destinoCaminho = ProvisionamentoStore.CaminhoPreparo(destinoNome);
                File.Copy(origem, destinoCaminho, overwrite: true);
            }

            // Guarda o caminho para aplicar na tela quando o serviço confirmar.
            _papelAplicado = ProvisionamentoStore.CaminhoProtegido(destinoNome);
        }
        catch (System.Exception erro)
        {
            DefinirTexto(TxtResultado, "Não foi possível copiar a imagem: " + erro.Message, "ErrorRed");
            return false;
        }

        // These flags are set only after the file is prepared, so a failed copy leaves the request
        // without a wallpaper action.
        solicitacao.DefinirPapelDeParede = true;
        solicitacao.ArquivoPapelDeParede = destinoNome;
        solicitacao.EstiloPapelDeParede = EstiloSelecionado();
        solicitacao.TravarPapelDeParede = ChkTravarPapel.IsChecked == true;
        return true;
    }

    private void VerificarResultado()
    {
        // Incremented on every tick, including the one that finds the result.
        _tentativas++;
        var resultado = ProvisionamentoStore.LerResultado();

        // A result with a different Id is ignored and polling continues.
        if (resultado is not null && resultado.Id == _idAguardado)
        {
            _timerResultado.Stop();
            _idAguardado = null;
            BtnAplicar.IsEnabled = true;
            // Com sucesso, aplica o papel de parede também na sessão atual, para o
            // efeito aparecer na hora.
            if (resultado.Sucesso && _papelAplicado is not null)
            {
                // Applies the same style as the request so the current desktop matches what the
                // service set.
                PreviaPapelParede.Aplicar(_papelAplicado, EstiloSelecionado());
                _papelAplicado = null;
            }
            MostrarResultado(resultado, historico: false);
            return;
        }

        // After a timeout, _idAguardado is null, so a late result is no longer matched here;
        // CarregarEstado shows it as history on the next load.
        if (_tentativas >= MaxTentativas)
        {
            _timerResultado.Stop();
            _idAguardado = null;
            BtnAplicar.IsEnabled = true;
            DefinirTexto(TxtResultado, "O serviço não respondeu a tempo. Verifique se o serviço SentinelAgent está em execução.", "WarningAmber");
        }
    }

    private void MostrarResultado(ResultadoProvisionamento resultado, bool historico)
    {
        string prefixo = historico ? "Último provisionamento: " : "";
        // History results get the "Último provisionamento: " prefix; colour follows overall
        // success.
        DefinirTexto(TxtResultado, prefixo + (resultado.Sucesso ? "concluído com sucesso." : "concluído com falhas — veja abaixo."), resultado.Sucesso ? "SuccessGreen" : "ErrorRed");

        // Each step becomes one line with a ✓ or ✗ mark, the step name and its message.
        ListaPassos.ItemsSource = resultado.Passos
            .Select(p => $"{(p.Sucesso ? "✓" : "✗")}  {p.Passo}: {p.Mensagem}")
            .ToList();
    }

    private void DefinirTexto(TextBlock bloco, string mensagem, string cor)
    {
        bloco.Text = mensagem;
        // FindResource throws if the colour key is not defined in the resource tree.
        bloco.Foreground = (System.Windows.Media.Brush)FindResource(cor);
    }
}
