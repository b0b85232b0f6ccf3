using System.Text;
using System.Text.Json;
using Sentinel.Core.Drivers;

namespace Sentinel.Core.PerformanceLab;

/// <summary>
/// Durable store of the Performance Lab validation sessions: one JSON document in ProgramData, replaced
/// atomically. The crash journal reads the same file to date the lab's hardware writes.
/// </summary>
public sealed class PerformanceLabStore
{
    public const int CurrentSchemaVersion = 1;

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };

    private readonly object _sync = new();

    public PerformanceLabStore(string? path = null)
    {
        StorePath = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "EldeVo",
            "Sentinel",
            "PerformanceLab",
            "validation-sessions.json");
    }

    public string StorePath { get; }

    /// <summary>Never throws: an absent file is Missing, anything unreadable is Invalid with no session.</summary>
    public PerformanceLabLoadResult Load()
    {
        lock (_sync)
        {
            if (!File.Exists(StorePath))
                return new(PerformanceLabStoreStatus.Missing, Array.Empty<PerformanceLabValidationSession>(), null);
            try
            {
                var document = JsonSerializer.Deserialize<PerformanceLabDocument>(File.ReadAllText(StorePath, Encoding.UTF8), JsonOptions);
                if (document is null) return Invalid("Le fichier Performance Lab est vide.");
                if (document.SchemaVersion != CurrentSchemaVersion)
                    return Invalid($"Schema Performance Lab non supporte : {document.SchemaVersion}.");
                var sessions = document.Sessions ?? Array.Empty<PerformanceLabValidationSession>();
                var error = Validate(sessions);
                return error is null ? new(PerformanceLabStoreStatus.Valid, sessions, null) : Invalid(error);
            }
            catch (Exception ex)
            {
                return Invalid("Sessions Performance Lab illisibles : " + ex.GetBaseException().Message);
            }
        }
    }

    /// <summary>Replaces the whole list through a temporary file in the same folder.</summary>
    public PerformanceLabSaveResult Save(IReadOnlyCollection<PerformanceLabValidationSession> sessions)
    {
        ArgumentNullException.ThrowIfNull(sessions);
        lock (_sync)
        {
            var error = Validate(sessions);
            if (error is not null) return new(false, error);
            try
            {
                var document = new PerformanceLabDocument(CurrentSchemaVersion, DateTime.UtcNow, sessions.ToArray());
                DriverFileSupport.WriteAtomically(StorePath, JsonSerializer.Serialize(document, JsonOptions));
                return new(true, null);
            }
            catch (Exception ex)
            {
                return new(false, ex.GetBaseException().Message);
            }
        }
    }

    private static string? Validate(IReadOnlyCollection<PerformanceLabValidationSession> sessions)
    {
        if (sessions.Any(session => session is null)) return "Une session Performance Lab nulle est interdite.";
        return sessions.GroupBy(session => session.Id, StringComparer.OrdinalIgnoreCase)
            .Any(group => string.IsNullOrWhiteSpace(group.Key) || group.Count() > 1)
            ? "Les identifiants de session Performance Lab doivent etre uniques."
            : null;
    }

    private static PerformanceLabLoadResult Invalid(string warning)
        => new(PerformanceLabStoreStatus.Invalid, Array.Empty<PerformanceLabValidationSession>(), warning);

    private sealed record PerformanceLabDocument(int SchemaVersion, DateTime UpdatedAtUtc, PerformanceLabValidationSession[]? Sessions);
}
