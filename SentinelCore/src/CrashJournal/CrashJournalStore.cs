using System.Text;
using System.Text.Json;

namespace Sentinel.Core.CrashJournal;

/// <summary>Durable <c>unexpected-shutdowns.json</c> with invalid-file preservation.</summary>
public sealed class CrashJournalStore
{
    /// <summary>Current document version.</summary>
    public const int CurrentVersion = 1;
    /// <summary>Maximum number of stored records.</summary>
    public const int MaximumRecords = 200;
    /// <summary>Maximum number of stored dismissed identifiers.</summary>
    public const int MaximumDismissed = 500;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    private readonly object _sync = new();

    public CrashJournalStore(string? path = null)
    {
        StorePath = path ?? GetDefaultPath();
    }

    /// <summary>Current journal file.</summary>
    public string StorePath { get; }

    /// <summary>
    /// Default path to the journal in the service-wide data folder; independent of who writes
    /// (service, helper) and who reads (UI).
    /// </summary>
    public static string GetDefaultPath()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "EldeVo", "Sentinel", "CrashJournal", "unexpected-shutdowns.json");
    }
    /// <summary>Empty document without error.</summary>
    public static CrashJournalFile Empty()
        => new(CurrentVersion, DateTime.MinValue, Array.Empty<UnexpectedShutdownRecord>(), null, null);

    /// <summary>
    /// Loads the document. If a file exists but it is invalid, it is preserved instead of being
    /// overwritten and an empty document is returned. A file that cannot be read now (held or being
    /// replaced by another process) is left in place and the I/O or access error reaches the caller.
    /// </summary>
    public CrashJournalFile Load()
    {
        // Load, Save and the set-aside share this lock, which serialises callers of this instance
        // only.
        lock (_sync)
        {
            if (!File.Exists(StorePath))
            {
                return Empty();
            }

            try
            {
                CrashJournalFile? document = JsonSerializer.Deserialize<CrashJournalFile>(
                    File.ReadAllText(StorePath, Encoding.UTF8), JsonOptions);
                // A wrong version or a missing record list is handled like a parse failure. The
                // file is moved aside, so the next Save cannot overwrite what was there.
                if (document is null || document.Version != CurrentVersion || document.Records is null)
                {
                    SetAsideCorruptFile();
                    return Empty();
                }

                // Records without an id or a signal list are dropped one by one instead of
                // rejecting the whole file.
                return document with
                {
                    Records = document.Records.Where(record =>
                            !string.IsNullOrWhiteSpace(record.Id) && record.Signals is not null)
                        .ToArray(),
                };
            }
            catch (Exception exception) when (exception is JsonException or NotSupportedException)
            {
                SetAsideCorruptFile();
                return Empty();
            }
        }
    }

    /// <summary>Atomically stores the document (temporary file plus replace), keeping at most the latest records.</summary>
    public bool Save(CrashJournalFile file, out string? error)
    {
        ArgumentNullException.ThrowIfNull(file);
        lock (_sync)
        {
            string? temporaryPath = null;
            try
            {
                string? directory = Path.GetDirectoryName(StorePath);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Records are kept newest first by RestartUtc and capped at 200. Distinct keeps
                // the first occurrence of each id, and TakeLast keeps the 500 most recently
                // appended; for example, 650 distinct ids keep the last 500.
                CrashJournalFile bounded = file with
                {
                    Version = CurrentVersion,
                    Records = file.Records.OrderByDescending(record => record.RestartUtc)
                        .Take(MaximumRecords)
                        .ToArray(),
                    DismissedIds = file.DismissedIds is null
                        ? null
                        : file.DismissedIds.Distinct(StringComparer.Ordinal).TakeLast(MaximumDismissed).ToArray(),
                };
                // A unique temporary name next to the journal lets concurrent writers avoid
                // colliding, and keeps the move within the same folder.
                temporaryPath = StorePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllText(temporaryPath, JsonSerializer.Serialize(bounded, JsonOptions), new UTF8Encoding(false));
                File.Move(temporaryPath, StorePath, overwrite: true);
                // Clearing the path marks success, so the finally block does not delete the file
                // that was just moved into place.
                temporaryPath = null;
                error = null;
                return true;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
            {
                // GetBaseException reports the innermost message.
                error = exception.GetBaseException().Message;
                return false;
            }
            finally
            {
                // A path here means the write or the move failed. The leftover temporary file is
                // removed on a best-effort basis.
                if (temporaryPath is not null)
                {
                    try
                    {
                        File.Delete(temporaryPath);
                    }
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                    {
                    }
                }
            }
        }
    }

    private void SetAsideCorruptFile()
    {
        try
        {
            // The name has one-second resolution, so two set-asides in the same UTC second share a
            // name and the later replaces the earlier. Failures are ignored so Load still returns
            // an empty document.
            File.Move(
                StorePath,
                StorePath + ".corrupt-" + DateTime.UtcNow.ToString(
                    "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture),
                overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
