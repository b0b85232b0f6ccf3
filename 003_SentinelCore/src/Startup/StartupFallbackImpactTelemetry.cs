namespace Sentinel.Core.Startup;

/// <summary>
/// Second source of startup impact, asked when no StartupInfo log entry matches. No other source
/// of measured startup cost is kept on this machine, so an entry without a log line stays without a
/// measurement (its impact is shown as unknown).
/// </summary>
internal static class StartupFallbackImpactTelemetry
{
    public static StartupImpactMeasurement? Resolve(string executablePath, string command) => null;
}
