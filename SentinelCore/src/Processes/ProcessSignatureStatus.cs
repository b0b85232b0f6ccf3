/*
 * Gives the result of a signature check; Unknown is first, so it is the default value.
 */
namespace Sentinel.Core.Processes;

public enum ProcessSignatureStatus
{
    Unknown,
    Valid,
    Unsigned,
    Untrusted
}
