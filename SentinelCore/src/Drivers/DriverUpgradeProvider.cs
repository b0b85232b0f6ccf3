namespace Sentinel.Core.Drivers;

/// <summary>Why a driver batch stopped.</summary>
public enum BatchStop
{
  /// <summary>
  /// None means the batch ran to the end.
  /// </summary>
  None,
  GameRunning,
  Cancelled,
  RestorePointNeedsDecision,
}

/// <summary>Phase of a driver install.</summary>
public enum DriverInstallPhase
{
  Checking,
  RestorePoint,
  Downloading,
  Verifying,
  Installing,
  CheckingResult,
}

/// <summary>How an install ended.</summary>
public enum DriverInstallStatus
{
  /// <summary>
  /// Both success values count as success; the reboot flag is carried separately from the outcome.
  /// </summary>
  Succeeded,
  SucceededRebootRequired,
  Refused,
  RestorePointNeedsDecision,
  SourceFailed,
  DownloadFailed,
  VerificationFailed,
  LaunchRefused,
  LaunchFailed,
  Incomplete,
  Cancelled,
  InstallFailed,
}

/// <summary>Kind of driver operation.</summary>
public enum DriverOperationKind
{
  WindowsUpdate,
  Nvidia,
  /// <summary>
  /// Rollback has no CandidateSource counterpart.
  /// </summary>
  Rollback,
  Amd,
  MicrosoftCatalog,
  Winget,
}

/// <summary>End state of a driver operation.</summary>
public enum DriverOperationOutcome
{
  Succeeded,
  SucceededRebootRequired,
  Failed,
  Cancelled,
  Incomplete,
  Refused,
}
