/*
 * Resolves a running process, or a described executable, to at most one installed game.
 * ResolveProcess reads the process name, main module path and version metadata, then passes a
 * GameProcessIdentity to Resolve. Resolve first looks for persisted confirmed mappings, and each
 * one must still pass ValidateMapping against the current library and file fingerprint. If any
 * valid mapping exists, heuristic scoring never runs. Otherwise every installed game is scored,
 * and the top score wins only if it is unique; a tie gives an ambiguous result with no game.
 * Rejected mappings are reported in the result as reason strings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Sentinel.Core.GameLibrary.Identity;

public sealed class GameIdentityResolver
{
    private readonly GameIdentityMappingStore _mappingStore;

    public GameIdentityResolver(GameIdentityMappingStore? mappingStore = null)
    {
        _mappingStore = mappingStore ?? new GameIdentityMappingStore(null);
    }

    /// <summary>
    /// Non-positive ids throw. A process that is gone or cannot be opened returns an Unmatched
    /// result instead of an exception, through the ArgumentException/InvalidOperationException
    /// filter below.
    /// </summary>
    public GameIdentityMatch ResolveProcess(
        int processId,
        IReadOnlyCollection<InstalledGame> installedGames)
    {
        if (processId <= 0)
            throw new ArgumentOutOfRangeException(nameof(processId));

        try
        {
            using var process = Process.GetProcessById(processId);
            if (process.HasExited)
                return Unmatched(null, "Le processus est déjà terminé.");

            // ProcessName has no extension, so ".exe" is appended to compare with stored
            // executable names; a process named game becomes game.exe.
            var processName = process.ProcessName + ".exe";
            string? executablePath = null;
            try
            {
                // If this stays null, Resolve only considers path-less confirmed mappings and
                // skips install-directory scoring.
                executablePath = process.MainModule?.FileName;
            }
            catch
            {
                // Process metadata may be protected/elevated. The native executable name remains usable.
            }

            // Version metadata only feeds the ProductName, FileDescription and publisher text
            // checks; when it is missing, those bonuses are simply not earned.
            FileVersionInfo? versionInfo = null;
            if (!string.IsNullOrWhiteSpace(executablePath))
            {
                try { versionInfo = FileVersionInfo.GetVersionInfo(executablePath); }
                catch { /* Metadata is optional. */ }
            }

            var identity = new GameProcessIdentity(
                processId,
                processName,
                executablePath,
                versionInfo?.ProductName,
                versionInfo?.FileDescription,
                versionInfo?.CompanyName);

            return Resolve(identity, installedGames);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            // GetProcessById throws ArgumentException when no process has that id; the name is
            // null here because none was read.
            return Unmatched(null, $"Processus indisponible : {ex.GetBaseException().Message}");
        }
    }

    public GameIdentityMatch Resolve(
        GameProcessIdentity identity,
        IReadOnlyCollection<InstalledGame> installedGames)
    {
        ArgumentNullException.ThrowIfNull(identity);
        ArgumentNullException.ThrowIfNull(installedGames);

        var normalizedPath = GameLibraryPath.Normalize(identity.ExecutablePath);
        // Uses ExecutableName, or the path when the name is blank; a value the normalizer rejects
        // becomes null, which turns off every name-based check.
        var normalizedName = TryNormalizeExecutableName(identity.ExecutableName, normalizedPath);
        // Collects a reason for each stored mapping rejected below; it is carried into every
        // result this method returns.
        var invalidMappings = new List<string>();

        var confirmed = ResolveConfirmedMappings(normalizedPath, normalizedName, installedGames, invalidMappings);
        // One valid confirmed mapping is a match; several are reported as ambiguous rather than
        // picking one.
        if (confirmed.Count > 0)
        {
            return confirmed.Count == 1
                ? BuildMatch(confirmed[0], confirmed, invalidMappings)
                : BuildAmbiguous(confirmed, invalidMappings);
        }

        var candidates = new List<GameIdentityCandidate>();
        foreach (var game in installedGames)
        {
            var candidate = EvaluateCandidate(identity, normalizedPath, normalizedName, game);
            if (candidate is not null)
                candidates.Add(candidate);
        }

        // Ties are ordered by game name (current culture, case-insensitive) only to give a stable
        // list; a tie on the top score is still treated as ambiguous below.
        var ordered = candidates
            .OrderByDescending(candidate => candidate.Score)
            .ThenBy(candidate => candidate.Game.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        if (ordered.Count == 0)
            return new GameIdentityMatch(
                null, GameIdentityConfidence.None, Array.Empty<string>(), null, normalizedName,
                false, Array.Empty<GameIdentityCandidate>(), invalidMappings);

        // Example: scores 120, 120, 60 give two best candidates and an ambiguous result; scores
        // 120, 90 match the first game and list both as candidates.
        var bestScore = ordered[0].Score;
        var best = ordered.Where(candidate => candidate.Score == bestScore).ToList();
        return best.Count == 1
            ? BuildMatch(best[0], ordered, invalidMappings)
            : BuildAmbiguous(best, invalidMappings);
    }

    /// <summary>
    /// Game ids match case-insensitively; an unknown id throws KeyNotFoundException before the
    /// store is called, and the store receives the whole InstalledGame.
    /// </summary>
    public GameIdentityMapping RegisterConfirmedMapping(
        string? executablePath,
        string executableName,
        string gameId,
        IReadOnlyCollection<InstalledGame> installedGames)
    {
        ArgumentNullException.ThrowIfNull(installedGames);
        var game = installedGames.FirstOrDefault(candidate =>
                       string.Equals(candidate.Id, gameId, StringComparison.OrdinalIgnoreCase))
                   ?? throw new KeyNotFoundException($"Jeu introuvable : '{gameId}'.");

        return _mappingStore.RegisterConfirmedMapping(executablePath, executableName, game);
    }

    private List<GameIdentityCandidate> ResolveConfirmedMappings(
        string? executablePath,
        string? executableName,
        IReadOnlyCollection<InstalledGame> installedGames,
        ICollection<string> invalidMappings)
    {
        // With a known path, only mappings stored with that same path qualify; without one, only
        // path-less mappings with the same name qualify. So a path-based mapping is never used for
        // a process whose path could not be read.
        var mappings = _mappingStore.Load().Where(mapping =>
            executablePath is not null
                ? mapping.ExecutablePath is not null &&
                  string.Equals(mapping.ExecutablePath, executablePath, StringComparison.OrdinalIgnoreCase)
                : mapping.ExecutablePath is null &&
                  executableName is not null &&
                  string.Equals(mapping.ExecutableName, executableName, StringComparison.OrdinalIgnoreCase));

        var candidates = new List<GameIdentityCandidate>();
        foreach (var mapping in mappings)
        {
            // May be null; ValidateMapping rejects a null game, so the game! below is reached only
            // with a found game.
            var game = installedGames.FirstOrDefault(candidate =>
                string.Equals(candidate.Id, mapping.GameId, StringComparison.OrdinalIgnoreCase));
            var invalidReason = ValidateMapping(mapping, game);
            if (invalidReason is not null)
            {
                invalidMappings.Add($"{mapping.ExecutableName} -> {mapping.GameId}: {invalidReason}");
                continue;
            }

            // A path match whose stored name differs is rejected as inconsistent; with a null name
            // this check is skipped.
            if (executableName is not null &&
                !string.Equals(executableName, mapping.ExecutableName, StringComparison.OrdinalIgnoreCase))
            {
                invalidMappings.Add($"{mapping.ExecutableName} -> {mapping.GameId}: nom d'exécutable incohérent.");
                continue;
            }

            // The fixed score of 1000 is far above the highest heuristic score of 125 (100 + 20 +
            // 5).
            candidates.Add(new GameIdentityCandidate(
                game!,
                GameIdentityConfidence.Confirmed,
                1000,
                ["Mapping confirmé persistant et identité fichier valide."],
                executableName ?? mapping.ExecutableName));
        }

        return candidates;
    }

    /// <summary>
    /// Runs its checks in order and returns the first failure reason, or null when the mapping is
    /// still valid. A path-less mapping is valid once the game is installed and its install
    /// directory is unchanged.
    /// </summary>
    private static string? ValidateMapping(GameIdentityMapping mapping, InstalledGame? game)
    {
        if (game?.IsInstalled != true)
            return "jeu absent de la bibliothèque installée";

        var currentDirectory = GameLibraryPath.Normalize(game.InstallDirectory);
        // Compares against the normalized current directory; a null snapshot and a null current
        // directory count as equal.
        if (!string.Equals(currentDirectory, mapping.InstallDirectorySnapshot, StringComparison.OrdinalIgnoreCase))
            return "dossier d'installation du jeu modifié";

        if (mapping.ExecutablePath is null)
            return null;

        if (!File.Exists(mapping.ExecutablePath))
            return "exécutable disparu";

        // When the current directory is null, the containment check is skipped.
        if (currentDirectory is not null && !IsPathInsideDirectory(mapping.ExecutablePath, currentDirectory))
            return "exécutable hors du dossier d'installation actuel";

        if (mapping.FileFingerprint is null)
            return "empreinte fichier absente";

        try
        {
            // Recomputes the fingerprint. Length and the exact UTC write time must match, and the
            // hash must match ignoring case. Any read failure becomes a reason instead of
            // propagating.
            var current = GameIdentityMappingStore.CreateFingerprint(mapping.ExecutablePath);
            return current.Length == mapping.FileFingerprint.Length &&
                   current.LastWriteTimeUtc == mapping.FileFingerprint.LastWriteTimeUtc &&
                   string.Equals(current.Sha256, mapping.FileFingerprint.Sha256, StringComparison.OrdinalIgnoreCase)
                ? null
                : "identité fichier modifiée";
        }
        catch (Exception ex)
        {
            return $"empreinte illisible : {ex.GetBaseException().Message}";
        }
    }

    /// <summary>
    /// Returns null when the score stays 0, so games with no evidence are left out of the candidate
    /// list.
    /// </summary>
    private static GameIdentityCandidate? EvaluateCandidate(
        GameProcessIdentity identity,
        string? executablePath,
        string? executableName,
        InstalledGame game)
    {
        var reasons = new List<string>();
        var score = 0;
        var confidence = GameIdentityConfidence.None;

        var exactExecutable = executableName is not null &&
            game.ExecutableNames.Any(candidate =>
                string.Equals(candidate, executableName, StringComparison.OrdinalIgnoreCase));

        if (exactExecutable)
        {
            // An exact registered name scores 100 with High confidence.
            score = 100;
            confidence = GameIdentityConfidence.High;
            reasons.Add("Nom d'exécutable enregistré exactement dans InstalledGame.");
        }

        var installDirectory = GameLibraryPath.Normalize(game.InstallDirectory);
        if (executablePath is not null && installDirectory is not null &&
            IsPathInsideDirectory(executablePath, installDirectory))
        {
            // A path alone scores 90; a path plus an exact name scores max(100, 90) + 20 = 120.
            score = Math.Max(score, 90);
            confidence = GameIdentityConfidence.High;
            reasons.Add("Chemin d'exécutable situé dans le dossier d'installation exact.");
            if (exactExecutable)
                score += 20;
        }

        // A product or description text match raises the score to at least 60, and to Medium
        // confidence unless it is already High.
        var productMatch = ExactIdentityText(identity.ProductName, game.Name);
        var descriptionMatch = ExactIdentityText(identity.FileDescription, game.Name);
        if (productMatch || descriptionMatch)
        {
            score = Math.Max(score, 60);
            if (confidence < GameIdentityConfidence.High)
                confidence = GameIdentityConfidence.Medium;

            if (productMatch)
                reasons.Add("ProductName correspond exactement au nom du jeu.");
            if (descriptionMatch)
                reasons.Add("FileDescription correspond exactement au nom du jeu.");
        }

        // The score > 0 guard stops a publisher match from creating a candidate on its own; when
        // it applies, it adds 5 on top.
        if (score > 0 && PublisherMatchesProvider(identity.Publisher, game.Provider))
        {
            score += 5;
            reasons.Add("Publisher cohérent avec le provider de la bibliothèque.");
        }

        // This is a last resort, used only when nothing else scored. Example: My-Game.exe and the
        // game "My Game" both normalize to MYGAME, which scores 25 with Low confidence.
        if (score == 0 && executableName is not null &&
            ExactIdentityText(Path.GetFileNameWithoutExtension(executableName), game.Name))
        {
            score = 25;
            confidence = GameIdentityConfidence.Low;
            reasons.Add("Nom d'exécutable identique au nom normalisé du jeu.");
        }

        return score == 0
            ? null
            : new GameIdentityCandidate(game, confidence, score, reasons, executableName);
    }

    /// <summary>
    /// Builds a relative path from the directory. A rooted result (another drive) or one that
    /// starts with ".." means the path is outside. A path equal to the directory gives "." and
    /// counts as inside.
    /// </summary>
    private static bool IsPathInsideDirectory(string path, string directory)
    {
        var normalizedPath = GameLibraryPath.Normalize(path);
        var normalizedDirectory = GameLibraryPath.Normalize(directory);
        if (normalizedPath is null || normalizedDirectory is null)
            return false;

        var relative = Path.GetRelativePath(normalizedDirectory, normalizedPath);
        return !Path.IsPathRooted(relative) &&
               !string.Equals(relative, "..", StringComparison.Ordinal) &&
               !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) &&
               !relative.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal);
    }

    /// <summary>
    /// An empty normalized value never matches, so missing metadata cannot equal a game name that
    /// also normalizes to empty.
    /// </summary>
    private static bool ExactIdentityText(string? first, string second)
    {
        var a = NormalizeIdentityText(first);
        var b = NormalizeIdentityText(second);
        return a.Length > 0 && string.Equals(a, b, StringComparison.Ordinal);
    }

    /// <summary>
    /// Matches on a substring in either direction after normalization; for example, "Foo Games
    /// Inc." (FOOGAMESINC) contains the provider "Foo" (FOO).
    /// </summary>
    private static bool PublisherMatchesProvider(string? publisher, string provider)
    {
        var normalizedPublisher = NormalizeIdentityText(publisher);
        var normalizedProvider = NormalizeIdentityText(provider);
        return normalizedPublisher.Length > 0 &&
               normalizedProvider.Length > 0 &&
               (normalizedPublisher.Contains(normalizedProvider, StringComparison.Ordinal) ||
                normalizedProvider.Contains(normalizedPublisher, StringComparison.Ordinal));
    }

    /// <summary>
    /// Keeps only letters and digits, uppercased with the invariant culture: "Foo: Bar 2" becomes
    /// FOOBAR2, and null becomes empty.
    /// </summary>
    private static string NormalizeIdentityText(string? value)
    {
        return new string((value ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
    }

    /// <summary>
    /// Only ArgumentException from the normalizer is turned into null; other exceptions propagate.
    /// </summary>
    private static string? TryNormalizeExecutableName(string? executableName, string? executablePath)
    {
        var source = !string.IsNullOrWhiteSpace(executableName) ? executableName : executablePath;
        if (string.IsNullOrWhiteSpace(source))
            return null;

        try { return GameLibraryPath.NormalizeExecutableName(source); }
        catch (ArgumentException) { return null; }
    }

    /// <summary>
    /// The provider comes from the matched game; candidates holds the full ordered heuristic list
    /// or the confirmed list.
    /// </summary>
    private static GameIdentityMatch BuildMatch(
        GameIdentityCandidate candidate,
        IReadOnlyList<GameIdentityCandidate> candidates,
        IReadOnlyList<string> invalidMappings)
    {
        return new GameIdentityMatch(
            candidate.Game,
            candidate.Confidence,
            candidate.Reasons,
            candidate.Game.Provider,
            candidate.RecognizedExecutable,
            false,
            candidates,
            invalidMappings);
    }

    /// <summary>
    /// Returns no game; the confidence and recognized executable come from the first tied
    /// candidate, and only the tied candidates are listed.
    /// </summary>
    private static GameIdentityMatch BuildAmbiguous(
        IReadOnlyList<GameIdentityCandidate> candidates,
        IReadOnlyList<string> invalidMappings)
    {
        return new GameIdentityMatch(
            null,
            candidates[0].Confidence,
            ["Plusieurs jeux ont le même niveau de preuve ; aucune identité choisie."],
            null,
            candidates[0].RecognizedExecutable,
            true,
            candidates,
            invalidMappings);
    }

    /// <summary>
    /// Reports no candidates and an empty invalid-mapping list, because the mapping store is never
    /// read on this path.
    /// </summary>
    private static GameIdentityMatch Unmatched(string? executableName, string reason)
    {
        return new GameIdentityMatch(
            null, GameIdentityConfidence.None, [reason], null, executableName,
            false, Array.Empty<GameIdentityCandidate>(), Array.Empty<string>());
    }
}
