using System;
using System.Collections.Generic;
using System.Linq;

namespace Sentinel.Core.GameMode;

/// <summary>
/// The validated, immutable multi-profile fan setup (v1.5.45). Holds up to <see cref="MaxProfiles"/> named
/// profiles, which one is in effect, and a local night schedule. Parsed once from the wire
/// (<see cref="FanCurveProfileSet"/>) at the management-API edge; the arbiter reads <see cref="InEffect"/>
/// each poll, so an out-of-range time, an unknown id or a single-point curve can never reach the controller.
/// </summary>
public sealed class FanCurveProfiles
{
    /// <summary>The most profiles a setup may hold (a small fixed palette, enough for a quiet/balanced/performance trio).</summary>
    public const int MaxProfiles = 8;

    /// <summary>Longest allowed profile name (after trimming).</summary>
    public const int MaxNameLength = 40;

    /// <summary>The name given to the synthesized default profile (kept for storage compatibility; clients localize by id / known names).</summary>
    public const string DefaultProfileName = "Par défaut";

    /// <summary>
    /// Private so every instance passes TryCreate; Active's First relies on that check of
    /// ActiveProfileId and would throw without it.
    /// </summary>
    private FanCurveProfiles(FanCurveProfileSet set, IReadOnlyList<FanCurveProfile> profiles)
    {
        Set = set;
        Profiles = profiles;
    }

    /// <summary>The validated wire form (profiles are normalized + constrained curves; schedule clamped and pointed at a real profile).</summary>
    public FanCurveProfileSet Set { get; }

    /// <summary>The validated profiles, in the set's order.</summary>
    public IReadOnlyList<FanCurveProfile> Profiles { get; }

    /// <summary>The user-selected profile (the manual default). Never null.</summary>
    public FanCurveProfile Active => Profiles.First(p => p.Id == Set.ActiveProfileId);

    /// <summary>The profile that currently governs the fans: the scheduled night one when that schedule window is
    /// active right now, otherwise <see cref="Active"/>.</summary>
    public FanCurveProfile InEffect(DateTime localNow)
    {
        var schedule = Set.Schedule;
        if (schedule.Enabled && schedule.ProfileId is { } scheduled && schedule.Contains(localNow))
        {
            // After TryCreate an enabled schedule always names an existing profile; if the lookup
            // misses anyway, Active governs rather than null.
            var asleep = Profiles.FirstOrDefault(p => p.Id == scheduled);
            if (asleep is not null) return asleep;
        }
        return Active;
    }

    /// <summary>One profile holding the stock curve (also the fallback for a set that fails validation).</summary>
    public static FanCurveProfiles Default() => FromSingleCurve(FanCustomCurve.Default.Points);

    /// <summary>A one-profile setup wrapping an existing single curve — used to seed the very first run from the old
    /// `GAMING_FAN_CURVE` override so an upgrade keeps the user's curve.</summary>
    public static FanCurveProfiles FromSingleCurve(IReadOnlyList<FanCurvePoint> points)
    {
        var profile = new FanCurveProfileData(Guid.NewGuid(), DefaultProfileName, PerRole: false, points, null, null, null, FanSmoothing.Off);
        // Each call mints a new Guid. Points that FanCustomCurve rejects yield the stock-curve
        // setup instead of an error.
        return TryCreate(new FanCurveProfileSet(profile.Id, new[] { profile }, FanNightSchedule.Disabled), out var built, out _)
            ? built! : Default();
    }

    /// <summary>Validates a wire profile set. Fails closed: on any malformed profile, duplicate/unknown id, a
    /// profile without a usable curve, or a schedule pointing at a missing profile, returns false with an error.</summary>
    public static bool TryCreate(FanCurveProfileSet? set, out FanCurveProfiles? profiles, out string? errorCode)
    {
        profiles = null;
        errorCode = null;

        var source = set?.Profiles ?? Array.Empty<FanCurveProfileData>();
        // A null set, an empty list, more than MaxProfiles entries or a null entry all fail as
        // "profiles-count".
        if (set is null || source.Count < 1 || source.Count > MaxProfiles || source.Any(profile => profile is null))
        {
            errorCode = "profiles-count";
            return false;
        }

        // Duplicates show as fewer distinct ids than entries: ids A, A, B give 2 against 3.
        if (source.Any(profile => profile.Id == Guid.Empty) || source.Select(profile => profile.Id).Distinct().Count() != source.Count)
        {
            errorCode = "profile-id";
            return false;
        }

        // A null name counts as empty. Trimming comes first, so "  Quiet " is 5 characters, and it
        // collides with "quiet" under the ordinal case-insensitive check.
        var names = source.Select(profile => (profile.Name ?? string.Empty).Trim()).ToArray();
        if (names.Any(name => name.Length < 1 || name.Length > MaxNameLength)
            || names.Distinct(StringComparer.OrdinalIgnoreCase).Count() != names.Length)
        {
            errorCode = "profile-name";
            return false;
        }

        var built = new List<FanCurveProfile>();
        var normalized = new List<FanCurveProfileData>();
        for (var i = 0; i < source.Count; i++)
        {
            var profile = source[i];
            // Catches numeric values cast into FanSmoothing that name no member.
            if (!Enum.IsDefined(profile.Smoothing))
            {
                errorCode = "smoothing";
                return false;
            }

            // The common curve is required even on a per-role profile; the curve's own error code
            // is passed out unchanged.
            if (!FanCustomCurve.TryCreate(profile.Points, out var common, out errorCode)) return false;

            // v1.5.45 per-role curves: a multi-curve profile must carry all three role curves (each itself a
            // usable, monotonic curve); they are normalized to raw order for the daemon's strict parser.
            FanCustomCurve? cpu = null, gpu = null, caseCurve = null;
            if (profile.PerRole)
            {
                if (profile.CpuPoints is null || profile.GpuPoints is null || profile.CasePoints is null)
                {
                    errorCode = "curve-missing";
                    return false;
                }
                // Short-circuits, so errorCode names the first role curve that fails, CPU before
                // GPU before Case.
                if (!FanCustomCurve.TryCreate(profile.CpuPoints, out cpu, out errorCode)
                    || !FanCustomCurve.TryCreate(profile.GpuPoints, out gpu, out errorCode)
                    || !FanCustomCurve.TryCreate(profile.CasePoints, out caseCurve, out errorCode))
                {
                    return false;
                }
            }

            built.Add(new FanCurveProfile(profile.Id, names[i], common, cpu, gpu, caseCurve, profile.Smoothing));
            // The stored wire form holds the curves' normalized points, not the submitted ones;
            // role points sent with PerRole false are dropped.
            normalized.Add(new FanCurveProfileData(profile.Id, names[i], profile.PerRole, common.Points,
                cpu?.Points, gpu?.Points, caseCurve?.Points, profile.Smoothing));
        }

        if (built.All(profile => profile.Id != set.ActiveProfileId))
        {
            errorCode = "active-missing";
            return false;
        }

        var schedule = set.Schedule ?? FanNightSchedule.Disabled;
        if (schedule.Enabled)
        {
            // Minutes since midnight, 0 to 1439; 22:30 is 1350. A start later than the end is not
            // rejected here.
            if (schedule.FromMinute is < 0 or > 1439 || schedule.ToMinute is < 0 or > 1439)
            {
                errorCode = "schedule-time";
                return false;
            }
            if (schedule.FromMinute == schedule.ToMinute)
            {
                errorCode = "schedule-window";
                return false;
            }
            if (schedule.ProfileId is not { } scheduled || built.All(profile => profile.Id != scheduled))
            {
                errorCode = "schedule-profile";
                return false;
            }
        }

        // A disabled schedule with out‑of‑range/stale fields is harmless — clamp its times and drop a profile id
        // that no longer exists.
        var keep = schedule.ProfileId;
        // For an enabled schedule the clamps change nothing and the id is kept, since both were
        // checked above.
        var normalizedSchedule = schedule with
        {
            FromMinute = Math.Clamp(schedule.FromMinute, 0, 1439),
            ToMinute = Math.Clamp(schedule.ToMinute, 0, 1439),
            ProfileId = keep is { } id && built.Any(profile => profile.Id == id) ? id : null
        };

        profiles = new FanCurveProfiles(
            new FanCurveProfileSet(set.ActiveProfileId, normalized, normalizedSchedule),
            built);
        return true;
    }
}
