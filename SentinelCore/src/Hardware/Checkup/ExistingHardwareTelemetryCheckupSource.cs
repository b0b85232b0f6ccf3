/*
 * Builds a hardware telemetry capability report from a snapshot taken by a lazily created
 * HardwareManager and a motherboard fan and sensor inventory from a lazily created reader, keeping
 * both for reuse across calls until Dispose releases them. If only the motherboard read fails, a
 * warning is added and a fallback inventory with no channels and Unknown fan control is used,
 * while any other failure returns a null payload with a generic warning and the underlying
 * exception message.
 */
using Sentinel.Core.Hardware;

namespace Sentinel.Core.Hardware.Checkup;

internal sealed class ExistingHardwareTelemetryCheckupSource : IHardwareTelemetryCheckupSource, IDisposable
{
    private HardwareManager? _hardwareManager;
    private MotherboardSensorInventoryReader? _motherboardSensors;

    public Task<HardwareSourceResult<HardwareTelemetryCapabilityInfo>> ReadTelemetryAsync(CancellationToken cancellationToken)
    {
        // Cancellation is checked only here, because the reads below run synchronously and the
        // returned task is already completed.
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            var snapshot = (_hardwareManager ??= new HardwareManager()).ReadSnapshot();
            var warnings = new List<string>();
            MotherboardSensorInventory motherboard;
            try
            {
                motherboard = (_motherboardSensors ??= new MotherboardSensorInventoryReader()).Read();
            }
            catch (Exception ex)
            {
                warnings.Add($"Les capteurs ventilateur/carte mère (Super I/O) sont indisponibles : {ex.GetBaseException().Message}");
                motherboard = new MotherboardSensorInventory(false, false, false, 0, 0, 0, false, Array.Empty<string>(), CapabilitySupport.Unknown);
            }
            // The warning is added only when both temperatures are missing, so one present value
            // is enough to skip it.
            if (snapshot.CpuTemperature.Value is null && snapshot.GpuTemperature.Value is null)
                warnings.Add("Aucune température CPU/GPU fiable n'est accessible.");
            return Task.FromResult(new HardwareSourceResult<HardwareTelemetryCapabilityInfo>(
                new HardwareTelemetryCapabilityInfo(
                    snapshot,
                    0,
                    motherboard.FanChannelCount,
                    0,
                    0,
                    motherboard.MotherboardTemperatureAvailable,
                    motherboard.DetectablePumpCount,
                    motherboard.DetectedControllers,
                    motherboard.FanControlCapability),
                warnings,
                Array.Empty<string>()));
        }
        catch (Exception ex)
        {
            return Task.FromResult(new HardwareSourceResult<HardwareTelemetryCapabilityInfo>(
                null,
                new[] { "La télémétrie matérielle temps réel est indisponible." },
                new[] { ex.GetBaseException().Message }));
        }
    }

    public void Dispose()
    {
        // Either field is still null if no read ever happened, which is why both calls are
        // null-conditional.
        _hardwareManager?.Dispose();
        _motherboardSensors?.Dispose();
    }
}
