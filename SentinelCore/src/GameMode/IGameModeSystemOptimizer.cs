/*
 * Defines the contract for switching system-level game mode optimizations on and off, the record
 * that reports the resulting state, and a do-nothing implementation whose results are all built
 * from the shared Normal state.
 */
namespace Sentinel.Core.GameMode;

public interface IGameModeSystemOptimizer
{
    GameModeSystemOptimizationState Enable();

    GameModeSystemOptimizationState Disable();

    // Etat systeme reel actuel ; par defaut, l'etat normal.
    GameModeSystemOptimizationState ReadState()
    {
        return GameModeSystemOptimizationState.Normal;
    }
}

public sealed record GameModeSystemOptimizationState(
    bool IsApplied,
    bool PowerPlanOptimized,
    bool ServicePriorityOptimized,
    string? PreviousPowerPlan,
    string? ActivePowerPlan,
    string Message)
{
    /// <summary>
    /// Shared baseline with nothing applied and no power plan recorded; the default ReadState and
    /// both NoOp methods return it or a copy of it.
    /// </summary>
    public static GameModeSystemOptimizationState Normal { get; } = new(
        IsApplied: false,
        PowerPlanOptimized: false,
        ServicePriorityOptimized: false,
        PreviousPowerPlan: null,
        ActivePowerPlan: null,
        Message: "Optimisation système inactive.");
}

internal sealed class NoOpGameModeSystemOptimizer : IGameModeSystemOptimizer
{
    public static NoOpGameModeSystemOptimizer Instance { get; } = new();

    public GameModeSystemOptimizationState Enable()
    {
        // Copies Normal and changes only the message, so the flags match the disabled state.
        return GameModeSystemOptimizationState.Normal with
        {
            Message = "Aucune optimisation système n’est attachée à ce moteur."
        };
    }

    public GameModeSystemOptimizationState Disable()
    {
        return GameModeSystemOptimizationState.Normal;
    }
}
