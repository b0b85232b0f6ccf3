/*
 * Creates a System Restore point through the WMI SystemRestore class in root\default and then
 * confirms it. Create records the highest existing sequence number, invokes CreateRestorePoint and
 * maps its return code to an outcome. On success it passes the description, that earlier sequence,
 * the start time and a timing note to RestorePointVerifier. The verifier's listing callback opens
 * a new scope and runs the same List query again.
 */
using System.Globalization;
using System.Linq;
using System.Management;

namespace Sentinel.Core.Drivers;

public sealed class WmiRestorePointApi : IRestorePointApi
{
    /// <summary>
    /// Documented SystemRestore values: restore point type for a device driver install, event type
    /// for the start of a system change, and the Win32 code for a disabled service.
    /// </summary>
    private const int DeviceDriverInstall = 10;
    private const int BeginSystemChange = 100;
    private const uint ErrorServiceDisabled = 1058;
    private readonly Action<string>? _log;
    private readonly Func<ManagementScope> _openScope;
    private readonly RestorePointVerifier _verifier;

    public WmiRestorePointApi(Action<string>? log = null)
    {
        _log = log;
        // Each call connects a new scope to the local root\default namespace.
        _openScope = () => { var scope = new ManagementScope(@"\\.\root\default"); scope.Connect(); return scope; };
        _verifier = new RestorePointVerifier(
            () => List(_openScope()),
            RestorePointVerifier.WindowsLogConfirms,
            Thread.Sleep);
    }

    public RestorePointOutcome Create(string description)
    {
        var scope = _openScope();
        // Gives -1 when no restore points exist, below any real sequence number.
        var before = MaximumSequence(List(scope));
        var started = DateTime.UtcNow;
        using var system = new ManagementClass(scope, new ManagementPath("SystemRestore"), null);
        using var inputs = system.GetMethodParameters("CreateRestorePoint");
        inputs["Description"] = description;
        inputs["RestorePointType"] = DeviceDriverInstall;
        inputs["EventType"] = BeginSystemChange;
        using var result = system.InvokeMethod("CreateRestorePoint", inputs, null);
        var value = result["ReturnValue"];
        // A ReturnValue that is not a uint, such as null, becomes 0xFFFFFFFF and is reported as
        // Failed.
        var code = value is uint integer ? integer : unchecked((uint)-1);
        // A disabled service gives NotCreated, which is kept apart from Failed.
        if (code == ErrorServiceDisabled)
            return new RestorePointOutcome(RestorePointStatus.NotCreated, null, "restore-point-disabled");
        if (code != 0)
            return new RestorePointOutcome(RestorePointStatus.Failed, null, $"restore-point-failed: {code}");
        // Note for the verifier holding the elapsed seconds and the return code.
        var call = $"appel WMI rendu en {(DateTime.UtcNow - started).TotalSeconds:0} s, code {code}";
        return _verifier.Verify(description, before, started, call, _log);
    }

    private static long MaximumSequence(IReadOnlyList<ListedRestorePoint> points) =>
        points.Count == 0 ? -1 : points.Max(point => point.Sequence);

    private static List<ListedRestorePoint> List(ManagementScope scope)
    {
        using var searcher = new ManagementObjectSearcher(scope,
            new ObjectQuery("SELECT SequenceNumber, Description FROM SystemRestore"));
        var result = new List<ListedRestorePoint>();
        foreach (ManagementBaseObject point in searcher.Get().Cast<ManagementBaseObject>())
            using (point)
            {
                var sequence = point["SequenceNumber"];
                // Entries with no sequence number, or one that cannot be converted, are skipped,
                // so the list can be shorter than the WMI result; each object is disposed.
                if (sequence is null) continue;
                try
                {
                    result.Add(new ListedRestorePoint(
                        Convert.ToInt64(sequence, CultureInfo.InvariantCulture),
                        point["Description"]?.ToString()));
                }
                catch (Exception exception) when (exception is FormatException or InvalidCastException or OverflowException)
                { }
            }
        return result;
    }
}
