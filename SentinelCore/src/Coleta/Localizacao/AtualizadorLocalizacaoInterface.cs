using System.Net.NetworkInformation;
using Microsoft.Extensions.Logging;
using Sentinel.Core.Armazenamento;
using Sentinel.Core.Modelos;

namespace Sentinel.Core.Coleta.Localizacao;

/// <summary>
/// Mantém a posição do equipamento atualizada enquanto a interface está aberta.
/// A coleta roda no contexto do usuário (Wi-Fi exige isto) e grava o último fixo no cache
/// (<see cref="LocalizacaoStore"/>), que o serviço então envia no próximo inventário.
/// Renova a cada 15 min e logo após uma troca da rede, sem insistir em falhas.
/// </summary>
public sealed class AtualizadorLocalizacaoInterface : IDisposable
{
    /// <summary>Intervalo entre renovações da posição (alinhado à coleta de inventário).</summary>
    public static readonly TimeSpan Intervalo = TimeSpan.FromMinutes(15);
    /// <summary>
    /// The first reading waits one minute after start so it does not compete with the interface
    /// while it opens.
    /// </summary>
    private static readonly TimeSpan AtrasoInicial = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan AtrasoAposTrocaDeRede = TimeSpan.FromSeconds(45);
    /// <summary>
    /// Throttles all triggers, periodic and network change alike: any run within 2 minutes of the
    /// previous one is dropped, not put off until later.
    /// </summary>
    private static readonly TimeSpan IntervaloMinimoEntreColetas = TimeSpan.FromMinutes(2);

    private readonly ILocalizacaoColetor _coletor;
    private readonly ILogger<AtualizadorLocalizacaoInterface> _log;
    /// <summary>
    /// Used only as a non-blocking try-lock; a timer tick that finds a run in progress skips it and
    /// does not wait.
    /// </summary>
    private readonly SemaphoreSlim _emExecucao = new(1, 1);
    private readonly CancellationTokenSource _parar = new();
    private Timer? _periodico;
    private Timer? _aposTroca;
    private DateTime _ultimaColetaUtc = DateTime.MinValue;

    public AtualizadorLocalizacaoInterface(ILocalizacaoColetor coletor, ILogger<AtualizadorLocalizacaoInterface> log)
    {
        _coletor = coletor;
        _log = log;
    }

    /// <summary>Liga o ciclo de renovação. Chamar uma única vez, no início da interface.</summary>
    public void Iniciar()
    {
        // A second call returns here, so the event handler is never added twice.
        if (_periodico is not null)
            return;

        // The task is discarded on purpose; ColetarAsync catches its own errors, so nothing
        // escapes into the timer thread.
        _periodico = new Timer(_ => _ = ColetarAsync("periódica"), null, AtrasoInicial, Intervalo);
        // This one-shot timer starts disarmed and is armed only by AoMudarRede.
        _aposTroca = new Timer(_ => _ = ColetarAsync("troca de rede"), null, Timeout.Infinite, Timeout.Infinite);
        NetworkChange.NetworkAddressChanged += AoMudarRede;
        _log.LogInformation(
            "Atualização periódica de localização ativa (a cada {Min} min e após troca de rede).",
            Intervalo.TotalMinutes);
    }

    /// <summary>Aguarda a rede estabilizar (ainda conectando ao Wi-Fi) antes de coletar de novo.</summary>
    private void AoMudarRede(object? sender, EventArgs e)
        => _aposTroca?.Change(AtrasoAposTrocaDeRede, Timeout.InfiniteTimeSpan);

    private async Task ColetarAsync(string motivo)
    {
        if (_parar.IsCancellationRequested)
            return;
        // Consent is checked on every tick, so turning it off stops readings without restarting
        // the interface.
        if (!ConsentimentoStore.PodeColetarLocalizacao())
            return;
        if (DateTime.UtcNow - _ultimaColetaUtc < IntervaloMinimoEntreColetas)
            return;
        if (!await _emExecucao.WaitAsync(0))
            return; // já há uma coleta em andamento

        try
        {
            // Marca antes: falha ou posição indeterminada será tentada so na próxima janela.
            _ultimaColetaUtc = DateTime.UtcNow;
            var posicao = await _coletor.ColetarAsync(_parar.Token);
            _log.LogDebug("Localização renovada ({Motivo}): fonte {Fonte}, ±{Precisao:F0} m.",
                motivo, posicao?.Fonte, posicao?.PrecisaoMetros ?? 0);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Falha na renovação de localização ({Motivo}).", motivo);
        }
        finally
        {
            _emExecucao.Release();
        }
    }

    public void Dispose()
    {
        NetworkChange.NetworkAddressChanged -= AoMudarRede;
        // Cancel before disposing the timers, so a reading already in progress sees the token and
        // stops.
        _parar.Cancel();
        _periodico?.Dispose();
        _aposTroca?.Dispose();
        // The semaphore is not disposed, because a reading still running will release it in its
        // finally block.
        _parar.Dispose();
    }
}
