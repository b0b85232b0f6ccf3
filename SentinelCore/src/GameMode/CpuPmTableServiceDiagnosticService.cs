// =============================================================================
// Diagnostic read-only de la PM table CPU : aucune ecriture SMU.
//   CaptureCurrentState x3 avec delai 500 ms entre lectures -> oscillation
//   PackagePowerTrackingWatts visible = PM table effectivement relue par le
//   firmware. Valeur constante sur les 3 lectures = firmware n'a pas relu.
// =============================================================================

using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Sentinel.Core.GameMode;

/// <summary>
/// Resultat du diagnostic PM table.
/// </summary>
public sealed record CpuPmTableServiceDiagnosticResult(
    bool Success,
    string ProviderName,
    string? DeviceId,
    int? ProviderInstanceId,
    int? AccessorInstanceId,
    int? ResolveCount,
    bool Update1,
    double? Read1,
    bool Update2,
    double? Read2,
    bool Update3,
    double? Read3,
    string Reason,
    string? Error = null);

/// <summary>
/// Lecture en direct de l'etat limites PM via le provider courant.
/// </summary>
public sealed record CpuLiveLimitResult(
    bool Success,
    CpuLiveLimitStatus? Status,
    string Reason);

/// <summary>
/// Service diagnostic. Lit l'etat en direct ou capture 3 fois la PM table.
/// Aucune commande Set n'est envoyee.
/// </summary>
public sealed class CpuPmTableServiceDiagnosticService
{
    private readonly IGameBoostTuningProvider _provider;

    public CpuPmTableServiceDiagnosticService(IGameBoostTuningProvider provider)
    {
        _provider = provider ?? throw new ArgumentNullException(nameof(provider));
    }

    /// <summary>
    /// Lecture en direct de l'etat limites PM (brique CPU de "Voir l'etat en direct").
    /// Exige le provider CPU PawnIO. Zero ecriture SMU.
    /// </summary>
    public CpuLiveLimitResult ReadLive()
    {
        // A combined GPU/CPU provider is unwrapped to its CPU half first, because only the PawnIO
        // AMD CPU provider exposes live limits and PM table captures.
        IGameBoostTuningProvider provider = _provider is CombinedGpuCpuTuningProvider combinedProvider
            ? combinedProvider.CpuProvider
            : _provider;
        if (provider is not PawnIoAmdCpuTuningProvider pawnIoProvider)
        {
            return new CpuLiveLimitResult(
                Success: false,
                Status: null,
                Reason: "Provider CPU PawnIO indisponible (absent ou non initialise).");
        }
        try
        {
            // On failure a null reason from the provider falls back to a fixed message, so Reason
            // is never null.
            return pawnIoProvider.TryReadLiveLimits(out CpuLiveLimitStatus? status, out string? reason)
                ? new CpuLiveLimitResult(Success: true, Status: status, Reason: "Etat en direct lu sans aucune ecriture SMU.")
                : new CpuLiveLimitResult(Success: false, Status: null, Reason: reason ?? "Lecture impossible.");
        }
        catch (InvalidOperationException ex)
        {
            return new CpuLiveLimitResult(
                Success: false,
                Status: null,
                Reason: ex.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Read-only diagnostic. Three PM table captures, 500 ms apart, through the current CPU
    /// provider, with no Set command sent.
    /// </summary>
    public CpuPmTableServiceDiagnosticResult Run()
    {
        IGameBoostTuningProvider? provider = _provider is CombinedGpuCpuTuningProvider combinedProvider
            ? combinedProvider.CpuProvider
            : _provider;
        if (provider is not PawnIoAmdCpuTuningProvider pawnIoProvider)
        {
            return new CpuPmTableServiceDiagnosticResult(
                Success: false,
                ProviderName: _provider.Name,
                DeviceId: null,
                ProviderInstanceId: null,
                AccessorInstanceId: null,
                ResolveCount: null,
                Update1: false,
                Read1: null,
                Update2: false,
                Read2: null,
                Update3: false,
                Read3: null,
                Reason: "Provider CPU PawnIO indisponible (absent ou non initialise) - aucun diagnostic possible.");
        }

        // Identity hash of the exact provider object, so results can be matched against the
        // instance the live service actually uses; it says nothing about value equality.
        int providerInstanceId = RuntimeHelpers.GetHashCode(pawnIoProvider);
        int accessorInstanceId = pawnIoProvider.DiagnosticAccessorInstanceId;
        int resolveCount = pawnIoProvider.DiagnosticResolveCount;

        (bool capture1Ok, double? read1) = CaptureOnce(pawnIoProvider);
        // Without the 500 ms gap the three reads could land within one firmware refresh, so
        // identical values would prove nothing. A constant value across all three means the table
        // was not re-read. Total run blocks the calling thread for about one second.
        Thread.Sleep(500);

        (bool capture2Ok, double? read2) = CaptureOnce(pawnIoProvider);
        Thread.Sleep(500);

        (bool capture3Ok, double? read3) = CaptureOnce(pawnIoProvider);

        // Success only means the diagnostic ran. Each capture's own outcome is in Update1 to
        // Update3, and a read can be null even here.
        return new CpuPmTableServiceDiagnosticResult(
            Success: true,
            ProviderName: _provider.Name,
            DeviceId: pawnIoProvider.Descriptor.DeviceId,
            ProviderInstanceId: providerInstanceId,
            AccessorInstanceId: accessorInstanceId,
            ResolveCount: resolveCount,
            Update1: capture1Ok,
            Read1: read1,
            Update2: capture2Ok,
            Read2: read2,
            Update3: capture3Ok,
            Read3: read3,
            Reason: $"Diagnostic PM table read-only termine (3x capture, 500 ms d'ecart, meme instance provider/accessor que le Service utilise reellement). Aucune commande Set n'a ete envoyee.");
    }

    private static (bool capture, double? packagePowerWatts) CaptureOnce(PawnIoAmdCpuTuningProvider provider)
    {
        GameBoostTuningCaptureResult capture = provider.CaptureCurrentState();
        // A failed capture or a snapshot of another type both count as a failed read, with a null
        // wattage rather than an exception.
        if (!capture.Success || capture.Snapshot is not AmdCpuTuningSnapshot snap)
        {
            return (false, null);
        }
        return (true, snap.PackagePowerTrackingWatts);
    }
}
