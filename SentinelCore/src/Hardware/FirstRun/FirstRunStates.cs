namespace Sentinel.Core.Hardware.FirstRun;

/// <summary>
/// Steps of the first-run workflow; RunningQuickCheck is the runtime service's name for the quick
/// hardware check.
/// </summary>
public enum FirstRunState
{
    NotStarted,
    CheckingExistingState,
    QuickHardwareCheck,
    FullHardwareScan,
    SavingHardwareProfile,
    AnalyzingCompatibility,
    GeneratingProfiles,
    Finalizing,
    Completed,
    CompletedWithWarnings,
    Cancelled,
    Failed,
    RunningQuickCheck = QuickHardwareCheck
}

public enum FirstRunRuntimeState
{
    Initialized,
    Evaluating,
    Running,
    Completed,
    CompletedWithWarnings,
    Cancelled,
    Failed
}

public enum FirstRunStartDisposition
{
    Started,
    AlreadyRunning
}

/// <summary>
/// Partial: a source failed but the run went on; Fatal: the run stopped.
/// </summary>
public enum FirstRunIssueSeverity
{
    Warning,
    Partial,
    Fatal
}
