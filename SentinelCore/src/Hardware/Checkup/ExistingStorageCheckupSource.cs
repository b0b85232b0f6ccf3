/*
 * Wraps a StorageMonitor snapshot read into a source result, turning a reported error text into a
 * warning and a thrown exception into a null result carrying its base message.
 */
using Sentinel.Core.Storage;

namespace Sentinel.Core.Hardware.Checkup;

internal sealed class ExistingStorageCheckupSource : IStorageCheckupSource
{
    private readonly StorageMonitor _storageMonitor = new(TimeSpan.Zero);

    public Task<HardwareSourceResult<StorageReadResult>> ReadStorageAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            var result = _storageMonitor.ReadSnapshot(true);
            // A non-blank Error still returns the snapshot and becomes its only warning; otherwise
            // the warning list is empty.
            var warnings = string.IsNullOrWhiteSpace(result.Error) ? Array.Empty<string>() : new[] { result.Error };
            return Task.FromResult(new HardwareSourceResult<StorageReadResult>(result, warnings, Array.Empty<string>()));
        }
        catch (Exception ex)
        {
            return Task.FromResult(new HardwareSourceResult<StorageReadResult>(
                null,
                new[] { "Storage/SMART V2 n'a pas pu fournir de snapshot." },
                new[] { ex.GetBaseException().Message }));
        }
    }
}
