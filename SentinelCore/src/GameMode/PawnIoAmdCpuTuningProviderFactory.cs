/*
 * Offers a single provider candidate for the Matisse code name, and creates the provider only when
 * the candidate's callback opens the SMU accessor.
 */
namespace Sentinel.Core.GameMode;

public sealed class PawnIoAmdCpuTuningProviderFactory : IGameBoostTuningProviderFactory
{
    private const int MatisseCodeName = 3;

    public string Name => "AMD PawnIO/RyzenSMU";

    public IReadOnlyList<GameBoostTuningProviderCandidate> DiscoverCandidates()
    {
        return new[]
        {
            new GameBoostTuningProviderCandidate("AMD-SMU-" + AmdSmuCodeNames.ToText(MatisseCodeName), 100, CreateProvider)
        };
    }

    /// <summary>
    /// Throws InvalidOperationException when the accessor cannot be created; once created, it
    /// always yields a provider, even if the CPU then fails identification.
    /// </summary>
    private static IGameBoostTuningProvider CreateProvider()
    {
        if (!RyzenSmuAccessor.TryCreate(out var accessor, out var error) || accessor is null)
        {
            throw new InvalidOperationException("RyzenSMU/PawnIO indisponible : " + error);
        }

        return new PawnIoAmdCpuTuningProvider(accessor);
    }
}
