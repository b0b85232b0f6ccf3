namespace Sentinel.Core.Processes;

/// <summary>
/// Résultat d'évaluation d'une demande de terminaison d'un processus de
/// l'utilisateur. Il ne termine jamais un processus : il dit seulement si la
/// confirmation humaine suffit ou si l'opération doit être bloquée.
/// </summary>
/// <param name="Decision">Décision de sécurité du moteur Core.</param>
/// <param name="Reason">Motif explicable directement présentable à l'utilisateur.</param>
public sealed record ProcessTerminationAssessment(
    ProcessTerminationDecision Decision,
    string Reason);
