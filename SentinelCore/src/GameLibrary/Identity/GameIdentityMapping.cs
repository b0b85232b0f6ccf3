/*
 * Immutable records that tie an executable name and optional path to a game id. They also hold the
 * install directory seen at registration, an optional file fingerprint (length, UTC write time,
 * SHA-256) and the registration time.
 */
using System;

namespace Sentinel.Core.GameLibrary.Identity;

public sealed record GameIdentityFileFingerprint(long Length, DateTime LastWriteTimeUtc, string Sha256);

public sealed record GameIdentityMapping(
    string GameId,
    string ExecutableName,
    string? ExecutablePath,
    string? InstallDirectorySnapshot,
    GameIdentityFileFingerprint? FileFingerprint,
    DateTime RegisteredAtUtc);
