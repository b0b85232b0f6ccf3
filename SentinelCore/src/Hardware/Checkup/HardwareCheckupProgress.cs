namespace Sentinel.Core.Hardware.Checkup
{
    /// <summary>
    /// Describes the progress of a hardware checkup operation.
    /// </summary>
    /// <param name="Stage">The current stage of the checkup operation.</param>
    /// <param name="Percent">The percent complete for the current operation from 0 to 100.</param>
    /// <param name="Message">The message describing the current operation.</param>
    /// <param name="IsCompleted">A value indicating whether the checkup operation completed.</param>
    public sealed record HardwareCheckupProgress(
        HardwareCheckupStage Stage,
        int Percent,
        string Message,
        bool IsCompleted);
}
