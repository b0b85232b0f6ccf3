namespace Sentinel.Core.Drivers;

/// <summary>
/// Closed vocabulary of pre-execution install refusals. Constants, not an enum, so the
/// wire form is stable regardless of serializer naming policy. Execution-phase end states
/// are <see cref="DriverOperationOutcome"/> values.
/// </summary>
public static class DriverInstallCodes
{
  /// <summary>
  /// These strings are the wire form; change a value only together with every reader of it.
  /// </summary>
  public const string GameRunning = "game-running";
  public const string DiskSpace = "disk-space";
  public const string Unsupported = "unsupported";
  public const string VersionChanged = "version-changed";
  public const string SignatureInvalid = "signature-invalid";
  public const string PublisherMismatch = "publisher-mismatch";
  public const string SizeMismatch = "size-mismatch";
  public const string UacRefused = "uac-refused";
  public const string ServiceUnavailable = "service-unavailable";
  public const string Busy = "busy";
  public const string NotFound = "not-found";
}
