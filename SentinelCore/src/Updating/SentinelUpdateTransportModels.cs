namespace Sentinel.Core.Updating;

/// <summary>
/// Erreur de transport remontable à l'interface sans exposer le message brut d'une
/// exception HTTP ou d'un flux.
/// </summary>
public sealed class SentinelUpdateTransportException : Exception
{
    /// <summary>
    /// The message given here is what reaches the interface; the technical detail belongs in the
    /// inner exception.
    /// </summary>
    public SentinelUpdateTransportException(string message)
        : base(message)
    {
    }

    public SentinelUpdateTransportException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

/// <summary>
/// Paquet de mise à jour téléchargé et prêt à être installé.
/// </summary>
/// <param name="Version">Version du paquet.</param>
/// <param name="FilePath">Chemin du fichier téléchargé.</param>
/// <param name="SizeBytes">Taille du fichier.</param>
/// <param name="Sha256">Empreinte hexadécimale.</param>
/// <param name="ReusedExistingFile">true si un fichier déjà présent a été réutilisé
/// au lieu d'être téléchargé.</param>
public sealed record SentinelStagedUpdate(
    string Version,
    string FilePath,
    long SizeBytes,
    string Sha256,
    bool ReusedExistingFile);

/// <summary>Avancement d'un téléchargement.</summary>
/// <param name="TotalBytes">null quand le serveur ne déclare pas sa taille.</param>
public sealed record SentinelDownloadProgress(
    SentinelDownloadPhase Phase,
    long BytesReceived,
    long? TotalBytes);
