namespace Sentinel.Core.PerformanceTest;

/// <summary>The live frame rate as reported to the dashboard.</summary>
/// <param name="Code">The state of the live frame rate; <see cref="Off"/> is "off".</param>
/// <remarks>
/// <paramref name="Application"/> is the name of the process the figure is about. The name is not
/// derivable from the number, so it has to travel with it.
///
/// <para>Fps, Low1% and frame time together, because a frame rate on its own is half a measurement:
/// the same average can hide smooth frames or a lot of jitter.</para></remarks>
public sealed record LiveFpsStatus(
    string Code,
    string? Application = null,
    double? Fps = null,
    double? Low1PercentFps = null,
    double? FrameTimeMs = null)
{
    /// <summary>Shared instance for the off state.</summary>
    public static LiveFpsStatus Off { get; } = new("off");
}
