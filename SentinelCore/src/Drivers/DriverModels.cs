namespace Sentinel.Core.Drivers;

/// <summary>Driver categories.</summary>
public enum DriverCategory
{
  Graphics,
  Chipset,
  Network,
  Audio,
  Storage,
  Bluetooth,
  Peripheral,
  Printer,
  Other,
}

/// <summary>Age band of an installed driver.</summary>
public enum DriverAgeBand
{
  /// <summary>
  /// Unknown is first so a default value means no age information.
  /// </summary>
  Unknown,
  Recent,
  Normal,
  Old,
}

/// <summary>Update state of an installed driver.</summary>
public enum DriverUpdateState
{
  /// <summary>
  /// Unknown is the default when no search result exists.
  /// </summary>
  Unknown,
  UpToDate,
  UpdateAvailable,
}
