using System.IO;

namespace Sentinel.Core.PerformanceTest;

/// <summary>
/// Cache de la vérification de confiance de la capture.
///
/// Pourquoi : <see cref="PresentMonTrust.IsTrusted"/> est coûteuse, et
/// plusieurs points de passage la rejouaient à chaque appel.
///
/// La question posée est toujours la même — le fichier couvert est-il le
/// fichier bundlé d'origine signé ? Ce cache ne renvoie vrai que si la
/// longueur et la date de dernière écriture sont celles du fichier validé ;
/// tout écart rejoue la vérification complète.
/// Thread-safe : plusieurs sessions de capture peuvent s'initialiser en même
/// temps, et une course ne peut jamais faire passer un binaire non vérifié.
/// </summary>
public sealed class CaptureTrustCache
{
    private readonly string _path;
    private readonly Func<string, bool> _verify;
    /// <summary>
    /// Volatile so a fingerprint written by one thread is seen by the others; null means no current
    /// positive verdict.
    /// </summary>
    private volatile Fingerprint? _trusted;

    /// <param name="path">Binaire de capture à couvrir.</param>
    /// <param name="verify">
    /// Vérification de confiance, <see cref="PresentMonTrust.IsTrusted"/> par
    /// défaut. Injectable pour les tests. Un verdict négatif n'est jamais mis en
    /// cache : il peut être transitoire (capture en cours d'écriture), et mis en
    /// cache il figerait Sentinel sur un outil marqué indisponible sans issue.
    /// </param>
    public CaptureTrustCache(string path, Func<string, bool>? verify = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _path = path;
        _verify = verify ?? PresentMonTrust.IsTrusted;
    }

    /// <summary>
    /// Vrai si le binaire actuel est le binaire vérifié. Le stat du fichier reste
    /// fait à chaque appel, volontairement : c'est ce stat qui détecte une
    /// substitution après coup.
    /// </summary>
    public bool IsTrusted()
    {
        Fingerprint fingerprint;
        try
        {
            // The stat runs on every call, before the cached verdict is consulted, so a replaced
            // file is never served from cache.
            var info = new FileInfo(_path);
            if (!info.Exists)
            {
                // Disparition du fichier : l'ancien verdict est caduc, il
                // ne doit pas ressusciter si le même fichier revient à l'identique.
                _trusted = null;
                return false;
            }
            fingerprint = new Fingerprint(info.Length, info.LastWriteTimeUtc);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Fichier verrouillé un instant (capture qui démarre) : ne pas valider,
            // et ne rien oublier — le verdict précédent reste valable.
            return false;
        }

        // Records compare by value, so equal length and write time count as the same file as the
        // one verified.
        if (_trusted == fingerprint)
        {
            return true;
        }

        // Two threads that both miss may verify at the same time; the later write wins, and each
        // stores only the fingerprint it read before verifying.
        var verified = _verify(_path);
        // A failed check clears the cache, so a previously trusted file that no longer verifies is
        // not trusted on the next call either.
        _trusted = verified ? fingerprint : null;
        return verified;
    }

    private sealed record Fingerprint(long Length, DateTime LastWriteUtc);
}
