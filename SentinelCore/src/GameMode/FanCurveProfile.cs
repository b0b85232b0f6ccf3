using System;

namespace Sentinel.Core.GameMode;

/// <summary>
/// One named fan‑speed profile (v1.5.45). The <see cref="FanCurveProfiles"/> model bundles several of
/// these + a local night schedule, so the user can keep separate quiet / balanced / performance curves for
/// the daytime while a schedule silences the fans at night. A profile is standalone (not tied to a preset).
/// Reuses the exact constrained <see cref="FanCustomCurve"/>, <see cref="FanSmoothing"/> and
/// <see cref="FanChannelKind"/> primitives the existing arbiter / editor use — nothing is duplicated.
///
/// Per v1.5.45 the curves are <b>per role</b>: every profile carries its own CPU, GPU and Case curve. A
/// profile authored before that has no role curves (<see cref="PerRole"/> = false) and keeps using its
/// single <see cref="Common"/> curve for every channel, exactly as before — so older profiles are
/// unchanged. <see cref="CurveFor"/> is the one place that decides which curve a given channel uses.
/// </summary>
public sealed class FanCurveProfile
{
    // constructed only by FanCurveProfiles.TryCreate (which validates all of this), hence internal.
    internal FanCurveProfile(System.Guid id, string name,
        FanCustomCurve common, FanCustomCurve? cpu, FanCustomCurve? gpu, FanCustomCurve? caseCurve,
        FanSmoothing smoothing)
    {
        // No checks here: every argument comes from TryCreate, which passes already-built curves
        // and sets cpu, gpu and caseCurve either all together or all null.
        Id = id;
        // Name arrives trimmed and is unique among the set's profiles, ignoring case.
        Name = name;
        Common = common;
        // PerRole is true only when all three role curves are non-null; with any one missing,
        // CurveFor uses Common for every channel, CPU and GPU included.
        Cpu = cpu;
        Gpu = gpu;
        Case = caseCurve;
        // TryCreate has already rejected smoothing values that name no FanSmoothing member.
        Smoothing = smoothing;
    }

    /// <summary>Stable identity, referenced by night schedules and the active-profile selector.</summary>
    public System.Guid Id { get; }

    /// <summary>The raw user name. The daemon does not interpret it; the client owns localized display fallback.</summary>
    public string Name { get; }

    /// <summary>The single fan curve (fallback/legacy). When <see cref="PerRole"/> is false this drives every
    /// fan channel; when true it still drives the (optional) custom radiators but CPU/GPU/Case use their own
    /// curve below.</summary>
    public FanCustomCurve Common { get; }

    /// <summary>This profile's dedicated CPU curve, or null when the profile is single-curve (legacy).</summary>
    public FanCustomCurve? Cpu { get; }

    /// <summary>This profile's dedicated GPU curve, or null when the profile is single-curve (legacy).</summary>
    public FanCustomCurve? Gpu { get; }

    /// <summary>This profile's dedicated Case curve, or null when the profile is single-curve (legacy).</summary>
    public FanCustomCurve? Case { get; }

    /// <summary>Slew profile applied while this profile is the one in effect, so switching profiles is
    /// immediately heard (no stale smoothed percent during a quiet night profile).</summary>
    public FanSmoothing Smoothing { get; }

    /// <summary>True when this profile carries its own CPU/GPU/Case curves (v1.5.45 per-role curves).</summary>
    public bool PerRole => Cpu is not null && Gpu is not null && Case is not null;

    /// <summary>The curve that drives a given fan channel under this profile: the channel's own role curve when
    /// per-role, otherwise (and for pumps and unknown channels) the single <see cref="Common"/> curve.</summary>
    public FanCustomCurve CurveFor(FanChannelKind kind) => PerRole
        ? kind switch { FanChannelKind.Cpu => Cpu!, FanChannelKind.Gpu => Gpu!, FanChannelKind.Case => Case!, _ => Common }
        : Common;
}
