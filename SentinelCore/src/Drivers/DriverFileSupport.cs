namespace Sentinel.Core.Drivers;

/// <summary>
/// Outils de fichier partagés par les stocks de pilotes : écriture atomique et mise de côté
/// d'un fichier illisible.
/// </summary>
internal static class DriverFileSupport
{
    /// <summary>Écrit dans un fichier temporaire puis le met à la place du fichier visé.</summary>
    public static void WriteAtomically(string path, string content)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // The temporary file sits beside the target, so the final move stays on the same volume
        // and replaces the file in one step.
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, content);
        // A failure before this move leaves the previous file intact; only a stray .tmp can
        // remain.
        File.Move(temporary, path, overwrite: true);
    }

    /// <summary>Renomme un fichier illisible en <c>.bad</c>, sans échouer si c'est impossible.</summary>
    public static void KeepUnreadable(string path)
    {
        try
        {
            // A previous .bad file is overwritten, so only the latest unreadable copy is kept.
            File.Move(path, path + ".bad", overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
