using System;
using System.Collections.Generic;

namespace Sentinel.Core.GameMode;

/// <summary>The wire form of the multi-profile fan setup: which profile is selected, every profile, and the night schedule.</summary>
public sealed record FanCurveProfileSet(Guid ActiveProfileId, IReadOnlyList<FanCurveProfileData> Profiles, FanNightSchedule Schedule);

/// <summary>The current profile setup together with the profile that governs the fans right now.</summary>
public sealed record FanProfilesStatus(FanCurveProfileSet Set, Guid EffectiveProfileId);

/// <summary>Outcome of replacing the profile setup: success, an error code when rejected, and the resulting status.</summary>
public sealed record FanProfilesSetResult(bool Success, string? ErrorCode, FanProfilesStatus? Status);
