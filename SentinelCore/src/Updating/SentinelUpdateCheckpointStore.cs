using System.Text.Json;
using System.Text.Json.Serialization;
using Sentinel.Core.Drivers;

namespace Sentinel.Core.Updating;

/// <summary>
/// The update checkpoint as a JSON file, replaced in one move so an interruption leaves either the
/// previous stage or the new one.
/// </summary>
public static class SentinelUpdateCheckpointStore
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>The updates root: <c>%ProgramData%\EldeVo\Sentinel\Updates</c>.</summary>
    public static string GetDefaultDirectory() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EldeVo", "Sentinel", "Updates");

    public static void Save(string path, SentinelUpdateCheckpoint checkpoint)
    {
        ArgumentNullException.ThrowIfNull(checkpoint);
        DriverFileSupport.WriteAtomically(path, JsonSerializer.Serialize(checkpoint, Options));
    }

    /// <summary>False when the file is missing, unreadable or not a checkpoint.</summary>
    public static bool TryLoad(string path, out SentinelUpdateCheckpoint? checkpoint)
    {
        checkpoint = null;
        try
        {
            checkpoint = File.Exists(path) ? JsonSerializer.Deserialize<SentinelUpdateCheckpoint>(File.ReadAllText(path), Options) : null;
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
        }

        return checkpoint is not null;
    }
}
