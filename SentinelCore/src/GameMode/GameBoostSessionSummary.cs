namespace Sentinel.Core.GameMode;

/// <summary>
/// Résumé statistique d'une session de boost de jeu : min, max et moyenne des principaux
/// capteurs calculés à partir des échantillons enregistrés pendant la session, plus les
/// chemins des fichiers CSV et JSON produits.
/// </summary>
public sealed record GameBoostSessionSummary(
    /// <summary>Exécutable du jeu suivi (par exemple <c>game.exe</c>).</summary>
    string GameExecutable,
    /// <summary>Instant UTC du début de l'enregistrement.</summary>
    DateTime StartedAtUtc,
    /// <summary>Instant UTC de l'arrêt de l'enregistrement.</summary>
    DateTime EndedAtUtc,
    /// <summary>Durée entre le début et l'arrêt de l'enregistrement, en secondes.</summary>
    double DurationSeconds,
    /// <summary>Nombre d'échantillons enregistrés pendant la session.</summary>
    int SampleCount,
    /// <summary>Statistiques de température CPU (°C), ou <see langword="null"/> si aucune valeur disponible.</summary>
    GameBoostSessionMinMaxAvg? CpuTemperatureC,
    /// <summary>Statistiques de température GPU (°C), ou <see langword="null"/> si aucune valeur disponible.</summary>
    GameBoostSessionMinMaxAvg? GpuTemperatureC,
    /// <summary>Statistiques de charge CPU (%), ou <see langword="null"/> si aucune valeur disponible.</summary>
    GameBoostSessionMinMaxAvg? CpuLoadPercent,
    /// <summary>Statistiques de charge GPU (%), ou <see langword="null"/> si aucune valeur disponible.</summary>
    GameBoostSessionMinMaxAvg? GpuLoadPercent,
    /// <summary>Statistiques de fréquence CPU (MHz), ou <see langword="null"/> si aucune valeur disponible.</summary>
    GameBoostSessionMinMaxAvg? CpuFrequencyMhz,
    /// <summary>Statistiques de fréquence GPU (MHz), ou <see langword="null"/> si aucune valeur disponible.</summary>
    GameBoostSessionMinMaxAvg? GpuFrequencyMhz,
    /// <summary>Actions de réglage appliquées pendant la session, dédupliquées dans l'ordre de première apparition.</summary>
    IReadOnlyList<string> TuningAppliedDistinct,
    /// <summary>Étapes de restauration des ventilateurs, avec mesures de retour à la normale si elles existent.</summary>
    IReadOnlyList<GameBoostSessionFanSample> RestoredFans,
    /// <summary>États d'éligibilité des canaux détectés au démarrage de la session (<c>Supported</c>, <c>Reference-Only</c>, …).</summary>
    IReadOnlyList<string> DetectedChannelsEligibility,
    /// <summary>Erreurs horodatées survenues pendant la session (échantillonnage, CSV, JSON, …).</summary>
    IReadOnlyList<string> Errors,
    /// <summary>Chemin du fichier CSV d'échantillons de la session.</summary>
    string CsvPath,
    /// <summary>Chemin du fichier JSON du résumé de la session.</summary>
    string JsonPath);
