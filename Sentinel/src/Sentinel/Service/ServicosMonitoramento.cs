using Sentinel.Core.Alerts;
using Sentinel.Core.Automation;
using Sentinel.Core.CrashJournal;
using Sentinel.Core.Diagnostics;
using Sentinel.Core.Drivers;
using Sentinel.Core.GameMode;
using Sentinel.Core.Hardware;
using Sentinel.Core.Hardware.FirstRun;
using Sentinel.Core.Hardware.Identity;
using Sentinel.Core.Hardware.Memory;
using Sentinel.Core.Hardware.Profiles;
using Sentinel.Core.HealthReport;
using Sentinel.Core.History;
using Sentinel.Core.Ipc;
using Sentinel.Core.Licensing;
using Sentinel.Core.Maintenance;
using Sentinel.Core.Monitoring;
using Sentinel.Core.PerformanceLab;
using Sentinel.Core.PerformanceLab.LoadGenerator;
using Sentinel.Core.Runtime;
using Sentinel.Core.ScheduledCleaning;
using Sentinel.Core.Startup;
using Sentinel.Core.Storage;

namespace Sentinel.Service;

public static class ServicosMonitoramento
{
    /// <summary>Cadência do runtime: leitura crítica a cada 2 s, o resto a cada 5 s (30 s em Modo Jogo), histórico a cada minuto.</summary>
    public static readonly GameModeOptions CadenciaModoJogo = new(TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(30),
        TimeSpan.FromSeconds(2), TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(5), AlertSeverity.Critical);

    /// <summary>Limites usados quando o hardware não tem perfil próprio.</summary>
    public static readonly AlertThresholds LimitesAlerta = new(new(80, 90, 95), new(80, 87, 93), new(80, 90, 95),
        new(15, 10, 5), new(50, 75, 90), new(2d * (1 << 30), 4d * (1 << 30), 8d * (1 << 30)));

    /// <summary>
    /// A parte de monitoramento e ajuste da Core: o runtime, os serviços atrás de cada comando do canal IPC, os
    /// comandos e o serviço hospedado que serve o canal e roda os laços.
    /// </summary>
    public static IServiceCollection AdicionarMonitoramento(this IServiceCollection servicos)
    {
        // Licença: só um envelope assinado pelo servidor, guardado em cache, libera o Pro.
        servicos.AddSingleton(_ => new SentinelServiceLicenseGate(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EldeVo", "Sentinel", "License", "license-cache.json"),
            () => new HardwareIdentityStore().Load().State.Fingerprint?.CriticalSha256 is { } hash ? SentinelDeviceIdentityService.Create(hash).DeviceId : null));

        // Runtime: sensores, discos, inicialização, alertas, diagnóstico, Modo Jogo e histórico.
        servicos.AddSingleton(_ => new HardwareManager(allowElevationPrompt: false));
        servicos.AddSingleton<StorageMonitor>();
        servicos.AddSingleton<StartupMonitor>();
        servicos.AddSingleton(LimitesAlerta);
        servicos.AddSingleton<AlertEngine>();
        servicos.AddSingleton(_ => new DiagnosticEngine(new MemorySpeedAdviceProvider().GetAdvice));
        servicos.AddSingleton(_ => new GameModeManager(CadenciaModoJogo));
        servicos.AddSingleton<MonitoringHistory>();
        servicos.AddSingleton<SqliteHistoryStore>();
        servicos.AddSingleton<ISentinelRuntimeController, SentinelRuntime>();

        // GameBoost: o provedor da CPU (PawnIO) e o da GPU (NVML, que escreve, antes do LibreHardwareMonitor, só leitura),
        // combinados quando os dois existem.
        servicos.AddSingleton<SentinelProfileService>();
        servicos.AddSingleton(_ =>
        {
            var cpu = GameBoostTuningProviderDiscovery.Select([new PawnIoAmdCpuTuningProviderFactory()]);
            var gpu = GameBoostTuningProviderDiscovery.Select([new NvidiaNvmlCombinedTuningProviderFactory(), new NvidiaLibreHardwareMonitorTuningProviderFactory()]);
            return gpu.IsHardwareProvider
                ? new CombinedGpuCpuTuningProvider(gpu.Provider, cpu.IsHardwareProvider ? cpu.Provider : null)
                : cpu.Provider;
        });
        servicos.AddSingleton<GameBoostTuningRecoveryJournal>();
        servicos.AddSingleton<GameBoostTuningSessionEngine>();
        servicos.AddSingleton<ControlledGameBoostWriteTestService>();
        servicos.AddSingleton<CpuChangedValueWriteSmokeService>();
        servicos.AddSingleton<CpuSameValueWriteSmokeService>();
        servicos.AddSingleton<CpuPmTableServiceDiagnosticService>();
        servicos.AddSingleton<CpuRecoveryJournalReconciliationService>();

        // Laboratório de desempenho: telemetria e cadência lidas do runtime, gerador de carga GPU compartilhado.
        servicos.AddSingleton<PerformanceLabStore>();
        servicos.AddSingleton<PerformanceLabValidationService>();
        servicos.AddSingleton<IGpuLoadGenerator, GpuComputeLoadGenerator>();
        servicos.AddSingleton<IPerformanceLabTelemetrySource, SentinelRuntimePerformanceLabTelemetrySource>();
        servicos.AddSingleton<IPerformanceLabRuntimeCadenceSource, SentinelRuntimePerformanceLabCadenceSource>();
        servicos.AddSingleton<IPerformanceLabStabilitySource, PerformanceLabStabilityEvidenceService>();
        servicos.AddSingleton(sp => new PerformanceLabServiceOrchestrator(sp.GetRequiredService<PerformanceLabValidationService>(),
            sp.GetRequiredService<IPerformanceLabTelemetrySource>(), sp.GetRequiredService<IPerformanceLabStabilitySource>(),
            sp.GetRequiredService<IPerformanceLabRuntimeCadenceSource>(), LimitesAlerta, CadenciaModoJogo.CriticalTemperatureCollectionInterval,
            () =>
            {
                var sistema = sp.GetRequiredService<ISentinelRuntimeController>().GetLastSnapshot().System;
                return new PerformanceLabHardwareNames(sistema.CpuName, sistema.GpuName);
            }));
        servicos.AddSingleton<PerformanceLabAutoCalibrationStore>();
        servicos.AddSingleton<PerformanceLabGpuProgressionStore>();
        servicos.AddSingleton(sp => new PerformanceLabAutoCalibrationEngine(sp.GetRequiredService<PerformanceLabValidationService>(),
            sp.GetRequiredService<IPerformanceLabTelemetrySource>(), sp.GetRequiredService<IPerformanceLabStabilitySource>(),
            sp.GetRequiredService<PerformanceLabAutoCalibrationStore>(), sp.GetRequiredService<PerformanceLabServiceOrchestrator>().PreviewPolicy,
            gpuLoadGenerator: sp.GetRequiredService<IGpuLoadGenerator>()));
        servicos.AddSingleton(sp => new PerformanceLabGpuProgressionEngine(sp.GetRequiredService<PerformanceLabValidationService>(),
            sp.GetRequiredService<IPerformanceLabTelemetrySource>(), sp.GetRequiredService<IPerformanceLabStabilitySource>(),
            sp.GetRequiredService<PerformanceLabGpuProgressionStore>(), sp.GetRequiredService<PerformanceLabServiceOrchestrator>().PreviewPolicy));

        // Drivers: ponto de restauração (WMI), Windows Update (COM), pnputil e o catálogo da Microsoft.
        servicos.AddSingleton(sp =>
        {
            var executor = new ProcessRunner();
            var http = new HttpClient();
            Func<bool> jogoAtivo = () => sp.GetRequiredService<ISentinelRuntimeController>().GetGameModePolicy().IsEnabled;
            return new DriverAdminService(new WmiRestorePointApi(), new WindowsUpdateInstallApi(), executor, new PnpUtilDriverStoreReader(),
                jogoAtivo, DriverAdminService.DefaultStateDirectory(), catalogInstall: new CatalogInstallApi(new MicrosoftCatalogClient(http),
                    new WindowsPnpDriverStore(), new HttpInstallerDownloader(http), executor, jogoAtivo, CatalogInstallApi.DefaultStagingDirectory()));
        });

        // Regras de automação: sem gancho de ventiladores nem envio de mensagens na árvore, nada é imposto nem enviado.
        servicos.AddSingleton(sp => new AutomationService(new AutomationRuleStore(), ProPermitido(sp),
            () => null, _ => false, () => false, (_, _) => false, Registrar(sp)));
        servicos.AddSingleton(sp => new AutomationScheduler(sp.GetRequiredService<AutomationService>(), () =>
        {
            var ultimo = sp.GetRequiredService<ISentinelRuntimeController>().GetLastSnapshot();
            var s = ultimo.System;
            return new AutomationInputs(DateTime.Now, s.CpuTemperatureC, s.GpuTemperatureC, s.CpuLoadPercent, s.GpuLoadPercent,
                s.MemoryLoadPercent > 0 ? s.MemoryLoadPercent : null, null, ultimo.Processes.Select(p => p.Name).ToArray());
        }, Task.Delay, Registrar(sp)));

        // Journal de paradas, relatório de saúde (7 dias sem Pro) e limpeza programada.
        servicos.AddSingleton(sp => new CrashJournalService(new WindowsEventLogCrashSource(), CrashJournalService.HistorySamples(),
            CrashJournalService.PerformanceLabActivity(), new CrashJournalStore(), log: Registrar(sp)));
        servicos.AddSingleton(sp => new HealthReportService(() => new SqliteHealthSampleReader(),
            () => sp.GetRequiredService<CrashJournalService>().Get().Records, ProPermitido(sp), log: Registrar(sp)));
        servicos.AddSingleton(_ => new ScheduledCleaningService(new ScheduledCleaningStore(), new MaintenanceService()));
        servicos.AddSingleton(_ => new FirstRunRuntimeService(new SentinelFirstRunCoordinator()));

        servicos.AddSingleton<IIpcCommandHandler, ControlledGameBoostWriteIpcHandler>();
        servicos.AddSingleton<IIpcCommandHandler, CpuChangedValueWriteSmokeIpcHandler>();
        servicos.AddSingleton<IIpcCommandHandler, CpuSameValueWriteSmokeIpcHandler>();
        servicos.AddSingleton<IIpcCommandHandler, CpuPmTableServiceDiagnosticIpcHandler>();
        servicos.AddSingleton<IIpcCommandHandler, CpuRecoveryJournalReconciliationIpcHandler>();
        servicos.AddSingleton<IIpcCommandHandler, DriverAdminIpcHandler>();
        servicos.AddSingleton<IIpcCommandHandler, GpuLoadGeneratorProbeIpcHandler>();
        servicos.AddSingleton<IIpcCommandHandler, PerformanceLabAutoCalibrationIpcHandler>();
        servicos.AddSingleton<IIpcCommandHandler, PerformanceLabGpuProgressionIpcHandler>();
        servicos.AddSingleton<IIpcCommandHandler, AutomationIpcHandler>();
        servicos.AddSingleton<IIpcCommandHandler, CrashJournalIpcHandler>();
        servicos.AddSingleton<IIpcCommandHandler, HealthReportIpcHandler>();
        servicos.AddSingleton(sp => new SentinelIpcServer(sp.GetServices<IIpcCommandHandler>(),
            () => sp.GetRequiredService<ISentinelRuntimeController>().GetGameModePolicy().IsEnabled));

        servicos.AddHostedService<Monitoramento>();
        return servicos;
    }

    /// <summary>O Pro vale só com acesso verificado pela licença deste dispositivo.</summary>
    public static Func<bool> ProPermitido(IServiceProvider sp)
    {
        var licenca = sp.GetRequiredService<SentinelServiceLicenseGate>();
        return () => licenca.GetCurrent().HasProAccess(DateTimeOffset.UtcNow);
    }

    private static Action<string> Registrar(IServiceProvider sp)
    {
        var log = sp.GetRequiredService<ILogger<Monitoramento>>();
        return mensagem => log.LogInformation("{Mensagem}", mensagem);
    }
}

/// <summary>
/// Serve o canal IPC e roda, com o serviço, a coleta do runtime, as regras de automação, a limpeza programada, o
/// scan do journal de paradas e a primeira execução; na partida, fecha as sessões do laboratório interrompidas. Cada
/// laço segue o caminho "indisponível" do próprio código onde o hardware falta; uma falha só para o seu laço.
/// </summary>
public sealed class Monitoramento(IServiceProvider sp, ILogger<Monitoramento> log) : BackgroundService
{
    protected override Task ExecuteAsync(CancellationToken ct)
    {
        var servidor = sp.GetRequiredService<SentinelIpcServer>();
        servidor.TransportError += (_, e) => log.LogWarning("Canal IPC: {Erro}", e.Exception.Message);
        var runtime = sp.GetRequiredService<ISentinelRuntimeController>();
        return Task.WhenAll(
            Rodar("canal IPC", () => servidor.RunAsync(ct)),
            Rodar("coleta do runtime", async () =>
            {
                while (true)
                {
                    runtime.Collect();
                    await Task.Delay(CadenciaCritica, ct);
                }
            }),
            Rodar("regras de automação", () => sp.GetRequiredService<AutomationScheduler>().RunAsync(ct)),
            Rodar("limpeza programada", () => LimpezaProgramadaAsync(runtime, ct)),
            Rodar("journal de paradas", () => new CrashJournalScanScheduler(sp.GetRequiredService<CrashJournalService>().Scan,
                Task.Delay, m => log.LogWarning("{Mensagem}", m)).RunAsync(ct)),
            Rodar("primeira execução", async () =>
            {
                var primeiraExecucao = sp.GetRequiredService<FirstRunRuntimeService>();
                if ((await primeiraExecucao.EvaluateAsync(ct)).RequiresFullScan)
                    primeiraExecucao.Start();
            }),
            Rodar("recuperação do laboratório", () =>
            {
                sp.GetRequiredService<PerformanceLabValidationService>().RecoverInterruptedSessions();
                sp.GetRequiredService<PerformanceLabAutoCalibrationEngine>().ReconcileAfterRestart();
                sp.GetRequiredService<PerformanceLabGpuProgressionEngine>().ReconcileAfterRestart();
                return Task.CompletedTask;
            }));
    }

    private static TimeSpan CadenciaCritica => ServicosMonitoramento.CadenciaModoJogo.CriticalTemperatureCollectionInterval;

    /// <summary>A cada minuto, a política decide; sem licença Pro o veredito é NotPro e nada roda.</summary>
    private async Task LimpezaProgramadaAsync(ISentinelRuntimeController runtime, CancellationToken ct)
    {
        var limpeza = sp.GetRequiredService<ScheduledCleaningService>();
        var pro = ServicosMonitoramento.ProPermitido(sp);
        var inicio = DateTime.UtcNow;
        while (true)
        {
            await Task.Delay(ScheduledCleaningPolicy.CheckInterval, ct);
            var arquivo = limpeza.Get();
            if (ScheduledCleaningPolicy.Evaluate(arquivo.Settings, arquivo.History, DateTime.UtcNow, TimeZoneInfo.Local, pro(),
                    !runtime.GetGameModePolicy().IsEnabled, DateTime.UtcNow - inicio, limpeza.IsRunning) == ScheduledCleaningVerdict.RunNow)
                await limpeza.RunAsync(CleaningRunTrigger.Scheduled, ct);
        }
    }

    private async Task Rodar(string nome, Func<Task> trabalho)
    {
        try
        {
            await Task.Run(trabalho);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            log.LogError(ex, "Monitoramento: {Laco} parou.", nome);
        }
    }
}
