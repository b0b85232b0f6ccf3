/*
 * Reads the CPU temperature from an ITE IT8689E Super I/O chip through the PawnIO bridge and ISA
 * bus mutex, which it reaches by reflection inside the LibreHardwareMonitor assembly. On each
 * read, TryReadCpuTemperature binds the bridge lazily with EnsureBridge, takes the ISA mutex, and
 * probes the chip once with Initialize to find its hardware monitor ports. It then reads six
 * temperature registers through an index/data port pair. All port traffic goes through
 * PioWrite/PioRead, then ExecOne or ExecNoOutput, then ExecuteHr, and a failing HRESULT becomes a
 * PawnIoCallException. Failures return null or a cached value and are described in one overwritten
 * diagnostic file.
 */
using System.ComponentModel;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace Sentinel.Core.Services;

/// <summary>
/// Owns the PawnIO module instance it loads, and Dispose closes that instance.
/// </summary>
internal sealed class GigabyteIt8689TemperatureProvider : IDisposable
{
    /// <summary>
    /// Every reflected type is looked up in the assembly that defines LibreHardwareMonitor's
    /// Computer class.
    /// </summary>
    private readonly Assembly _assembly = typeof(LibreHardwareMonitor.Hardware.Computer).Assembly;

    private const ushort ExpectedChipId = 0x8689;
    /// <summary>
    /// Logical device number written to Super I/O register 0x07 to select the environment
    /// controller before its base address is read.
    /// </summary>
    private const byte EnvironmentControllerLdn = 0x04;
    /// <summary>
    /// Third of six consecutive temperature registers read on each cycle; the loop starts two below
    /// it, so this register lands at index 2.
    /// </summary>
    private const byte CpuTemperatureRegister = 0x2B;
    private const string LpcIoResourceName =
        "LibreHardwareMonitor.Resources.PawnIo.LpcIO.bin";

    /// <summary>
    /// Reflection handles set by EnsureBridge; they stay null until the first TryReadCpuTemperature
    /// call.
    /// </summary>
    private System.Type? _pawnIoType;
    private System.Type? _mutexesType;
    private object? _pawnIo;
    private MethodInfo? _executeHr;
    private MethodInfo? _closePawnIo;
    private MethodInfo? _waitIsa;
    private MethodInfo? _releaseIsa;
    private PropertyInfo? _isLoaded;

    /// <summary>
    /// Set only by a successful Initialize; the index and data ports sit at the monitor base plus 5
    /// and plus 6.
    /// </summary>
    private ushort _configPort;
    private ushort _monitorBase;
    private ushort _monitorIndexPort;
    private ushort _monitorDataPort;

    /// <summary>
    /// _initialized is cleared after any exception so the next read probes the chip again.
    /// </summary>
    private bool _initialized;
    private bool _disposed;
    /// <summary>
    /// Starts at MinValue so the first call is never throttled.
    /// </summary>
    private DateTime _lastAttemptUtc = DateTime.MinValue;
    /// <summary>
    /// Cached result returned during the throttle window; null when the last attempt produced no
    /// plausible value.
    /// </summary>
    private double? _lastValidTemperature;
    /// <summary>
    /// Last text handed to Report, used to skip rewriting identical diagnostics.
    /// </summary>
    private string? _lastDebug;
    private string? _pawnIoLoadFailure;

    public double? TryReadCpuTemperature()
    {
        if (_disposed)
            return null;

        // Calls within 850 ms of the previous attempt return its result without touching hardware.
        // For example, calls at 0 ms and 500 ms share one read, and a call at 900 ms reads again.
        if ((DateTime.UtcNow - _lastAttemptUtc).TotalMilliseconds < 850d)
            return _lastValidTemperature;

        _lastAttemptUtc = DateTime.UtcNow;
        // Cleared up front so every failure path below returns null, not a stale value.
        _lastValidTemperature = null;

        var isaLocked = false;

        try
        {
            EnsureBridge();

            // When the module is not loaded, no port I/O is attempted, and the message built once
            // in EnsureBridge is reported if there is one.
            if (!IsModuleLoaded())
            {
                Report(_pawnIoLoadFailure ?? "PawnIO LpcIO module is NOT loaded.\r\nNo hardware access was attempted.");
                return _lastValidTemperature;
            }

            // The ISA mutex stays held through initialization and all port reads, and the outer
            // finally releases it only if it was acquired.
            isaLocked = WaitIsaBus(2000);

            if (!isaLocked)
            {
                Report("ISA bus mutex timeout after 2000 ms.");
                return _lastValidTemperature;
            }

            // Chip discovery runs under the lock and only until it succeeds once; a false result
            // leaves _initialized unset, so the next call retries.
            if (!_initialized && !Initialize())
                return _lastValidTemperature;

            // Hardware monitor register 0x06 is read before the temperatures so its bank bits can
            // be put back afterwards.
            var originalBank = ReadPio(
                _monitorIndexPort,
                _monitorDataPort,
                0x06,
                "read bank register");

            // The bank is changed only when bit 5 or 6 is set. For example, 0x46 is written as
            // 0x06 for the reads and restored to 0x46 in the finally.
            var restoreBank = (originalBank & 0b0110_0000) != 0;

            try
            {
                if (restoreBank)
                {
                    WritePio(
                        _monitorIndexPort,
                        _monitorDataPort,
                        0x06,
                        (byte)(originalBank & ~0b0110_0000),
                        "select bank 0");
                }

                var temperatures = new sbyte[6];

                // Reads registers 0x29 through 0x2E, from two below the CPU register to three
                // above it.
                for (var index = 0; index < temperatures.Length; index++)
                {
                    var raw = ReadPio(
                        _monitorIndexPort,
                        _monitorDataPort,
                        (byte)(CpuTemperatureRegister - 2 + index),
                        $"read temperature #{index + 1}");

                    // Values are signed bytes, so raw 0xFF becomes -1 and raw 0x2D becomes 45.
                    temperatures[index] = unchecked((sbyte)raw);
                }

                // Index 2 is register 0x2B.
                var cpu = temperatures[2];

                // Only 5 to 125 C is accepted; any other value is reported along with all six
                // readings, and null is returned.
                if (cpu >= 5 && cpu <= 125)
                {
                    _lastValidTemperature = cpu;

                    Report(
                        "SUCCESS\r\n" +
                        $"Chip ID: 0x{ExpectedChipId:X4}\r\n" +
                        $"Config port: 0x{_configPort:X2}/0x{_configPort + 1:X2}\r\n" +
                        $"Hardware monitor base: 0x{_monitorBase:X4}\r\n" +
                        $"Bank before read: 0x{originalBank:X2}\r\n" +
                        FormatTemps(temperatures) +
                        $"\r\nSelected CPU temperature: {cpu} C");

                    return cpu;
                }

                Report(
                    "IT8689E is accessible, but temp3 is not plausible.\r\n" +
                    $"Hardware monitor base: 0x{_monitorBase:X4}\r\n" +
                    FormatTemps(temperatures));

                return _lastValidTemperature;
            }
            finally
            {
                // The restore runs on both success and failure, and a failed restore is swallowed
                // so it cannot replace the pending result or exception.
                if (restoreBank)
                {
                    try
                    {
                        WritePio(
                            _monitorIndexPort,
                            _monitorDataPort,
                            0x06,
                            originalBank,
                            "restore previous bank");
                    }
                    catch
                    {
                        // Intentionally swallowed: restoring the bank is best-effort cleanup.
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Reflection wraps bridge exceptions in TargetInvocationException, so the inner
            // exception is the one reported.
            var actual = Unwrap(ex);

            Report(
                "IT8689E status-aware provider error.\r\n" +
                actual.GetType().FullName + ": " + actual.Message + "\r\n\r\n" +
                actual.StackTrace);

            // Makes the next call run Initialize and probe the chip again.
            _initialized = false;
            return _lastValidTemperature;
        }
        finally
        {
            if (isaLocked)
                ReleaseIsaBus();
        }
    }

    private bool Initialize()
    {
        // Collects every probe step into one log, which is written by Report on a match or after
        // both slots fail.
        var log = new StringBuilder();

        log.AppendLine("PawnIO status-aware Super I/O probe:");
        log.AppendLine($"PawnIO module loaded: {IsModuleLoaded()}");

        // Tries slot 0 at port 0x2E, then slot 1 at 0x4E; the first slot whose chip ID and base
        // both pass wins.
        for (var slot = 0; slot <= 1; slot++)
        {
            var configPort = slot == 0 ? (ushort)0x2E : (ushort)0x4E;

            log.AppendLine();
            log.AppendLine($"Slot {slot} ({configPort:X2}/{configPort + 1:X2}):");

            var enteredConfig = false;

            try
            {
                // Points PawnIO's Super I/O helpers at this slot before any config-port traffic.
                ExecNoOutput(
                    "ioctl_select_slot",
                    new[] { (long)slot },
                    $"select slot {slot}",
                    log);

                // ITE enter sequence.
                PioWrite(configPort, 0x87, "ITE enter #1", log);
                PioWrite(configPort, 0x01, "ITE enter #2", log);
                PioWrite(configPort, 0x55, "ITE enter #3", log);
                // The last enter byte differs per port: 0x55 for 0x2E and 0xAA for 0x4E.
                PioWrite(
                    configPort,
                    slot == 0 ? (byte)0x55 : (byte)0xAA,
                    "ITE enter #4",
                    log);

                // Set only after the full enter sequence succeeds, so the finally sends the exit
                // writes only in that case.
                enteredConfig = true;

                // Reads the 16-bit ID from registers 0x20/0x21 in one call.
                var chipId = (ushort)ExecOne(
                    "ioctl_superio_inw",
                    new[] { 0x20L },
                    "read chip ID 0x20/0x21",
                    log);

                log.AppendLine($"  chip ID = 0x{chipId:X4}");

                // A mismatch moves on to the next slot, and the finally still sends the exit
                // writes.
                if (chipId != ExpectedChipId)
                    continue;

                // Asks PawnIO to discover the Super I/O base addresses; this call returns no
                // output.
                ExecNoOutput(
                    "ioctl_find_bars",
                    Array.Empty<long>(),
                    "discover Super I/O BARs",
                    log);

                ExecNoOutput(
                    "ioctl_superio_outb",
                    new[] { 0x07L, (long)EnvironmentControllerLdn },
                    "select LDN 0x04 Environment Controller",
                    log);

                var monitorBase = (ushort)ExecOne(
                    "ioctl_superio_inw",
                    new[] { 0x60L },
                    "read Environment Controller base 0x60/0x61",
                    log);

                log.AppendLine($"  EC base = 0x{monitorBase:X4}");

                // The base must be at least 0x100, 8-byte aligned and below 0x1000. For example,
                // 0x0A40 passes, 0x0A44 fails on the low bits, and 0x00F0 fails the minimum.
                if (monitorBase < 0x100 || (monitorBase & 0xF007) != 0)
                {
                    log.AppendLine("  EC base rejected as invalid.");
                    continue;
                }

                _configPort = configPort;
                _monitorBase = monitorBase;
                _monitorIndexPort = (ushort)(monitorBase + 5);
                _monitorDataPort = (ushort)(monitorBase + 6);
                _initialized = true;

                log.AppendLine("  MATCH: ITE IT8689E selected.");
                Report(log.ToString().TrimEnd());

                return true;
            }
            catch (PawnIoCallException ex)
            {
                log.AppendLine($"  FAILED: {ex.Step}");
                log.AppendLine($"  HRESULT: 0x{unchecked((uint)ex.HResultCode):X8}");
                log.AppendLine($"  Return count: {ex.ReturnCount}");
            }
            finally
            {
                // The exit writes 0x02 to the config index port and then to its data port; errors
                // here are swallowed.
                if (enteredConfig)
                {
                    try
                    {
                        PioWrite(configPort, 0x02, "ITE exit index", null);
                        PioWrite((ushort)(configPort + 1), 0x02, "ITE exit data", null);
                    }
                    catch
                    {
                        // Intentionally swallowed: config-state exit is best-effort cleanup.
                    }
                }
            }
        }

        log.AppendLine();
        log.AppendLine("No usable IT8689E path was initialized.");
        Report(log.ToString().TrimEnd());

        return false;
    }

    /// <summary>
    /// Writes the register number to the index port and then reads the data port, relying on the
    /// ISA mutex held by TryReadCpuTemperature.
    /// </summary>
    private byte ReadPio(
        ushort indexPort,
        ushort dataPort,
        byte register,
        string step)
    {
        PioWrite(indexPort, register, step + " index", null);
        return PioRead(dataPort, step + " data", null);
    }

    /// <summary>
    /// Same index/data pairing as ReadPio, with the second write carrying the value.
    /// </summary>
    private void WritePio(
        ushort indexPort,
        ushort dataPort,
        byte register,
        byte value,
        string step)
    {
        PioWrite(indexPort, register, step + " index", null);
        PioWrite(dataPort, value, step + " data", null);
    }

    /// <summary>
    /// Keeps only the low byte of the 64-bit PawnIO output.
    /// </summary>
    private byte PioRead(ushort port, string step, StringBuilder? log)
    {
        var value = ExecOne(
            "ioctl_pio_inb",
            new[] { (long)port },
            $"{step} [port 0x{port:X4}]",
            log);

        return (byte)value;
    }

    private void PioWrite(
        ushort port,
        byte value,
        string step,
        StringBuilder? log)
    {
        ExecNoOutput(
            "ioctl_pio_outb",
            new[] { (long)port, value },
            $"{step} [port 0x{port:X4}, value 0x{value:X2}]",
            log);
    }

    /// <summary>
    /// Expects one output value and throws PawnIoCallException unless the HRESULT is 0 and at least
    /// one value came back. When a log is given, it records the HRESULT, the count and the value.
    /// </summary>
    private long ExecOne(
        string function,
        long[] input,
        string step,
        StringBuilder? log)
    {
        var output = new long[1];

        var hr = ExecuteHr(
            function,
            input,
            output,
            out var returned);

        log?.AppendLine(
            $"  {step}: HR=0x{unchecked((uint)hr):X8}, returned={returned}" +
            (hr == 0 && returned >= 1
                ? $", value=0x{output[0]:X}"
                : string.Empty));

        if (hr != 0 || returned < 1)
            throw new PawnIoCallException(step, hr, returned);

        return output[0];
    }

    /// <summary>
    /// For calls with no output, only the HRESULT is checked; the returned count is just logged.
    /// </summary>
    private void ExecNoOutput(
        string function,
        long[] input,
        string step,
        StringBuilder? log)
    {
        var hr = ExecuteHr(
            function,
            input,
            Array.Empty<long>(),
            out var returned);

        log?.AppendLine($"  {step}: HR=0x{unchecked((uint)hr):X8}, returned={returned}");

        if (hr != 0)
            throw new PawnIoCallException(step, hr, returned);
    }

    /// <summary>
    /// Calls PawnIo.ExecuteHr by reflection, which copies the out argument back into args[5]; that
    /// slot is read as the returned count.
    /// </summary>
    private int ExecuteHr(
        string function,
        long[] input,
        long[] output,
        out uint returned)
    {
        var args = new object[]
        {
            function,
            input,
            (uint)input.Length,
            output,
            (uint)output.Length,
            0u
        };

        var result = _executeHr!.Invoke(_pawnIo, args);

        returned = args[5] is uint value ? value : 0;

        // A non-int result is mapped to E_FAIL so callers still see a failure code.
        return result is int hr ? hr : unchecked((int)0x80004005);
    }

    /// <summary>
    /// Binds the bridge once; after _pawnIo is set, later calls return at once, so any load-failure
    /// message is built only on the first call.
    /// </summary>
    private void EnsureBridge()
    {
        if (_pawnIo != null)
            return;

        _pawnIoType = _assembly.GetType(
            "LibreHardwareMonitor.PawnIo.PawnIo",
            false) ?? throw new InvalidOperationException(
                "LibreHardwareMonitor.PawnIo.PawnIo was not found.");

        _mutexesType = _assembly.GetType(
            "LibreHardwareMonitor.Hardware.Mutexes",
            false) ?? throw new InvalidOperationException(
                "LibreHardwareMonitor.Hardware.Mutexes was not found.");

        MethodInfo loader = _pawnIoType.GetMethod(
            "LoadModuleFromResource",
            BindingFlags.Static | BindingFlags.NonPublic)
            ?? throw new MissingMethodException(
                _pawnIoType.FullName,
                "LoadModuleFromResource");

        _pawnIo = loader.Invoke(null, new object[]
        {
            _assembly,
            LpcIoResourceName
        });

        // Read straight after the loader call so later reflection work cannot overwrite the
        // thread's last error first.
        var loaderFailure = Marshal.GetLastWin32Error();

        _pawnIo = _pawnIo ?? throw new InvalidOperationException(
            "PawnIO did not return a module instance.");

        _executeHr = _pawnIoType.GetMethod(
            "ExecuteHr",
            BindingFlags.Instance | BindingFlags.Public)
            ?? throw new MissingMethodException(
                _pawnIoType.FullName,
                "ExecuteHr");

        _isLoaded = _pawnIoType.GetProperty(
            "IsLoaded",
            BindingFlags.Instance | BindingFlags.Public)
            ?? throw new MissingMemberException(
                _pawnIoType.FullName,
                "IsLoaded");

        _closePawnIo = _pawnIoType.GetMethod(
            "Close",
            BindingFlags.Instance |
            BindingFlags.Public |
            BindingFlags.NonPublic)
            ?? throw new MissingMethodException(
                _pawnIoType.FullName,
                "Close");

        // A null module throws above, but a returned module whose IsLoaded is false is kept, and
        // its failure is described for later reports.
        if (!IsModuleLoaded())
            _pawnIoLoadFailure = BuildPawnIoLoadFailure(loaderFailure);

        _waitIsa = _mutexesType.GetMethod(
            "WaitIsaBus",
            BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
            ?? throw new MissingMethodException(
                _mutexesType.FullName,
                "WaitIsaBus");

        _releaseIsa = _mutexesType.GetMethod(
            "ReleaseIsaBus",
            BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
            ?? throw new MissingMethodException(
                _mutexesType.FullName,
                "ReleaseIsaBus");
    }

    /// <summary>
    /// Describes a load failure using the optional static IsInstalled and Version properties, each
    /// shown as unknown when it is absent.
    /// </summary>
    private string BuildPawnIoLoadFailure(int win32Error)
    {
        var isInstalled = _pawnIoType?
            .GetProperty("IsInstalled", BindingFlags.Static | BindingFlags.Public)?
            .GetValue(null) as bool?;

        var version = _pawnIoType?
            .GetProperty("Version", BindingFlags.Static | BindingFlags.Public)?
            .GetValue(null);

        var hresult = HResultFromWin32(win32Error);

        var win32Message = win32Error == 0
            ? "No native error was preserved."
            : new Win32Exception(win32Error).Message;

        return
            "PawnIO LpcIO module is NOT loaded.\r\n" +
            $"Resource: {LpcIoResourceName}\r\n" +
            $"PawnIo.IsInstalled: {isInstalled?.ToString() ?? "unknown"}\r\n" +
            $"PawnIo.Version: {version?.ToString() ?? "unknown"}\r\n" +
            $"GetLastWin32Error: {win32Error} " +
            $"(0x{win32Error:X8}) - {win32Message}\r\n" +
            $"HRESULT: 0x{unchecked((uint)hresult):X8}\r\n" +
            "No IT8689E hardware access was attempted.";
    }

    /// <summary>
    /// Maps a positive Win32 code into the Win32 HRESULT facility, so 5 becomes 0x80070005; zero
    /// and negative values pass through unchanged.
    /// </summary>
    private static int HResultFromWin32(int error)
    {
        return error > 0
            ? unchecked((int)0x80070000 | error)
            : error;
    }

    /// <summary>
    /// False until EnsureBridge has created the module and its IsLoaded property reads true.
    /// </summary>
    private bool IsModuleLoaded()
    {
        return _pawnIo != null &&
               _isLoaded?.GetValue(_pawnIo) is true;
    }

    /// <summary>
    /// True only if the reflected WaitIsaBus returns true; false when it was never bound.
    /// </summary>
    private bool WaitIsaBus(int timeoutMs)
    {
        return _waitIsa?.Invoke(
            null,
            new object[] { timeoutMs }) is true;
    }

    private void ReleaseIsaBus()
    {
        try
        {
            _releaseIsa?.Invoke(null, null);
        }
        catch
        {
            // Intentionally swallowed: releasing a contended ISA lock is best-effort cleanup.
        }
    }

    private static string FormatTemps(sbyte[] values)
    {
        var log = new StringBuilder();

        for (var index = 0; index < values.Length; index++)
            log.AppendLine($"Temperature #{index + 1}: {values[index]} C");

        return log.ToString().TrimEnd();
    }

    private static Exception Unwrap(Exception ex)
    {
        return ex is TargetInvocationException t &&
               t.InnerException != null
            ? t.InnerException
            : ex;
    }

    /// <summary>
    /// Skips text identical to the previous report; otherwise it overwrites the debug file with a
    /// timestamped header, so the file holds only the latest report.
    /// </summary>
    private void Report(string text)
    {
        if (string.Equals(_lastDebug, text, StringComparison.Ordinal))
            return;

        _lastDebug = text;

        try
        {
            string debugDirectory = SentinelDiagnosticFiles.UserDirectory;

            Directory.CreateDirectory(debugDirectory);

            File.WriteAllText(
                System.IO.Path.Combine(
                    debugDirectory,
                    "gigabyte-it8689-debug.txt"),
                $"EldeVo Sentinel IT8689E status-aware provider V3 - " +
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\r\n\r\n" +
                text + "\r\n",
                new UTF8Encoding(false));
        }
        catch
        {
            // Intentionally swallowed: diagnostics must not affect monitoring.
        }
    }

    /// <summary>
    /// After Dispose, TryReadCpuTemperature returns null without any hardware access.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;

        try
        {
            _closePawnIo?.Invoke(_pawnIo, null);
        }
        catch
        {
            // Intentionally swallowed: provider disposal is cleanup-only.
        }

        _pawnIo = null;
        _disposed = true;
    }

    /// <summary>
    /// Carries the failing step, HRESULT and returned count so Initialize can log them for each
    /// slot.
    /// </summary>
    private sealed class PawnIoCallException : Exception
    {
        public PawnIoCallException(
            string step,
            int hResultCode,
            uint returnCount)
            : base(
                $"{step} failed with HRESULT " +
                $"0x{unchecked((uint)hResultCode):X8} " +
                $"(returned {returnCount}).")
        {
            Step = step;
            HResultCode = hResultCode;
            ReturnCount = returnCount;
        }

        public string Step { get; }
        public int HResultCode { get; }
        public uint ReturnCount { get; }
    }
}
