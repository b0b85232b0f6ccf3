using System.Runtime.InteropServices;

namespace Sentinel.Core.GameMode.PawnIo;

/// <summary>Trusted is true only when Windows accepted the file's Authenticode signature and chain.</summary>
public sealed record AuthenticodeVerificationResult(bool Trusted, string Reason);

/// <summary>
/// Verifies a file's embedded Authenticode signature with WinVerifyTrust (no UI). Without the Windows
/// trust provider (other systems) every file is reported untrusted.
/// </summary>
public sealed class AuthenticodeSignatureVerifier
{
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
    private const uint UiNone = 2, RevokeNone = 0, RevokeWholeChain = 1, ChoiceFile = 1, RevocationCheckNone = 0x10;

    private readonly bool _checkRevocation;

    /// <param name="checkRevocation">True checks the whole chain for revocation (online); false checks none.</param>
    public AuthenticodeSignatureVerifier(bool checkRevocation) => _checkRevocation = checkRevocation;

    public AuthenticodeVerificationResult VerifyAuthenticodeSignature(string path)
    {
        if (!File.Exists(path)) return new(false, "Fichier a verifier introuvable.");
        var filePath = Marshal.StringToHGlobalUni(Path.GetFullPath(path));
        var fileInfo = Marshal.AllocHGlobal(Marshal.SizeOf<FileInfo>());
        try
        {
            Marshal.StructureToPtr(new FileInfo { Size = (uint)Marshal.SizeOf<FileInfo>(), FilePath = filePath }, fileInfo, false);
            var data = new TrustData
            {
                Size = (uint)Marshal.SizeOf<TrustData>(),
                UiChoice = UiNone,
                RevocationChecks = _checkRevocation ? RevokeWholeChain : RevokeNone,
                UnionChoice = ChoiceFile,
                File = fileInfo,
                ProviderFlags = _checkRevocation ? 0 : RevocationCheckNone
            };
            var action = GenericVerifyV2;
            var status = WinVerifyTrust(IntPtr.Zero, ref action, ref data);
            return status == 0
                ? new(true, "Signature Authenticode valide.")
                : new(false, $"Signature Authenticode refusee (0x{status:X8}).");
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return new(false, "Verification Authenticode indisponible sur ce systeme.");
        }
        finally
        {
            Marshal.FreeHGlobal(fileInfo);
            Marshal.FreeHGlobal(filePath);
        }
    }

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);

    [StructLayout(LayoutKind.Sequential)]
    private struct FileInfo
    {
        public uint Size;
        public IntPtr FilePath;
        public IntPtr FileHandle;
        public IntPtr KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct TrustData
    {
        public uint Size;
        public IntPtr PolicyCallbackData;
        public IntPtr SipClientData;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public IntPtr File;
        public uint StateAction;
        public IntPtr StateData;
        public IntPtr UrlReference;
        public uint ProviderFlags;
        public uint UiContext;
        public IntPtr SignatureSettings;
    }
}
