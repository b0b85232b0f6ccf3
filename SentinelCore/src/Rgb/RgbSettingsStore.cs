using System.Text;
using System.Text.Json;
using Sentinel.Core.Drivers;

namespace Sentinel.Core.Rgb;

/// <summary>
/// The RGB settings as one camelCase JSON file (the file RgbProfileSummaryReader reads), replaced
/// through a temporary file. A missing or unreadable file reads as the default settings; a failed
/// save keeps the settings in memory only.
/// </summary>
public sealed class RgbSettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly object _sync = new();

    public RgbSettingsStore(string? path = null)
    {
        StorePath = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "EldeVo", "Sentinel", "Rgb", "rgb-settings.json");
    }

    public string StorePath { get; }

    public RgbSettings Load()
    {
        lock (_sync)
        {
            try
            {
                return File.Exists(StorePath)
                    ? (JsonSerializer.Deserialize<RgbSettings>(File.ReadAllText(StorePath, Encoding.UTF8), JsonOptions) ?? RgbSettings.CreateDefault()).Normalized()
                    : RgbSettings.CreateDefault();
            }
            catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
            {
                return RgbSettings.CreateDefault();
            }
        }
    }

    public void Save(RgbSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        lock (_sync)
        {
            try
            {
                DriverFileSupport.WriteAtomically(StorePath, JsonSerializer.Serialize(settings, JsonOptions));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
            {
            }
        }
    }
}
