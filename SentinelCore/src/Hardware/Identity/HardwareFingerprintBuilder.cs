/*
 * Turns hardware capability data into a normalized identity snapshot and reduces that snapshot to
 * three SHA-256 hashes: physical hardware, software and policy, and disks. CreateIdentity builds
 * the snapshot from a full capability reading. CreateQuickIdentity rebuilds the CPU, GPU, memory
 * and motherboard parts from fresh readings and carries storage, Windows build and performance
 * capabilities over from a baseline snapshot. Compute serializes anonymous objects of sorted keys
 * to compact JSON and hashes each one. Text passes through Clean and collections are sorted
 * ordinally, so differences in casing, whitespace or enumeration order do not change keys or
 * hashes.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Sentinel.Core.Hardware.Checkup;
using Sentinel.Core.Storage;

namespace Sentinel.Core.Hardware.Identity;

public static class HardwareFingerprintBuilder
{
    /// <summary>
    /// Without indentation the serialized bytes carry no layout whitespace, so the hashes depend
    /// only on the values.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

    public static HardwareIdentitySnapshot CreateIdentity(HardwareCapabilitySnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // A missing CPU stays null rather than becoming an empty identity, and CpuPhysicalKey maps
        // it to an empty string.
        var cpu = snapshot.Cpu is null ? null : new HardwareCpuIdentity(
            Clean(snapshot.Cpu.Manufacturer), Clean(snapshot.Cpu.Model), Clean(snapshot.Cpu.Architecture), Clean(snapshot.Cpu.ProcessorId),
            snapshot.Cpu.PhysicalCoreCount, snapshot.Cpu.LogicalProcessorCount);
        // Sorting by physical key means the order in which adapters were enumerated does not
        // affect the snapshot.
        var gpus = snapshot.Gpus.Select(gpu => new HardwareGpuIdentity(
            Clean(gpu.Manufacturer), Clean(gpu.Model), Clean(gpu.DeviceId), gpu.VramBytes, Clean(gpu.DriverVersion),
            gpu.CanReadTemperature, gpu.CanReadPower, gpu.CanControlPowerLimit, gpu.CanControlCoreClock, gpu.CanControlMemoryClock,
            gpu.CanControlVoltage, gpu.CanControlFan))
            .OrderBy(GpuPhysicalKey, StringComparer.Ordinal)
            .ToArray();
        // Taking only the Date part of the BIOS release date drops the time of day from the
        // identity.
        var motherboard = snapshot.Motherboard is null ? null : new HardwareMotherboardIdentity(
            Clean(snapshot.Motherboard.Manufacturer), Clean(snapshot.Motherboard.Model), Clean(snapshot.Motherboard.SerialNumber),
            Clean(snapshot.Motherboard.BiosVersion), snapshot.Motherboard.BiosReleaseDate?.Date,
            snapshot.Motherboard.FanControlCapability, snapshot.Motherboard.TuningCapability);
        var memory = snapshot.Memory is null ? null : new HardwareMemoryIdentity(snapshot.Memory.TotalPhysicalBytes,
            snapshot.Memory.Modules.Select(module => new HardwareMemoryModuleIdentity(
                Clean(module.Manufacturer), Clean(module.PartNumber), Clean(module.SerialNumber), module.CapacityBytes, module.ConfiguredSpeedMhz))
                .OrderBy(MemoryPhysicalKey, StringComparer.Ordinal).ToArray());
        // Volume roots and the system root are compared after NormalizePath, case-insensitively,
        // so "c:\" matches "C:".
        var systemRoot = Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\";
        // A null storage section counts as no devices, and a device is flagged as system storage
        // when any of its volumes has the system root.
        var storage = (snapshot.Storage?.Devices ?? Array.Empty<StorageSnapshot>())
            .Select(device => new HardwareStorageIdentity(Clean(device.Model), Clean(device.Firmware), Clean(device.BusType), device.DeviceKind, device.TotalBytes,
                device.Volumes.Any(volume => string.Equals(NormalizePath(volume.RootPath), NormalizePath(systemRoot), StringComparison.OrdinalIgnoreCase))))
            .OrderBy(StorageKey, StringComparer.Ordinal).ToArray();
        return new HardwareIdentitySnapshot(cpu, gpus, motherboard, memory, storage, Clean(snapshot.Windows?.Build), snapshot.PerformanceCapabilities);
    }

    /// <summary>
    /// The hardware hash covers only physical keys, memory size and module keys. Driver versions,
    /// capability flags, BIOS details and module speeds go into the software-policy hash, and disks
    /// have a hash of their own. A change in one group leaves the other two hashes unchanged.
    /// </summary>
    public static HardwareFingerprint Compute(HardwareIdentitySnapshot identity)
    {
        ArgumentNullException.ThrowIfNull(identity);
        var physicalKey = CpuPhysicalKey(identity.Cpu);
        // Keys are sorted again here, so the hash does not depend on how the caller ordered Gpus.
        var gpuKeys = identity.Gpus.Select(GpuPhysicalKey).OrderBy(value => value, StringComparer.Ordinal).ToArray();
        var motherboardKey = MotherboardPhysicalKey(identity.Motherboard);
        var memoryBytes = identity.Memory?.TotalPhysicalBytes;
        // Null memory yields an empty key array, while MemoryBytes serializes as null.
        var memoryKeys = identity.Memory?.Modules.Select(MemoryPhysicalKey).OrderBy(value => value, StringComparer.Ordinal).ToArray() ?? [];
        var hardware = new
        {
            PhysicalKey = physicalKey,
            GpuPhysicalKeys = gpuKeys,
            MotherboardKey = motherboardKey,
            MemoryBytes = memoryBytes,
            MemoryKeys = memoryKeys
        };
        var osKey = Clean(identity.WindowsBuild);
        var softwarePolicy = new
        {
            OsKey = osKey,
            Logical = identity.Cpu is null ? null : new { identity.Cpu.PhysicalCoreCount, identity.Cpu.LogicalProcessorCount },
            Compatibility = identity.Gpus.Select(gpu => new { Physical = GpuPhysicalKey(gpu), DriverVersion = Clean(gpu.DriverVersion), gpu.CanReadTemperature, gpu.CanReadPower, gpu.CanControlPowerLimit, gpu.CanControlCoreClock, gpu.CanControlMemoryClock, gpu.CanControlVoltage, gpu.CanControlFan })
                .OrderBy(value => value.Physical, StringComparer.Ordinal).ToArray(),
            Firmware = identity.Motherboard is null ? null : new { Bios = Clean(identity.Motherboard.BiosVersion), Date = identity.Motherboard.BiosReleaseDate?.ToString("yyyy-MM-dd"), identity.Motherboard.FanControlCapability, identity.Motherboard.TuningCapability },
            Memory = identity.Memory?.Modules.Select(module => $"{MemoryPhysicalKey(module)}:{module.ConfiguredSpeedMhz}").OrderBy(value => value, StringComparer.Ordinal).ToArray() ?? [],
            identity.PerformanceCapabilities
        };
        var stableDisks = identity.Storage.Select(StorageKey).OrderBy(value => value, StringComparer.Ordinal).ToArray();
        return new HardwareFingerprint(Hash(hardware), Hash(softwarePolicy), Hash(new { Disks = stableDisks }));
    }

    /// <summary>
    /// Fresh parts are matched to baseline parts by physical key. Matched GPUs always take their
    /// capability flags from the baseline. Matched memory modules and a matched motherboard take
    /// baseline values only where noted below. Unmatched parts keep their freshly read values.
    /// </summary>
    public static HardwareIdentitySnapshot CreateQuickIdentity(CpuCapabilityInfo cpu, IReadOnlyList<GpuCapabilityInfo> gpus, MemoryCapabilityInfo memory, MotherboardCapabilityInfo motherboard, HardwareIdentitySnapshot baseline)
    {
        ArgumentNullException.ThrowIfNull(cpu);
        ArgumentNullException.ThrowIfNull(gpus);
        ArgumentNullException.ThrowIfNull(memory);
        ArgumentNullException.ThrowIfNull(motherboard);
        ArgumentNullException.ThrowIfNull(baseline);

        var quickCpu = new HardwareCpuIdentity(Clean(cpu.Manufacturer), Clean(cpu.Model), Clean(cpu.Architecture), Clean(cpu.ProcessorId),
            cpu.PhysicalCoreCount, cpu.LogicalProcessorCount);

        var quickGpus = gpus.Select(gpu =>
        {
            var quickGpu = new HardwareGpuIdentity(
                Clean(gpu.Manufacturer), Clean(gpu.Model), Clean(gpu.DeviceId), gpu.VramBytes, Clean(gpu.DriverVersion),
                gpu.CanReadTemperature, gpu.CanReadPower, gpu.CanControlPowerLimit, gpu.CanControlCoreClock, gpu.CanControlMemoryClock,
                gpu.CanControlVoltage, gpu.CanControlFan);
            // The GPU key leaves out the driver version and flags, so the same card still matches
            // after a driver update. When two cards share a key, the first baseline entry is used.
            var existing = baseline.Gpus.FirstOrDefault(existing => string.Equals(GpuPhysicalKey(existing), GpuPhysicalKey(quickGpu), StringComparison.Ordinal));
            return existing is null
                ? quickGpu
                : quickGpu with
                {
                    DriverVersion = Clean(gpu.DriverVersion) ?? existing.DriverVersion,
                    CanReadTemperature = existing.CanReadTemperature,
                    CanReadPower = existing.CanReadPower,
                    CanControlPowerLimit = existing.CanControlPowerLimit,
                    CanControlCoreClock = existing.CanControlCoreClock,
                    CanControlMemoryClock = existing.CanControlMemoryClock,
                    CanControlVoltage = existing.CanControlVoltage,
                    CanControlFan = existing.CanControlFan
                };
        })
            .OrderBy(GpuPhysicalKey, StringComparer.Ordinal)
            .ToArray();

        var quickMemory = new HardwareMemoryIdentity(
            memory.TotalPhysicalBytes,
            memory.Modules.Select(module =>
            {
                var quickModule = new HardwareMemoryModuleIdentity(
                    Clean(module.Manufacturer), Clean(module.PartNumber), Clean(module.SerialNumber), module.CapacityBytes, module.ConfiguredSpeedMhz);
                var existing = baseline.Memory?.Modules.FirstOrDefault(existing => string.Equals(MemoryPhysicalKey(existing), MemoryPhysicalKey(quickModule), StringComparison.Ordinal));
                // Only a missing configured speed is filled in from the baseline. The other module
                // fields stay as read.
                return existing is not null && quickModule.ConfiguredSpeedMhz is null
                    ? quickModule with { ConfiguredSpeedMhz = existing.ConfiguredSpeedMhz }
                    : quickModule;
            })
                .OrderBy(MemoryPhysicalKey, StringComparer.Ordinal)
                .ToArray());

        var quickMotherboard = new HardwareMotherboardIdentity(
            Clean(motherboard.Manufacturer), Clean(motherboard.Model), Clean(motherboard.SerialNumber), Clean(motherboard.BiosVersion),
            motherboard.BiosReleaseDate?.Date, motherboard.FanControlCapability, motherboard.TuningCapability);
        // Backfill applies only when the baseline has a motherboard with the same manufacturer,
        // model and serial.
        if (baseline.Motherboard is not null && string.Equals(MotherboardPhysicalKey(baseline.Motherboard), MotherboardPhysicalKey(quickMotherboard), StringComparison.Ordinal))
        {
            quickMotherboard = quickMotherboard with
            {
                BiosVersion = Clean(motherboard.BiosVersion) ?? baseline.Motherboard.BiosVersion,
                BiosReleaseDate = motherboard.BiosReleaseDate?.Date ?? baseline.Motherboard.BiosReleaseDate,
                FanControlCapability = baseline.Motherboard.FanControlCapability,
                TuningCapability = baseline.Motherboard.TuningCapability
            };
        }

        // Storage, Windows build and performance capabilities are copied from the baseline, so
        // Compute gives this identity the same disk hash as the baseline.
        return new HardwareIdentitySnapshot(quickCpu, quickGpus, quickMotherboard, quickMemory, baseline.Storage, baseline.WindowsBuild, baseline.PerformanceCapabilities);
    }

    /// <summary>
    /// Keys join fields with "|", and a null or blank field becomes an empty segment: Join("Intel",
    /// null, 8) gives "INTEL||8".
    /// </summary>
    internal static string CpuPhysicalKey(HardwareCpuIdentity? cpu) => cpu is null ? string.Empty :
        Join(cpu.Manufacturer, cpu.Model, cpu.Architecture, cpu.ProcessorId, cpu.PhysicalCoreCount, cpu.LogicalProcessorCount);
    /// <summary>
    /// The GPU key uses only manufacturer, model, device id and VRAM size, leaving out the driver
    /// version and capability flags.
    /// </summary>
    internal static string GpuPhysicalKey(HardwareGpuIdentity gpu) => Join(gpu.Manufacturer, gpu.Model, gpu.DeviceId, gpu.VramBytes);
    internal static string MotherboardPhysicalKey(HardwareMotherboardIdentity? motherboard) => motherboard is null ? string.Empty : Join(motherboard.Manufacturer, motherboard.Model, motherboard.SerialNumber);
    internal static string MemoryPhysicalKey(HardwareMemoryModuleIdentity module) => Join(module.Manufacturer, module.PartNumber, module.SerialNumber, module.CapacityBytes);
    /// <summary>
    /// IsSystemStorage is part of the key, so moving the system volume to another disk changes that
    /// disk's key.
    /// </summary>
    internal static string StorageKey(HardwareStorageIdentity storage) => Join(storage.Model, storage.Firmware, storage.BusType, storage.DeviceKind, storage.TotalBytes, storage.IsSystemStorage);
    /// <summary>
    /// Compact UTF-8 JSON is hashed with SHA-256 and returned as 64 uppercase hex characters.
    /// </summary>
    private static string Hash(object value) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value, JsonOptions)));
    private static string Join(params object?[] values) => string.Join("|", values.Select(value => Clean(value?.ToString()) ?? ""));
    /// <summary>
    /// Null or whitespace-only input returns null. Otherwise the value is trimmed, every run of
    /// whitespace becomes one space, and letters are uppercased invariantly: "  Intel   Core\ti7 "
    /// becomes "INTEL CORE I7".
    /// </summary>
    private static string? Clean(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        var builder = new StringBuilder(value.Length);
        var lastWasWhitespace = false;
        foreach (var character in value.Trim())
        {
            if (char.IsWhiteSpace(character))
            {
                if (!lastWasWhitespace)
                {
                    builder.Append(' ');
                }
                lastWasWhitespace = true;
                continue;
            }
            builder.Append(char.ToUpperInvariant(character));
            lastWasWhitespace = false;
        }
        return builder.ToString();
    }

    /// <summary>
    /// Trims whitespace and trailing separators, so "C:\" becomes "C:".
    /// </summary>
    private static string NormalizePath(string value) => value.Trim().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
}
