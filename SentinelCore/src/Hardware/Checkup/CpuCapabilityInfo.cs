namespace Sentinel.Core.Hardware.Checkup
{
    /// <summary>
    /// Describes the cpu capability.
    /// </summary>
    /// <param name="Manufacturer">The manufacturer.</param>
    /// <param name="Model">The model.</param>
    /// <param name="Architecture">The architecture.</param>
    /// <param name="PhysicalCoreCount">The physical core count.</param>
    /// <param name="LogicalProcessorCount">The logical processor count.</param>
    /// <param name="NominalFrequencyMhz">The nominal frequency mhz.</param>
    /// <param name="ObservedFrequencyMhz">The observed frequency mhz.</param>
    /// <param name="BoostCapability">The boost capability.</param>
    /// <param name="VirtualizationCapability">The virtualization capability.</param>
    /// <param name="TuningCapability">The tuning capability.</param>
    public sealed record CpuCapabilityInfo(
        string Manufacturer,
        string Model,
        string Architecture,
        int? PhysicalCoreCount,
        int? LogicalProcessorCount,
        double? NominalFrequencyMhz,
        double? ObservedFrequencyMhz,
        CapabilitySupport BoostCapability,
        CapabilitySupport VirtualizationCapability,
        CapabilitySupport TuningCapability)
    {
        /// <summary>
        /// Gets processor id.
        /// </summary>
        public string? ProcessorId { get; init; }
    }
}
