/*
 * Keeps a bounded, time-ordered history of monitoring samples that readers query by time window.
 * Snapshots are converted to samples and all pass through one Add path. Under a single lock, that
 * path drops any sample whose timestamp is not strictly newer than the last one kept, so the ring
 * buffer stays in ascending order. Replace rebuilds the buffer from an arbitrary sequence after
 * sorting and de-duplicating it. Reads copy the buffer under the lock and filter the copy outside
 * it, and once the buffer is full each new sample overwrites the oldest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sentinel.Core.Models;

namespace Sentinel.Core.Monitoring;

public sealed class MonitoringHistory
{
    public const int DefaultCapacity = 1800;

    private readonly CircularBuffer<MonitoringSample> _samples;
    private readonly object _sync = new();
    /// <summary>
    /// Timestamp of the newest sample kept; it is null when empty, so the first sample after
    /// construction, Clear or an empty Replace is always accepted.
    /// </summary>
    private DateTime? _lastTimestamp;

    public MonitoringHistory(int capacity = DefaultCapacity)
    {
        _samples = new CircularBuffer<MonitoringSample>(capacity);
    }

    public int Capacity => _samples.Capacity;

    public int Count
    {
        get
        {
            lock (_sync)
            {
                return _samples.Count;
            }
        }
    }

    public void Add(SystemSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        var sample = new MonitoringSample(
            snapshot.Timestamp,
            snapshot.CpuLoadPercent,
            snapshot.CpuTemperatureC,
            snapshot.CpuFrequencyMhz,
            snapshot.GpuLoadPercent,
            snapshot.GpuTemperatureC,
            snapshot.GpuMemoryUsedMb,
            snapshot.GpuMemoryTotalMb,
            snapshot.MemoryLoadPercent,
            snapshot.UsedMemoryGb,
            snapshot.TotalMemoryGb,
            snapshot.DownloadBytesPerSecond,
            snapshot.UploadBytesPerSecond);

        Add(sample);
    }

    public void Add(MonitoringSample sample)
    {
        ArgumentNullException.ThrowIfNull(sample);

        lock (_sync)
        {
            // Out-of-order and duplicate timestamps are ignored silently rather than rejected with
            // an exception; for example, a second sample at t=5s after one at t=5s is dropped.
            if (_lastTimestamp is { } lastTimestamp && sample.Timestamp <= lastTimestamp)
            {
                return;
            }

            _samples.Add(sample);
            _lastTimestamp = sample.Timestamp;
        }
    }

    public void Replace(IEnumerable<MonitoringSample> samples)
    {
        ArgumentNullException.ThrowIfNull(samples);

        // Because OrderBy is stable, Last picks the latest-supplied sample for each timestamp, and
        // TakeLast keeps only the newest Capacity entries so none are overwritten when re-added;
        // default timestamps are excluded.
        var ordered = samples
            .Where(sample => sample.Timestamp != default)
            .OrderBy(sample => sample.Timestamp)
            .GroupBy(sample => sample.Timestamp)
            .Select(group => group.Last())
            .TakeLast(Capacity)
            .ToArray();

        // Sorting happens before taking the lock, so concurrent readers wait only for the refill.
        lock (_sync)
        {
            _samples.Clear();
            _lastTimestamp = null;

            foreach (var sample in ordered)
            {
                _samples.Add(sample);
                _lastTimestamp = sample.Timestamp;
            }
        }
    }

    public IReadOnlyList<MonitoringSample> GetSamples(MonitoringWindow window)
        => GetSamplesSince(DateTime.Now - window.ToTimeSpan());

    public IReadOnlyList<MonitoringSample> GetSamplesSince(DateTime cutoff)
    {
        MonitoringSample[] snapshot;
        lock (_sync)
        {
            // The copy is taken under the lock and filtered after releasing it.
            snapshot = _samples.Snapshot();
        }

        return snapshot.Where(sample => sample.Timestamp >= cutoff).ToArray();
    }

    public void Clear()
    {
        lock (_sync)
        {
            _samples.Clear();
            _lastTimestamp = null;
        }
    }
}

/// <summary>
/// Fixed-size ring that overwrites its oldest item when full; it has no locking of its own, and
/// MonitoringHistory wraps its Count, Add, Snapshot and Clear calls in its lock.
/// </summary>
internal sealed class CircularBuffer<T>
{
    private readonly T[] _items;
    private int _nextIndex;
    private int _count;

    public CircularBuffer(int capacity)
    {
        if (capacity <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(capacity));
        }

        _items = new T[capacity];
    }

    public int Capacity => _items.Length;

    public int Count => _count;

    public void Add(T item)
    {
        _items[_nextIndex] = item;
        _nextIndex = (_nextIndex + 1) % Capacity;

        if (_count < Capacity)
        {
            _count++;
        }
    }

    public T[] Snapshot()
    {
        if (_count == 0)
        {
            return [];
        }

        var snapshot = new T[_count];
        // Until the buffer fills, items sit at indices 0 to _count-1 in order; once full,
        // _nextIndex points at the oldest. For example, capacity 3 after adding A, B, C, D holds
        // [D, B, C] with _nextIndex 1, so the snapshot is B, C, D.
        var startIndex = _count == Capacity ? _nextIndex : 0;

        for (var index = 0; index < _count; index++)
        {
            snapshot[index] = _items[(startIndex + index) % Capacity];
        }

        return snapshot;
    }

    public void Clear()
    {
        // Clearing the array drops its references to old items, not just the counters.
        Array.Clear(_items);
        _nextIndex = 0;
        _count = 0;
    }
}
