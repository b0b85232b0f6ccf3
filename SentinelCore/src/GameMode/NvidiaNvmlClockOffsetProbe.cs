/*
 * Probes per-P-state graphics and memory clock offsets on an NVIDIA GPU through NVML and turns the
 * raw return codes into a report. The probe takes a device UUID, asks its API object to open that
 * device and read its identity, checks that the UUID matches, then queries offsets for P-states 0
 * to 15 in each domain. The Windows API class binds NVML through static imports for init, device
 * lookup, strings and power limits. It resolves the clock-offset getter and setter at run time
 * from a separately loaded module handle. Every device call there needs a prior
 * InitializeClockDevice or InitializeDevice, which stores the handle in _device; Dispose clears
 * the handle, drops the delegates, frees the module and shuts NVML down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Security.Principal;

namespace Sentinel.Core.GameMode;

public sealed class NvidiaNvmlClockOffsetProbe
{
    /// <summary>
    /// P-states probed per domain: the loop in ProbeDomain tries indices 0 through 15.
    /// </summary>
    private const int PStateCount = 16;
    internal const int NvmlSuccess = 0;
    internal const int NvmlInvalidArgument = 2;
    internal const int NvmlNotSupported = 3;
    internal const int NvmlArgumentVersionMismatch = 25;
    /// <summary>
    /// Device access for the probe; it is injected so that tests can replace it. The constructor
    /// rejects null.
    /// </summary>
    private readonly INvidiaNvmlClockOffsetApi _api;

    internal NvidiaNvmlClockOffsetProbe(INvidiaNvmlClockOffsetApi api)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
    }

    /// <summary>
    /// Marshalled byte size of the offset struct, which is packed into the low bits of
    /// StructureVersion.
    /// </summary>
    public static int StructureSize => Marshal.SizeOf<NvidiaNvmlClockOffsetV1>();

    /// <summary>
    /// The shift binds tighter than the OR, so the version is 1 in the top byte plus the struct
    /// size; a 20-byte struct would give 0x01000014.
    /// </summary>
    public static uint StructureVersion => (uint)(1 << 24 | StructureSize);

    /// <summary>
    /// Discovery runs through one API instance and probing through a second; both are disposed when
    /// the method returns. An empty device list gives an Unavailable report instead of an
    /// exception.
    /// </summary>
    public static NvidiaNvmlClockOffsetReport ProbeFirstDevice()
    {
        using var setup = new WindowsNvidiaNvmlPowerLimitApi();
        var device = SelectFirstDevice(setup.DiscoverDevices());
        if (device is null)
            return Unavailable("Aucun GPU NVIDIA NVML n’a été découvert.");

        using var api = new WindowsNvidiaNvmlPowerLimitApi();
        return new NvidiaNvmlClockOffsetProbe(api).Probe(device.Uuid);
    }

    /// <summary>
    /// Sorting by UUID, ignoring case, makes the choice independent of NVML enumeration order. The
    /// result is null when the sequence is empty.
    /// </summary>
    internal static NvidiaNvmlDeviceIdentity? SelectFirstDevice(
        IEnumerable<NvidiaNvmlDeviceIdentity> devices) =>
        devices.OrderBy(candidate => candidate.Uuid, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();

    /// <summary>
    /// Any exception from the API is turned into an Unavailable report carrying the base
    /// exception's type and message, so callers get a report rather than a throw. That report has
    /// no identity fields, because the failure may come before the identity exists.
    /// </summary>
    internal NvidiaNvmlClockOffsetReport Probe(string deviceUuid)
    {
        try
        {
            var identity = _api.InitializeClockDevice(deviceUuid);
            // The match ignores case, so a UUID differing only in letter case still passes. A
            // mismatch returns the identity that was read, so the report shows which device
            // actually answered.
            if (!string.Equals(identity.Uuid, deviceUuid, StringComparison.OrdinalIgnoreCase))
            {
                return Unavailable(
                    $"UUID NVML incorrect : attendu={deviceUuid}, " +
                    $"obtenu={identity.Uuid}.",
                    identity);
            }
            // Reading this property loads the module and resolves the getter on first use. When
            // the getter is missing, both domains are marked unsupported with the marker
            // EXPORT_ABSENT, but the device identity is still reported.
            if (!_api.IsClockOffsetExportAvailable)
            {
                return new NvidiaNvmlClockOffsetReport(
                    ExportAvailable: false,
                    NvmlVersion: identity.NvmlVersion,
                    DriverVersion: identity.DriverVersion,
                    DeviceUuid: identity.Uuid,
                    DeviceName: identity.Name,
                    Graphics: UnsupportedDomain(
                        NvidiaNvmlClockOffsetDomain.Graphics,
                        "EXPORT_ABSENT"),
                    Memory: UnsupportedDomain(
                        NvidiaNvmlClockOffsetDomain.Memory,
                        "EXPORT_ABSENT"),
                    Error: "L’export nvmlDeviceGetClockOffsets est absent.");
            }

            return new NvidiaNvmlClockOffsetReport(
                ExportAvailable: true,
                NvmlVersion: identity.NvmlVersion,
                DriverVersion: identity.DriverVersion,
                DeviceUuid: identity.Uuid,
                DeviceName: identity.Name,
                Graphics: ProbeDomain(NvidiaNvmlClockOffsetDomain.Graphics),
                Memory: ProbeDomain(NvidiaNvmlClockOffsetDomain.Memory),
                Error: null);
        }
        catch (Exception exception)
        {
            return Unavailable(Describe(exception));
        }
    }

    /// <summary>
    /// Builds one result per P-state, except those rejected as invalid arguments, and also records
    /// every distinct return code seen, skipped ones included.
    /// </summary>
    private NvidiaNvmlClockOffsetDomainReport ProbeDomain(
        NvidiaNvmlClockOffsetDomain domain)
    {
        var results = new List<NvidiaNvmlClockOffsetPStateResult>();
        var observedApiResults = new HashSet<string>(StringComparer.Ordinal);
        for (var pState = 0; pState < PStateCount; pState++)
        {
            var raw = _api.GetClockOffsets(domain, pState, StructureVersion);
            var apiResult = ReturnName(raw.ReturnCode);
            // Each entry has the form NAME(code), for example NVML_ERROR_NOT_SUPPORTED(3). The set
            // removes repeats across P-states.
            observedApiResults.Add($"{apiResult}({raw.ReturnCode})");
            // An invalid-argument reply is taken as meaning the P-state does not exist. It adds no
            // per-P-state row, but it still appears in the observed codes.
            if (raw.ReturnCode == NvmlInvalidArgument)
                continue;

            // A success only counts as Supported when min <= offset <= max. For example, offset 50
            // with range -100..200 is Supported, while offset 300 with the same range becomes
            // Unknown. Any other code, including a version mismatch, is also Unknown.
            var status = raw.ReturnCode switch
            {
                NvmlSuccess when raw.MinimumOffsetMhz <= raw.ClockOffsetMhz &&
                                 raw.ClockOffsetMhz <= raw.MaximumOffsetMhz =>
                    NvidiaNvmlClockOffsetStatus.Supported,
                NvmlNotSupported => NvidiaNvmlClockOffsetStatus.Unsupported,
                _ => NvidiaNvmlClockOffsetStatus.Unknown
            };
            // The offset and its bounds are kept only for Supported rows; every other row gets
            // nulls, so raw buffer contents from failed calls are never reported.
            int? offset = status == NvidiaNvmlClockOffsetStatus.Supported
                ? raw.ClockOffsetMhz
                : null;
            int? minimum = status == NvidiaNvmlClockOffsetStatus.Supported
                ? raw.MinimumOffsetMhz
                : null;
            int? maximum = status == NvidiaNvmlClockOffsetStatus.Supported
                ? raw.MaximumOffsetMhz
                : null;
            results.Add(new NvidiaNvmlClockOffsetPStateResult(
                pState,
                status,
                offset,
                minimum,
                maximum,
                raw.ReturnCode,
                apiResult));
        }
        // Precedence is Supported over Unknown over Unsupported: one supported P-state makes the
        // whole domain Supported. If every P-state was skipped as an invalid argument, the list is
        // empty and the domain falls through to Unsupported.
        var domainStatus = results.Any(
                item => item.Status == NvidiaNvmlClockOffsetStatus.Supported)
            ? NvidiaNvmlClockOffsetStatus.Supported
            : results.Any(
                item => item.Status == NvidiaNvmlClockOffsetStatus.Unknown)
                ? NvidiaNvmlClockOffsetStatus.Unknown
                : NvidiaNvmlClockOffsetStatus.Unsupported;
        return new NvidiaNvmlClockOffsetDomainReport(
            domain,
            domainStatus,
            results,
            [.. observedApiResults.Order(StringComparer.Ordinal)]);
    }

    /// <summary>
    /// Failure report with both domains Unsupported and marked UNAVAILABLE. The identity fields are
    /// null unless an identity is passed in.
    /// </summary>
    private static NvidiaNvmlClockOffsetReport Unavailable(
        string error,
        NvidiaNvmlClockProbeIdentity? identity = null) =>
        new(
            ExportAvailable: false,
            NvmlVersion: identity?.NvmlVersion,
            DriverVersion: identity?.DriverVersion,
            DeviceUuid: identity?.Uuid,
            DeviceName: identity?.Name,
            Graphics: UnsupportedDomain(
                NvidiaNvmlClockOffsetDomain.Graphics,
                "UNAVAILABLE"),
            Memory: UnsupportedDomain(
                NvidiaNvmlClockOffsetDomain.Memory,
                "UNAVAILABLE"),
            Error: error);

    /// <summary>
    /// A domain with no per-P-state rows; its single observed-result entry is the given marker
    /// instead of an NVML code.
    /// </summary>
    private static NvidiaNvmlClockOffsetDomainReport UnsupportedDomain(
        NvidiaNvmlClockOffsetDomain domain,
        string apiResult) =>
        new(
            domain,
            NvidiaNvmlClockOffsetStatus.Unsupported,
            Array.Empty<NvidiaNvmlClockOffsetPStateResult>(),
            [apiResult]);

    /// <summary>
    /// Unlisted codes fall back to NVML_ERROR_ followed by the number, so for example 999 becomes
    /// NVML_ERROR_999.
    /// </summary>
    private static string ReturnName(int code) => code switch
    {
        NvmlSuccess => "NVML_SUCCESS",
        NvmlInvalidArgument => "NVML_ERROR_INVALID_ARGUMENT",
        NvmlNotSupported => "NVML_ERROR_NOT_SUPPORTED",
        NvmlArgumentVersionMismatch => "NVML_ERROR_ARGUMENT_VERSION_MISMATCH",
        _ => $"NVML_ERROR_{code}"
    };

    /// <summary>
    /// GetBaseException unwraps nested inner exceptions, so the message reflects the innermost
    /// cause.
    /// </summary>
    private static string Describe(Exception exception)
    {
        var baseException = exception.GetBaseException();
        return baseException.GetType().Name + ": " + baseException.Message;
    }
}

/// <summary>
/// One class serves the clock-offset read, clock-offset write and power-limit interfaces, and every
/// device operation uses the single handle in _device. NVML init state is tracked per instance in
/// _initialized.
/// </summary>
internal sealed class WindowsNvidiaNvmlPowerLimitApi : INvidiaNvmlClockOffsetApi, IDisposable,
    INvidiaNvmlClockOffsetWriteApi, INvidiaNvmlPowerLimitApi
{
    private const int Success = 0;
    private const int AlreadyInitialized = 5;
    /// <summary>
    /// Capacity in characters used for every string query; the same value is passed to NVML as the
    /// buffer length.
    /// </summary>
    private const int BufferSize = 96;

    /// <summary>
    /// Handle from NativeLibrary.TryLoad, used only to resolve the clock-offset exports. It is zero
    /// until the first successful load and again after release.
    /// </summary>
    private nint _nvmlModule;
    private NvmlDeviceGetClockOffsets? _getClockOffsets;
    private NvmlDeviceSetClockOffsets? _setClockOffsets;
    private nint _device;
    private bool _initialized;

    private delegate int StringQuery(nint device, StringBuilder value, uint length);
    private delegate int SystemStringQuery(StringBuilder value, uint length);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int NvmlDeviceGetClockOffsets(
        nint device,
        ref NvidiaNvmlClockOffsetV1 value);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int NvmlDeviceSetClockOffsets(
        nint device,
        ref NvidiaNvmlClockOffsetV1 value);

    /// <summary>
    /// Version queries have no device handle argument, so they fit SystemStringQuery instead of
    /// StringQuery.
    /// </summary>
    private static class ClockNative
    {
        private const string Library = "nvml.dll";

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl,
            CharSet = CharSet.Ansi)]
        internal static extern int nvmlSystemGetNVMLVersion(
            StringBuilder version,
            uint length);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl,
            CharSet = CharSet.Ansi)]
        internal static extern int nvmlSystemGetDriverVersion(
            StringBuilder version,
            uint length);
    }

    private static class Native
    {
        private const string Library = "nvml.dll";

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int nvmlInit_v2();

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int nvmlShutdown();

/// <summary>
/// Number of devices that Discover enumerates by index.
/// </summary>
[DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
internal static extern int nvmlDeviceGetCount_v2(out uint count);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int nvmlDeviceGetHandleByIndex_v2(uint index, out nint device);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl,
            CharSet = CharSet.Ansi)]
        internal static extern int nvmlDeviceGetHandleByUUID(
            [MarshalAs(UnmanagedType.LPStr)] string uuid,
            out nint device);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl,
            CharSet = CharSet.Ansi)]
        internal static extern int nvmlDeviceGetUUID(nint device, StringBuilder uuid, uint length);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl,
            CharSet = CharSet.Ansi)]
        internal static extern int nvmlDeviceGetName(nint device, StringBuilder name, uint length);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int nvmlDeviceGetPowerManagementLimit(
            nint device,
            out uint limit);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int nvmlDeviceGetPowerManagementDefaultLimit(
            nint device,
            out uint defaultLimit);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int nvmlDeviceGetPowerManagementLimitConstraints(
            nint device,
            out uint minimum,
            out uint maximum);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int nvmlDeviceSetPowerManagementLimit(
            nint device,
            uint limit);

        /// <summary>
        /// Returns a pointer to a native ANSI string that Check converts into text for its
        /// exception message.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        internal static extern nint nvmlErrorString(int result);
    }

    public bool IsClockOffsetExportAvailable => EnsureClockOffsetExport();

    /// <summary>
    /// Initializes NVML if needed, then replaces _device with the handle for this UUID. A lookup
    /// failure throws through Check and does not change the initialized flag.
    /// </summary>
    public NvidiaNvmlClockProbeIdentity InitializeClockDevice(string uuid)
    {
        EnsureInitialized();
        Check(Native.nvmlDeviceGetHandleByUUID(uuid, out _device));
        return new NvidiaNvmlClockProbeIdentity(
            ReadString(_device, Native.nvmlDeviceGetUUID),
            ReadString(_device, Native.nvmlDeviceGetName),
            ReadSystemString(ClockNative.nvmlSystemGetNVMLVersion),
            ReadSystemString(ClockNative.nvmlSystemGetDriverVersion));
    }

    public NvidiaNvmlClockOffsetRawResult GetClockOffsets(
        NvidiaNvmlClockOffsetDomain domain,
        int pState,
        uint structureVersion)
    {
        // Needs a device handle from InitializeClockDevice or InitializeDevice first.
        if (_device == IntPtr.Zero)
            throw new InvalidOperationException("Aucun GPU NVML n’est initialisé.");
        // A missing export is reported as a not-supported code with zero values, so ProbeDomain
        // classifies it as Unsupported instead of failing.
        if (!EnsureClockOffsetExport() || _getClockOffsets is null)
            return new NvidiaNvmlClockOffsetRawResult(
                NvidiaNvmlClockOffsetProbe.NvmlNotSupported,
                0,
                0,
                0);

        var value = new NvidiaNvmlClockOffsetV1
        {
            Version = structureVersion,
            Type = (uint)domain,
            PState = checked((uint)pState)
        };
        // NVML fills the offset and its bounds into the same struct it received; the return code
        // is passed back unchanged for the caller to classify.
        var result = _getClockOffsets(_device, ref value);
        return new NvidiaNvmlClockOffsetRawResult(
            result,
            value.ClockOffsetMhz,
            value.MinimumOffsetMhz,
            value.MaximumOffsetMhz);
    }

    /// <summary>
    /// Resolves the getter lazily and caches it, so later calls return at once. If the load fails
    /// the handle stays zero and the next call tries again. If only the export is missing, the
    /// module stays loaded until ReleaseClockOffsetExport.
    /// </summary>
    private bool EnsureClockOffsetExport()
    {
        if (_getClockOffsets is not null)
            return true;
        if (_nvmlModule == IntPtr.Zero &&
            !NativeLibrary.TryLoad(
                Path.Combine(Environment.SystemDirectory, "nvml.dll"),
                out _nvmlModule))
        {
            return false;
        }
        if (!NativeLibrary.TryGetExport(
                _nvmlModule,
                "nvmlDeviceGetClockOffsets",
                out var export))
        {
            return false;
        }
        _getClockOffsets =
            Marshal.GetDelegateForFunctionPointer<NvmlDeviceGetClockOffsets>(export);
        return true;
    }

    /// <summary>
    /// Drops the delegate before freeing the module, since the delegate points into the module's
    /// code.
    /// </summary>
    private void ReleaseClockOffsetExport()
    {
        _getClockOffsets = null;
        if (_nvmlModule == IntPtr.Zero)
            return;
        NativeLibrary.Free(_nvmlModule);
        _nvmlModule = IntPtr.Zero;
    }

    private static string ReadSystemString(SystemStringQuery query)
    {
        var builder = new StringBuilder(BufferSize);
        Check(query(builder, BufferSize));
        return builder.ToString();
    }

    public bool HasClockOffsetWritePermission => HasWritePermission;

    public bool IsClockOffsetSetterExportAvailable => EnsureClockOffsetWriteExport();

    public int SetClockOffsets(
        NvidiaNvmlClockOffsetDomain domain,
        int pState,
        int offsetMhz,
        uint structureVersion)
    {
        // Same precondition as GetClockOffsets. Unlike the getter, this method returns the raw
        // NVML code to the caller.
        if (_device == IntPtr.Zero)
            throw new InvalidOperationException("Aucun GPU NVML n'est initialise.");
        if (!EnsureClockOffsetWriteExport() || _setClockOffsets is null)
            return NvidiaNvmlClockOffsetProbe.NvmlNotSupported;

        var value = new NvidiaNvmlClockOffsetV1
        {
            Version = structureVersion,
            Type = (uint)domain,
            PState = checked((uint)pState),
            ClockOffsetMhz = offsetMhz
        };
        return _setClockOffsets(_device, ref value);
    }

    /// <summary>
    /// The setter is resolved from the same module handle as the getter, so the getter path has to
    /// load the module first; a missing getter therefore also reports the setter as unavailable.
    /// </summary>
    private bool EnsureClockOffsetWriteExport()
    {
        if (_setClockOffsets is not null)
            return true;
        if (!EnsureClockOffsetExport())
            return false;
        if (!NativeLibrary.TryGetExport(
                _nvmlModule,
                "nvmlDeviceSetClockOffsets",
                out var export))
        {
            return false;
        }
        _setClockOffsets =
            Marshal.GetDelegateForFunctionPointer<NvmlDeviceSetClockOffsets>(export);
        return true;
    }

    private void ReleaseClockOffsetWriteExport() => _setClockOffsets = null;

    /// <summary>
    /// Write permission here means that the current Windows identity is in the built-in
    /// Administrators role; this is checked again on every read.
    /// </summary>
    public bool HasWritePermission
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    /// <summary>
    /// Uses a temporary instance so that NVML stays initialized during enumeration and is shut down
    /// when that instance is disposed. A failed handle or string query for any index throws and
    /// aborts the whole discovery.
    /// </summary>
    public static IReadOnlyList<NvidiaNvmlDeviceIdentity> Discover()
    {
        using var instance = new WindowsNvidiaNvmlPowerLimitApi();
        instance.EnsureInitialized();
        Check(Native.nvmlDeviceGetCount_v2(out var count));
        var devices = new List<NvidiaNvmlDeviceIdentity>();
        for (uint index = 0; index < count; index++)
        {
            Check(Native.nvmlDeviceGetHandleByIndex_v2(index, out var device));
            devices.Add(new NvidiaNvmlDeviceIdentity(
                ReadString(device, Native.nvmlDeviceGetUUID),
                ReadString(device, Native.nvmlDeviceGetName)));
        }
        return devices;
    }

    public IReadOnlyList<NvidiaNvmlDeviceIdentity> DiscoverDevices() => Discover();

    /// <summary>
    /// Power-limit counterpart of InitializeClockDevice; both write to the same _device field, so
    /// the last call made decides which GPU later operations target.
    /// </summary>
    public NvidiaNvmlPowerLimitState InitializeDevice(string uuid)
    {
        EnsureInitialized();
        Check(Native.nvmlDeviceGetHandleByUUID(uuid, out _device));
        return ReadPowerLimitState();
    }

    /// <summary>
    /// Identity and the three limit queries each go through Check, so the first failing query
    /// throws and no partial state is returned.
    /// </summary>
    public NvidiaNvmlPowerLimitState ReadPowerLimitState()
    {
        if (_device == IntPtr.Zero)
            throw new InvalidOperationException("Aucun GPU NVML n’est initialisé.");
        var deviceUuid = ReadString(_device, Native.nvmlDeviceGetUUID);
        var deviceName = ReadString(_device, Native.nvmlDeviceGetName);
        Check(Native.nvmlDeviceGetPowerManagementLimit(_device, out var limit));
        Check(Native.nvmlDeviceGetPowerManagementDefaultLimit(
            _device,
            out var defaultLimit));
        Check(Native.nvmlDeviceGetPowerManagementLimitConstraints(_device, out var minimum,
            out var maximum));
        return new NvidiaNvmlPowerLimitState(deviceUuid, deviceName, limit, defaultLimit, minimum,
            maximum);
    }

    public void SetPowerLimit(uint limitMilliwatts)
    {
        if (_device == IntPtr.Zero)
            throw new InvalidOperationException("Aucun GPU NVML n’est initialisé.");
        Check(Native.nvmlDeviceSetPowerManagementLimit(_device, limitMilliwatts));
    }

    /// <summary>
    /// Safe to call repeatedly: the handle and delegates are cleared every time, and nvmlShutdown
    /// runs only while this instance holds an initialization.
    /// </summary>
    public void Dispose()
    {
        _device = IntPtr.Zero;
        ReleaseClockOffsetWriteExport();
        ReleaseClockOffsetExport();
        if (!_initialized)
            return;
        Native.nvmlShutdown();
        _initialized = false;
    }

    private void EnsureInitialized()
    {
        if (_initialized)
            return;
        var result = Native.nvmlInit_v2();
        switch (result)
        {
            case Success: break;
            // An already-initialized result is accepted like success, and the instance still marks
            // itself initialized.
            case AlreadyInitialized:
                break;
            // Check throws for any other code, so _initialized is left false and a later call
            // retries the init.
            default: Check(result);
                break;
        }
        _initialized = true;
    }

    /// <summary>
    /// The query writes into a builder holding BufferSize characters; a non-success code throws
    /// before any text is read.
    /// </summary>
    private static string ReadString(nint device, StringQuery query)
    {
        var builder = new StringBuilder(BufferSize);
        Check(query(device, builder, BufferSize));
        return builder.ToString();
    }

    private static void Check(int result)
    {
        if (result == Success)
            return;
        string detail;
        try
        {
            // If the native lookup throws or returns null, a generic message is used instead, so
            // that Check always raises its InvalidOperationException carrying the numeric code.
            detail = Marshal.PtrToStringAnsi(Native.nvmlErrorString(result)) ?? "Erreur NVML inconnue";
        }
        catch
        {
            detail = "Erreur NVML inconnue";
        }
        throw new InvalidOperationException($"NVML {result}: {detail}");
    }
}
