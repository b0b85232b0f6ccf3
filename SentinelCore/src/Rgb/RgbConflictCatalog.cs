using Sentinel.Core.Rgb;

namespace Sentinel.Core.Rgb;

/// <summary>One RGB application (or suite) known to fight Sentinel for the
/// device if left running alongside it.</summary>
public sealed record RgbConflictApp(
    string Id,
    string Name,
    IReadOnlyList<string> Processes,
    IReadOnlyList<string> Services);

/// <summary>The conflict sources an RGB profile can name, with the process
/// and service names each one runs under.</summary>
public static class RgbConflictCatalog
{
    /// <summary>
    /// Profiles refer to entries by Id, so Ids must stay stable. Process names have no ".exe"
    /// because Process.ProcessName omits it. Some names appear as both a process and a service.
    /// </summary>
    public static IReadOnlyList<RgbConflictApp> Apps { get; } =
    [
        new("icue", "iCUE", ["iCUE", "iCUE Launcher", "CorsairDeviceControlService", "Corsair.Service"],
            ["CorsairDeviceControlService", "CorsairService"]),
        new("ngenuity", "HyperX NGENUITY", ["NGenuity2", "NGenuity2Helper", "NGENUITY"], []),
        new("rgbfusion", "RGB Fusion", ["RGBFusion"], []),
        new("armoury", "ASUS Armoury Crate / Aura", ["ArmouryCrate.UserSessionHelper", "ArmouryCrate.Service", "LightingService"],
            ["LightingService", "ArmouryCrateService"]),
        new("msi", "MSI Center / Mystic Light", ["MSI Center", "MSI.CentralServer", "MysticLight"], []),
        new("razer", "Razer Synapse", ["Razer Synapse 3", "RazerCentralService"], ["RazerCentralService"]),
        new("logitech", "Logitech G HUB", ["lghub", "lghub_agent", "lghub_updater"], []),
        new("steelseries", "SteelSeries GG", ["SteelSeriesGG", "SteelSeriesGGClient", "SteelSeriesEngine"], []),
        new("nzxt", "NZXT CAM", ["NZXT CAM"], []),
        new("signalrgb", "SignalRGB", ["SignalRgbLauncher", "SignalRgb"], [])
    ];
}
