namespace Sentinel.Core.Drivers;

/// <summary>Progress step that identifies the driver currently managed by a batch.</summary>
public sealed record BatchProgress(int Index, int Total, UpdateCandidate Candidate, DriverInstallProgress Step);

/// <summary>Outcome attributed to the exact candidate that produced it.</summary>
public sealed record BatchItemResult(UpdateCandidate Candidate, DriverInstallResult Result);
