/*
 * Checks that the current process can open the PawnIO device. If opening fails with access denied
 * in a non-elevated process, it relaunches the same executable elevated with the same arguments
 * and exits. The device is only opened and closed as a probe, and no handle is kept. Every outcome
 * is written to one overwritten diagnostic file through Report, and callers on background paths
 * can pass false to suppress the elevation prompt.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Sentinel.Core.Services;

internal static class PawnIoAccessGuard
{
    private const string DevicePath = @"\\?\GLOBALROOT\Device\PawnIO";
    private const uint PawnIoDesiredAccess = 0x00000001u | 0x00000002u;
    private const uint FileShareReadWrite = 0x00000001u | 0x00000002u;
    private const uint OpenExisting = 3u;
    private const uint FileAttributeNormal = 0x00000080u;
    private const int ErrorAccessDenied = 5;

    public static void EnsureAccessibleOrRelaunch(bool allowElevationPrompt = true)
    {
        // Does nothing on operating systems other than Windows.
        if (!OperatingSystem.IsWindows())
            return;

        var open = TryOpenDevice();
        var elevated = IsProcessElevated();

        if (open.Success)
        {
            Report(
                "PawnIO device access check succeeded.\r\n" +
                $"Process elevated: {elevated}\r\n" +
                @"Device: \\?\GLOBALROOT\Device\PawnIO");
            return;
        }

        var hresult = HResultFromWin32(open.Win32Error);

        var baseReport =
            "PawnIO device access check failed.\r\n" +
            $"Process elevated: {elevated}\r\n" +
            @"Device: \\?\GLOBALROOT\Device\PawnIO" + "\r\n" +
            $"Win32 error: {open.Win32Error} " +
            $"(0x{open.Win32Error:X8}) - {open.Message}\r\n" +
            $"HRESULT: 0x{unchecked((uint)hresult):X8}";

        // Elevation is attempted only for an access-denied error in a process that is not an
        // administrator. For example, error 2, or any error in an elevated process, ends here.
        if (open.Win32Error != ErrorAccessDenied || elevated)
        {
            Report(baseReport + "\r\nNo elevation retry was attempted.");
            return;
        }

        if (!allowElevationPrompt)
        {
            Report(
                baseReport +
                "\r\nElevation prompt disallowed by caller (background path).");
            return;
        }

        try
        {
            var executable = Environment.ProcessPath
                ?? throw new InvalidOperationException(
                    "The current executable path is unavailable.");

            var startInfo = new ProcessStartInfo
            {
                FileName = executable,
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = AppContext.BaseDirectory
            };

            // Skip(1) drops the executable path, which GetCommandLineArgs returns first, so only
            // the remaining arguments are forwarded.
            foreach (var argument in Environment.GetCommandLineArgs().Skip(1))
                startInfo.ArgumentList.Add(argument);

            var process = Process.Start(startInfo)
                ?? throw new InvalidOperationException(
                    "Windows did not create the elevated process.");

            Report(
                baseReport +
                "\r\nAn elevated Sentinel process was started successfully. " +
                "The non-elevated process is exiting before hardware discovery.");

            // Reached only once the elevated process exists; if Start throws, the catch blocks log
            // the error and this process keeps running unelevated.
            Environment.Exit(0);
        }
        catch (Win32Exception ex)
        {
            // With the runas verb, this exception also covers the user declining the elevation
            // prompt.
            Report(
                baseReport +
                "\r\nElevation was not completed.\r\n" +
                $"Elevation Win32 error: {ex.NativeErrorCode} " +
                $"(0x{ex.NativeErrorCode:X8}) - {ex.Message}");
        }
        catch (Exception ex)
        {
            Report(
                baseReport +
                "\r\nElevation was not completed.\r\n" +
                ex.GetType().FullName + ": " + ex.Message);
        }
    }

    /// <summary>
    /// The using declaration closes the handle as the method returns, so the open is only a
    /// permission probe.
    /// </summary>
    private static PawnIoOpenResult TryOpenDevice()
    {
        using SafeFileHandle handle = CreateFileW(
            DevicePath,
            PawnIoDesiredAccess,
            FileShareReadWrite,
            IntPtr.Zero,
            OpenExisting,
            FileAttributeNormal,
            IntPtr.Zero);

        if (!handle.IsInvalid)
            return new PawnIoOpenResult(true, 0, "The operation completed successfully.");

        // Read right after the call, because SetLastError on the import preserves the error set by
        // CreateFileW.
        var error = Marshal.GetLastWin32Error();

        return new PawnIoOpenResult(
            false,
            error,
            new Win32Exception(error).Message);
    }

    /// <summary>
    /// Elevation is judged by whether the current identity is in the built-in Administrators role.
    /// </summary>
    private static bool IsProcessElevated()
    {
        using var identity = WindowsIdentity.GetCurrent();

        return new WindowsPrincipal(identity)
            .IsInRole(WindowsBuiltInRole.Administrator);
    }

    [DllImport(
        "kernel32.dll",
        SetLastError = true,
        CharSet = CharSet.Unicode,
        EntryPoint = "CreateFileW")]
    private static extern SafeFileHandle CreateFileW(
        string fileName,
        uint desiredAccess,
        uint shareMode,
        IntPtr securityAttributes,
        uint creationDisposition,
        uint flagsAndAttributes,
        IntPtr templateFile);

    /// <summary>
    /// Same mapping as in the temperature provider: 5 becomes 0x80070005, and zero or negative
    /// values pass through.
    /// </summary>
    private static int HResultFromWin32(int error)
    {
        return error > 0
            ? unchecked((int)0x80070000 | error)
            : error;
    }

    private readonly record struct PawnIoOpenResult(
        bool Success,
        int Win32Error,
        string Message);

    /// <summary>
    /// Overwrites the file on each call, so it holds only the last check's result; write failures
    /// are ignored.
    /// </summary>
    private static void Report(string text)
    {
        try
        {
            string debugDirectory = SentinelDiagnosticFiles.UserDirectory;

            Directory.CreateDirectory(debugDirectory);

            File.WriteAllText(
                System.IO.Path.Combine(
                    debugDirectory,
                    "pawnio-access-debug.txt"),
                $"EldeVo Sentinel PawnIO access guard - " +
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\r\n\r\n" +
                text + "\r\n",
                new UTF8Encoding(false));
        }
        catch
        {
            // Intentionally swallowed: diagnostics must not affect monitoring.
        }
    }
}
