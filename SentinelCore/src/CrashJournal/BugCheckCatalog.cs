/*
 * Maps a Windows stop code to a readable record. Normalize removes the 0x10000000 flag from the
 * top nibble. Describe then looks the result up in the static Known table and returns that entry's
 * name and category. A code missing from the table gets a hex-string name under Other.
 */
using System.Globalization;

namespace Sentinel.Core.CrashJournal;

/// <summary>The plain name for a Windows stop code.</summary>
public sealed record BugCheckInfo(uint Code, string Name, BugCheckCategory Category);

/// <summary>
/// The handful of bug checks a PC's owner actually meets, with what they mean
/// in ordinary words. Codes are normalized first - a code carrying the
/// 0x10000000 flag is folded onto its base code.
/// </summary>
public static class BugCheckCatalog
{
    /// <summary>
    /// The flag is cleared only when the top four bits are exactly 0x1. For example, 0x1000007E
    /// becomes 0x7E, while 0xC0000218 (top nibble 0xC) and 0x3000007E come back unchanged.
    /// </summary>
    public static uint Normalize(uint code) =>
        (code & 0xF0000000) == 0x10000000 ? code & 0x0FFFFFFF : code;

    /// <summary>
    /// Never throws. Every input, listed or not, yields a record carrying the normalized code,
    /// never the raw one.
    /// </summary>
    public static BugCheckInfo Describe(uint code)
    {
        // The lookup uses the normalized value, so a flagged code and its base code produce
        // identical records.
        var normalized = Normalize(code);
        // Unlisted codes become uppercase hex with no padding: 0x12345 gives "0x12345" and 0x7
        // gives "0x7".
        return Known.TryGetValue(normalized, out var entry)
            ? new BugCheckInfo(normalized, entry.Name, entry.Category)
            : new BugCheckInfo(normalized, "0x" + normalized.ToString("X", CultureInfo.InvariantCulture), BugCheckCategory.Other);
    }

    /// <summary>
    /// Keys must already be in normalized form, because Describe strips the flag before looking up.
    /// A key whose top nibble is 0x1 could never match. The initializer uses the indexer, so a
    /// repeated key silently keeps its last entry instead of throwing.
    /// </summary>
    private static readonly Dictionary<uint, (string Name, BugCheckCategory Category)> Known = new()
    {
        [0x116] = ("VIDEO_TDR_FAILURE", BugCheckCategory.Graphics),
        [0x117] = ("VIDEO_TDR_TIMEOUT_DETECTED", BugCheckCategory.Graphics),
        [0x119] = ("VIDEO_SCHEDULER_INTERNAL_ERROR", BugCheckCategory.Graphics),
        [0x10E] = ("VIDEO_MEMORY_MANAGEMENT_INTERNAL", BugCheckCategory.Graphics),
        [0x113] = ("VIDEO_DXGKRNL_FATAL_ERROR", BugCheckCategory.Graphics),
        [0x141] = ("VIDEO_ENGINE_TIMEOUT_DETECTED", BugCheckCategory.Graphics),

        [0x124] = ("WHEA_UNCORRECTABLE_ERROR", BugCheckCategory.CpuMemoryOrPower),
        [0x9C] = ("MACHINE_CHECK_EXCEPTION", BugCheckCategory.CpuMemoryOrPower),
        [0x7F] = ("UNEXPECTED_KERNEL_MODE_TRAP", BugCheckCategory.CpuMemoryOrPower),
        [0x101] = ("CLOCK_WATCHDOG_TIMEOUT", BugCheckCategory.CpuMemoryOrPower),
        [0x1A] = ("MEMORY_MANAGEMENT", BugCheckCategory.CpuMemoryOrPower),
        [0x4E] = ("PFN_LIST_CORRUPT", BugCheckCategory.CpuMemoryOrPower),
        [0x50] = ("PAGE_FAULT_IN_NONPAGED_AREA", BugCheckCategory.CpuMemoryOrPower),
        [0x19] = ("BAD_POOL_HEADER", BugCheckCategory.CpuMemoryOrPower),

        [0x0A] = ("IRQL_NOT_LESS_OR_EQUAL", BugCheckCategory.Driver),
        [0xD1] = ("DRIVER_IRQL_NOT_LESS_OR_EQUAL", BugCheckCategory.Driver),
        [0x1E] = ("KMODE_EXCEPTION_NOT_HANDLED", BugCheckCategory.Driver),
        [0x3B] = ("SYSTEM_SERVICE_EXCEPTION", BugCheckCategory.Driver),
        [0x7E] = ("SYSTEM_THREAD_EXCEPTION_NOT_HANDLED", BugCheckCategory.Driver),
        [0x9F] = ("DRIVER_POWER_STATE_FAILURE", BugCheckCategory.Driver),
        [0xC2] = ("BAD_POOL_CALLER", BugCheckCategory.Driver),
        [0xC4] = ("DRIVER_VERIFIER_DETECTED_VIOLATION", BugCheckCategory.Driver),
        [0xC5] = ("DRIVER_CORRUPTED_EXPOOL", BugCheckCategory.Driver),
        [0xCE] = ("DRIVER_UNLOADED_WITHOUT_CANCELLING_PENDING_OPERATIONS", BugCheckCategory.Driver),
        [0xEA] = ("THREAD_STUCK_IN_DEVICE_DRIVER", BugCheckCategory.Driver),
        [0x133] = ("DPC_WATCHDOG_VIOLATION", BugCheckCategory.Driver),
        [0x139] = ("KERNEL_SECURITY_CHECK_FAILURE", BugCheckCategory.Driver),
        [0x44] = ("MULTIPLE_IRP_COMPLETE_REQUESTS", BugCheckCategory.Driver),

        [0x7A] = ("KERNEL_DATA_INPAGE_ERROR", BugCheckCategory.Storage),
        [0x77] = ("KERNEL_STACK_INPAGE_ERROR", BugCheckCategory.Storage),
        [0x24] = ("NTFS_FILE_SYSTEM", BugCheckCategory.Storage),
        [0x23] = ("FAT_FILE_SYSTEM", BugCheckCategory.Storage),
        [0x7B] = ("INACCESSIBLE_BOOT_DEVICE", BugCheckCategory.Storage),

        [0xEF] = ("CRITICAL_PROCESS_DIED", BugCheckCategory.Other),
        [0xF4] = ("CRITICAL_OBJECT_TERMINATION", BugCheckCategory.Other),
        [0xC0000218] = ("STATUS_SYSTEM_PROCESS_TERMINATED", BugCheckCategory.Other),
    };
}
