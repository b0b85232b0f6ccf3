namespace Sentinel.Core.Processes;

/// <summary>Publisher is the signer's name when the signature could be read.</summary>
public sealed record ProcessSignatureResult(ProcessSignatureStatus Status, string? Publisher);
