/*
 * Defines fixed kebab-case strings naming administrator response outcomes: contention, bad or
 * unmatched requests, removal results, restore-point states, timeouts, and package download, hash,
 * extraction and applicability failures.
 */
namespace Sentinel.Core.Drivers;

/// <summary>
/// Closed vocabulary of administrator response codes. Constants, not an enum, so the
/// wire form is stable regardless of serializer naming policy.
/// </summary>
public static class DriverAdminCodes
{
  /// <summary>
  /// GameRunning, Busy and NotFound reuse the exact strings of the same-named DriverInstallCodes
  /// constants, so the text alone does not reveal which vocabulary sent it.
  /// </summary>
  public const string GameRunning = "game-running";
  public const string Busy = "busy";
  public const string InvalidRequest = "invalid-request";
  public const string NotFound = "not-found";
  public const string Mismatch = "mismatch";
  public const string NoFallback = "no-fallback";
  public const string ClassNotAllowed = "class-not-allowed";
  public const string StillPresent = "still-present";
  public const string Failed = "failed";
  public const string TimedOut = "timed-out";
  public const string RestorePointDisabled = "restore-point-disabled";
  public const string RestorePointNotListed = "restore-point-not-listed";
  public const string RestorePointFailed = "restore-point-failed";
  public const string RestorePointBusy = "restore-point-busy";
  public const string Unavailable = "unavailable";
  public const string DownloadFailed = "download-failed";
  public const string HashMismatch = "hash-mismatch";
  public const string ExtractFailed = "extract-failed";
  public const string NoDriverFiles = "no-driver-files";
  /// <summary>
  /// Kebab forms of CatalogApplicability.NotApplicable and NotBetterMatch.
  /// </summary>
  public const string NotApplicable = "not-applicable";
  public const string NotBetterMatch = "not-better-match";
  public const string WingetInstallerFailed = "winget-installer-failed";
}
