using System.ComponentModel;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using Sentinel.Core.GameMode.PawnIo;

namespace Sentinel.Core.Drivers;

/// <summary>Downloads an installer to a path, reporting whole percents.</summary>
public interface IInstallerDownloader
{
    Task<DownloadOutcome> DownloadAsync(Uri source, string destinationPath, IProgress<int>? percent, CancellationToken cancellationToken);
}

/// <summary>Decides whether a downloaded installer is signed and by whom.</summary>
public interface IInstallerVerifier
{
    InstallerVerdict Verify(string path);
}

/// <summary>Runs an installer elevated and waits for it to end.</summary>
public interface IInstallerLauncher
{
    LaunchOutcome LaunchAndWait(string path, CancellationToken cancellationToken);
}

/// <summary>Reads the queues of files Windows replaces at the next start.</summary>
public interface IRebootProbe
{
    RebootSnapshot Read();
}

/// <summary>The files queued for replacement at the next start, at one moment.</summary>
public sealed record RebootSnapshot(IReadOnlyList<string> PendingFiles);

/// <summary>
/// Tells a reboot queued by an install from one that was already pending: only entries that appeared
/// since the snapshot taken before the launch count. Without a probe or a reading nothing is claimed.
/// </summary>
public static class RebootEvidence
{
    public static RebootSnapshot? TryRead(IRebootProbe? probe)
    {
        if (probe is null) return null;
        try
        {
            return probe.Read();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return null;
        }
    }

    public static bool QueuedSince(IRebootProbe? probe, RebootSnapshot? before) =>
        before is not null && TryRead(probe) is { } now
        && now.PendingFiles.Except(before.PendingFiles, StringComparer.OrdinalIgnoreCase).Any();
}

/// <summary>PendingFileRenameOperations of the Session Manager key.</summary>
public sealed class PendingFileRenameProbe : IRebootProbe
{
    public RebootSnapshot Read()
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager", writable: false);
        var entries = key?.GetValue("PendingFileRenameOperations") as string[] ?? [];
        return new RebootSnapshot(entries.Where(entry => !string.IsNullOrWhiteSpace(entry)).ToArray());
    }
}

/// <summary>Streams an installer to disk over the shared HTTP client; transfer failures become an outcome.</summary>
public sealed class HttpInstallerDownloader(HttpClient http) : IInstallerDownloader
{
    public async Task<DownloadOutcome> DownloadAsync(Uri source, string destinationPath, IProgress<int>? percent, CancellationToken cancellationToken)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destinationPath))!);
            using var response = await http.GetAsync(source, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength ?? 0;
            await using var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            await using var output = File.Create(destinationPath);
            var buffer = new byte[81920];
            long bytes = 0;
            var reported = -1;
            int read;
            while ((read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                bytes += read;
                // Percents are reported once each, and only when the server declared a size.
                if (total > 0 && (int)(bytes * 100 / total) is var now && now != reported)
                    percent?.Report(reported = now);
            }

            return new DownloadOutcome(true, bytes, null);
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or UnauthorizedAccessException)
        {
            return new DownloadOutcome(false, 0, exception.GetBaseException().Message);
        }
    }
}

/// <summary>
/// Authenticode through WinVerifyTrust (whole chain, file hash included), then the signer's subject
/// as the publisher. A file that cannot be checked is untrusted.
/// </summary>
public sealed class AuthenticodeInstallerVerifier : IInstallerVerifier
{
    public InstallerVerdict Verify(string path)
    {
        var sha256 = FileDigest.Sha256Hex(path);
        var bytes = new FileInfo(path).Length;
        try
        {
            var trust = new AuthenticodeSignatureVerifier(checkRevocation: false).VerifyAuthenticodeSignature(path);
            if (!trust.Trusted)
                return new InstallerVerdict(false, null, sha256, bytes, trust.Reason);
            // The signer is read from the signature itself; no loader replaces this call for signed files.
#pragma warning disable SYSLIB0057
            using var signer = X509Certificate.CreateFromSignedFile(path);
#pragma warning restore SYSLIB0057
            return new InstallerVerdict(true, signer.Subject, sha256, bytes, null);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return new InstallerVerdict(false, null, sha256, bytes, "signature illisible : " + exception.GetBaseException().Message);
        }
    }
}

/// <summary>Starts an installer through the elevation prompt and waits for its exit; a refused prompt is told apart.</summary>
public sealed class ElevatedInstallerLauncher : IInstallerLauncher
{
    private const int ErrorCancelled = 1223;

    public LaunchOutcome LaunchAndWait(string path, CancellationToken cancellationToken)
    {
        Process? process;
        try
        {
            process = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, Verb = "runas" });
        }
        catch (Win32Exception exception) when (exception.NativeErrorCode == ErrorCancelled)
        {
            return new LaunchOutcome(false, null, true, "élévation refusée par l'utilisateur");
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or PlatformNotSupportedException)
        {
            return new LaunchOutcome(false, null, false, exception.Message);
        }

        if (process is null) return new LaunchOutcome(false, null, false, "le programme d'installation n'a pas démarré");
        using (process)
        {
            // Cancelling ends the wait only; the installer keeps running.
            process.WaitForExitAsync(cancellationToken).GetAwaiter().GetResult();
            return new LaunchOutcome(true, process.ExitCode, false, string.Empty);
        }
    }
}
