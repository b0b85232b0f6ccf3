/*
 * Chooses a game-boost tuning provider from hardware factories, falling back to a provider that
 * does nothing. Each factory lists candidates. Incomplete candidates and factory exceptions become
 * error strings, and enumeration moves on. The remaining candidates are tried in a fixed order.
 * The first one that confirms its device identity and captures its current state is returned
 * together with that capture. Every rejected provider is disposed when it is disposable.
 */
using Sentinel.Core.Hardware.Profiles;

namespace Sentinel.Core.GameMode;

public sealed record GameBoostTuningCaptureResult(
    bool Success,
    GameBoostTuningSnapshot? Snapshot,
    string Reason,
    string? Error = null);

public sealed record GameBoostTuningApplyResult(
    GameBoostTuningApplyStatus Status,
    string Reason,
    string? Error = null);

public sealed record GameBoostTuningRestoreResult(
    bool Success,
    string Reason,
    string? Error = null);

/// <summary>
/// Null-object provider: every operation reports failure with a reason string and nothing else. The
/// private constructor leaves Instance as the only instance.
/// </summary>
public sealed class UnsupportedGameBoostTuningProvider : IGameBoostTuningProvider
{
    private UnsupportedGameBoostTuningProvider()
    {
    }

    public static UnsupportedGameBoostTuningProvider Instance { get; } = new UnsupportedGameBoostTuningProvider();

    public string Name => "Unsupported";

    public GameBoostTuningSupportResult CheckSupport(SentinelValidatedTuning tuning)
        => new(false, "Aucun provider matériel de tuning compatible n’est disponible.", null);

    public GameBoostTuningCaptureResult CaptureCurrentState()
        => new(false, null, "Capture indisponible sans provider matériel compatible.");

    public GameBoostTuningApplyResult Apply(SentinelValidatedTuning tuning)
        => new(GameBoostTuningApplyStatus.Failed, "Application indisponible sans provider matériel compatible.");

    public GameBoostTuningRestoreResult Restore(GameBoostTuningSnapshot snapshot)
        => new(false, "Restauration indisponible sans provider matériel compatible.");
}

/// <summary>Candidat matériel résolu avant initialisation.</summary>
public sealed record GameBoostTuningProviderCandidate(
    string StableDeviceId,
    int Priority,
    Func<IGameBoostTuningProvider> Initialize);

/// <summary>Résultat final de sélection, avec diagnostics de fallback sûr.</summary>
public sealed record GameBoostTuningProviderSelection(
    IGameBoostTuningProvider Provider,
    GameBoostTuningCaptureResult? InitialCapture,
    string Reason,
    IReadOnlyList<string> Errors)
{
    /// <summary>
    /// Decided by the provider's interface, not by its Name.
    /// </summary>
    public bool IsHardwareProvider => Provider is IGameBoostTuningDiscoveryProvider;
}

public static class GameBoostTuningProviderDiscovery
{
    public static GameBoostTuningProviderSelection Select(IEnumerable<IGameBoostTuningProviderFactory> factories)
    {
        ArgumentNullException.ThrowIfNull(factories);
        // Each candidate is kept with its factory name, which is used for tie-breaking and in
        // error messages.
        List<(string Factory, GameBoostTuningProviderCandidate Candidate)> candidates = [];
        List<string> errors = [];
        foreach (IGameBoostTuningProviderFactory factory in factories)
        {
            // Null factories are skipped without adding an error entry.
            if (factory is null) continue;
            try
            {
                // Candidates are added while the factory enumerates them, so candidates yielded
                // before the factory throws are still kept.
                foreach (GameBoostTuningProviderCandidate candidate in factory.DiscoverCandidates())
                {
                    if (string.IsNullOrWhiteSpace(candidate.StableDeviceId) || candidate.Initialize is null)
                    {
                        errors.Add($"{factory.Name}: candidat incomplet ignoré.");
                        continue;
                    }
                    candidates.Add((factory.Name, candidate));
                }
            }
            catch (Exception ex)
            {
                errors.Add($"{factory.Name}: {Describe(ex)}");
            }
        }

        // Higher Priority is tried first. Ties go to DeviceId compared case-insensitively, then
        // factory name compared ordinally. For example, two priority-5 candidates "gpu-b" and
        // "GPU-A" are tried as GPU-A, then gpu-b.
        foreach ((string factoryName, GameBoostTuningProviderCandidate candidate) in candidates.OrderByDescending(item => item.Candidate.Priority)
            .ThenBy(item => item.Candidate.StableDeviceId, StringComparer.OrdinalIgnoreCase)
            .ThenBy(item => item.Factory, StringComparer.Ordinal))
        {
            IGameBoostTuningProvider? provider = null;
            try
            {
                provider = candidate.Initialize();
                // A null result from Initialize also takes this branch, because null fails the
                // type pattern. Dispose accepts null.
                if (provider is not IGameBoostTuningDiscoveryProvider discovery
                    || !discovery.Descriptor.IsInitialized
                    || !string.Equals(discovery.Descriptor.DeviceId, candidate.StableDeviceId, StringComparison.OrdinalIgnoreCase))
                {
                    Dispose(provider);
                    errors.Add($"{factoryName}/{candidate.StableDeviceId}: initialisation ou identité du périphérique non confirmée.");
                    continue;
                }

                // Identity is confirmed before any state is read.
                GameBoostTuningCaptureResult capture = provider.CaptureCurrentState();
                // A reported success is rejected when it has no snapshot.
                if (!capture.Success || capture.Snapshot is null)
                {
                    Dispose(provider);
                    errors.Add($"{factoryName}/{candidate.StableDeviceId}: capture initiale non confirmée. {capture.Reason}");
                    continue;
                }

                // The first accepted candidate wins, and later candidates are never initialized.
                // The errors list still includes the failures of the candidates tried before it.
                return new GameBoostTuningProviderSelection(
                    provider,
                    capture,
                    "Provider lecture seule sélectionné pour " + discovery.Descriptor.DeviceId + ".",
                    errors);
            }
            catch (Exception ex)
            {
                // When Initialize itself throws, provider is still null here. When a later step
                // throws, the provider that was already created gets disposed.
                Dispose(provider);
                errors.Add($"{factoryName}/{candidate.StableDeviceId}: {Describe(ex)}");
            }
        }

        // Reached when there were no candidates or all of them failed. InitialCapture is null in
        // this case.
        return new GameBoostTuningProviderSelection(
            UnsupportedGameBoostTuningProvider.Instance,
            null,
            "Aucun provider matériel n’a pu être initialisé ; fallback sûr.",
            errors);
    }

    /// <summary>
    /// Providers that do not implement IDisposable are left as they are.
    /// </summary>
    private static void Dispose(IGameBoostTuningProvider? provider)
    {
        if (provider is IDisposable disposable)
            disposable.Dispose();
    }

    private static string Describe(Exception exception)
    {
        // GetBaseException unwraps to the innermost exception, giving messages such as
        // "IOException: text".
        Exception root = exception.GetBaseException();
        return $"{root.GetType().Name}: {root.Message}";
    }
}
