/*
 * Produces one hardware snapshot per ReadSnapshot call by combining a primary snapshot provider
 * with a fallback source used only for CPU temperature. A read first asks the primary provider. If
 * that throws, the failure is logged and a placeholder snapshot is used instead. If the CPU
 * temperature is then not valid, the fallback is asked using the snapshot's CPU name. Diagnostics
 * go to a log file and are deduplicated through shared state: the last selection key and the last
 * failure per provider label. After Dispose, ReadSnapshot throws.
 */
using Sentinel.Core.Hardware.Models;
using Sentinel.Core.Hardware.Providers;
using Sentinel.Core.Hardware.Sensors;
using Sentinel.Core.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Sentinel.Core.Hardware;

public sealed class HardwareManager : IDisposable
{
    private readonly IHardwareSnapshotProvider _primaryProvider;
    private readonly ICpuTemperatureFallbackProvider _cpuTemperatureFallback;
    /// <summary>
    /// Maps a provider label ("LibreHardwareMonitor" or "SuperIO fallback") to the "type|message"
    /// key of its last logged failure. A successful call removes the entry, so the same failure
    /// after a recovery is logged again.
    /// </summary>
    private readonly Dictionary<string, string> _lastProviderFailures = new Dictionary<string, string>(StringComparer.Ordinal);
    /// <summary>
    /// Holds the key of the last logged selection. It is null before the first read, so the first
    /// snapshot is always logged.
    /// </summary>
    private string? _lastSelectionKey;
    private bool _disposed;

    public HardwareManager()
        : this(allowElevationPrompt: true)
    {
    }

    public HardwareManager(bool allowElevationPrompt)
    {
        // The access check runs before either provider is created. Its allowElevationPrompt
        // argument is passed through unchanged.
        PawnIoAccessGuard.EnsureAccessibleOrRelaunch(allowElevationPrompt);
        _primaryProvider = new LibreHardwareMonitorProvider();
        _cpuTemperatureFallback = new SuperIoProvider();
    }

    /// <summary>
    /// Takes the providers as given and skips the access check that the public constructors
    /// perform.
    /// </summary>
    internal HardwareManager(
        IHardwareSnapshotProvider primaryProvider,
        ICpuTemperatureFallbackProvider cpuTemperatureFallback)
    {
        _primaryProvider = primaryProvider;
        _cpuTemperatureFallback = cpuTemperatureFallback;
    }
    public HardwareSnapshot ReadSnapshot()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        HardwareSnapshot snapshot;

        try
        {
            snapshot = _primaryProvider.ReadSnapshot();
            ClearFailure("LibreHardwareMonitor");
        }
        catch (Exception exception)
        {
            // Any exception from the primary provider is swallowed here, so ReadSnapshot still
            // returns a snapshot.
            ReportFailure("LibreHardwareMonitor", exception);
            // The placeholder's CPU name does not contain "AMD Ryzen", so the default
            // SuperIoProvider fallback returns Unavailable for it.
            snapshot = EmptySnapshot();
        }

        // The fallback runs only when the CPU temperature is null, non-finite or outside 5–125 °C.
        if (!SensorValueValidator.IsValidTemperature(snapshot.CpuTemperature.Value))
        {
            // Starts as Unavailable, so a fallback that throws leaves the CPU temperature
            // unavailable.
            SensorReading fallback = SensorReading.Unavailable;

            try
            {
                fallback = _cpuTemperatureFallback.TryReadCpuTemperature(snapshot.CpuName);
                ClearFailure("SuperIO fallback");
            }
            catch (Exception exception)
            {
                ReportFailure("SuperIO fallback", exception);
            }

            // Copies the snapshot and replaces only CpuTemperature, so the primary's invalid value
            // is dropped in every case. For example, a primary value of 0 with a fallback of 48.5
            // gives 48.5, while a fallback of 130 gives Unavailable.
            snapshot = snapshot with
            {
                CpuTemperature = SensorValueValidator.IsValidTemperature(fallback.Value)
                    ? fallback
                    : SensorReading.Unavailable
            };
        }

        ReportSelection(snapshot);
        return snapshot;
    }

    private void ReportSelection(HardwareSnapshot snapshot)
    {
        SensorReading cpuTemperature = snapshot.CpuTemperature;
        SensorReading gpuTemperature = snapshot.GpuTemperature;
        // The key leaves out temperature values and usage, so changing temperatures alone log
        // nothing. Any change in CPU frequency or in GPU memory used does produce a new entry.
        string key = string.Join("|",
            snapshot.CpuName,
            snapshot.CpuFrequencyMhz,
            cpuTemperature.Source,
            cpuTemperature.SensorName,
            snapshot.GpuName,
            snapshot.GpuMemoryUsedMb,
            snapshot.GpuMemoryTotalMb,
            gpuTemperature.Source,
            gpuTemperature.SensorName);
        if (string.Equals(key, _lastSelectionKey, StringComparison.Ordinal))
        {
            return;
        }

        _lastSelectionKey = key;
        WriteLog(
            "Hardware provider selection" + "\r\n" +
            "CPU: " + snapshot.CpuName + "\r\n" +
            $"CPU temperature provider: {cpuTemperature.Source}" + "\r\n" +
            "CPU temperature sensor: " + (cpuTemperature.SensorName ?? "unavailable") + "\r\n" +
            "CPU temperature value: " + FormatTemperature(cpuTemperature.Value) + "\r\n" +
            "CPU frequency: " + FormatMetric(snapshot.CpuFrequencyMhz, "MHz") + "\r\n" +
            "GPU: " + snapshot.GpuName + "\r\n" +
            $"GPU temperature provider: {gpuTemperature.Source}" + "\r\n" +
            "GPU temperature sensor: " + (gpuTemperature.SensorName ?? "unavailable") + "\r\n" +
            "GPU temperature value: " + FormatTemperature(gpuTemperature.Value) + "\r\n" +
            "GPU memory: " + FormatMetric(snapshot.GpuMemoryUsedMb, "MB") + " / " + FormatMetric(snapshot.GpuMemoryTotalMb, "MB"));
    }

    private void ReportFailure(string provider, Exception exception)
    {
        // Failures are deduplicated per provider by exception type plus message. A repeated
        // identical exception is logged once until ClearFailure runs for that provider.
        string key = exception.GetType().FullName + "|" + exception.Message;
        if (_lastProviderFailures.TryGetValue(provider, out string? lastFailure) &&
            string.Equals(lastFailure, key, StringComparison.Ordinal))
        {
            return;
        }

        _lastProviderFailures[provider] = key;
        WriteLog(
            "Hardware provider failure" + "\r\n" +
            "Provider: " + provider + "\r\n" +
            "Exception: " + exception.GetType().FullName + "\r\n" +
            "Message: " + exception.Message);
    }

    private void ClearFailure(string provider)
    {
        _lastProviderFailures.Remove(provider);
    }

    private static void WriteLog(string text)
    {
        try
        {
            // Each entry carries a local-time header and is written as UTF-8 without a byte-order
            // mark. A 1 MiB limit (1048576 bytes) is passed to the rotating append.
            string appDirectory = SentinelDiagnosticFiles.UserDirectory;
            Directory.CreateDirectory(appDirectory);
            SentinelDiagnosticFiles.AppendWithRotation(
                Path.Combine(appDirectory, "hardware-provider-debug.txt"),
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}]" + "\r\n" + text + "\r\n" + "\r\n",
                new UTF8Encoding(false),
                1048576L);
        }
        catch
        {
            // Diagnostics must never fail the hardware read path.
        }
    }

    /// <summary>
    /// Returns "unavailable" for anything that fails the temperature check. A value of 47.25
    /// becomes "47.3 C".
    /// </summary>
    private static string FormatTemperature(double? value)
        => SensorValueValidator.IsValidTemperature(value) ? $"{value:0.0} C" : "unavailable";

    /// <summary>
    /// Returns "unavailable" for null, NaN or infinity. For example, 3200 with "MHz" gives "3200.0
    /// MHz".
    /// </summary>
    private static string FormatMetric(double? value, string unit)
        => value is { } metric && double.IsFinite(metric) ? $"{metric:0.0} {unit}" : "unavailable";

    /// <summary>
    /// The placeholder names match the defaults in LibreHardwareMonitorProvider, and every reading
    /// in it is null or Unavailable.
    /// </summary>
    private static HardwareSnapshot EmptySnapshot()
    {
        return new HardwareSnapshot(
            "CPU non détecté",
            null,
            null,
            SensorReading.Unavailable,
            "GPU non détecté",
            null,
            null,
            null,
            null,
            SensorReading.Unavailable);
    }


    public void Dispose()
    {
        // A second call returns at once. The fallback is disposed before the primary provider.
        if (_disposed)
        {
            return;
        }

        _cpuTemperatureFallback.Dispose();
        _primaryProvider.Dispose();
        _disposed = true;
    }
}
