using System.Collections.Generic;
using Sentinel.Core.GameLibrary;
using Sentinel.Core.GameLibrary.Identity;

namespace Sentinel.Core.Ipc;

/// <summary>
/// Résultat de résolution d'un process vers un jeu connu et bien classifié.
/// </summary>
public sealed record GameLibraryProcessResolution(
    InstalledGame MatchedGame,
    GameIdentityConfidence Confidence,
    IReadOnlyList<string> MatchReasons,
    // Provider ayant produit le match.
    string? Provider = null,
    // Nom de l'exécutable effectivement reconnu.
    string? RecognizedExecutable = null,
    // Indique si plusieurs candidats étaient à priorité équivalente.
    bool Ambiguous = false,
    IReadOnlyList<GameIdentityCandidate>? Candidates = null,
    IReadOnlyList<string>? InvalidMappings = null);
