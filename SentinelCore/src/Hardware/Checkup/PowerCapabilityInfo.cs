/*
 * Describes the active power plan, the other available plans and the power source.
 */
using System.Collections.Generic;

namespace Sentinel.Core.Hardware.Checkup;

/// <summary>
/// The bool? flags allow null as a third state, separate from false.
/// </summary>
public sealed record PowerCapabilityInfo(
    string ActivePlanId,
    string ActivePlanName,
    IReadOnlyList<string> AvailablePlans,
    bool? IsCustomOrOemPlan,
    bool? IsOnAcPower,
    bool? HasBattery,
    CapabilitySupport PowerManagementCapability);
