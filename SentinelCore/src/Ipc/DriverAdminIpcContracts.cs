/*
 * Result records that the driver admin handler returns as IPC payloads for restore points, install
 * jobs, job status and package removal.
 */
namespace Sentinel.Core.Ipc;

public sealed record DriverRestorePointIpcResult(
    string Status,
    string Name,
    string Reason);

public sealed record DriverJobStartIpcResult(string JobId, string ErrorCode);

public sealed record DriverJobStatusIpcResult(Sentinel.Core.Drivers.WindowsUpdateJobState State);

public sealed record DriverPackageRemoveIpcResult(
    bool Succeeded,
    string ErrorCode,
    string Detail);
