namespace Sentinel.Core.Hardware.Identity;

/// <summary>
/// Compares a stored identity with a current one. Changed components are named "CPU", "GPU",
/// "Motherboard", "BIOS", "GPU driver", "Memory", "Windows", "Capabilities" and "Storage"; a GPU
/// that appears or disappears is also listed as "GPU:&lt;physical key&gt;" in the added or removed
/// components. Profile code matches these names ordinally.
/// </summary>
public static class HardwareIdentityComparer
{
    public static HardwareChangeResult Compare(HardwareIdentitySnapshot previous, HardwareIdentitySnapshot current)
    {
        ArgumentNullException.ThrowIfNull(previous);
        ArgumentNullException.ThrowIfNull(current);
        var changed = new List<string>();
        var kinds = new HashSet<HardwareIdentityChangeKind>();

        void Add(bool differs, string component, HardwareIdentityChangeKind kind)
        {
            if (!differs) return;
            changed.Add(component);
            kinds.Add(kind);
        }

        string[] previousGpus = Keys(previous.Gpus, HardwareFingerprintBuilder.GpuPhysicalKey);
        string[] currentGpus = Keys(current.Gpus, HardwareFingerprintBuilder.GpuPhysicalKey);
        string[] added = currentGpus.Except(previousGpus, StringComparer.Ordinal).Select(key => "GPU:" + key).ToArray();
        string[] removed = previousGpus.Except(currentGpus, StringComparer.Ordinal).Select(key => "GPU:" + key).ToArray();
        bool sameBoard = HardwareFingerprintBuilder.MotherboardPhysicalKey(previous.Motherboard)
            == HardwareFingerprintBuilder.MotherboardPhysicalKey(current.Motherboard);

        Add(HardwareFingerprintBuilder.CpuPhysicalKey(previous.Cpu) != HardwareFingerprintBuilder.CpuPhysicalKey(current.Cpu),
            "CPU", HardwareIdentityChangeKind.HardwareIdentity);
        Add(added.Length > 0 || removed.Length > 0, "GPU", HardwareIdentityChangeKind.HardwareIdentity);
        Add(!sameBoard, "Motherboard", HardwareIdentityChangeKind.HardwareIdentity);
        Add(previous.Memory?.TotalPhysicalBytes != current.Memory?.TotalPhysicalBytes
            || !Keys(previous.Memory?.Modules, HardwareFingerprintBuilder.MemoryPhysicalKey)
                .SequenceEqual(Keys(current.Memory?.Modules, HardwareFingerprintBuilder.MemoryPhysicalKey)),
            "Memory", HardwareIdentityChangeKind.HardwareIdentity);
        // Firmware and drivers are compared only on the same board and the same cards, so a swap
        // is reported once, as a hardware change.
        Add(sameBoard && (previous.Motherboard?.BiosVersion != current.Motherboard?.BiosVersion
                || previous.Motherboard?.BiosReleaseDate != current.Motherboard?.BiosReleaseDate),
            "BIOS", HardwareIdentityChangeKind.Capability);
        Add(previous.Gpus.Any(gpu => current.Gpus.Any(other =>
                HardwareFingerprintBuilder.GpuPhysicalKey(other) == HardwareFingerprintBuilder.GpuPhysicalKey(gpu)
                && other.DriverVersion != gpu.DriverVersion)),
            "GPU driver", HardwareIdentityChangeKind.Capability);

        HardwareFingerprint previousFingerprint = HardwareFingerprintBuilder.Compute(previous);
        HardwareFingerprint currentFingerprint = HardwareFingerprintBuilder.Compute(current);
        Add(previous.WindowsBuild != current.WindowsBuild, "Windows", HardwareIdentityChangeKind.Capability);
        // Whatever else moves the capability hash (core counts, memory speeds, capability flags).
        Add(changed.Count == 0 && previousFingerprint.CapabilitySha256 != currentFingerprint.CapabilitySha256,
            "Capabilities", HardwareIdentityChangeKind.Capability);
        Add(previousFingerprint.InformationalSha256 != currentFingerprint.InformationalSha256,
            "Storage", HardwareIdentityChangeKind.Informational);

        bool hardwareChanged = kinds.Contains(HardwareIdentityChangeKind.HardwareIdentity);
        return new HardwareChangeResult(
            changed.Count > 0,
            hardwareChanged,
            hardwareChanged || kinds.Contains(HardwareIdentityChangeKind.Capability),
            changed,
            added,
            removed,
            kinds.Order().ToArray(),
            previousFingerprint,
            currentFingerprint);
    }

    private static string[] Keys<T>(IEnumerable<T>? items, Func<T, string> key)
        => (items ?? []).Select(key).OrderBy(value => value, StringComparer.Ordinal).ToArray();
}
