/*
 * Runs a Windows notification-area icon whose context menu toggles location sharing, opens the
 * consent terms, starts an on-demand update, and raises events to open the panel or exit. A
 * one-minute timer, plus one immediate call in the constructor, polls the stored agent state. When
 * a version is pending, the update item appears and a balloon is shown once for that version; a
 * forced update instead schedules a relaunch after this process exits. Every method that shows a
 * balloon sets `_balaoAtualizacao`, so a balloon click updates only when the last balloon was the
 * new-version notice. Repeated Dispose calls do nothing.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Sentinel.Core.Atualizacao;
using Sentinel.Core.Armazenamento;
using Sentinel.Core.Configuracao;
using Sentinel.UI.Consentimento;

namespace Sentinel.UI.Bandeja;

public sealed class IconeBandeja : IDisposable
{
    private readonly IOptionsMonitor<SentinelOptions> _opcoes;
    private readonly ILogger<IconeBandeja> _log;
    private readonly NotifyIcon _icone;
    private readonly ToolStripMenuItem _itemLocalizacao;
    private readonly ToolStripMenuItem _itemAtualizar;
    /// <summary>
    /// The interval is in milliseconds, so this polls once a minute; a Windows Forms timer raises
    /// Tick through the creating thread's message loop.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timerAtualizacao = new() { Interval = 60000 };
    /// <summary>
    /// Holds the version already announced, so repeated ticks reporting the same version show the
    /// balloon only on the first one.
    /// </summary>
    private string? _versaoNotificada;
    /// <summary>True while the last balloon shown is the new-version one.</summary>
    private bool _balaoAtualizacao;
    private bool _descartado;

    /// <summary>
    /// Raised by double-clicking the icon and by the panel menu item; with no subscriber nothing
    /// happens.
    /// </summary>
    public event Action? PainelSolicitado;
    public event Action? SaidaSolicitada;

    public IconeBandeja(IOptionsMonitor<SentinelOptions> opcoes, ILogger<IconeBandeja> log)
    {
        _opcoes = opcoes;
        _log = log;
        _icone = new NotifyIcon
        {
            Icon = ExtrairIcone(),
            Visible = true,
            Text = "Sentinel"
        };
        _icone.DoubleClick += (_, _) => PainelSolicitado?.Invoke();

        var menu = new ContextMenuStrip();
        var titulo = new ToolStripMenuItem("Sentinel")
        {
            Enabled = false,
            Font = new Font(menu.Font, FontStyle.Bold)
        };
        menu.Items.Add(titulo);
        menu.Items.Add(new ToolStripSeparator());
        // This label is a placeholder that AtualizarMenu replaces at the end of the constructor.
        _itemLocalizacao = new ToolStripMenuItem("Localização", null, (_, _) => AlternarLocalizacao());
        menu.Items.Add(_itemLocalizacao);
        menu.Items.Add("Termos de localização", null, (_, _) => AbrirTermos());
        menu.Items.Add(new ToolStripSeparator());
        // Stays hidden until VerificarAtualizacaoPendente finds a pending version.
        _itemAtualizar = new ToolStripMenuItem("Atualizar agora", null, (_, _) => AtualizarAgora())
        {
            Visible = false
        };
        menu.Items.Add(_itemAtualizar);
        menu.Items.Add("Abrir painel de gerenciamento", null, (_, _) => PainelSolicitado?.Invoke());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Sair", null, (_, _) => SaidaSolicitada?.Invoke());
        _icone.ContextMenuStrip = menu;
        AtualizarMenu();
        // Every balloon raises this event, including toggle and Notificar messages. The update
        // runs only from the new-version balloon while a version is pending.
        _icone.BalloonTipClicked += (_, _) => { if (_versaoNotificada is not null && _balaoAtualizacao) AtualizarAgora(); };

        _timerAtualizacao.Tick += (_, _) => VerificarAtualizacaoPendente();
        _timerAtualizacao.Start();
        // The first check runs immediately so a pending update is visible without waiting for the
        // first tick.
        VerificarAtualizacaoPendente();
    }

    private void VerificarAtualizacaoPendente()
    {
        try
        {
            var estado = EstadoAgenteStore.Ler();
            // A stored version counts only when AtualizacaoPendente is set; otherwise it is
            // treated as nothing pending.
            var versao = estado.AtualizacaoPendente ? estado.VersaoPendente : null;
            _itemAtualizar.Visible = versao is not null;
            if (versao is null)
            {
                // Clearing the version lets the same version be announced again if it becomes
                // pending later.
                _versaoNotificada = null;
                return;
            }
            _itemAtualizar.Text = $"Atualizar agora (versão {versao})";
            // The label is refreshed on every tick, but the notice runs only when the version
            // changes.
            if (versao == _versaoNotificada) return;
            _versaoNotificada = versao;
            // A forced update shows no balloon and leaves `_balaoAtualizacao` untouched.
            if (estado.AtualizacaoForcada)
            {
                // Obrigatória (prazo): já chega atualizada — reabre assim que a janela fecha.
                AgendarReabertura();
                return;
            }
            _balaoAtualizacao = true;
            _icone.ShowBalloonTip(
                15000,
                "Atualização do Sentinel",
                $"Nova versão {versao} disponível. Clique aqui para atualizar e reiniciar o aplicativo.",
                ToolTipIcon.Info);
        }
        catch { /* estado ilegível: tenta de novo na próxima verificação */ }
    }

    /// <summary>Reabre o Sentinel (na bandeja) assim que esta instância fechar.</summary>
    private static void AgendarReabertura()
    {
        try
        {
            var exe = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(exe)) return;
            var pid = Environment.ProcessId;
            // A GUID in the name keeps separate scheduled relaunches from overwriting each other's
            // script.
            var caminho = Path.Combine(Path.GetTempPath(), $"sentinel_reabrir_{Guid.NewGuid():N}.bat");
            // Every 5 seconds the script checks whether this PID is still listed. Once find fails
            // (errorlevel 1), it waits 20 seconds, starts the executable with --tray, and deletes
            // itself through %~f0.
            File.WriteAllText(caminho,
                "@echo off\r\n" +
                ":espera\r\n" +
                $"tasklist /FI \"PID eq {pid}\" | find \"{pid}\" >nul\r\n" +
                "if errorlevel 1 goto saiu\r\n" +
                "timeout /t 5 /nobreak >nul\r\n" +
                "goto espera\r\n" +
                ":saiu\r\n" +
                "timeout /t 20 /nobreak >nul\r\n" +
                $"start \"\" \"{exe}\" --tray\r\n" +
                "del \"%~f0\"\r\n");
            // The script runs hidden under cmd /c and is not awaited, so it outlives this process.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = $"/c \"{caminho}\"",
                UseShellExecute = false,
                CreateNoWindow = true
            });
        }
        catch { /* sem reabertura: o usuário reabre pelo atalho */ }
    }

    /// <summary>Aplica a atualização a pedido e reabre o Sentinel depois da instalação.</summary>
    private void AtualizarAgora()
    {
        // Clearing the flag first stops a later click on this or any other balloon from requesting
        // the update again.
        _balaoAtualizacao = false;
        // A false result shows an error balloon and skips the relaunch.
        if (!AtualizacaoAgoraStore.Solicitar())
        {
            _icone.ShowBalloonTip(8000,
                "Atualização do Sentinel",
                "Não foi possível solicitar a atualização.",
                ToolTipIcon.Error);
            return;
        }
        _icone.ShowBalloonTip(
            8000,
            "Atualização do Sentinel",
            "Atualizando... o Sentinel reabre sozinho em cerca de 2 minutos.",
            ToolTipIcon.Info);

        // Reabre o Sentinel depois de cerca de 2 minutos.
        try
        {
            var exe = Environment.ProcessPath;
            if (!string.IsNullOrWhiteSpace(exe))
            {
                // This waits a fixed 120 seconds and then starts the executable with --tray,
                // without checking whether this process has exited.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = $"/c timeout /t 120 /nobreak >nul & start \"\" \"{exe}\" --tray",
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
            }
        }
        catch { /* sem reabertura: o usuário reabre pelo atalho */ }
    }

    /// <summary>Caminho = este mesmo executável (funciona tanto dev quanto instalado).</summary>
    private Icon ExtrairIcone()
    {
        try
        {
            var caminho = Environment.ProcessPath;
            if (!string.IsNullOrWhiteSpace(caminho))
            {
                // An empty path, a null icon, or an exception all fall back to the generic
                // application icon.
                var icone = Icon.ExtractAssociatedIcon(caminho);
                if (icone is not null) return icone;
            }
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Não foi possível extrair o ícone do executável.");
        }
        return SystemIcons.Application;
    }

    private void AtualizarMenu()
    {
        var consentimento = ConsentimentoStore.Ler();
        // Accepted and active gives "Desativar". Not yet accepted gives the ellipsis label,
        // because clicking opens the terms dialog. Accepted but inactive gives the plain "Ativar"
        // label.
        _itemLocalizacao.Text = consentimento is { Aceito: true, Ativo: true }
            ? "Desativar localização"
            : consentimento is { Aceito: false }
                ? "Ativar localização..."
                : "Ativar localização";
        _icone.Text = consentimento is { Aceito: true, Ativo: true }
            ? "Sentinel - localização ativa"
            : "Sentinel";
    }

    private void AlternarLocalizacao()
    {
        var consentimento = ConsentimentoStore.Ler();
        // Until the terms are accepted, the toggle only opens the terms dialog and never changes
        // Ativo.
        if (!consentimento.Aceito)
        {
            AbrirTermos();
            return;
        }
        consentimento.Ativo = !consentimento.Ativo;
        ConsentimentoStore.Salvar(consentimento);
        // Turning sharing off also clears the stored location.
        if (!consentimento.Ativo) LocalizacaoStore.Limpar();
        AtualizarMenu();
        // Marks this as a toggle balloon so clicking it cannot start an update.
        _balaoAtualizacao = false;
        _icone.ShowBalloonTip(
            3000,
            "Sentinel",
            consentimento.Ativo
                ? "Compartilhamento de localização ativado."
                : "Compartilhamento de localização desativado.",
            ToolTipIcon.Info);
    }

    private void AbrirTermos()
    {
        // Integer division turns seconds into whole minutes with a floor of 1: 300 gives 5, 90
        // gives 1, and 30 gives 0, which is raised to 1.
        var minutos = Math.Max(1, _opcoes.CurrentValue.Coleta.LocalizacaoSegundos / 60);
        // ShowDialog blocks until the window closes, so AtualizarMenu then reads whatever consent
        // the dialog saved.
        new JanelaConsentimento(minutos).ShowDialog();
        AtualizarMenu();
    }

    public void Notificar(string titulo, string mensagem)
    {
        // External notifications also reset the flag, so clicking them never triggers an update.
        _balaoAtualizacao = false;
        _icone.ShowBalloonTip(4000, titulo, mensagem, ToolTipIcon.Info);
    }

    public void Dispose()
    {
        // The guard makes a second Dispose a no-op instead of disposing the timer and icon twice.
        if (_descartado) return;
        _descartado = true;
        _timerAtualizacao.Stop();
        _timerAtualizacao.Dispose();
        // The icon is hidden before disposal so it is taken out of the notification area.
        _icone.Visible = false;
        _icone.Dispose();
    }
}
