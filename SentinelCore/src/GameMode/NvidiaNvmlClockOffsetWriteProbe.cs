/*
 * Runs a guarded same-value write test of an NVML clock offset on one GPU domain at P-state 0.
 * Static entry points open a Windows NVML API, take the first discovered device and run Probe as a
 * read-only preflight. When that preflight is ready and holds a current offset, the entry points
 * pass that offset back into ExecuteControlledWrite as the target. ExecuteControlledWrite repeats
 * the preflight, captures the offset again, calls the setter and reads the value back. Once the
 * setter has been reached, TryRestore writes the captured value back and confirms it on every
 * path. Most failures are returned as result records with a reason rather than thrown.
 */
namespace Sentinel.Core.GameMode;

/// <summary>
/// Sonde d'ordonnancement du futur controleur Clock Offset. Une
/// execution exige un preflight complet, capture l'etat reel avant ecriture,
/// ecrit une valeur equivalente, relit l'etat, puis restaure et confirme la
/// valeur capturee au MHz pres.
/// </summary>
public sealed class NvidiaNvmlClockOffsetWriteProbe
{
    /// <summary>
    /// P-state index passed as pState by every static entry point; none of them targets another
    /// P-state.
    /// </summary>
    private const int P0 = 0;
    /// <summary>
    /// Shared by Probe, ExecuteControlledWrite and TryRestore for every NVML read and write. The
    /// static entry points dispose it through using once their call returns.
    /// </summary>
    private readonly INvidiaNvmlClockOffsetWriteApi _api;

    /// <summary>
    /// Rejects a null API immediately, so later members can use _api without checking it.
    /// </summary>
    internal NvidiaNvmlClockOffsetWriteProbe(INvidiaNvmlClockOffsetWriteApi api)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
    }

    /// <summary>
    /// Read-only path: it only calls Probe, which never invokes the setter.
    /// </summary>
    public static NvidiaNvmlClockOffsetWritePreflight ProbeFirstDeviceGraphicsP0()
    {
        // The API is disposed when this method returns, after the preflight record has been built.
        using var api = new WindowsNvidiaNvmlPowerLimitApi();
        var device = NvidiaNvmlClockOffsetProbe.SelectFirstDevice(api.DiscoverDevices());
        // With no device there is no identity, so the returned preflight carries null UUID and
        // name.
        if (device is null)
        {
            return Unavailable(
                "Aucun GPU NVIDIA NVML n'a ete decouvert.",
                NvidiaNvmlClockOffsetDomain.Graphics,
                P0);
        }

        return new NvidiaNvmlClockOffsetWriteProbe(api)
            .Probe(device.Uuid, NvidiaNvmlClockOffsetDomain.Graphics, P0);
    }

    /// <summary>
    /// Same flow as the Graphics preflight, with the Memory domain.
    /// </summary>
    public static NvidiaNvmlClockOffsetWritePreflight ProbeFirstDeviceMemoryP0()
    {
        using var api = new WindowsNvidiaNvmlPowerLimitApi();
        var device = NvidiaNvmlClockOffsetProbe.SelectFirstDevice(api.DiscoverDevices());
        if (device is null)
        {
            return Unavailable(
                "Aucun GPU NVIDIA NVML n'a ete decouvert.",
                NvidiaNvmlClockOffsetDomain.Memory,
                P0);
        }

        return new NvidiaNvmlClockOffsetWriteProbe(api)
            .Probe(device.Uuid, NvidiaNvmlClockOffsetDomain.Memory, P0);
    }

    /// <summary>
    /// The target written is the current offset read by the preflight, so the setter receives the
    /// value the GPU already reports.
    /// </summary>
    public static NvidiaNvmlClockOffsetWriteTestResult ExecuteFirstDeviceGraphicsP0SameValueTest()
    {
        using var api = new WindowsNvidiaNvmlPowerLimitApi();
        var device = NvidiaNvmlClockOffsetProbe.SelectFirstDevice(api.DiscoverDevices());
        if (device is null)
        {
            return NotAttempted("Aucun GPU NVIDIA NVML n'a ete decouvert.");
        }

        var probe = new NvidiaNvmlClockOffsetWriteProbe(api);
        var preflight = probe.Probe(
            device.Uuid,
            NvidiaNvmlClockOffsetDomain.Graphics,
            P0);

        // Both checks are needed: the pattern binds currentOffset, which must be non-null before
        // it can be used as the target.
        if (!(preflight.ReadyForControlledWrite
            && preflight.CurrentOffsetMhz is { } currentOffset))
        {
            return NotAttempted(
                $"Test refuse avant ecriture : {preflight.Reason}",
                preflight.Error);
        }

        // ExecuteControlledWrite runs Probe again, so each test makes two preflights before any
        // write.
        return probe.ExecuteControlledWrite(
            device.Uuid,
            NvidiaNvmlClockOffsetDomain.Graphics,
            P0,
            currentOffset);
    }

    /// <summary>
    /// Execute le test controle exactement sur le domaine Memory de P0. La
    /// methode porte son propre domaine et cible P0 exclusivement ; aucun
    /// appel n'ecrit une valeur differente du Clock Offset actuel.
    /// </summary>
    public static NvidiaNvmlClockOffsetWriteTestResult ExecuteFirstDeviceMemoryP0SameValueTest()
    {
        using var api = new WindowsNvidiaNvmlPowerLimitApi();
        var device = NvidiaNvmlClockOffsetProbe.SelectFirstDevice(api.DiscoverDevices());
        if (device is null)
        {
            return NotAttempted("Aucun GPU NVIDIA NVML n'a ete decouvert.");
        }

        var probe = new NvidiaNvmlClockOffsetWriteProbe(api);
        var preflight = probe.Probe(device.Uuid, NvidiaNvmlClockOffsetDomain.Memory, P0);
        // Same guard as the Graphics test; only the refusal text names the Memory domain.
        if (!(preflight.ReadyForControlledWrite && preflight.CurrentOffsetMhz is { } currentOffset))
        {
            return NotAttempted(
                $"Test Memory refuse avant ecriture : {preflight.Reason}",
                preflight.Error);
        }

        return probe.ExecuteControlledWrite(
            device.Uuid,
            NvidiaNvmlClockOffsetDomain.Memory,
            P0,
            currentOffset);
    }

    /// <summary>
    /// Initializes the device by UUID, checks that identity, reads the export and permission flags
    /// and then makes one offset read. It never writes.
    /// </summary>
    internal NvidiaNvmlClockOffsetWritePreflight Probe(
        string deviceUuid,
        NvidiaNvmlClockOffsetDomain domain,
        int pState)
    {
        try
        {
            var identity = _api.InitializeClockDevice(deviceUuid);
            // Comparison ignores case; on a mismatch the obtained identity is kept so both UUIDs
            // appear in the reason.
            if (!string.Equals(identity.Uuid, deviceUuid, StringComparison.OrdinalIgnoreCase))
            {
                return Unavailable(
                    $"UUID NVML incorrect : attendu={deviceUuid}, obtenu={identity.Uuid}.",
                    domain,
                    pState,
                    identity);
            }

            var getterAvailable = _api.IsClockOffsetExportAvailable;
            var setterAvailable = _api.IsClockOffsetSetterExportAvailable;
            var permission = _api.HasClockOffsetWritePermission;
            // Unlike Unavailable, this path keeps the real setter and permission flags, while
            // status and code report Unsupported.
            if (!getterAvailable)
            {
                return new NvidiaNvmlClockOffsetWritePreflight(
                    GetterAvailable: false,
                    setterAvailable,
                    permission,
                    identity.Uuid,
                    identity.Name,
                    domain,
                    pState,
                    NvidiaNvmlClockOffsetStatus.Unsupported,
                    null,
                    null,
                    null,
                    NvidiaNvmlClockOffsetProbe.NvmlNotSupported,
                    "Getter nvmlDeviceGetClockOffsets indisponible.");
            }

            var raw = _api.GetClockOffsets(
                domain,
                pState,
                NvidiaNvmlClockOffsetProbe.StructureVersion);
            // Current, minimum and maximum are all set only when the status is Supported;
            // otherwise all three stay null.
            var status = StatusOf(raw);
            var currentOffset = status == NvidiaNvmlClockOffsetStatus.Supported
                ? raw.ClockOffsetMhz
                : (int?)null;
            var minimumOffset = status == NvidiaNvmlClockOffsetStatus.Supported
                ? raw.MinimumOffsetMhz
                : (int?)null;
            var maximumOffset = status == NvidiaNvmlClockOffsetStatus.Supported
                ? raw.MaximumOffsetMhz
                : (int?)null;
            // Checks run in order: read status, then setter, then permission. Example: Supported
            // read, setter present, no permission gives the administrator-privileges message. Only
            // when all three pass does the reason claim everything is confirmed.
            var reason = status != NvidiaNvmlClockOffsetStatus.Supported
                ? $"Lecture Clock Offset non exploitable, code NVML={raw.ReturnCode}."
                : !setterAvailable
                    ? "Getter disponible mais setter nvmlDeviceSetClockOffsets absent."
                    : !permission
                        ? "Setter disponible mais privileges administrateur absents."
                        : "Getter, setter, UUID, bornes et privileges d'ecriture confirmes.";

            return new NvidiaNvmlClockOffsetWritePreflight(
                getterAvailable,
                setterAvailable,
                permission,
                identity.Uuid,
                identity.Name,
                domain,
                pState,
                status,
                currentOffset,
                minimumOffset,
                maximumOffset,
                raw.ReturnCode,
                reason);
        }
        catch (Exception exception)
        {
            // Any exception, including one from InitializeClockDevice, yields an Unavailable
            // record with no identity and the exception text in error.
            return Unavailable(
                "Preflight NVML Clock Offset en echec.",
                domain,
                pState,
                error: Describe(exception));
        }
    }

    /// <summary>
    /// Refuses unless a fresh preflight is ready and the target lies within its bounds. It then
    /// captures, writes, reads back and restores, returning a result that records each stage.
    /// </summary>
    internal NvidiaNvmlClockOffsetWriteTestResult ExecuteControlledWrite(
        string deviceUuid,
        NvidiaNvmlClockOffsetDomain domain,
        int pState,
        int targetOffsetMhz)
    {
        var preflight = Probe(deviceUuid, domain, pState);
        if (!preflight.ReadyForControlledWrite)
        {
            return NotAttempted($"Ecriture refusee : {preflight.Reason}", preflight.Error);
        }

        // Bounds are inclusive. Example: with bounds [-200, 1000], a target of 1000 passes and
        // 1001 is refused. A null bound also refuses.
        if (preflight.MinimumOffsetMhz is not { } preflightMinimum
            || preflight.MaximumOffsetMhz is not { } preflightMaximum
            || targetOffsetMhz < preflightMinimum
            || targetOffsetMhz > preflightMaximum)
        {
            return NotAttempted(
                $"Offset refuse avant setter : {targetOffsetMhz} MHz hors bornes "
                + $"[{preflight.MinimumOffsetMhz}, {preflight.MaximumOffsetMhz}] MHz.");
        }

        // Declared outside the try so the catch can report them and decide whether a restore is
        // needed.
        var setterAttempted = false;
        int? capturedOffset = null;
        int? applyReturnCode = null;
        try
        {
            // The value restored later is this capture, not the preflight reading, so a change
            // made between the two reads is what gets put back.
            var captured = _api.GetClockOffsets(
                domain,
                pState,
                NvidiaNvmlClockOffsetProbe.StructureVersion);
            if (StatusOf(captured) != NvidiaNvmlClockOffsetStatus.Supported)
            {
                return NotAttempted(
                    $"Capture avant ecriture impossible, code NVML={captured.ReturnCode}.");
            }

            capturedOffset = captured.ClockOffsetMhz;
            // Bounds are checked again against the captured limits, because they come from a newer
            // read than the preflight's.
            if (targetOffsetMhz < captured.MinimumOffsetMhz
                || targetOffsetMhz > captured.MaximumOffsetMhz)
            {
                return NotAttempted(
                    $"Offset refuse avant setter : {targetOffsetMhz} MHz hors bornes "
                    + $"NVML [{captured.MinimumOffsetMhz}, {captured.MaximumOffsetMhz}] MHz.");
            }

            // Set before the call, so an exception thrown by SetClockOffsets itself still leads to
            // a restore in the catch.
            setterAttempted = true;
            applyReturnCode = _api.SetClockOffsets(
                domain,
                pState,
                targetOffsetMhz,
                NvidiaNvmlClockOffsetProbe.StructureVersion);
            // A non-success code still triggers a restore attempt, and the restore reason is
            // appended to the setter code in the message.
            if (applyReturnCode != NvidiaNvmlClockOffsetProbe.NvmlSuccess)
            {
                var restore = TryRestore(domain, pState, capturedOffset.Value);
                return new NvidiaNvmlClockOffsetWriteTestResult(
                    Attempted: true,
                    ApplyConfirmed: false,
                    restore.Attempted,
                    restore.Confirmed,
                    capturedOffset,
                    targetOffsetMhz,
                    applyReturnCode,
                    restore.ReturnCode,
                    $"Setter NVML retourne {applyReturnCode}. {restore.Reason}");
            }

            var readback = _api.GetClockOffsets(
                domain,
                pState,
                NvidiaNvmlClockOffsetProbe.StructureVersion);
            // Confirmation needs a success code and an exact MHz match; a successful read of any
            // other value counts as unconfirmed.
            var applyConfirmed = readback.ReturnCode == NvidiaNvmlClockOffsetProbe.NvmlSuccess
                && readback.ClockOffsetMhz == targetOffsetMhz;
            if (!applyConfirmed)
            {
                var restore = TryRestore(domain, pState, capturedOffset.Value);
                return new NvidiaNvmlClockOffsetWriteTestResult(
                    Attempted: true,
                    ApplyConfirmed: false,
                    restore.Attempted,
                    restore.Confirmed,
                    capturedOffset,
                    targetOffsetMhz,
                    applyReturnCode,
                    restore.ReturnCode,
                    "Relecture apres Apply non confirmee. " + restore.Reason);
            }

            // The restore also runs after a confirmed apply; in the same-value tests this writes
            // the same offset a second time.
            var restoreOutcome = TryRestore(domain, pState, capturedOffset.Value);
            return new NvidiaNvmlClockOffsetWriteTestResult(
                Attempted: true,
                ApplyConfirmed: true,
                restoreOutcome.Attempted,
                restoreOutcome.Confirmed,
                capturedOffset,
                targetOffsetMhz,
                applyReturnCode,
                restoreOutcome.ReturnCode,
                restoreOutcome.Confirmed
                    ? "Apply confirme, puis restauration exacte confirmee."
                    : "Apply confirme mais restauration non confirmee. " + restoreOutcome.Reason);
        }
        catch (Exception exception)
        {
            // capturedOffset is always set before setterAttempted becomes true, so the pattern
            // only fails when no setter ran.
            var restore = setterAttempted && capturedOffset is { } offset
                ? TryRestore(domain, pState, offset)
                : RestoreOutcome.NotAttempted("Aucun setter n'avait ete invoque avant l'exception.");
            return new NvidiaNvmlClockOffsetWriteTestResult(
                setterAttempted,
                ApplyConfirmed: false,
                restore.Attempted,
                restore.Confirmed,
                capturedOffset,
                targetOffsetMhz,
                applyReturnCode,
                restore.ReturnCode,
                "Exception pendant le test controle. " + restore.Reason,
                Describe(exception));
        }
    }

    /// <summary>
    /// Writes the captured offset and confirms it by readback with an exact MHz match. Attempted is
    /// true on every path here, including when an exception is caught.
    /// </summary>
    private RestoreOutcome TryRestore(
        NvidiaNvmlClockOffsetDomain domain,
        int pState,
        int capturedOffsetMhz)
    {
        try
        {
            var restoreCode = _api.SetClockOffsets(
                domain,
                pState,
                capturedOffsetMhz,
                NvidiaNvmlClockOffsetProbe.StructureVersion);
            // A failing restore code skips the readback; the code is kept so the caller can report
            // it.
            if (restoreCode != NvidiaNvmlClockOffsetProbe.NvmlSuccess)
            {
                return new RestoreOutcome(
                    Attempted: true,
                    Confirmed: false,
                    restoreCode,
                    $"Restore NVML retourne {restoreCode}.");
            }

            var readback = _api.GetClockOffsets(
                domain,
                pState,
                NvidiaNvmlClockOffsetProbe.StructureVersion);
            var confirmed = readback.ReturnCode == NvidiaNvmlClockOffsetProbe.NvmlSuccess
                && readback.ClockOffsetMhz == capturedOffsetMhz;
            return new RestoreOutcome(
                Attempted: true,
                confirmed,
                restoreCode,
                confirmed
                    ? $"Restore confirme a {capturedOffsetMhz} MHz."
                    : "Relecture apres Restore non confirmee.");
        }
        catch (Exception restoreException)
        {
            // A null return code marks an exception, which the caller can tell apart from a setter
            // that returned a failure code.
            return new RestoreOutcome(
                Attempted: true,
                Confirmed: false,
                ReturnCode: null,
                "Exception pendant Restore : " + Describe(restoreException));
        }
    }

    /// <summary>
    /// Supported needs a success code and minimum ≤ current ≤ maximum. Example: success with
    /// current 50 and bounds [0, 40] gives Unknown. Only the not-supported code maps to
    /// Unsupported; every other failure code gives Unknown.
    /// </summary>
    private static NvidiaNvmlClockOffsetStatus StatusOf(NvidiaNvmlClockOffsetRawResult result)
        => result.ReturnCode == NvidiaNvmlClockOffsetProbe.NvmlSuccess
            && result.MinimumOffsetMhz <= result.ClockOffsetMhz
            && result.ClockOffsetMhz <= result.MaximumOffsetMhz
                ? NvidiaNvmlClockOffsetStatus.Supported
                : result.ReturnCode == NvidiaNvmlClockOffsetProbe.NvmlNotSupported
                    ? NvidiaNvmlClockOffsetStatus.Unsupported
                    : NvidiaNvmlClockOffsetStatus.Unknown;

    /// <summary>
    /// Clears all three flags and all offsets, and reports the not-supported code whatever the real
    /// cause was.
    /// </summary>
    private static NvidiaNvmlClockOffsetWritePreflight Unavailable(
        string reason,
        NvidiaNvmlClockOffsetDomain domain,
        int pState,
        NvidiaNvmlClockProbeIdentity? identity = null,
        string? error = null)
        => new(
            GetterAvailable: false,
            SetterAvailable: false,
            HasWritePermission: false,
            identity?.Uuid,
            identity?.Name,
            domain,
            pState,
            NvidiaNvmlClockOffsetStatus.Unsupported,
            CurrentOffsetMhz: null,
            MinimumOffsetMhz: null,
            MaximumOffsetMhz: null,
            NvmlReturnCode: NvidiaNvmlClockOffsetProbe.NvmlNotSupported,
            reason,
            error);

    /// <summary>
    /// Initial and target offsets are left null here, even on the refusal after a successful
    /// capture.
    /// </summary>
    private static NvidiaNvmlClockOffsetWriteTestResult NotAttempted(
        string reason,
        string? error = null)
        => new(
            Attempted: false,
            ApplyConfirmed: false,
            RestoreAttempted: false,
            RestoreConfirmed: false,
            InitialOffsetMhz: null,
            TargetOffsetMhz: null,
            ApplyReturnCode: null,
            RestoreReturnCode: null,
            reason,
            error);

    /// <summary>
    /// GetBaseException reaches the innermost exception, so the text reads "TypeName: message" for
    /// the root cause.
    /// </summary>
    private static string Describe(Exception exception)
    {
        var baseException = exception.GetBaseException();
        return baseException.GetType().Name + ": " + baseException.Message;
    }

    // Contrat interne borné : expose le résultat de Restore sans saturer l'API publique.
    private sealed record RestoreOutcome(
        bool Attempted,
        bool Confirmed,
        int? ReturnCode,
        string Reason)
    {
        /// <summary>
        /// Used only in the catch of ExecuteControlledWrite, when the setter was never reached.
        /// </summary>
        public static RestoreOutcome NotAttempted(string reason)
            => new(Attempted: false, Confirmed: false, ReturnCode: null, reason);
    }
}

/// <summary>
/// Holds a domain, P-state and offsets as non-nullable ints, unlike the preflight, whose offsets
/// are null when a read is not Supported.
/// </summary>
public sealed record NvidiaNvmlClockOffsetControlSnapshot(
    NvidiaNvmlClockOffsetDomain Domain,
    int PState,
    int CurrentOffsetMhz,
    int MinimumOffsetMhz,
    int MaximumOffsetMhz);
