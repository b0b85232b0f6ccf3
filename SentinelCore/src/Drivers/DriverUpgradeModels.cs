namespace Sentinel.Core.Drivers;

/// <summary>
/// Closed enum of where a candidate's package can come from for installation.
/// </summary>
public enum CandidateSource
{
  /// <summary>
  /// Each source has a matching DriverOperationKind member, though the declaration orders differ,
  /// so convert by name, not by number.
  /// </summary>
  WindowsUpdate,
  Nvidia,
  Amd,
  MicrosoftCatalog,
  Winget,
}
