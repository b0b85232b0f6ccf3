namespace Sentinel.Core.Drivers;

/// <summary>How a driver update search ended.</summary>
public enum DriverUpdateSearchStatus
{
  /// <summary>
  /// Unavailable is distinct from Failed: the source could not be used at all.
  /// </summary>
  Succeeded,
  Failed,
  Cancelled,
  Unavailable,
}
