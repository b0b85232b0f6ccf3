namespace Sentinel.Core.GameMode;

/// <summary>
/// CodeName is the SMU module's code-name number (3 is Matisse); CodeNameText its name.
/// </summary>
public sealed record AmdSmuCpuIdentity(int CodeName, string CodeNameText, uint SmuVersion);

/// <summary>
/// Access to the AMD System Management Unit: identification, PM table and mailbox commands. Every
/// call reports failure through its error text instead of throwing.
/// </summary>
public interface IAmdSmuAccessor : IDisposable
{
    bool TryIdentify(out AmdSmuCpuIdentity? identity, out string? error);

    bool TryResolvePmTable(out uint version, out ulong address, out string? error);

    /// <summary>
    /// Asks the SMU to refresh the PM table; a refusal that may pass on retry carries
    /// "SMU_CmdRejectedPrereq" in its error.
    /// </summary>
    bool TryUpdatePmTable(out string? error);

    bool TryReadPmTable(int quadWordCount, out ulong[] table, out string? error);

    /// <summary>
    /// Sends one mailbox message; status 1 is OK and returns holds the argument words read back.
    /// </summary>
    bool TrySendCommand(byte message, uint[] args, out uint[] returns, out byte status, out string? error);
}

public static class AmdSmuCodeNames
{
    /// <summary>
    /// Only the code names the tuning path knows are named; any other number reads "CodeName-N".
    /// </summary>
    public static string ToText(int codeName) => codeName switch
    {
        3 => "Matisse",
        _ => "CodeName-" + codeName
    };
}
