namespace Sentinel.Core.Alerts;

/// <summary>What a fan cools, as far as its channel tells.</summary>
public enum FanReadingRole
{
    Unknown,
    Cpu,
    Gpu,
    Case,
    Pump
}
