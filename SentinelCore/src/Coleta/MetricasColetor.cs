using System.IO;
using System.Net.NetworkInformation;
using LibreHardwareMonitor.Hardware;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Sentinel.Core.Configuracao;
using Sentinel.Core.Modelos;

namespace Sentinel.Core.Coleta;

/// <summary>
/// Métricas do ciclo de coleta: WMI (CPU/memória), unidade do sistema (disco),
/// contadores da interface (rede), ping e LibreHardwareMonitor (temperatura
/// da CPU). Cada leitura isola falhas parciais — um sensor indisponível nunca
/// derruba o ciclo inteiro.
/// </summary>
public sealed class MetricasColetor : IMetricasColetor, IDisposable
{
    // Janela curta de medição de rede; é interrompida pelo cancelamento do
    // ciclo para a parada não ficar presa na medição.
    private static readonly TimeSpan JanelaMedicaoRede = TimeSpan.FromSeconds(1);

    private readonly ILogger<MetricasColetor> _log;
    private readonly IOptionsMonitor<SentinelOptions> _opcoes;
    // Computer.Open() é custoso — feito uma vez e reaproveitado em todo ciclo.
    // IsCpuEnabled habilita só a CPU.
    private readonly object _travaMonitor = new();
    /// <summary>
    /// Created lazily on the first temperature read and closed only in Dispose; every access to the
    /// field goes through _travaMonitor.
    /// </summary>
    private LibreHardwareMonitor.Hardware.Computer? _monitorHardware;
    /// <summary>
    /// Once set, LerTemperatura returns null and never reopens the monitor after disposal.
    /// </summary>
    private bool _descartado;

    public MetricasColetor(ILogger<MetricasColetor> log, IOptionsMonitor<SentinelOptions> opcoes)
    {
        _log = log;
        _opcoes = opcoes;
    }

    public async Task<MetricasInfo> ColetarAsync(CancellationToken ct = default)
    {
        // A medição de rede espera JanelaMedicaoRede de forma síncrona (WaitOne):
        // roda via Task.Run para não bloquear quem chama.
        var rede = await Task.Run(() => MedirRede(ct), ct);

        // CPU/memória/disco/temperatura fazem as chamadas WMI e as
        // leituras bloqueadoras em sequência, numa única Task.
        var (cpu, memoria, disco, temperatura) = await Task.Run(() => (
            LerCpu(),
            LerMemoria(),
            LerDisco(),
            LerTemperatura()), ct);

        // Ping runs after the network window, so the probe's own traffic is not counted in the
        // throughput.
        var ping = await MedirPingAsync(ct);

        return new MetricasInfo
        {
            CpuPercent = cpu,
            MemoriaPercent = memoria,
            DiscoPercent = disco,
            TemperaturaC = temperatura,
            RedeSubidaKbps = rede.Subida,
            RedeDescidaKbps = rede.Descida,
            PingMs = ping,
        };
    }

    private static double LerCpu()
    {
        var cargas = Wmi.Todos("SELECT LoadPercentage FROM Win32_Processor",
            item => Wmi.Inteiro(item, "LoadPercentage"))
            .Where(c => c.HasValue)
            .Select(c => (double)c!.Value)
            .ToList();
        // Averages across all processor sockets; zero when no instance reports a load.
        return cargas.Count > 0 ? Math.Round(cargas.Average(), 1) : 0;
    }

    private static double LerMemoria()
    {
        var mem = Wmi.Primeiro("SELECT FreePhysicalMemory, TotalVisibleMemorySize FROM Win32_OperatingSystem",
            item => new { Total = Wmi.Inteiro(item, "TotalVisibleMemorySize") ?? 0,
                          Livre = Wmi.Inteiro(item, "FreePhysicalMemory") ?? 0 });
        if (mem is null || mem.Total <= 0)
            return 0;
        // Both values are in kilobytes, so units cancel: total 16000000, free 4000000 gives 75.0.
        return Math.Round((double)(mem.Total - mem.Livre) / mem.Total * 100, 1);
    }

    private static double LerDisco()
    {
        // A unidade do sistema vem do ambiente, não de um "C:" fixo.
        try
        {
            var raiz = Path.GetPathRoot(Environment.SystemDirectory);
            // TrimEnd turns "C:\" into "C:"; "C:" is the fallback only when no root can be
            // derived.
            var unidade = new DriveInfo(raiz?.TrimEnd('\\') ?? "C:");
            if (!unidade.IsReady || unidade.TotalSize <= 0)
                return 0;
            // Uses space available to the current user, so quotas can show more usage than the raw
            // free bytes would.
            return Math.Round((1d - (double)unidade.AvailableFreeSpace / unidade.TotalSize) * 100, 1);
        }
        catch
        {
            return 0;
        }
    }

    private double? LerTemperatura()
    {
        try
        {
            // The reference is copied under the lock and the sensors are read outside it, so a
            // Dispose that runs meanwhile can close the monitor mid-read; that failure lands in
            // the catch.
            Computer computador;
            lock (_travaMonitor)
            {
                if (_descartado)
                    return null;
                if (_monitorHardware is null)
                {
                    _monitorHardware = new Computer { IsCpuEnabled = true };
                    _monitorHardware.Open();
                }
                computador = _monitorHardware;
            }

            foreach (var hardware in computador.Hardware)
            {
                if (hardware.HardwareType != HardwareType.Cpu)
                    continue;
                hardware.Update();
                // Only a sensor whose name contains "Package" and which has a value counts; cores
                // without one fall through to the next CPU or to null.
                var sensor = hardware.Sensors.FirstOrDefault(s =>
                    s.SensorType == SensorType.Temperature &&
                    s.Name.Contains("Package", StringComparison.OrdinalIgnoreCase) &&
                    s.Value is not null);
                if (sensor?.Value is { } valor)
                    return Math.Round(valor, 1);
            }
        }
        catch (Exception ex)
        {
            // Sensores da CPU nem sempre estão acessíveis (driver, VM)
            _log.LogDebug(ex, "Temperatura da CPU indisponível neste ciclo.");
        }
        return null;
    }

    private static (double? Subida, double? Descida) MedirRede(CancellationToken ct)
    {
        try
        {
            // Usa a interface ativa (não loopback) de maior velocidade.
            var candidata = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up &&
                            n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .MaxBy(n => n.Speed);
            if (candidata is null)
                return (null, null);

            var inicio = candidata.GetIPv4Statistics();
            var enviadosAntes = inicio.BytesSent;
            var recebidosAntes = inicio.BytesReceived;
            // Returns early if the cycle is cancelled, and the next line then throws instead of
            // computing a rate over a shortened window.
            ct.WaitHandle.WaitOne(JanelaMedicaoRede);
            ct.ThrowIfCancellationRequested();
            var fim = candidata.GetIPv4Statistics();
            var segundos = JanelaMedicaoRede.TotalSeconds;
            // Bits per second divided by 1024: 128000 bytes over one second gives 128000 * 8 /
            // 1024 = 1000.0 kbps.
            return (Math.Round((fim.BytesSent - enviadosAntes) * 8d / 1024d / segundos, 1),
                    Math.Round((fim.BytesReceived - recebidosAntes) * 8d / 1024d / segundos, 1));
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the cycle stops; every other failure only blanks the
            // rate.
            throw;
        }
        catch
        {
            return (null, null);
        }
    }

    private async Task<long?> MedirPingAsync(CancellationToken ct)
    {
        try
        {
            // The host to ping comes from BaseUrl, read on every cycle so configuration changes
            // apply without a restart.
            if (!Uri.TryCreate(_opcoes.CurrentValue.BaseUrl, UriKind.Absolute, out var uri))
                return null;
            using var ping = new Ping();
            var resposta = await ping.SendPingAsync(uri.Host, TimeSpan.FromSeconds(3), cancellationToken: ct);
            // Timeouts and unreachable hosts yield null rather than a round-trip time of zero.
            return resposta.Status == System.Net.NetworkInformation.IPStatus.Success
                ? resposta.RoundtripTime
                : null;
        }
        catch
        {
            return null;
        }
    }

    public void Dispose()
    {
        lock (_travaMonitor)
        {
            if (_descartado)
                return;
            // Set before closing so concurrent or repeated Dispose calls do nothing.
            _descartado = true;
            try { _monitorHardware?.Close(); } catch { /* encerramento silencioso */ }
            _monitorHardware = null;
        }
    }
}
