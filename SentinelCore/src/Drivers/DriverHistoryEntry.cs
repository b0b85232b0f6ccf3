namespace Sentinel.Core.Drivers;

/// <summary>
/// Une opération de pilote, gardée pour l'historique. Deux dates seulement : l'opération
/// s'est ouverte, puis a fini.
/// </summary>
/// <param name="Id">Identifiant unique de l'opération.</param>
/// <param name="StartedUtc">Heure d'ouverture de l'opération.</param>
/// <param name="EndedUtc">Heure de fin de l'opération, vide tant qu'elle n'est pas finie.</param>
/// <param name="Kind">Sens de l'opération.</param>
/// <param name="DeviceName">Nom du pilote, tel que Windows l'annonce.</param>
/// <param name="Vendor">Constructeur du pilote.</param>
/// <param name="FromVersion">Version présente avant l'opération.</param>
/// <param name="ToVersion">Version posée par l'opération.</param>
/// <param name="FromPublishedInf">Rattachement inf avant l'opération.</param>
/// <param name="ToPublishedInf">Rattachement inf posé par l'opération.</param>
/// <param name="Outcome">Issue de l'opération.</param>
/// <param name="Detail">Compte rendu en clair, vide tant que l'opération est en cours.</param>
/// <param name="RestorePoint">Sort du point de restauration.</param>
/// <param name="RestorePointName">Nom du point de restauration pris avant l'opération.</param>
/// <param name="RebootRequired">L'opération demande un redémarrage qui n'a pas encore été fait.</param>
/// <param name="RolledBackById">Identifiant de l'opération de restauration qui a défait celle-ci, vide sinon.</param>
/// <param name="JobId">Identifiant de la tâche liée à l'opération, vide sinon.</param>
public sealed record DriverHistoryEntry(
    string Id,
    DateTime StartedUtc,
    DateTime? EndedUtc,
    DriverOperationKind Kind,
    string DeviceName,
    string Vendor,
    string FromVersion,
    string ToVersion,
    string FromPublishedInf,
    string ToPublishedInf,
    DriverOperationOutcome Outcome,
    string Detail,
    RestorePointStatus RestorePoint,
    string RestorePointName,
    bool RebootRequired,
    string? RolledBackById = null,
    string? JobId = null);
