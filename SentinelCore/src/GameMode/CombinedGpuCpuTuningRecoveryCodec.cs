/*
 * Packs a combined GPU+CPU tuning snapshot for recovery and unpacks it again. Encode hands each
 * half to the first sub-codec that accepts it, then serializes both results and their codec ids
 * into one JSON envelope. Decode reads the envelope back and finds each sub-codec by its stored
 * id. A half that is null, or a CPU half with no CPU provider, is stored as null fields and
 * decodes to a null half. A failed result from a sub-codec is returned unchanged.
 */
using System.Text.Json;

namespace Sentinel.Core.GameMode;

/// <summary>
/// Codec recovery GPU+CPU combine : enveloppe les snapshots GPU et CPU dans un objet JSON unique.
/// </summary>
public sealed class CombinedGpuCpuTuningRecoveryCodec : IGameBoostTuningRecoveryCodec
{
    /// <summary>
    /// Encode puts this value in the outer result as the codec id of the whole envelope.
    /// </summary>
    public const string StableCodecId = "combined-gpu-cpu-v1";

    public string CodecId => StableCodecId;

    /// <summary>
    /// Encode runs the same two type tests before it casts, so a pair that fails here fails there
    /// too.
    /// </summary>
    public bool CanEncode(IGameBoostTuningProvider provider, GameBoostTuningSnapshot snapshot) =>
        provider is CombinedGpuCpuTuningProvider && snapshot is CombinedGpuCpuTuningSnapshot;

    public GameBoostRecoverySnapshotEncodeResult Encode(
        IGameBoostTuningProvider provider,
        GameBoostTuningSnapshot snapshot)
    {
        // The pattern match also does the cast that gives access to the GPU and CPU providers and
        // to the two halves.
        if (provider is not CombinedGpuCpuTuningProvider combinedProvider
            || snapshot is not CombinedGpuCpuTuningSnapshot combinedSnapshot)
        {
            return new GameBoostRecoverySnapshotEncodeResult(false, null, null, "Snapshot/provider combine GPU+CPU incompatible.", null);
        }

        string? gpuCodecId = null;
        string? gpuJson = null;
        // When the GPU half is null, this step is skipped and both GPU fields stay null in the
        // envelope, which Decode reads as no GPU snapshot.
        if (combinedSnapshot.Gpu is not null)
        {
            // Sub-codecs are tried in list order, so if more than one accepts this half, the
            // earlier one wins.
            var gpuCodec = SubCodecs.FirstOrDefault(codec => codec.CanEncode(combinedProvider.GpuProvider, combinedSnapshot.Gpu));
            if (gpuCodec is null)
            {
                return new GameBoostRecoverySnapshotEncodeResult(false, null, null, "Aucun codec pour la moitie GPU du snapshot combine.", null);
            }

            var encoded = gpuCodec.Encode(combinedProvider.GpuProvider, combinedSnapshot.Gpu);
            if (!encoded.Success)
            {
                // The failed sub-codec result is returned as it is, so its message and error
                // describe the GPU half and not the envelope.
                return encoded;
            }

            gpuCodecId = encoded.CodecId;
            gpuJson = encoded.SnapshotJson;
        }

        string? cpuCodecId = null;
        string? cpuJson = null;
        // The CPU half also needs a CpuProvider. If there is a CPU snapshot but no provider, that
        // half is dropped without error and stored as null.
        if (combinedSnapshot.Cpu is not null && combinedProvider.CpuProvider is not null)
        {
            var cpuCodec = SubCodecs.FirstOrDefault(codec => codec.CanEncode(combinedProvider.CpuProvider, combinedSnapshot.Cpu));
            if (cpuCodec is null)
            {
                return new GameBoostRecoverySnapshotEncodeResult(false, null, null, "Aucun codec pour la moitie CPU du snapshot combine.", null);
            }

            var encoded = cpuCodec.Encode(combinedProvider.CpuProvider, combinedSnapshot.Cpu);
            if (!encoded.Success)
            {
                return encoded;
            }

            cpuCodecId = encoded.CodecId;
            cpuJson = encoded.SnapshotJson;
        }

        try
        {
            // Each inner JSON is kept as a string field, so the outer serializer escapes it
            // instead of nesting it as an object.
            var envelope = new CombinedRecoveryEnvelope(gpuCodecId, gpuJson, cpuCodecId, cpuJson);
            var json = JsonSerializer.Serialize(envelope);
            return new GameBoostRecoverySnapshotEncodeResult(
                true,
                CodecId,
                json,
                "Snapshot combine GPU+CPU serialise pour recovery.",
                null);
        }
        catch (Exception exception)
        {
            return new GameBoostRecoverySnapshotEncodeResult(
                false,
                null,
                null,
                "Serialisation de l'enveloppe combinee impossible.",
                Describe(exception));
        }
    }

    public GameBoostRecoverySnapshotDecodeResult Decode(
        IGameBoostTuningProvider provider,
        string snapshotJson)
    {
        if (provider is not CombinedGpuCpuTuningProvider combinedProvider)
        {
            return new GameBoostRecoverySnapshotDecodeResult(false, null, "Le provider courant n'est pas le provider combine GPU+CPU.", null);
        }

        // This check runs before deserialization, so an empty or whitespace payload gets its own
        // message instead of a JSON exception.
        if (string.IsNullOrWhiteSpace(snapshotJson))
        {
            return new GameBoostRecoverySnapshotDecodeResult(false, null, "Payload combine GPU+CPU recovery vide.", null);
        }

        CombinedRecoveryEnvelope? envelope;
        try
        {
            envelope = JsonSerializer.Deserialize<CombinedRecoveryEnvelope>(snapshotJson);
        }
        catch (Exception exception)
        {
            return new GameBoostRecoverySnapshotDecodeResult(
                false,
                null,
                "Deserialisation de l'enveloppe combinee impossible.",
                Describe(exception));
        }

        // Deserialize returns null for the literal JSON "null" without throwing, so this check is
        // needed after the try block.
        if (envelope is null)
        {
            return new GameBoostRecoverySnapshotDecodeResult(false, null, "Enveloppe combinee illisible.", null);
        }

        GameBoostTuningSnapshot? gpuSnapshot = null;
        // Both the id and the JSON must be present. An envelope with only one of them decodes to a
        // null GPU half and does not fail.
        if (envelope.GpuCodecId is not null && envelope.GpuSnapshotJson is not null)
        {
            // Sub-codecs are matched by exact ordinal id, not by CanEncode, so an id that differs
            // only in letter case finds no codec and fails.
            var gpuCodec = SubCodecs.FirstOrDefault(codec => string.Equals(codec.CodecId, envelope.GpuCodecId, StringComparison.Ordinal));
            if (gpuCodec is null)
            {
                return new GameBoostRecoverySnapshotDecodeResult(false, null, $"Codec GPU inconnu : '{envelope.GpuCodecId}'.", null);
            }

            var decoded = gpuCodec.Decode(combinedProvider.GpuProvider, envelope.GpuSnapshotJson);
            if (!decoded.Success)
            {
                return decoded;
            }

            gpuSnapshot = decoded.Snapshot;
        }

        GameBoostTuningSnapshot? cpuSnapshot = null;
        // If the current provider has no CPU provider, a stored CPU half is ignored and the result
        // has a null CPU half.
        if (envelope.CpuCodecId is not null && envelope.CpuSnapshotJson is not null && combinedProvider.CpuProvider is not null)
        {
            var cpuCodec = SubCodecs.FirstOrDefault(codec => string.Equals(codec.CodecId, envelope.CpuCodecId, StringComparison.Ordinal));
            if (cpuCodec is null)
            {
                return new GameBoostRecoverySnapshotDecodeResult(false, null, $"Codec CPU inconnu : '{envelope.CpuCodecId}'.", null);
            }

            var decoded = cpuCodec.Decode(combinedProvider.CpuProvider, envelope.CpuSnapshotJson);
            if (!decoded.Success)
            {
                return decoded;
            }

            cpuSnapshot = decoded.Snapshot;
        }

        // Either half, or both, may be null here. For example, an envelope whose four fields are
        // all null decodes successfully to an empty combined snapshot.
        return new GameBoostRecoverySnapshotDecodeResult(
            true,
            new CombinedGpuCpuTuningSnapshot(gpuSnapshot, cpuSnapshot),
            "Snapshot combine GPU+CPU decode.",
            null);
    }

    /// <summary>
    /// GetBaseException unwraps to the innermost exception, so the text names the root cause and
    /// not a wrapper.
    /// </summary>
    private static string Describe(Exception exception)
    {
        var baseException = exception.GetBaseException();
        return $"{baseException.GetType().Name}: {baseException.Message}";
    }

    /// <summary>
    /// The list order decides which codec Encode picks. The field is static, so the same codec
    /// objects are shared by every instance.
    /// </summary>
    private static readonly IReadOnlyList<IGameBoostTuningRecoveryCodec> SubCodecs =
    [
        new NvidiaNvmlCombinedTuningRecoveryCodec(),
        new PawnIoAmdCpuTuningRecoveryCodec()
    ];

    /// <summary>
    /// Property names become the JSON keys with case-sensitive matching. If one is renamed, stored
    /// payloads load that field as null.
    /// </summary>
    private sealed record CombinedRecoveryEnvelope(
        string? GpuCodecId,
        string? GpuSnapshotJson,
        string? CpuCodecId,
        string? CpuSnapshotJson);
}
