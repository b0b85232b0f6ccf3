using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Sentinel.Core.Services;

namespace Sentinel.Core.GameMode;

/// <summary>
/// Persisted per-channel name/role corrections, keyed by channel id.
/// </summary>
/// <remarks>
/// <para>
/// Lives at <c>%LOCALAPPDATA%\BSensei\Sentinel\fan-mappings.json</c> of the interactive
/// user when it can be resolved, otherwise of the current account.
/// </para>
/// <para>
/// The store keeps its reads and writes internally synchronized, and reads back from
/// disk every time. A missing or corrupt file reads as "no corrections"; Save and Reset throw
/// instead of writing over a file they could not read.
/// </para>
/// </remarks>
public sealed class FanUserMappingStore : IFanUserMappingStore
{
    private const int SchemaVersion = 1;

    private static readonly JsonSerializerOptions JsonOptions = CreateJsonOptions();

    private readonly string _path;
    private readonly object _sync = new();

    public FanUserMappingStore(string? dataRoot = null)
    {
        // An explicit root wins; otherwise the interactive user's local data folder, falling back
        // to the running account's.
        var root = dataRoot
            ?? Path.Combine(
                InteractiveUserProfileResolver.TryGetInteractiveUserLocalAppData()
                    ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "EldeVo",
                "Sentinel");

        _path = Path.Combine(root, "fan-mappings.json");
    }

    public IReadOnlyDictionary<string, FanUserMappingEntry> LoadAll()
    {
        lock (_sync)
        {
            return LoadAllUnlocked();
        }
    }

    public void Save(FanUserMappingEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // Entries are keyed by channel id, so a blank id could never be looked up again.
        ArgumentException.ThrowIfNullOrWhiteSpace(entry.ChannelId);

        lock (_sync)
        {
            // Read-modify-write runs under one lock so concurrent saves in this process do not
            // drop each other's entries.
            var all = LoadAllUnlocked(forWrite: true);
            all[entry.ChannelId] = entry;
            WriteUnlocked(all);
        }
    }

    public void Reset(string channelId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(channelId);

        lock (_sync)
        {
            var all = LoadAllUnlocked(forWrite: true);
            // Unknown ids leave the file untouched.
            if (all.Remove(channelId))
            {
                WriteUnlocked(all);
            }
        }
    }

    private Dictionary<string, FanUserMappingEntry> LoadAllUnlocked(bool forWrite = false)
    {
        // Ordinal keys; entries with duplicate ids in the file resolve to the last one read.
        var result = new Dictionary<string, FanUserMappingEntry>(StringComparer.Ordinal);
        try
        {
            if (!File.Exists(_path))
            {
                return result;
            }

            var file = JsonSerializer.Deserialize<FanUserMappingFile>(File.ReadAllText(_path), JsonOptions);
            if (file?.Entries is null)
            {
                return result;
            }

            foreach (var entry in file.Entries)
            {
                // Entries without an id are dropped on read and so vanish on the next write.
                if (!string.IsNullOrWhiteSpace(entry.ChannelId))
                {
                    result[entry.ChannelId] = entry;
                }
            }
        }
        catch when (!forWrite)
        {
            // Best-effort: an unreadable file degrades to "no corrections".
        }

        return result;
    }

    private void WriteUnlocked(Dictionary<string, FanUserMappingEntry> all)
    {
        // A bare file name has no directory to create, and the write is skipped silently.
        var directory = Path.GetDirectoryName(_path);
        if (string.IsNullOrWhiteSpace(directory))
        {
            return;
        }

        Directory.CreateDirectory(directory);

        var file = new FanUserMappingFile(SchemaVersion, all.Values.ToArray());
        var payload = JsonSerializer.Serialize(file, JsonOptions);
        // Writing to a unique temporary file then moving over the target means readers see either
        // the old or the new full file, never a partial one.
        var temporaryPath = _path + ".tmp." + Guid.NewGuid().ToString("N");
        File.WriteAllText(temporaryPath, payload);
        File.Move(temporaryPath, _path, overwrite: true);
    }

    private static JsonSerializerOptions CreateJsonOptions()
        => new()
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true,
            Converters = { new JsonStringEnumConverter() }
        };

    private sealed record FanUserMappingFile(int SchemaVersion, FanUserMappingEntry[] Entries);
}
