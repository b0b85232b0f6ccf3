namespace Sentinel.Core.Hardware.Memory;

/// <summary>
/// One-time-per-process cache over <see cref="MemorySpeedAdvisor"/>, so the WMI read is not
/// repeated — installed memory does not change for the life of the process. The reader is a
/// constructor parameter rather than a static, so tests can drive it without WMI.
/// </summary>
public sealed class MemorySpeedAdviceProvider
{
    private readonly Func<IReadOnlyList<MemoryModuleSpeedInfo>> _reader;
    private Task<MemorySpeedAdvice?>? _task;
    private readonly object _gate = new();

    /// <param name="reader">Omit to read live hardware via <see cref="WindowsMemoryModuleSpeedReader.Read"/>.</param>
    public MemorySpeedAdviceProvider(Func<IReadOnlyList<MemoryModuleSpeedInfo>>? reader = null) =>
        _reader = reader ?? WindowsMemoryModuleSpeedReader.Read;

    /// <summary>The once-per-process result, or null while that first WMI query is still running.
    /// Null also forever after a WMI failure: the failed read is cached and never retried, which
    /// is correct for a value that cannot change while the process is running.</summary>
    public MemorySpeedAdvice? GetAdvice()
    {
        Task<MemorySpeedAdvice?> task;
        lock (_gate)
        {
            // The lock makes concurrent first callers share one Task, so the reader runs at most
            // once per instance.
            _task ??= Task.Run(ReadOnce);
            task = _task;
        }

        // This never blocks. Callers polling before the read finishes get null, which looks the
        // same as "no finding".
        return task.IsCompletedSuccessfully ? task.Result : null;
    }

    private MemorySpeedAdvice? ReadOnce()
    {
        try
        {
            return MemorySpeedAdvisor.Evaluate(_reader());
        }
        catch
        {
            return null;
        }
    }
}
