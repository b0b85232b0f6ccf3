namespace Sentinel.Core.GameMode;

/// <summary>A single point on a user custom fan curve: at a temperature, the fans sit at a given
/// percent. (v1.5.45)</summary>
public sealed record FanCurvePoint(double TemperatureC, double Percent);
