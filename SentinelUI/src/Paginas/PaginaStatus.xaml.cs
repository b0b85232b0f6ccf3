/*
 * Shows the agent's diagnostic state. Each refresh reads the saved agent state once and passes its
 * parts to the card fillers (agent, metrics, battery, security, machine, location, disks). A
 * refresh runs on load, on every tick of a 10-second timer that runs only while the page is
 * loaded, through AtualizarAsync, and after the sync or consent actions. The buttons run a manual
 * sync, an update check and download, or reopen the location consent window. Shared helpers turn
 * UTC instants and nullable booleans into display text.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Extensions.Options;
using Sentinel.Core.Api;
using Sentinel.Core.Armazenamento;
using Sentinel.Core.Atualizacao;
using Sentinel.Core.Configuracao;
using Sentinel.Core.Coleta;
using Sentinel.Core.Modelos;
using Sentinel.UI.Consentimento;
using Sentinel.UI.Shell;

namespace Sentinel.UI.Paginas;

/// <summary>
/// Página "Status" — visão de diagnóstico do agente: estado dos serviços, última coleta,
/// identidade da máquina (hostname + serial) e as ações de sincronizar/atualizar sob demanda.
/// Lê o estado persistido pelo serviço (<see cref="EstadoAgenteStore"/>) a cada 10 s.
/// </summary>
public partial class PaginaStatus : UserControl, IPaginaAtualizavel
{
    private readonly SincronizacaoManual _sincronizacao;
    private readonly IAutoAtualizador _atualizador;
    private readonly IIdentidadeMaquina _identidade;
    private readonly IOptionsMonitor<SentinelOptions> _opcoes;
    private readonly DispatcherTimer _timer;

    public PaginaStatus(SincronizacaoManual sincronizacao, IAutoAtualizador atualizador,
        IIdentidadeMaquina identidade, IOptionsMonitor<SentinelOptions> opcoes)
    {
        InitializeComponent();
        _sincronizacao = sincronizacao;
        _atualizador = atualizador;
        _identidade = identidade;
        _opcoes = opcoes;

        // DispatcherTimer raises Tick on the UI thread, so Recarregar can write to the controls
        // directly without marshalling.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        _timer.Tick += (_, _) => Recarregar();

        // Refreshing on Loaded means the first view doesn't wait 10 s. Stopping on Unloaded keeps
        // a page that is no longer shown from reading the store again; the page can be loaded
        // again later, and the timer restarts then.
        Loaded += (_, _) =>
        {
            Recarregar();
            _timer.Start();
        };
        Unloaded += (_, _) => _timer.Stop();
    }

    /// <summary>
    /// The refresh is synchronous, so a completed task is returned to meet the interface.
    /// </summary>
    public Task AtualizarAsync()
    {
        Recarregar();
        return Task.CompletedTask;
    }

    private void Recarregar()
    {
        // Everything comes from this single read, so all cards show the same snapshot of the
        // state.
        var estado = EstadoAgenteStore.Ler();
        PreencherAgente(estado);
        PreencherMetricas(estado.UltimasMetricas);
        PreencherBateria(estado.UltimaBateria);
        PreencherSeguranca(estado.UltimaSeguranca);
        PreencherMaquina(estado.UltimoInventario);
        PreencherLocalizacao(estado.UltimaLocalizacao);
        ListaDiscos.ItemsSource = estado.UltimosDiscos;
    }

    private void PreencherAgente(EstadoAgente estado)
    {
        // When the saved state has no version, the updater's own version is shown instead.
        TxtVersao.Text = estado.VersaoAgente ?? _atualizador.VersaoAtual;
        TxtModo.Text = _atualizador.AtualizacaoPendente ? "atualização pendente (reinicie)" : "em operação";
        TxtIniciado.Text = FormatarInstante(estado.IniciadoEmUtc);
        TxtUltimoEnvio.Text = FormatarInstante(estado.UltimoEnvioUtc);
        TxtContadores.Text = $"{estado.EnviosComSucesso} / {estado.EnviosComFalha}";
        TxtPatrimonio.Text = estado.Patrimonio ?? "não cadastrado";

        // A null message hides the block entirely (see DefinirTexto), so no empty error line takes
        // up space.
        DefinirTexto(TxtErroEnvio, estado.UltimoErroEnvio is null ? null : $"Último erro: {estado.UltimoErroEnvio}");
        DefinirTexto(TxtAvisoRename,
            estado.RenomeacaoPendenteReinicio is null
                ? null
                : $"Renomeação para \"{estado.RenomeacaoPendenteReinicio}\" aplicada - efetiva no próximo reinício.");
    }

    private void PreencherMetricas(MetricasInfo? metricas)
    {
        if (metricas is null)
        {
            // The chained assignment sets all six metric fields to a dash when there are no
            // metrics yet.
            TxtCpu.Text = TxtMemoria.Text = TxtDisco.Text = TxtTemperatura.Text = TxtRede.Text = TxtPing.Text = "—";
            return;
        }

        TxtCpu.Text = $"{metricas.CpuPercent:F1}%";
        TxtMemoria.Text = $"{metricas.MemoriaPercent:F1}%";
        TxtDisco.Text = $"{metricas.DiscoPercent:F1}%";
        TxtTemperatura.Text = metricas.TemperaturaC is { } c ? $"{c:F1} °C" : "indisponível";
        // Both directions must have values; if either is null, the whole field shows
        // "indisponível".
        TxtRede.Text = metricas.RedeSubidaKbps is { } up && metricas.RedeDescidaKbps is { } down
            ? $"↑ {up:F0} / ↓ {down:F0} kbps"
            : "indisponível";
        TxtPing.Text = metricas.PingMs is { } ping ? $"{ping} ms" : "indisponível";
    }

    private void PreencherBateria(BateriaInfo? bateria)
    {
        // Card oculto inteiro em máquinas sem bateria (desktops) — evita um card de "—" inútil.
        if (bateria is null || !bateria.Presente)
        {
            CartaoBateria.Visibility = Visibility.Collapsed;
            return;
        }

        CartaoBateria.Visibility = Visibility.Visible;
        TxtBateriaCarga.Text = bateria.Percent is { } p ? $"{p}%" : "—";
        // Charging takes priority over plugged in; when both are false or null, the text falls
        // back to "na bateria".
        TxtBateriaEstado.Text = bateria.Carregando == true ? "carregando" :
                                bateria.NaTomada == true ? "na tomada" : "na bateria";
        TxtBateriaCiclos.Text = bateria.CiclosDeCarga?.ToString() ?? "—";
        // Values arrive in mWh and are shown in Wh. For example, 45000 and 50000 mWh display as
        // 45.0 Wh of 50.0 Wh, with the decimal separator of the current culture.
        TxtBateriaCapacidade.Text = bateria is not null
                                    && bateria.CapacidadeCargaCompletaMwh is { } atual
                                    && bateria.CapacidadeProjetoMwh is { } projeto
            ? $"{atual / 1000.0:F1} Wh de {projeto / 1000.0:F1} Wh"
            : "—";

        if (bateria.SaudePercent is { } saude)
        {
            TxtBateriaSaude.Text = $"{saude:F1}%";
            // Only the bar is clamped. A reading of 104.3 fills the bar to 100, while the text
            // still shows 104.3%.
            BarraSaude.Value = Math.Clamp(saude, 0, 100);
            BarraSaude.Visibility = Visibility.Visible;

            // Abaixo de 70% da capacidade de projeto, destaca em âmbar em vez de verde.
            bool degradada = saude < 70;
            var cor = degradada ? "WarningAmber" : "SuccessGreen";
            // FindResource throws if the key is missing, so the brush keys used here must exist in
            // the resource tree.
            BarraSaude.Foreground = (System.Windows.Media.Brush)FindResource(cor);
            TxtBateriaSaude.Foreground = (System.Windows.Media.Brush)FindResource(cor);
            TxtBateriaNota.Text = degradada
                ? "Abaixo de 70% da capacidade de projeto - considere substituir a bateria."
                : "Capacidade dentro do esperado.";
        }
        else
        {
            TxtBateriaSaude.Text = "não medida";
            TxtBateriaSaude.Foreground = (System.Windows.Media.Brush)FindResource("TextMuted");
            BarraSaude.Visibility = Visibility.Collapsed;
            TxtBateriaNota.Text = "A saúde da bateria é medida pelo serviço (powercfg), que precisa de privilégio "
                                + "administrativo. O primeiro resultado aparece após o ciclo de bateria do serviço.";
        }
    }

    private void PreencherSeguranca(SegurancaInfo? seguranca)
    {
        if (seguranca is null)
        {
            TxtAntivirus.Text = TxtUpdates.Text = TxtFirewall.Text = TxtCriptografia.Text = "—";
            return;
        }

        // When no antivirus name is reported, the text shows "não detectado" whatever the active
        // or updated flags say. Otherwise both flags go through FormatarBooleano, so each can read
        // "indisponível".
        TxtAntivirus.Text = seguranca.AntivirusNome is null
            ? "não detectado"
            : $"{seguranca.AntivirusNome} ({FormatarBooleano(seguranca.AntivirusAtivo, "ativo", "desativado")}, " +
              $"{FormatarBooleano(seguranca.AntivirusAtualizado, "atualizado", "desatualizado")})";
        TxtUpdates.Text = seguranca.AtualizacoesPendentes is { } qtd ? qtd.ToString() : "indisponível";
        TxtFirewall.Text = FormatarBooleano(seguranca.FirewallAtivo, "ativo", "desativado");
        TxtCriptografia.Text = FormatarBooleano(seguranca.DiscoCriptografado, "sim", "não");
    }

    private void PreencherMaquina(InventarioInfo? inventario)
    {
        TxtHostname.Text = _identidade.Hostname;
        // A serial that is null, empty or only whitespace shows as "indisponível".
        TxtSerial.Text = string.IsNullOrWhiteSpace(_identidade.Serial) ? "indisponível" : _identidade.Serial;

        if (inventario is null)
        {
            TxtModelo.Text = TxtCpuModelo.Text = TxtRam.Text = TxtArmazenamento.Text = "—";
            return;
        }

        // Trim removes the space left over when the manufacturer or the model is null.
        TxtModelo.Text = $"{inventario.Fabricante} {inventario.Modelo}".Trim();
        TxtCpuModelo.Text = inventario.Cpu ?? "—";
        // The module count is added only when the module list has at least one entry; otherwise
        // only the total GB is shown.
        TxtRam.Text = inventario.ModulosMemoria is { Count: > 0 } modulos
            ? $"{inventario.RamGb} GB ({modulos.Count} pente(s))"
            : $"{inventario.RamGb} GB";
        TxtArmazenamento.Text = inventario.Armazenamento is { Count: > 0 } unidades
            ? string.Join(", ", unidades.Select(d => $"{d.TamanhoGb:F0} GB {d.TipoMidia}"))
            : "—";
    }

    private void PreencherLocalizacao(LocalizacaoInfo? localizacao)
    {
        var consentimento = ConsentimentoStore.Ler();
        // Consent is read again on each refresh. "Not accepted" outranks the active flag, so an
        // active flag without acceptance still shows "Sem consentimento".
        var (texto, recurso) = consentimento.Aceito
            ? consentimento.Ativo ? ("Compartilhamento ativo", "SuccessGreen") : ("Compartilhamento desativado", "WarningAmber")
            : ("Sem consentimento", "TextMuted");
        TxtLocalizacaoEstado.Text = texto;
        DotLocalizacao.Fill = (System.Windows.Media.Brush)FindResource(recurso);

        if (localizacao is null)
        {
            TxtCoordenadas.Text = "Nenhuma posição registrada.";
            TxtFonteLocalizacao.Text = "";
            return;
        }

        TxtCoordenadas.Text = $"{localizacao.Latitude:F5}, {localizacao.Longitude:F5}";
        string fonte = localizacao.Fonte switch
        {
            FonteLocalizacao.Windows => "GPS/Wi-Fi do Windows",
            FonteLocalizacao.Ip => "aproximada por IP",
            FonteLocalizacao.Cache => "última posição precisa conhecida",
            _ => localizacao.Fonte.ToString()
        };
        // From 1000 m up, the distance is shown in km. For example, 12000 shows "±12 km" and 850
        // shows "±850 m".
        string precisao = localizacao.PrecisaoMetros is { } m
            ? (m >= 1000 ? $"±{m / 1000:F0} km" : $"±{m:F0} m")
            : "precisão desconhecida";
        TxtFonteLocalizacao.Text = $"{fonte} • {precisao} • {FormatarInstante(localizacao.CapturadoEmUtc)}";
    }

    private async void BtnSincronizar_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled while the run is in progress, so a second click can't start an
        // overlapping sync. The finally block re-enables it on every outcome.
        BtnSincronizar.IsEnabled = false;
        MostrarResultado("Coletando e enviando...", erro: false);
        try
        {
            var resultado = await _sincronizacao.ExecutarAsync();
            MostrarResultado(resultado.Sucesso ? $"{resultado.Mensagem} ({resultado.Duracao.TotalSeconds:F1}s)"
                                               : $"Falhou: {resultado.Mensagem}",
                             erro: !resultado.Sucesso);
            // A reload after the sync lets the send counters, the last send and any error reflect
            // the run.
            Recarregar();
        }
        finally
        {
            BtnSincronizar.IsEnabled = true;
        }
    }

    private async void BtnAtualizar_Click(object sender, RoutedEventArgs e)
    {
        BtnAtualizar.IsEnabled = false;
        MostrarResultado("Consultando o servidor...", erro: false);
        try
        {
            // If an update is already downloaded, the check stops here and nothing is downloaded
            // again; the finally block still re-enables the button.
            if (_atualizador.AtualizacaoPendente)
            {
                MostrarResultado("Já há uma atualização baixada - reinicie o agente para aplicá-la.", erro: false);
                return;
            }
            bool achou = await _atualizador.VerificarEBaixarAsync();
            MostrarResultado(achou
                ? "Atualização baixada. Será aplicada no próximo início do agente."
                : $"Nenhuma atualização disponível (versão atual: {_atualizador.VersaoAtual}).", erro: false);
        }
        finally
        {
            BtnAtualizar.IsEnabled = true;
        }
    }

    private void BtnTermos_Click(object sender, RoutedEventArgs e)
    {
        // Reabre os termos de consentimento de localização.
        var janela = new JanelaConsentimento(Math.Max(1, _opcoes.CurrentValue.Coleta.LocalizacaoSegundos / 60))
        {
            Owner = Window.GetWindow(this)
        };
        janela.ShowDialog();
        // ShowDialog blocks until the window closes, so this reload picks up any consent change
        // for the location card.
        Recarregar();
    }

    private void MostrarResultado(string mensagem, bool erro)
    {
        TxtResultadoAcao.Text = mensagem;
        // Progress and success messages are shown in green; only failures use red.
        TxtResultadoAcao.Foreground = (System.Windows.Media.Brush)FindResource(erro ? "ErrorRed" : "SuccessGreen");
    }

    private static void DefinirTexto(TextBlock bloco, string? texto)
    {
        bloco.Text = texto ?? "";
        // A null text collapses the block; an empty string keeps it visible.
        bloco.Visibility = texto is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private static string FormatarInstante(DateTime? utc)
    {
        if (utc is null) return "—";
        var local = utc.Value.ToLocalTime();
        // The age is measured against the current UTC time, and the largest fitting unit is
        // chosen. For example, 45 minutes shows "há 45 min" and 3 hours shows "há 3 h". A future
        // instant gives a negative age, which reads "agora há pouco".
        var idade = DateTime.UtcNow - utc.Value;
        string relativo = idade.TotalSeconds < 60 ? "agora há pouco"
            : idade.TotalMinutes < 60 ? $"há {idade.TotalMinutes:F0} min"
            : idade.TotalHours < 24 ? $"há {idade.TotalHours:F0} h"
            : $"há {idade.TotalDays:F0} dia(s)";
        return $"{local:dd/MM HH:mm} ({relativo})";
    }

    /// <summary>
    /// Null always maps to "indisponível"; only true or false choose between the two given words.
    /// </summary>
    private static string FormatarBooleano(bool? valor, string quandoVerdadeiro, string quandoFalso) =>
        valor is null ? "indisponível" : (valor.Value ? quandoVerdadeiro : quandoFalso);
}
