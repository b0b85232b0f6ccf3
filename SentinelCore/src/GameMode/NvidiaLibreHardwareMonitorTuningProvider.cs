/*
 * Exposes one NVIDIA GPU as a read-only Game Boost tuning provider. The factory lists adapters,
 * drops blank and duplicate ids, and returns candidates whose delegate builds a provider on a
 * fresh telemetry source only when it is invoked. The provider reads once at construction to fill
 * its descriptor and refreshes the read capabilities on each capture under a lock. It refuses
 * every support check, apply and restore.
 */
using Sentinel.Core.Hardware.Profiles;
using System;
using System.Collections.Generic;
using System.Linq;
namespace Sentinel.Core.GameMode;
internal sealed record NvidiaGameBoostReadout(double? CoreClockMhz, string? CoreClockSensorId, double? MemoryClockMhz, string? MemoryClockSensorId, double? VoltageVolts, string? VoltageSensorId, double? PowerLimitPercent, string? PowerLimitSensorId, double? FanControlPercent, string? FanControlSensorId, GameBoostControlState? PowerLimitControlState = null, GameBoostControlState? FanControlState = null);
/// <summary>
/// Construction fails if the adapter is missing or the first read throws. In that case the source
/// is disposed before the exception is rethrown, so its Computer does not stay open.
/// </summary>
public sealed class NvidiaLibreHardwareMonitorTuningProvider : IGameBoostTuningProvider, IGameBoostTuningDiscoveryProvider, IDisposable { private readonly INvidiaGameBoostTelemetrySource _source; private bool _disposed; private readonly object _sync = new(); internal NvidiaLibreHardwareMonitorTuningProvider(string deviceId, INvidiaGameBoostTelemetrySource source) { _source = source ?? throw new ArgumentNullException(nameof(source)); try { NvidiaGameBoostDevice device=_source.Initialize(deviceId); var readout=_source.Read(); Descriptor=new GameBoostTuningProviderDescriptor("NVIDIA",device.DeviceId,device.DeviceName,true,ToCapabilities(readout)); } catch { _source.Dispose(); throw; } } public string Name => "NVIDIA / LibreHardwareMonitor (lecture seule)"; public GameBoostTuningProviderDescriptor Descriptor { get; private set; }
    public GameBoostTuningSupportResult CheckSupport(SentinelValidatedTuning tuning)=> new(false, "Le provider NVIDIA V1 est strictement en lecture seule ; aucune capacité d’application n’est déclarée.");
    /// <summary>
    /// The disposed check sits outside the try, so a disposed provider throws
    /// ObjectDisposedException, while a failed read returns a failure result with the root
    /// exception text. A successful capture also replaces Descriptor, so later callers see the new
    /// capabilities.
    /// </summary>
    public GameBoostTuningCaptureResult CaptureCurrentState() { lock(_sync) { ObjectDisposedException.ThrowIf(_disposed,this); try { var caps=ToCapabilities(_source.Read()); Descriptor=Descriptor with { ReadCapabilities=caps }; return new(true, new NvidiaGameBoostTuningSnapshot(Descriptor.DeviceId,DateTime.UtcNow,caps), "État NVIDIA lisible capturé sans écriture matérielle."); } catch(Exception ex){ return new(false,null,"La lecture de l’état NVIDIA a échoué.",Describe(ex)); } } }
    /// <summary>
    /// Apply always reports Failed and writes nothing, whatever tuning is passed.
    /// </summary>
    public GameBoostTuningApplyResult Apply(SentinelValidatedTuning tuning)=>new(GameBoostTuningApplyStatus.Failed,"Provider NVIDIA V1 en lecture seule : aucune écriture effectuée.");
    public GameBoostTuningRestoreResult Restore(GameBoostTuningSnapshot snapshot)=>new(false,"Provider NVIDIA V1 en lecture seule : aucune restauration matérielle effectuée.");
    /// <summary>
    /// A second call returns without disposing the source again.
    /// </summary>
    public void Dispose(){lock(_sync){ if(_disposed)return; _source.Dispose(); _disposed=true; }}
    /// <summary>
    /// Clocks are tagged MHz, voltage V, and power limit and fan %; only the two control readings
    /// carry a control state.
    /// </summary>
    private static GameBoostTuningReadCapabilities ToCapabilities(NvidiaGameBoostReadout value) => new(Read(value.CoreClockMhz,"MHz",value.CoreClockSensorId), Read(value.MemoryClockMhz,"MHz",value.MemoryClockSensorId), Read(value.VoltageVolts,"V",value.VoltageSensorId), Read(value.PowerLimitPercent,"%",value.PowerLimitSensorId,value.PowerLimitControlState), Read(value.FanControlPercent,"%",value.FanControlSensorId,value.FanControlState));
    /// <summary>
    /// For example, 1500 with a sensor id gives Readable in MHz, while a null value, NaN or a blank
    /// id gives Unknown with only the unit.
    /// </summary>
    private static GameBoostReadCapability Read(double? value,string unit,string? sensorId,GameBoostControlState? controlState=null)=>!value.HasValue || !double.IsFinite(value.Value) || string.IsNullOrWhiteSpace(sensorId) ? GameBoostReadCapability.Unknown(unit) : new(GameBoostReadCapabilityStatus.Readable,value,unit,sensorId,controlState);
    /// <summary>
    /// This uses the innermost exception, so an InvalidOperationException wrapped in another
    /// exception is shown as its own type name and message.
    /// </summary>
    private static string Describe(Exception exception){var root=exception.GetBaseException();return $"{root.GetType().Name}: {root.Message}";}
}
public sealed class NvidiaLibreHardwareMonitorTuningProviderFactory : IGameBoostTuningProviderFactory
{
    private readonly Func<INvidiaGameBoostTelemetrySource> _sourceFactory;
    private readonly Func<IReadOnlyList<NvidiaGameBoostDevice>> _deviceDiscovery;
    /// <summary>
    /// The public constructor wires the LibreHardwareMonitor source and discovery, and the internal
    /// one takes both delegates from the caller.
    /// </summary>
    public NvidiaLibreHardwareMonitorTuningProviderFactory() : this(()=>new LibreHardwareMonitorNvidiaTelemetrySource(),LibreHardwareMonitorNvidiaTelemetrySource.DiscoverDevices){}
    internal NvidiaLibreHardwareMonitorTuningProviderFactory(Func<INvidiaGameBoostTelemetrySource> sourceFactory,Func<IReadOnlyList<NvidiaGameBoostDevice>> deviceDiscovery) { _sourceFactory=sourceFactory; _deviceDiscovery=deviceDiscovery; }
    public string Name => "NVIDIA / LibreHardwareMonitor";
    /// <summary>
    /// Grouping ignores case and keeps the first device of each id before sorting. Each candidate's
    /// delegate calls _sourceFactory every time it runs, so every provider owns, and disposes, its
    /// own source.
    /// </summary>
    public IReadOnlyList<GameBoostTuningProviderCandidate> DiscoverCandidates() => _deviceDiscovery().Where(device => !string.IsNullOrWhiteSpace(device.DeviceId)).GroupBy(device => device.DeviceId,StringComparer.OrdinalIgnoreCase).Select(group => group.First()).OrderBy(device => device.DeviceId,StringComparer.OrdinalIgnoreCase).Select(device => new GameBoostTuningProviderCandidate(device.DeviceId,100, () => new NvidiaLibreHardwareMonitorTuningProvider(device.DeviceId,_sourceFactory()))).ToArray();
}
