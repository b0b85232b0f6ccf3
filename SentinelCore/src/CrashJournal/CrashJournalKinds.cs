namespace Sentinel.Core.CrashJournal;

/// <summary>How a restart after an unexpected stop is classified (see CrashJournalBuilder.Classify).</summary>
public enum UnexpectedShutdownKind { BugCheck, Freeze, PowerLoss, ForcedPowerOff, Unknown }

public enum BugCheckCategory { Graphics, CpuMemoryOrPower, Driver, Storage, Other }

public enum CrashSignalKind { Whea, DisplayDriverReset, LiveKernelEvent, SentinelHardwareTest }

/// <summary>Reads the Windows events that describe unexpected stops within a UTC window.</summary>
public interface IWindowsCrashEventSource
{
    WindowsCrashEvidence Read(DateTime sinceUtc, DateTime untilUtc);
}
