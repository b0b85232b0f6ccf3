namespace Sentinel.Core.GameMode;

/// <summary>What a fan channel cools, read from its hardware type or label.</summary>
public enum FanChannelKind
{
    Unknown,
    Cpu,
    Gpu,
    Case,
    Pump
}
