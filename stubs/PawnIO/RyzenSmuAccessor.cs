// Stand-in for the SMU accessor over the PawnIO RyzenSMU module (a kernel driver module this build
// cannot load): no accessor can be opened, so the AMD tuning factory reports RyzenSMU unavailable.
namespace Sentinel.Core.GameMode;

public sealed class RyzenSmuAccessor : IAmdSmuAccessor
{
    private const string Unavailable = "Module PawnIO RyzenSMU non disponible.";

    private RyzenSmuAccessor()
    {
    }

    public static bool TryCreate(out RyzenSmuAccessor? accessor, out string? error)
    {
        accessor = null;
        error = Unavailable;
        return false;
    }

    public bool TryIdentify(out AmdSmuCpuIdentity? identity, out string? error) => throw new NotSupportedException(Unavailable);

    public bool TryResolvePmTable(out uint version, out ulong address, out string? error) => throw new NotSupportedException(Unavailable);

    public bool TryUpdatePmTable(out string? error) => throw new NotSupportedException(Unavailable);

    public bool TryReadPmTable(int quadWordCount, out ulong[] table, out string? error) => throw new NotSupportedException(Unavailable);

    public bool TrySendCommand(byte message, uint[] args, out uint[] returns, out byte status, out string? error) =>
        throw new NotSupportedException(Unavailable);

    public void Dispose()
    {
    }
}
