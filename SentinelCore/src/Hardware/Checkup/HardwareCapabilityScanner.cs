using System.Management;
using Sentinel.Core.Hardware.Sensors;
using Sentinel.Core.Storage;

namespace Sentinel.Core.Hardware.Checkup;

/// <summary>
/// Full hardware check-up: reads Windows, CPU, GPU, memory, motherboard, storage, live sensors and
/// power plans, then derives cooling and performance capabilities. A failing source adds an error
/// and leaves its part null; the scan fails only when the processor cannot be identified. The
/// scanner owns its sources and disposes them.
/// </summary>
public sealed class HardwareCapabilityScanner : IDisposable
{
    /// <summary>Windows' own plans (balanced, high performance, power saver, ultimate performance).</summary>
    private static readonly string[] BuiltInPowerPlans =
    [
        "381b4222-f694-41f0-9685-ff5bb260df2e",
        "8c5e7fda-e8bf-4a96-9a85-a6e23a8c635c",
        "a1841308-3541-4fab-bc81-f71556f20b4a",
        "e9a42b02-d5df-448d-aa00-03f14749eb61"
    ];

    private readonly IWindowsHardwareInventorySource _windows;
    private readonly IStorageCheckupSource _storage;
    private readonly IHardwareTelemetryCheckupSource _telemetry;
    private bool _disposed;

    public HardwareCapabilityScanner()
        : this(new WindowsHardwareInventorySource(), new ExistingStorageCheckupSource(), new ExistingHardwareTelemetryCheckupSource())
    {
    }

    public HardwareCapabilityScanner(
        IWindowsHardwareInventorySource windows,
        IStorageCheckupSource storage,
        IHardwareTelemetryCheckupSource telemetry)
    {
        _windows = windows ?? throw new ArgumentNullException(nameof(windows));
        _storage = storage ?? throw new ArgumentNullException(nameof(storage));
        _telemetry = telemetry ?? throw new ArgumentNullException(nameof(telemetry));
    }

    public async Task<HardwareCapabilityScanResult> ScanAsync(IProgress<HardwareCheckupProgress>? progress, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        DateTime startedAtUtc = DateTime.UtcNow;
        List<string> warnings = [];
        List<string> errors = [];
        bool missing = false;

        async Task<T?> Read<T>(HardwareCheckupStage stage, int percent, string name,
            Func<CancellationToken, Task<HardwareSourceResult<T>>> reader)
        {
            progress?.Report(new HardwareCheckupProgress(stage, percent, FirstRun.FirstRunMessages.ForHardwareStage(stage), false));
            cancellationToken.ThrowIfCancellationRequested();
            HardwareSourceResult<T> result;
            try { result = await reader(cancellationToken).ConfigureAwait(false); }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
            catch (Exception ex) { result = new HardwareSourceResult<T>(default, [], [ex.GetBaseException().Message]); }
            warnings.AddRange(result.Warnings.Select(message => name + ": " + message));
            errors.AddRange(result.Errors.Select(message => name + ": " + message));
            missing |= result.Value is null;
            return result.Value;
        }

        progress?.Report(new HardwareCheckupProgress(HardwareCheckupStage.Initializing, 0,
            FirstRun.FirstRunMessages.ForHardwareStage(HardwareCheckupStage.Initializing), false));
        WindowsCapabilityInfo? windows = await Read(HardwareCheckupStage.Windows, 5, "Windows", _windows.ReadWindowsAsync).ConfigureAwait(false);
        CpuCapabilityInfo? cpu = await Read(HardwareCheckupStage.Cpu, 15, "CPU", _windows.ReadCpuAsync).ConfigureAwait(false);
        IReadOnlyList<GpuCapabilityInfo> gpus = await Read(HardwareCheckupStage.Gpu, 25, "GPU", _windows.ReadGpusAsync).ConfigureAwait(false) ?? [];
        MemoryCapabilityInfo? memory = await Read(HardwareCheckupStage.Memory, 35, "Memory", _windows.ReadMemoryAsync).ConfigureAwait(false);
        MotherboardCapabilityInfo? motherboard = await Read(HardwareCheckupStage.Motherboard, 45, "Motherboard", _windows.ReadMotherboardAsync).ConfigureAwait(false);
        StorageReadResult? storage = await Read(HardwareCheckupStage.Storage, 55, "Storage", _storage.ReadStorageAsync).ConfigureAwait(false);
        HardwareTelemetryCapabilityInfo? telemetry = await Read(HardwareCheckupStage.Sensors, 65, "Sensors", _telemetry.ReadTelemetryAsync).ConfigureAwait(false);

        progress?.Report(new HardwareCheckupProgress(HardwareCheckupStage.Cooling, 75,
            FirstRun.FirstRunMessages.ForHardwareStage(HardwareCheckupStage.Cooling), false));
        HardwareSensorSummary sensors = Summarize(telemetry);
        CoolingCapabilityInfo cooling = new(
            telemetry?.FanSensorCount ?? 0,
            telemetry?.DetectablePumpCount ?? 0,
            telemetry?.DetectedControllers ?? [],
            telemetry is null ? CapabilitySupport.Unknown
                : telemetry.FanSensorCount > 0 ? CapabilitySupport.Supported : CapabilitySupport.Unsupported,
            telemetry?.FanControlCapability ?? CapabilitySupport.Unknown);
        if (motherboard is not null) motherboard = motherboard with { FanControlCapability = cooling.CanControlFans };
        if (cpu is not null && telemetry is not null) cpu = cpu with { ObservedFrequencyMhz = telemetry.Snapshot.CpuFrequencyMhz };

        progress?.Report(new HardwareCheckupProgress(HardwareCheckupStage.Power, 82,
            FirstRun.FirstRunMessages.ForHardwareStage(HardwareCheckupStage.Power), false));
        cancellationToken.ThrowIfCancellationRequested();
        PowerCapabilityInfo power = ReadPower(warnings);

        progress?.Report(new HardwareCheckupProgress(HardwareCheckupStage.PerformanceCapabilities, 90,
            FirstRun.FirstRunMessages.ForHardwareStage(HardwareCheckupStage.PerformanceCapabilities), false));
        HardwarePerformanceCapabilities capabilities = DeriveCapabilities(cpu, gpus, sensors, cooling, power);
        string[] unsupported = typeof(HardwarePerformanceCapabilities).GetProperties()
            .Where(property => Equals(property.GetValue(capabilities), PerformanceCapabilityAvailability.Unavailable))
            .Select(property => property.Name)
            .ToArray();

        HardwareCapabilityStatus status = cpu is null ? HardwareCapabilityStatus.Failed
            : missing || errors.Count > 0 ? HardwareCapabilityStatus.Partial
            : HardwareCapabilityStatus.Complete;
        progress?.Report(new HardwareCheckupProgress(HardwareCheckupStage.Finalizing, 100,
            FirstRun.FirstRunMessages.ForHardwareStage(HardwareCheckupStage.Finalizing), true));
        // Parts whose source failed stay null: identity and fingerprint code reads each one as
        // optional.
        return new HardwareCapabilityScanResult(status, startedAtUtc, DateTime.UtcNow,
            new HardwareCapabilitySnapshot(windows!, cpu!, gpus, memory!, motherboard!, storage!, sensors, cooling, power, capabilities),
            warnings, errors, unsupported);
    }

    /// <summary>
    /// Snapshot readings (CPU/GPU temperature, power, clock) are added to the telemetry's own
    /// counts, which never hold them.
    /// </summary>
    private static HardwareSensorSummary Summarize(HardwareTelemetryCapabilityInfo? telemetry)
    {
        if (telemetry is null) return new HardwareSensorSummary(0, 0, 0, 0, 0, false, [], false);
        var snapshot = telemetry.Snapshot;
        bool cpuTemperature = SensorValueValidator.IsValidTemperature(snapshot.CpuTemperature.Value);
        bool gpuTemperature = SensorValueValidator.IsValidTemperature(snapshot.GpuTemperature.Value);
        int temperatures = (cpuTemperature ? 1 : 0) + (gpuTemperature ? 1 : 0) + telemetry.AdditionalTemperatureSensorCount;
        int powers = (snapshot.CpuPowerWatts is null ? 0 : 1) + (snapshot.GpuPowerWatts is null ? 0 : 1) + telemetry.PowerSensorCount;
        int clocks = (snapshot.CpuFrequencyMhz is null ? 0 : 1) + (snapshot.GpuFrequencyMhz is null ? 0 : 1) + telemetry.AdditionalClockSensorCount;
        return new HardwareSensorSummary(temperatures + telemetry.FanSensorCount + powers + clocks, temperatures,
            telemetry.FanSensorCount, powers, clocks, cpuTemperature,
            gpuTemperature && snapshot.GpuName is { } gpuName ? [gpuName] : [], telemetry.MotherboardTemperatureAvailable);
    }

    /// <summary>
    /// Tuning and fan control are never offered as confirmed: anything not known to be unsupported
    /// needs a stability validation first.
    /// </summary>
    private static HardwarePerformanceCapabilities DeriveCapabilities(CpuCapabilityInfo? cpu, IReadOnlyList<GpuCapabilityInfo> gpus,
        HardwareSensorSummary sensors, CoolingCapabilityInfo cooling, PowerCapabilityInfo power)
    {
        const PerformanceCapabilityAvailability unavailable = PerformanceCapabilityAvailability.Unavailable;
        const PerformanceCapabilityAvailability available = PerformanceCapabilityAvailability.Available;
        const PerformanceCapabilityAvailability validation = PerformanceCapabilityAvailability.RequiresValidation;
        bool powerPlans = power.PowerManagementCapability == CapabilitySupport.Supported;
        bool thermals = sensors.CpuTemperatureAvailable || sensors.GpusWithTemperature.Count > 0 || sensors.MotherboardTemperatureAvailable;
        var cpuTuning = cpu is null || cpu.TuningCapability == CapabilitySupport.Unsupported ? unavailable : validation;
        var gpuTuning = gpus.Any(gpu => gpu.CanControlCoreClock != CapabilitySupport.Unsupported
            || gpu.CanControlMemoryClock != CapabilitySupport.Unsupported || gpu.CanControlVoltage != CapabilitySupport.Unsupported)
            ? validation : unavailable;
        var powerTuning = gpus.Any(gpu => gpu.CanControlPowerLimit != CapabilitySupport.Unsupported) ? validation : unavailable;
        var fanControl = cooling.CanControlFans switch
        {
            CapabilitySupport.Supported => available,
            CapabilitySupport.Unsupported => unavailable,
            _ => validation
        };
        bool tuning = cpuTuning != unavailable || gpuTuning != unavailable || powerTuning != unavailable;
        return new HardwarePerformanceCapabilities(
            powerPlans || fanControl == available ? available : unavailable,
            powerPlans ? available : unavailable,
            powerPlans ? available : tuning ? validation : unavailable,
            thermals && (tuning || fanControl == available) ? validation : unavailable,
            cpuTuning,
            gpuTuning,
            fanControl,
            powerTuning,
            thermals ? available : unavailable,
            sensors.PowerSensorCount > 0 ? available : unavailable,
            thermals ? available : unavailable);
    }

    /// <summary>
    /// Power plans and AC/battery state from WMI. When Windows cannot answer, the capability is
    /// Unknown and a warning is added.
    /// </summary>
    private static PowerCapabilityInfo ReadPower(List<string> warnings)
    {
        try
        {
            List<(string Id, string Name, bool Active)> plans = [];
            using (var searcher = new ManagementObjectSearcher(@"root\cimv2\power", "SELECT InstanceID, ElementName, IsActive FROM Win32_PowerPlan"))
            using (var values = searcher.Get())
            {
                foreach (ManagementBaseObject plan in values)
                {
                    // InstanceID reads "Microsoft:PowerPlan\{guid}".
                    string id = (plan["InstanceID"]?.ToString() ?? string.Empty).Split('{', '}')
                        .ElementAtOrDefault(1) ?? string.Empty;
                    plans.Add((id, plan["ElementName"]?.ToString() ?? id, plan["IsActive"] is true));
                }
            }

            List<ushort> batteries = [];
            using (var searcher = new ManagementObjectSearcher("SELECT BatteryStatus FROM Win32_Battery"))
            using (var values = searcher.Get())
            {
                foreach (ManagementBaseObject battery in values) batteries.Add(Convert.ToUInt16(battery["BatteryStatus"] ?? 0));
            }

            var active = plans.FirstOrDefault(plan => plan.Active);
            bool hasActive = active.Id is { Length: > 0 };
            return new PowerCapabilityInfo(
                hasActive ? active.Id : string.Empty,
                hasActive ? active.Name : string.Empty,
                plans.Select(plan => plan.Name).ToArray(),
                hasActive ? !BuiltInPowerPlans.Contains(active.Id, StringComparer.OrdinalIgnoreCase) : null,
                // Without a battery the machine runs on mains; BatteryStatus 2, 3 and 6-9 mean AC.
                batteries.Count == 0 || batteries.Any(value => value is 2 or 3 or >= 6 and <= 9),
                batteries.Count > 0,
                hasActive ? CapabilitySupport.Supported
                    : plans.Count > 0 ? CapabilitySupport.PartiallySupported : CapabilitySupport.Unsupported);
        }
        catch (Exception ex)
        {
            warnings.Add("Power: les plans d'alimentation Windows sont illisibles (" + ex.GetBaseException().Message + ").");
            return new PowerCapabilityInfo(string.Empty, string.Empty, [], null, null, null, CapabilitySupport.Unknown);
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        (_windows as IDisposable)?.Dispose();
        (_storage as IDisposable)?.Dispose();
        (_telemetry as IDisposable)?.Dispose();
    }
}
