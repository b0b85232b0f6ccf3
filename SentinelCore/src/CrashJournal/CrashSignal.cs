/*
 * A timed event, by kind and detail, listed on a shutdown record.
 */
namespace Sentinel.Core.CrashJournal;

public sealed record CrashSignal(DateTime TimeUtc, CrashSignalKind Kind, string Detail);
