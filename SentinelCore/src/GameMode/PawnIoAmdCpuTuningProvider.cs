/*
 * Exposes CPU power and current limits (PPT, TDC, EDC) as a game-boost tuning provider, reading
 * them from the SMU's PM table and writing them through SMU messages. The constructor identifies
 * the CPU and resolves the PM table version once, and caches both results in readonly fields that
 * every later read depends on. A failed identification leaves a descriptor whose capabilities are
 * all unknown. Reads go through TryReadCurrentLimits, which refreshes the table, decodes it and
 * rejects non-positive values; writes go through TrySetLimit, which checks the SMU echo and then
 * rereads the table. Public operations serialize on one lock, and Restore accepts the snapshot
 * type that CaptureCurrentState produces.
 */
using System.Runtime.CompilerServices;
using System.Threading;
using Sentinel.Core.Hardware.Profiles;
using Sentinel.Core.PerformanceLab;

namespace Sentinel.Core.GameMode;

public sealed class PawnIoAmdCpuTuningProvider : IGameBoostTuningProvider, IGameBoostTuningDiscoveryProvider, IDisposable
{
    /// <summary>
    /// Code name value compared against the identity; CheckSupport, Apply and TryReadLiveLimits
    /// refuse any other CPU.
    /// </summary>
    private const int MatisseCodeName = 3;
    /// <summary>
    /// SMU message ids for the three limit writes; TrySetLimit also switches on them to pick which
    /// decoded limit to compare after writing, so each must stay distinct.
    /// </summary>
    private const byte SetPptLimitMessage = 0x53;
    private const byte SetTdcVddLimitMessage = 0x54;
    private const byte SetEdcVddLimitMessage = 0x55;
    /// <summary>
    /// Status the SMU must return for a write to count as accepted.
    /// </summary>
    private const byte SmuStatusOk = 1;

    private readonly IAmdSmuAccessor _smu;
    private bool _disposed;
    /// <summary>
    /// Guards the accessor and _disposed for every public operation; the private helpers run either
    /// under it or from the constructor.
    /// </summary>
    private readonly object _sync = new();
    private readonly AmdSmuCpuIdentity? _identity;
    private readonly string? _identificationError;
    /// <summary>
    /// Set once by the constructor; when false, every limit read fails immediately with
    /// _pmTableResolveError instead of retrying resolution.
    /// </summary>
    private readonly bool _pmTableResolved;
    private readonly uint _pmTableVersion;
    private readonly string? _pmTableResolveError;
    /// <summary>
    /// Three attempts with 500 ms between them means at most two sleeps, about one second, before a
    /// prerequisite rejection becomes final.
    /// </summary>
    private const int PmTableUpdateRetryAttempts = 3;
    private static readonly TimeSpan PmTableUpdateRetryDelay = TimeSpan.FromMilliseconds(500);

    public PawnIoAmdCpuTuningProvider(IAmdSmuAccessor smu)
    {
        _smu = smu ?? throw new ArgumentNullException(nameof(smu));
        // An accessor that reports success but yields a null identity is treated as unidentified
        // too; the early return leaves _identity null, which every public operation checks first,
        // and passes false where BuildDescriptor passes true.
        if (!_smu.TryIdentify(out var identity, out var identityError) || identity is null)
        {
            Descriptor = new GameBoostTuningProviderDescriptor(
                "AMD",
                string.Empty,
                "CPU AMD non identifie",
                false,
                new GameBoostTuningReadCapabilities(
                    GameBoostReadCapability.Unknown("MHz"),
                    GameBoostReadCapability.Unknown("MHz"),
                    GameBoostReadCapability.Unknown("V"),
                    GameBoostReadCapability.Unknown("%"),
                    GameBoostReadCapability.Unknown("%")));
            _identificationError = identityError;
            return;
        }

        _identity = identity;
        // A resolution failure does not abort construction: the provider is still built, and later
        // reads report the stored error.
        if (_smu.TryResolvePmTable(out var pmTableVersion, out _, out var pmResolveError))
        {
            _pmTableResolved = true;
            _pmTableVersion = pmTableVersion;
        }
        else
        {
            _pmTableResolveError = pmResolveError;
        }

        // Limits read here seed the descriptor's readable values; if the read fails, those three
        // capabilities stay unknown and construction still completes.
        var verifiedLimits = TryReadCurrentLimits(out var limits, out _) ? limits : null;
        Descriptor = BuildDescriptor(identity, verifiedLimits);
    }

    // Identifiant stable de l'accesseur, utile pour observer si l'appelant réutilise le même accesseur.
    internal int DiagnosticAccessorInstanceId => RuntimeHelpers.GetHashCode(_smu);

    // La PM table est résolue une fois à la construction, jamais à chaque lecture.
    internal int DiagnosticResolveCount => _pmTableResolved ? 1 : 0;

    public string Name => "AMD / PawnIO RyzenSMU";

    /// <summary>
    /// Assigned only by the constructor, so its read values reflect construction time and do not
    /// follow later Apply or Restore calls.
    /// </summary>
    public GameBoostTuningProviderDescriptor Descriptor { get; private set; }

    /// <summary>
    /// Checks stop at the first refusal. The limit read sends a PM table refresh to the SMU, so
    /// even a support check touches hardware and can wait about a second on prerequisite retries; a
    /// readable CPU is still refused when the candidate carries no explicit CPU value.
    /// </summary>
    public GameBoostTuningSupportResult CheckSupport(SentinelValidatedTuning tuning)
    {
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_identity is null)
            {
                return new GameBoostTuningSupportResult(false, "CPU AMD non identifie via RyzenSMU.", _identificationError);
            }

            if (_identity.CodeName != MatisseCodeName)
            {
                return new GameBoostTuningSupportResult(false,
                    $"Chemin de controle verifie uniquement pour Matisse ; CPU detecte : {_identity.CodeNameText}.");
            }

            // A readable current limit is required because Restore can only put back what
            // CaptureCurrentState was able to read.
            if (!TryReadCurrentLimits(out _, out var readError))
            {
                return new GameBoostTuningSupportResult(false,
                    $"Aucune lecture fiable de la limite actuellement configuree n'est disponible ; Restore exact non garanti. {readError}");
            }

            if (!PerformanceLabCandidateBuilder.HasExplicitValue(tuning))
            {
                return new GameBoostTuningSupportResult(false, "Aucune valeur de tuning CPU explicite dans le candidat.");
            }

            return new GameBoostTuningSupportResult(true,
                "Controle CPU PPT/TDC/EDC verifie en lecture (PM table 0x00240903) ; ecriture SMU documentee " +
                $"(0x{SetPptLimitMessage:X2}/0x{SetTdcVddLimitMessage:X2}/0x{SetEdcVddLimitMessage:X2}, encodage x1000) - " +
                "la toute premiere ecriture reelle doit rester un smoke same-value confirme manuellement via le Service.");
        }
    }

    /// <summary>
    /// Captures the three limits without writing to the SMU; the snapshot pairs them with the
    /// descriptor's device id and the UTC capture time.
    /// </summary>
    public GameBoostTuningCaptureResult CaptureCurrentState()
    {
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_identity is null)
            {
                return new GameBoostTuningCaptureResult(false, null, "CPU AMD non identifie.", _identificationError);
            }

            if (!TryReadCurrentLimits(out var limits, out var readError) || limits is null)
            {
                return new GameBoostTuningCaptureResult(false, null, "Capture refusee : aucune lecture fiable de la limite actuelle.", readError);
            }

            return new GameBoostTuningCaptureResult(true, new AmdCpuTuningSnapshot(
                Descriptor.DeviceId,
                DateTime.UtcNow,
                limits.PackagePowerTrackingWatts,
                limits.ThermalDesignCurrentAmps,
                limits.ElectricalDesignCurrentAmps), "Etat CPU AMD lisible capture sans ecriture SMU.");
        }
    }

    /// <summary>
    /// Writes PPT, then TDC, then EDC, skipping any the tuning leaves null; the first failed write
    /// returns Failed at once, so limits written before it stay in effect. A tuning with no CPU
    /// values returns Applied without any write.
    /// </summary>
    public GameBoostTuningApplyResult Apply(SentinelValidatedTuning tuning)
    {
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_identity is null || _identity.CodeName != MatisseCodeName)
            {
                return new GameBoostTuningApplyResult(GameBoostTuningApplyStatus.Failed,
                    "Provider CPU AMD non pret pour Apply.");
            }

            if (tuning.Cpu?.PackagePowerTrackingWatts is { } ppt)
            {
                if (!TrySetLimit(SetPptLimitMessage, ppt, out var error))
                {
                    return new GameBoostTuningApplyResult(GameBoostTuningApplyStatus.Failed, "Ecriture SMU PPT refusee ou non confirmee.", error);
                }
            }

            if (tuning.Cpu?.ThermalDesignCurrentAmps is { } tdc)
            {
                if (!TrySetLimit(SetTdcVddLimitMessage, tdc, out var error))
                {
                    return new GameBoostTuningApplyResult(GameBoostTuningApplyStatus.Failed, "Ecriture SMU TDC refusee ou non confirmee.", error);
                }
            }

            if (tuning.Cpu?.ElectricalDesignCurrentAmps is { } edc)
            {
                if (!TrySetLimit(SetEdcVddLimitMessage, edc, out var error))
                {
                    return new GameBoostTuningApplyResult(GameBoostTuningApplyStatus.Failed, "Ecriture SMU EDC refusee ou non confirmee.", error);
                }
            }

            return new GameBoostTuningApplyResult(GameBoostTuningApplyStatus.Applied,
                "Limite(s) SMU appliquee(s) et confirmee(s) par lecture immediate.");
        }
    }

    /// <summary>
    /// Writes the snapshot's values back in the same order as Apply without rechecking the CPU
    /// identity; a failure part-way leaves the earlier limits already restored.
    /// </summary>
    public GameBoostTuningRestoreResult Restore(GameBoostTuningSnapshot snapshot)
    {
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (snapshot is not AmdCpuTuningSnapshot cpu)
            {
                return new GameBoostTuningRestoreResult(false, "Snapshot incompatible avec le provider CPU AMD.");
            }

            if (cpu.PackagePowerTrackingWatts is { } ppt)
            {
                if (!TrySetLimit(SetPptLimitMessage, ppt, out var error))
                {
                    return new GameBoostTuningRestoreResult(false, "Restauration PPT non confirmee.", error);
                }
            }

            if (cpu.ThermalDesignCurrentAmps is { } tdc)
            {
                if (!TrySetLimit(SetTdcVddLimitMessage, tdc, out var error))
                {
                    return new GameBoostTuningRestoreResult(false, "Restauration TDC non confirmee.", error);
                }
            }

            if (cpu.ElectricalDesignCurrentAmps is { } edc)
            {
                if (!TrySetLimit(SetEdcVddLimitMessage, edc, out var error))
                {
                    return new GameBoostTuningRestoreResult(false, "Restauration EDC non confirmee.", error);
                }
            }

            return new GameBoostTuningRestoreResult(true, "Restauration SMU exacte confirmee par relecture immediate.");
        }
    }

    /// <summary>
    /// Converts the target to thousandths, sends it, then requires two confirmations: the SMU's
    /// first return word must echo the sent argument, and a fresh PM table read must show the
    /// matching limit within 0.01. For 88.5 W the argument is 88500, and a return of 88500 plus a
    /// table value of 88.5 passes.
    /// </summary>
    private bool TrySetLimit(byte message, double targetPhysicalUnits, out string? error)
    {
        error = null;
        // Zero, negatives, NaN and infinities are rejected before any SMU traffic, so the uint
        // cast below never sees a negative value.
        if (!double.IsFinite(targetPhysicalUnits) || targetPhysicalUnits <= 0)
        {
            error = "Valeur cible non finie ou non positive.";
            return false;
        }

        // Math.Round rounds to the nearest integer, so 88.1234 becomes 88123.4 and is sent as
        // 88123, and the echo is compared against that rounded value.
        var arg0 = (uint)Math.Round(targetPhysicalUnits * 1000d);
        // Only the first of the six argument words carries the value; the rest are sent as zero.
        var args = new uint[] { arg0, 0, 0, 0, 0, 0 };
        if (!_smu.TrySendCommand(message, args, out var returns, out var status, out error) || status != SmuStatusOk)
        {
            // When the accessor supplies no message, the status is reported in hex, so a non-OK
            // status on an otherwise successful call still gives a reason.
            error ??= $"SMU status={status:X2}";
            return false;
        }

        if (returns.Length == 0 || returns[0] != arg0)
        {
            error = "Readback SMU incoherent avec la valeur demandee.";
            return false;
        }

        if (!TryReadCurrentLimits(out var verified, out var readError) || verified is null)
        {
            error = $"Verification PM table apres ecriture impossible : {readError}";
            return false;
        }

        // The message id selects which decoded limit to compare; an id outside the three constants
        // yields null and fails the check.
        var actual = message switch
        {
            SetPptLimitMessage => verified.PackagePowerTrackingWatts,
            SetTdcVddLimitMessage => verified.ThermalDesignCurrentAmps,
            SetEdcVddLimitMessage => verified.ElectricalDesignCurrentAmps,
            _ => null
        };
        // Tolerance sur la comparaison flottante: lecture SMU = entier x1000, la valeur
        // cible peut contenir plus de 3 decimales (jusqu'a 0,001 W/A d'erreur d'arrondi).
        if (actual is null || Math.Abs(actual.Value - targetPhysicalUnits) > 0.01)
        {
            error = $"Readback PM table incoherent avec la valeur demandee (echo SMU confirme, mais etat effectif observe = {actual?.ToString("0.####") ?? "indisponible"}, " +
                    $"attendu {targetPhysicalUnits:0.####}).";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Applies the same identity and code name checks as CheckSupport, then returns only the live
    /// part of a fresh read; a successful limit read whose live block did not decode still fails
    /// with a generic reason.
    /// </summary>
    public bool TryReadLiveLimits(out CpuLiveLimitStatus? status, out string? reason)
    {
        status = null;
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_identity is null)
            {
                reason = "CPU AMD non identifie via RyzenSMU. " + _identificationError;
                return false;
            }

            if (_identity.CodeName != MatisseCodeName)
            {
                reason = $"Lecture en direct verifiee uniquement pour Matisse ; CPU detecte : {_identity.CodeNameText}.";
                return false;
            }

            if (!TryReadCurrentLimits(out var parsed, out reason) || parsed?.Live is null)
            {
                reason ??= "Etat en direct non decodable.";
                return false;
            }

            status = parsed.Live;
            reason = null;
            return true;
        }
    }

    /// <summary>
    /// Refreshes the PM table, reads the required number of quad words, decodes the three limits
    /// with the version resolved at construction, and accepts them only if all are finite and
    /// positive.
    /// </summary>
    private bool TryReadCurrentLimits(out CurrentLimits? limits, out string? reason)
    {
        limits = null;
        if (!_pmTableResolved)
        {
            reason = "Resolution de la PM table (unique, faite a la construction) a echoue : " + _pmTableResolveError;
            return false;
        }

        var pmVersion = _pmTableVersion;

        // Sur refus SMU_CmdRejectedPrereq, attendre une courte duree et reessayer ;
        // tout autre refus est definitif.
        string? updateError = null;
        // Example: prerequisite rejections on attempts one and two each sleep 500 ms, and a third
        // rejection returns without sleeping; any other error message, or a null one, fails on the
        // first attempt.
        for (var attempt = 1; attempt <= PmTableUpdateRetryAttempts; attempt++)
        {
            if (_smu.TryUpdatePmTable(out updateError))
            {
                updateError = null;
                break;
            }

            if (updateError is null || !updateError.Contains("SMU_CmdRejectedPrereq", StringComparison.Ordinal) ||
                attempt == PmTableUpdateRetryAttempts)
            {
                reason = $"Rafraichissement de la PM table impossible : {updateError}";
                return false;
            }

            Thread.Sleep(PmTableUpdateRetryDelay);
        }

        if (updateError is not null)
        {
            reason = $"Rafraichissement de la PM table impossible : {updateError}";
            return false;
        }

        if (!_smu.TryReadPmTable(Zen2PmTableMatisse.RequiredQuadWords, out var table, out var readError))
        {
            reason = $"Lecture de la PM table impossible : {readError}";
            return false;
        }

        if (!Zen2PmTableMatisse.TryDecode(pmVersion, table, out var ppt, out var tdc, out var edc, out var decodeError))
        {
            reason = decodeError;
            return false;
        }

        // One bad value discards all three, so callers never receive a partial set of limits.
        if (!float.IsFinite(ppt) || ppt <= 0f ||
            !float.IsFinite(tdc) || tdc <= 0f ||
            !float.IsFinite(edc) || edc <= 0f)
        {
            reason = "Valeurs PM table non finies ou non positives ; aucune limite retenue.";
            return false;
        }

        // Live status is optional: its decode result is ignored and Live stays null when decoding
        // fails, which only TryReadLiveLimits treats as an error.
        Zen2PmTableMatisse.TryDecodeLive(pmVersion, table, out var live, out _);

        limits = new CurrentLimits(ppt, tdc, edc, live);
        reason = null;
        return true;
    }

    /// <summary>
    /// Only the three CPU limit capabilities can become readable, and only when the constructor's
    /// read succeeded; the clock, voltage and percentage capabilities stay unknown. The device id
    /// uses the same prefix as the candidate id built by the factory.
    /// </summary>
    private static GameBoostTuningProviderDescriptor BuildDescriptor(AmdSmuCpuIdentity identity, CurrentLimits? verifiedLimits)
    {
        var vendor = "AMD";
        var deviceId = "AMD-SMU-" + identity.CodeNameText;
        var deviceName = $"AMD CPU ({identity.CodeNameText}, SMU v{identity.SmuVersion:X})";
        var reads = new GameBoostTuningReadCapabilities(
            GameBoostReadCapability.Unknown("MHz"),
            GameBoostReadCapability.Unknown("MHz"),
            GameBoostReadCapability.Unknown("V"),
            GameBoostReadCapability.Unknown("%"),
            GameBoostReadCapability.Unknown("%"))
        {
            CpuPackagePowerTracking = verifiedLimits?.PackagePowerTrackingWatts is { } ppt
                ? new GameBoostReadCapability(GameBoostReadCapabilityStatus.Readable, ppt, "W", SourceSensorId: "pawnio:rsmu:pm-table:0x00240903")
                : GameBoostReadCapability.Unknown("W"),
            CpuThermalDesignCurrent = verifiedLimits?.ThermalDesignCurrentAmps is { } tdc
                ? new GameBoostReadCapability(GameBoostReadCapabilityStatus.Readable, tdc, "A", SourceSensorId: "pawnio:rsmu:pm-table:0x00240903")
                : GameBoostReadCapability.Unknown("A"),
            CpuElectricalDesignCurrent = verifiedLimits?.ElectricalDesignCurrentAmps is { } edc
                ? new GameBoostReadCapability(GameBoostReadCapabilityStatus.Readable, edc, "A", SourceSensorId: "pawnio:rsmu:pm-table:0x00240903")
                : GameBoostReadCapability.Unknown("A")
        };

        return new GameBoostTuningProviderDescriptor(vendor, deviceId, deviceName, true, reads);
    }

    /// <summary>
    /// Repeated calls return without disposing the accessor again; afterwards every public method
    /// that takes the lock throws ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            _smu.Dispose();
            _disposed = true;
        }
    }

    /// <summary>
    /// Limits are held as doubles so they compare directly with tuning targets; Live carries the
    /// optional live status decoded from the same table.
    /// </summary>
    private sealed record CurrentLimits(
        double? PackagePowerTrackingWatts,
        double? ThermalDesignCurrentAmps,
        double? ElectricalDesignCurrentAmps,
        CpuLiveLimitStatus? Live = null);
}
