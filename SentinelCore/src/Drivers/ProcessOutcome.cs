namespace Sentinel.Core.Drivers;

/// <summary>
/// A child process finished: its exit code and output.
/// </summary>
/// <param name="TimedOut">Whether it ran past its timeout.</param>
public sealed record ProcessOutcome(int ExitCode, string Output, bool TimedOut);
