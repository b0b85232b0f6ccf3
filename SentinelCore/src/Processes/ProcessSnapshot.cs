namespace Sentinel.Core.Processes;

/// <summary>
/// Snapshot d'un processus Windows. Les métriques peuvent être indisponibles
/// selon les privilèges et la session : la valeur null signifie « non mesuré »,
/// jamais zéro artificiel.
/// </summary>
/// <param name="Timestamp">Horodatage UTC du snapshot.</param>
/// <param name="ProcessId">Identifiant système du processus.</param>
/// <param name="Name">Nom du processus sans lui imposer d'extension fixe.</param>
/// <param name="CpuPercent">Utilisation processeur en pourcentage.</param>
/// <param name="WorkingSetBytes">Mémoire résidente du processus.</param>
/// <param name="DiskReadBytesPerSecond">Vitesse instantanée de lecture disque.</param>
/// <param name="DiskWriteBytesPerSecond">Vitesse instantanée d'écriture disque.</param>
/// <param name="NetworkBytesPerSecond">Vitesse instantanée réseau, ou null si le moteur ne la mesure pas.</param>
/// <param name="UserName">Utilisateur propriétaire du processus.</param>
/// <param name="Publisher">Éditeur du fichier exécutable.</param>
/// <param name="ExecutablePath">Chemin du fichier exécutable.</param>
/// <param name="StartTime">Heure de démarrage si Windows l'expose.</param>
public sealed record ProcessSnapshot(
    DateTime Timestamp,
    int ProcessId,
    string Name,
    double? CpuPercent,
    long? WorkingSetBytes,
    double? DiskReadBytesPerSecond,
    double? DiskWriteBytesPerSecond,
    double? NetworkBytesPerSecond,
    string? UserName,
    string? Publisher,
    string? ExecutablePath,
    DateTime? StartTime)
{
    /// <summary>
    /// Mémoire privée exclusive au processus, ou null.
    /// Séparée du paramètre du primary constructor pour ne pas changer la
    /// déconstruction positionnelle existante.
    /// </summary>
    public long? PrivateMemoryBytes { get; init; }

    /// <summary>
    /// Version metadata read from the executable file; null when the file or its resources could
    /// not be read, like the other optional fields.
    /// </summary>
    public string? FileDescription { get; init; }
    public string? ProductName { get; init; }
    public string? FileVersion { get; init; }
    /// <summary>
    /// Parent id is informational only; Windows can reuse ids, so it may name a process that is not
    /// the actual parent any more.
    /// </summary>
    public int? ParentProcessId { get; init; }

    /// <summary>Classe de priorité Windows, ou null si non lisible.</summary>
    public string? Priority { get; init; }

    /// <summary>
    /// Null means the count was not read, not a process with zero threads.
    /// </summary>
    public int? ThreadCount { get; init; }

    /// <summary>
    /// Vitesse disque totale (lecture + écriture), ou null si les deux sont nuls.
    /// </summary>
    public double? DiskBytesPerSecond =>
        DiskReadBytesPerSecond is null && DiskWriteBytesPerSecond is null
            ? null
            : (DiskReadBytesPerSecond ?? 0) + (DiskWriteBytesPerSecond ?? 0);
}
