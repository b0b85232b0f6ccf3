/*
 * Turns a GPU or CPU tuning snapshot into a JSON payload tagged with a codec id, and later
 * rebuilds the snapshot from that pair for the current provider. The registry picks a codec for
 * encoding by asking each one in turn whether it accepts the provider and snapshot, and picks one
 * for decoding by its stored codec id. Each codec checks that the snapshot's device id matches the
 * provider's descriptor before it serializes, and again after it deserializes. Failures come back
 * as results with Success false and a reason, not as exceptions, except for null arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Sentinel.Core.GameMode;

/// <summary>
/// On success CodecId and SnapshotJson are both set and must be stored together, since Decode finds
/// the codec by that id; on failure both are null and Error may hold the root exception text.
/// </summary>
public sealed record GameBoostRecoverySnapshotEncodeResult(
    bool Success,
    string? CodecId,
    string? SnapshotJson,
    string Reason,
    string? Error = null);

/// <summary>
/// Snapshot is non-null only when Success is true.
/// </summary>
public sealed record GameBoostRecoverySnapshotDecodeResult(
    bool Success,
    GameBoostTuningSnapshot? Snapshot,
    string Reason,
    string? Error = null);

/// <summary>
/// Keeps no state beyond the codec list fixed at construction, so one instance can serve both the
/// encode and the later decode.
/// </summary>
public sealed class GameBoostTuningRecoveryCodecRegistry
{
    /// <summary>
    /// The order matters: Encode takes the first codec that accepts the input.
    /// </summary>
    private readonly IReadOnlyList<IGameBoostTuningRecoveryCodec> _codecs;

    /// <summary>
    /// The default order puts the single-device codecs ahead of the combined one, so a NVIDIA or
    /// AMD CPU snapshot goes to its own codec first.
    /// </summary>
    public GameBoostTuningRecoveryCodecRegistry()
        : this([
            new NvidiaNvmlCombinedTuningRecoveryCodec(),
            new PawnIoAmdCpuTuningRecoveryCodec(),
            new CombinedGpuCpuTuningRecoveryCodec()
        ])
    {
    }

    public GameBoostTuningRecoveryCodecRegistry(IEnumerable<IGameBoostTuningRecoveryCodec> codecs)
    {
        ArgumentNullException.ThrowIfNull(codecs);
        // Null entries are dropped and the list is copied to an array, so later changes to the
        // caller's sequence have no effect.
        _codecs = codecs.Where(codec => codec is not null).ToArray();
    }

    public GameBoostRecoverySnapshotEncodeResult Encode(
        IGameBoostTuningProvider provider,
        GameBoostTuningSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(provider);
        ArgumentNullException.ThrowIfNull(snapshot);

        // The first match wins: if two codecs accept the same provider and snapshot, the one
        // earlier in the list decides the format.
        var codec = _codecs.FirstOrDefault(candidate => candidate.CanEncode(provider, snapshot));
        if (codec is not null)
            return codec.Encode(provider, snapshot);

        // No codec accepted the pair, so there is no payload to store and nothing to recover
        // later.
        return new GameBoostRecoverySnapshotEncodeResult(
            Success: false,
            CodecId: null,
            SnapshotJson: null,
            Reason: "Aucun codec de recovery n'est disponible pour ce provider/snapshot.");
    }

    /// <summary>
    /// Expects the codecId and snapshotJson that an earlier Encode returned.
    /// </summary>
    public GameBoostRecoverySnapshotDecodeResult Decode(
        string? codecId,
        IGameBoostTuningProvider provider,
        string? snapshotJson)
    {
        // A missing id is checked before the provider null check, so a blank id returns a failure
        // even when provider is null.
        if (string.IsNullOrWhiteSpace(codecId))
        {
            return new GameBoostRecoverySnapshotDecodeResult(
                Success: false,
                Snapshot: null,
                Reason: "Codec de recovery absent.");
        }

        ArgumentNullException.ThrowIfNull(provider);

        // The match is exact and case-sensitive, so "NVIDIA-NVML-COMBINED-V1" would not find the
        // NVIDIA codec.
        var codec = _codecs.FirstOrDefault(candidate =>
            string.Equals(candidate.CodecId, codecId, StringComparison.Ordinal));
        if (codec is not null)
            return codec.Decode(provider, snapshotJson);

        return new GameBoostRecoverySnapshotDecodeResult(
            Success: false,
            Snapshot: null,
            Reason: $"Codec de recovery inconnu : '{codecId}'.");
    }
}

/// <summary>
/// Accepts only the NVIDIA NVML combined provider with its own snapshot type, and binds the payload
/// to one GPU by UUID.
/// </summary>
public sealed class NvidiaNvmlCombinedTuningRecoveryCodec : IGameBoostTuningRecoveryCodec
{
    /// <summary>
    /// Stored with each payload and used for lookup on decode, so changing this value makes saved
    /// payloads undecodable.
    /// </summary>
    public const string StableCodecId = "nvidia-nvml-combined-v1";

    public string CodecId => StableCodecId;

    /// <summary>
    /// Checks only the types; the UUID match is checked in Encode, so CanEncode may be true while
    /// Encode still fails.
    /// </summary>
    public bool CanEncode(IGameBoostTuningProvider provider, GameBoostTuningSnapshot snapshot)
    {
        return provider is NvidiaNvmlCombinedTuningProvider &&
               snapshot is NvidiaNvmlCombinedTuningSnapshot;
    }

    public GameBoostRecoverySnapshotEncodeResult Encode(
        IGameBoostTuningProvider provider,
        GameBoostTuningSnapshot snapshot)
    {
        // Repeats the type check, so a direct call that skips CanEncode still gets a failure
        // result rather than a cast error.
        if (provider is not NvidiaNvmlCombinedTuningProvider nvidiaProvider ||
            snapshot is not NvidiaNvmlCombinedTuningSnapshot nvidiaSnapshot)
        {
            return new GameBoostRecoverySnapshotEncodeResult(
                Success: false,
                CodecId: null,
                SnapshotJson: null,
                Reason: "Snapshot/provider NVIDIA NVML incompatible.");
        }

        // The snapshot is only serialized when it was taken from the GPU this provider drives; the
        // comparison ignores case.
        if (!string.Equals(
                nvidiaProvider.Descriptor.DeviceId,
                nvidiaSnapshot.DeviceUuid,
                StringComparison.OrdinalIgnoreCase))
        {
            return new GameBoostRecoverySnapshotEncodeResult(
                Success: false,
                CodecId: null,
                SnapshotJson: null,
                Reason: "UUID du snapshot NVIDIA different du provider courant.");
        }

        // Serialization errors become a failed result holding the root exception text instead of
        // propagating.
        try
        {
            return new GameBoostRecoverySnapshotEncodeResult(
                Success: true,
                CodecId: CodecId,
                SnapshotJson: JsonSerializer.Serialize(nvidiaSnapshot),
                Reason: "Snapshot NVIDIA NVML serialise pour recovery.");
        }
        catch (Exception exception)
        {
            return new GameBoostRecoverySnapshotEncodeResult(
                Success: false,
                CodecId: null,
                SnapshotJson: null,
                Reason: "Serialisation du snapshot NVIDIA NVML impossible.",
                Error: Describe(exception));
        }
    }

    /// <summary>
    /// Needs the current NVIDIA provider so the decoded snapshot can be checked against the GPU
    /// present now.
    /// </summary>
    public GameBoostRecoverySnapshotDecodeResult Decode(
        IGameBoostTuningProvider provider,
        string? snapshotJson)
    {
        if (provider is not NvidiaNvmlCombinedTuningProvider nvidiaProvider)
        {
            return new GameBoostRecoverySnapshotDecodeResult(
                Success: false,
                Snapshot: null,
                Reason: "Le provider courant n'est pas le provider NVIDIA NVML combine.");
        }

        // An empty or whitespace payload is rejected before the parser runs.
        if (string.IsNullOrWhiteSpace(snapshotJson))
        {
            return new GameBoostRecoverySnapshotDecodeResult(
                Success: false,
                Snapshot: null,
                Reason: "Payload NVIDIA NVML recovery vide.");
        }

        try
        {
            // The JSON literal "null" deserializes to null, which the next check rejects;
            // malformed JSON throws and ends in the catch below.
            var snapshot = JsonSerializer.Deserialize<NvidiaNvmlCombinedTuningSnapshot>(snapshotJson);
            // A snapshot with no UUID, or one taken on another GPU, is refused; for example a
            // payload for GPU A read back while the provider drives GPU B fails here.
            if (snapshot is null ||
                string.IsNullOrWhiteSpace(snapshot.DeviceUuid) ||
                !string.Equals(
                    snapshot.DeviceUuid,
                    nvidiaProvider.Descriptor.DeviceId,
                    StringComparison.OrdinalIgnoreCase))
            {
                return new GameBoostRecoverySnapshotDecodeResult(
                    Success: false,
                    Snapshot: null,
                    Reason: "Le snapshot NVIDIA NVML ne correspond pas au GPU courant.");
            }

            // Graphics data may be absent, but when present it must be in the Graphics domain at
            // P-state 0, or the whole snapshot is refused.
            if (snapshot.GraphicsP0 is not null &&
                (snapshot.GraphicsP0.Domain != NvidiaNvmlClockOffsetDomain.Graphics ||
                 snapshot.GraphicsP0.PState != 0))
            {
                return new GameBoostRecoverySnapshotDecodeResult(
                    Success: false,
                    Snapshot: null,
                    Reason: "Snapshot Graphics NVIDIA NVML incoherent.");
            }

            // The same rule holds for memory: absent is allowed, present must be the Memory domain
            // at P-state 0.
            if (snapshot.MemoryP0 is not null &&
                (snapshot.MemoryP0.Domain != NvidiaNvmlClockOffsetDomain.Memory ||
                 snapshot.MemoryP0.PState != 0))
            {
                return new GameBoostRecoverySnapshotDecodeResult(
                    Success: false,
                    Snapshot: null,
                    Reason: "Snapshot Memory NVIDIA NVML incoherent.");
            }

            // The snapshot is returned only after the device match and both clock checks have
            // passed.
            return new GameBoostRecoverySnapshotDecodeResult(
                Success: true,
                Snapshot: snapshot,
                Reason: "Snapshot NVIDIA NVML recovery decode et lie au GPU courant.");
        }
        catch (Exception exception)
        {
            return new GameBoostRecoverySnapshotDecodeResult(
                Success: false,
                Snapshot: null,
                Reason: "Deserialisation du snapshot NVIDIA NVML impossible.",
                Error: Describe(exception));
        }
    }

    /// <summary>
    /// GetBaseException walks to the innermost exception, so a wrapped parse error is reported by
    /// its own type and message, as "JsonException: ...".
    /// </summary>
    private static string Describe(Exception exception)
    {
        var root = exception.GetBaseException();
        return $"{root.GetType().Name}: {root.Message}";
    }
}

/// <summary>
/// Follows the same encode and decode steps as the NVIDIA codec, for the AMD CPU provider, matching
/// the snapshot by DeviceId instead of UUID.
/// </summary>
public sealed class PawnIoAmdCpuTuningRecoveryCodec : IGameBoostTuningRecoveryCodec
{
    /// <summary>
    /// Saved payloads refer to this id, so it must stay the same for them to be decoded.
    /// </summary>
    public const string StableCodecId = "pawnio-amd-cpu-v1";

    public string CodecId => StableCodecId;

    /// <summary>
    /// Like the NVIDIA codec, this checks only types; the DeviceId match is checked in Encode.
    /// </summary>
    public bool CanEncode(IGameBoostTuningProvider provider, GameBoostTuningSnapshot snapshot)
    {
        return provider is PawnIoAmdCpuTuningProvider &&
               snapshot is AmdCpuTuningSnapshot;
    }

    public GameBoostRecoverySnapshotEncodeResult Encode(
        IGameBoostTuningProvider provider,
        GameBoostTuningSnapshot snapshot)
    {
        if (provider is not PawnIoAmdCpuTuningProvider cpuProvider ||
            snapshot is not AmdCpuTuningSnapshot cpuSnapshot)
        {
            return new GameBoostRecoverySnapshotEncodeResult(
                Success: false,
                CodecId: null,
                SnapshotJson: null,
                Reason: "Snapshot/provider CPU AMD incompatible.");
        }

        // The snapshot must come from the CPU this provider drives, compared without regard to
        // case, before it is serialized.
        if (!string.Equals(
                cpuProvider.Descriptor.DeviceId,
                cpuSnapshot.DeviceId,
                StringComparison.OrdinalIgnoreCase))
        {
            return new GameBoostRecoverySnapshotEncodeResult(
                Success: false,
                CodecId: null,
                SnapshotJson: null,
                Reason: "DeviceId du snapshot CPU different du provider courant.");
        }

        try
        {
            return new GameBoostRecoverySnapshotEncodeResult(
                Success: true,
                CodecId: CodecId,
                SnapshotJson: JsonSerializer.Serialize(cpuSnapshot),
                Reason: "Snapshot CPU AMD serialise pour recovery.");
        }
        catch (Exception exception)
        {
            return new GameBoostRecoverySnapshotEncodeResult(
                Success: false,
                CodecId: null,
                SnapshotJson: null,
                Reason: "Serialisation du snapshot CPU AMD impossible.",
                Error: Describe(exception));
        }
    }

    public GameBoostRecoverySnapshotDecodeResult Decode(
        IGameBoostTuningProvider provider,
        string? snapshotJson)
    {
        // Any provider other than the AMD CPU one is refused before the payload is read.
        if (provider is not PawnIoAmdCpuTuningProvider cpuProvider)
        {
            return new GameBoostRecoverySnapshotDecodeResult(
                Success: false,
                Snapshot: null,
                Reason: "Le provider courant n'est pas le provider CPU AMD.");
        }

        if (string.IsNullOrWhiteSpace(snapshotJson))
        {
            return new GameBoostRecoverySnapshotDecodeResult(
                Success: false,
                Snapshot: null,
                Reason: "Payload CPU AMD recovery vide.");
        }

        try
        {
            // "null" gives a null snapshot, handled below; invalid JSON throws and is caught.
            var snapshot = JsonSerializer.Deserialize<AmdCpuTuningSnapshot>(snapshotJson);
            // A blank DeviceId or one naming another CPU fails; unlike the NVIDIA codec, there are
            // no field checks beyond the device match.
            if (snapshot is null ||
                string.IsNullOrWhiteSpace(snapshot.DeviceId) ||
                !string.Equals(
                    snapshot.DeviceId,
                    cpuProvider.Descriptor.DeviceId,
                    StringComparison.OrdinalIgnoreCase))
            {
                return new GameBoostRecoverySnapshotDecodeResult(
                    Success: false,
                    Snapshot: null,
                    Reason: "Le snapshot CPU AMD ne correspond pas au CPU courant.");
            }

            return new GameBoostRecoverySnapshotDecodeResult(
                Success: true,
                Snapshot: snapshot,
                Reason: "Snapshot CPU AMD recovery decode et lie au CPU courant.");
        }
        catch (Exception exception)
        {
            return new GameBoostRecoverySnapshotDecodeResult(
                Success: false,
                Snapshot: null,
                Reason: "Deserialisation du snapshot CPU AMD impossible.",
                Error: Describe(exception));
        }
    }

    /// <summary>
    /// Reports the innermost exception as "TypeName: message", the same format the NVIDIA codec
    /// uses.
    /// </summary>
    private static string Describe(Exception exception)
    {
        var root = exception.GetBaseException();
        return $"{root.GetType().Name}: {root.Message}";
    }
}
