/*
 * Discovers fan channels through LibreHardwareMonitor, reads their speed and duty, and drives
 * their controls. TryDetectChannels must run first: it walks the opened hardware tree, pairs the
 * Fan and Control sensors that share an index into one channel, and fills the channel table that
 * the read, set and return-to-automatic methods look up by id. Each channel's role is chosen in
 * layers: hardware type or label keywords, then the stored and automatic roles for the current
 * hardware fingerprint, then the user mappings. The stored role file is rewritten through a
 * temporary file, and a failure to load or save it only drops those overrides.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using LibreHardwareMonitor.Hardware;

namespace Sentinel.Core.GameMode;

/// <summary>
/// Lecteur/controleur de ventilateurs LibreHardwareMonitor. L'instance <c>Computer</c>
/// est detenue ici, activee sur les familles utiles a la detection de ventilateurs
/// (Motherboard, GPU, Controller) et ouverte en constructeur.
/// <para>
/// Chaque canal associe, sur un meme materiel, le capteur Fan et le capteur Control
/// de meme index. Le role est deduit du type de materiel (GPU) ou du libelle du canal
/// (PUMP/AIO/WATER, CPU, SYS/SYSTEM/CASE/CHASSIS/CHA). Quand le fingerprint materiel
/// est connu, les roles memorises dans <c>Hardware\fan-channel-roles.json</c> et les
/// roles automatiques remplacent ce classement ; les attributions de l'utilisateur
/// sont appliquees en dernier.
/// </para>
/// </summary>
public sealed class LibreHardwareMonitorFanControlSource : IFanControlSource, IDisposable
{
    /// <remarks>
    /// Fichier des rôles détecté automatiquement. Il n'écrase jamais une attribution
    /// humaine de <see cref="FanUserMappingStore"/>. Il est lié au fingerprint : si le
    /// matériel change, un rôle mémorisé devient inactif puis une nouvelle attribution
    /// automatique est persistée lors de la première réussite de cette nouvelle machine.
    /// </remarks>
    private const int FanChannelRoleMapSchemaVersion = 1;

    /// <summary>
    /// Shared by load and save: property names match case-insensitively and enum roles are written
    /// as names, so a file holding "Cpu" reads back as FanChannelKind.Cpu.
    /// </summary>
    private static readonly JsonSerializerOptions RoleMapJsonOptions = CreateRoleMapJsonOptions();

    /// <summary>
    /// One detected channel: the hardware to refresh before reading, and the sensors and control
    /// that share one index on it; any of the last three may be null.
    /// </summary>
    private sealed record ChannelEntry(
        IHardware Hardware,
        ISensor? FanSensor,
        ISensor? ControlSensor,
        IControl? Control);

    /// <summary>
    /// On-disk shape of the role file; entries apply only when SchemaVersion equals the constant
    /// above and the fingerprint matches the current machine.
    /// </summary>
    private sealed record FanChannelRoleMap(
        int SchemaVersion,
        string HardwareFingerprint,
        Dictionary<string, FanChannelKind> Channels);

    /// <summary>
    /// Opened in the constructor and closed in Dispose; the channel entries keep hardware and
    /// sensor objects taken from it.
    /// </summary>
    private readonly Computer _computer;
    private readonly string _roleMapPath;
    private readonly string _hardwareProfilePath;
    private readonly IFanUserMappingStore _userMappingStore;
    private bool _disposed;

    /// <summary>
    /// Keyed by "&lt;hardware identifier&gt;/channel-&lt;index&gt;"; filled only by
    /// TryDetectChannels, so the other Try methods report an unknown channel until detection has
    /// run.
    /// </summary>
    private readonly Dictionary<string, ChannelEntry> _channels = new();

    /// <summary>
    /// Without dataRoot, files live in a subfolder of the machine-wide CommonApplicationData
    /// folder; both JSON paths sit in its Hardware subfolder.
    /// </summary>
    public LibreHardwareMonitorFanControlSource(string? dataRoot = null, IFanUserMappingStore? userMappingStore = null)
    {
        string resolvedRoot = dataRoot
            ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "EldeVo", "Sentinel");
        _roleMapPath = Path.Combine(resolvedRoot, "Hardware", "fan-channel-roles.json");
        _hardwareProfilePath = Path.Combine(resolvedRoot, "Hardware", "hardware-profile.json");
        _userMappingStore = userMappingStore ?? new FanUserMappingStore();
        // Only the motherboard, GPU and controller families are enabled, which is where fan and
        // control sensors are looked for here.
        _computer = new Computer
        {
            IsCpuEnabled = false,
            IsGpuEnabled = true,
            IsMemoryEnabled = false,
            IsMotherboardEnabled = true,
            IsControllerEnabled = true,
            IsNetworkEnabled = false,
            IsStorageEnabled = false,
        };

        _computer.Open();
    }

    public bool TryDetectChannels(out IReadOnlyList<FanChannelInfo> channels, out string? error)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        try
        {
            // Cleared first so ids from an earlier detection are dropped; if an exception stops
            // the loop, only the channels recorded before it remain.
            _channels.Clear();
            List<FanChannelInfo> detected = [];
            // Loaded once per detection; an empty map means roles come from ClassifyKind alone
            // before user mappings.
            Dictionary<string, FanChannelKind> roleOverrides = LoadRoleOverrides();
            IReadOnlyDictionary<string, FanUserMappingEntry> userMappings = _userMappingStore.LoadAll();

            foreach (IHardware hardware in Flatten(_computer.Hardware))
            {
                // Refreshes sensor values so the RPM and percent in the returned info are current.
                hardware.Update();
                // Grouping by index and keeping the first sensor lets ToDictionary succeed when
                // two sensors of one type share an index.
                Dictionary<int, ISensor> fans = hardware.Sensors
                    .Where(sensor => sensor.SensorType == SensorType.Fan)
                    .GroupBy(sensor => sensor.Index)
                    .ToDictionary(group => group.Key, group => group.First());
                Dictionary<int, ISensor> controls = hardware.Sensors
                    .Where(sensor => sensor.SensorType == SensorType.Control)
                    .GroupBy(sensor => sensor.Index)
                    .ToDictionary(group => group.Key, group => group.First());

                // A channel exists when either sensor has the index: fans {0,1} and controls {1,2}
                // give channel 0 RPM-only, channel 1 with both, and channel 2 control-only.
                foreach (int index in fans.Keys.Union(controls.Keys))
                {
                    fans.TryGetValue(index, out ISensor? fanSensor);
                    controls.TryGetValue(index, out ISensor? controlSensor);
                    if (fanSensor is null && controlSensor is null)
                        continue;

                    double? rpm = ReadValue(fanSensor);
                    double? percent = ReadValue(controlSensor);
                    IControl? control = controlSensor?.Control;
                    string id = $"{hardware.Identifier}/channel-{index}";
                    // The label falls back from fan name to control name to "Channel <index>" and
                    // feeds keyword classification as well as the display name.
                    string localName = fanSensor?.Name ?? controlSensor?.Name ?? $"Channel {index}";
                    _channels[id] = new ChannelEntry(hardware, fanSensor, controlSensor, control);

                    // Order of precedence: type or label role, then the override for this id, then
                    // FanUserMappingApplier, whose result is the one reported.
                    FanChannelKind kind = ClassifyKind(hardware, localName);
                    if (roleOverrides.TryGetValue(id, out FanChannelKind overrideKind))
                        kind = overrideKind;
                    (FanChannelKind appliedKind, string appliedUserLabel) =
                        FanUserMappingApplier.Apply(kind, id, userMappings);
                    // Nom lisible "<materiel> - <libelle du canal>". Le nom materiel part
                    // en tete pour que l'opérateur distingue deux cartes qui exposent
                    // chacune un canal au même libellé.
                    detected.Add(new FanChannelInfo(
                        id,
                        hardware.Name + " - " + localName,
                        appliedKind,
                        control is not null,
                        percent,
                        rpm,
                        control?.MinSoftwareValue ?? 0,
                        control?.MaxSoftwareValue ?? 100,
                        appliedUserLabel));
                }
            }

            // Success is returned even when no channel was found; channels is then empty and error
            // null.
            channels = detected;
            error = null;
            return true;
        }
        catch (Exception exception)
        {
            channels = Array.Empty<FanChannelInfo>();
            error = Describe(exception);
            return false;
        }
    }

    public bool TryReadChannel(
        string channelId,
        out double? percent,
        out double? rpm,
        out bool isSoftwareControlled,
        out string? error)
    {
        // Outputs are reset first so every failure path returns null readings and no software
        // control.
        percent = null;
        rpm = null;
        isSoftwareControlled = false;

        if (!_channels.TryGetValue(channelId, out ChannelEntry? entry))
        {
            error = $"Canal ventilateur inconnu : '{channelId}'.";
            return false;
        }

        try
        {
            // The hardware is updated before reading because sensor values only change on Update.
            entry.Hardware.Update();
            rpm = ReadValue(entry.FanSensor);
            percent = ReadValue(entry.ControlSensor);
            // Either value alone is enough: an RPM-only channel returns its RPM with a null
            // percent.
            if (rpm is null && percent is null)
            {
                error = "Lecture du canal ventilateur illisible.";
                return false;
            }

            // True only when a control exists and is in Software mode; a missing control or
            // another mode gives false.
            isSoftwareControlled = entry.Control?.ControlMode == ControlMode.Software;
            error = null;
            return true;
        }
        catch (Exception exception)
        {
            error = Describe(exception);
            return false;
        }
    }

    public bool TrySetChannelPercent(string channelId, double percent, out string? error)
    {
        if (!_channels.TryGetValue(channelId, out ChannelEntry? entry))
        {
            error = $"Canal ventilateur inconnu : '{channelId}'.";
            return false;
        }

        IControl? control = entry.Control;
        if (control is null)
        {
            error = "Canal ventilateur non controlable (RPM seule, aucun Control expose).";
            return false;
        }

        try
        {
            // The percent is passed through as a float; LibreHardwareMonitor applies it and places
            // the control in software mode.
            control.SetSoftware((float)percent);
            error = null;
            return true;
        }
        catch (Exception exception)
        {
            error = Describe(exception);
            return false;
        }
    }

    public bool TryReturnChannelToAutomatic(string channelId, out string? error)
    {
        if (!_channels.TryGetValue(channelId, out ChannelEntry? entry))
        {
            error = $"Canal ventilateur inconnu : '{channelId}'.";
            return false;
        }

        IControl? control = entry.Control;
        if (control is null)
        {
            error = "Canal ventilateur non controlable (RPM seule, aucun Control expose).";
            return false;
        }

        try
        {
            // SetDefault hands the channel back to its default control, undoing
            // TrySetChannelPercent.
            control.SetDefault();
            error = null;
            return true;
        }
        catch (Exception exception)
        {
            error = Describe(exception);
            return false;
        }
    }

    /// <summary>
    /// Null sensors, null values and NaN or infinite readings all become null, so callers only see
    /// finite numbers.
    /// </summary>
    private static double? ReadValue(ISensor? sensor)
    {
        float? value = sensor?.Value;
        return value is null || !float.IsFinite(value.Value)
            ? null
            : value.Value;
    }

    /// <summary>
    /// Any NVIDIA, AMD or Intel GPU channel is Gpu whatever its label; other hardware is classified
    /// by label.
    /// </summary>
    private static FanChannelKind ClassifyKind(IHardware hardware, string label)
        => hardware.HardwareType is HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel
            ? FanChannelKind.Gpu
            : ClassifyKindFromLabel(label);

    /// <summary>
    /// Classement par mots-cles du libelle : PUMP/AIO/WATER, puis CPU, puis
    /// SYS/SYSTEM/CASE/CHASSIS/CHA ; sinon Unknown.
    /// </summary>
    internal static FanChannelKind ClassifyKindFromLabel(string label)
    {
        // Pump keywords are tested before CPU, so "CPU Pump" gives Pump; "CPU Fan" gives Cpu,
        // "Chassis Fan 2" gives Case and "Fan #1" gives Unknown.
        if (label.Contains("PUMP", StringComparison.OrdinalIgnoreCase)
            || label.Contains("AIO", StringComparison.OrdinalIgnoreCase)
            || label.Contains("WATER", StringComparison.OrdinalIgnoreCase))
        {
            return FanChannelKind.Pump;
        }

        if (label.Contains("CPU", StringComparison.OrdinalIgnoreCase))
            return FanChannelKind.Cpu;

        return label.Contains("SYS", StringComparison.OrdinalIgnoreCase)
            || label.Contains("SYSTEM", StringComparison.OrdinalIgnoreCase)
            || label.Contains("CASE", StringComparison.OrdinalIgnoreCase)
            || label.Contains("CHASSIS", StringComparison.OrdinalIgnoreCase)
            || label.Contains("CHA", StringComparison.OrdinalIgnoreCase)
                ? FanChannelKind.Case
                : FanChannelKind.Unknown;
    }

    private Dictionary<string, FanChannelKind> LoadRoleOverrides()
    {
        try
        {
            // The resolver supplies both the fingerprint and the automatic roles; without a
            // fingerprint no stored or automatic role applies.
            FanAutomaticRoleResolver.Resolution automatic =
                FanAutomaticRoleResolver.Resolve(_hardwareProfilePath);
            string? hardwareFingerprint = automatic.HardwareFingerprint;
            if (string.IsNullOrWhiteSpace(hardwareFingerprint))
                return [];

            // Ordinal keys, so ids must match the detected ids exactly, including case.
            Dictionary<string, FanChannelKind> overrides = new(StringComparer.Ordinal);
            bool requestedHumanRolesMatchMachine = false;

            if (File.Exists(_roleMapPath))
            {
                string json = File.ReadAllText(_roleMapPath);
                FanChannelRoleMap? roleMap = JsonSerializer.Deserialize<FanChannelRoleMap>(json, RoleMapJsonOptions);
                // The stored map is used only when the schema version matches, its fingerprint is
                // non-empty and equal to the current one ignoring case, and its channel table is
                // present.
                if (roleMap is
                    {
                        SchemaVersion: FanChannelRoleMapSchemaVersion,
                        HardwareFingerprint.Length: > 0
                    } &&
                    string.Equals(roleMap.HardwareFingerprint, hardwareFingerprint, StringComparison.OrdinalIgnoreCase) &&
                    roleMap.Channels is not null)
                {
                    requestedHumanRolesMatchMachine = true;
                    foreach (KeyValuePair<string, FanChannelKind> channel in roleMap.Channels)
                        overrides[channel.Key] = channel.Value;
                }
            }

            // A rewrite is needed when the stored file did not apply or an automatic role is new
            // or differs from the stored one.
            bool shouldMigrateRoleFile = !requestedHumanRolesMatchMachine;
            foreach (KeyValuePair<string, FanChannelKind> role in automatic.Roles)
            {
                // Automatic roles win over stored ones: stored {A: Cpu} with automatic {A: Pump}
                // yields A = Pump and a rewrite, while matching values leave the file untouched.
                if (!overrides.TryGetValue(role.Key, out FanChannelKind existing) || existing != role.Value)
                {
                    overrides[role.Key] = role.Value;
                    shouldMigrateRoleFile = true;
                }
            }

            // An empty map is never saved, so a machine without any role leaves the file as it is.
            if (overrides.Count > 0 && shouldMigrateRoleFile)
                TrySaveRoleOverrides(hardwareFingerprint, overrides);

            return overrides;
        }
        catch
        {
            // Any read, parse or resolver failure is treated as no overrides instead of failing
            // detection.
            return new Dictionary<string, FanChannelKind>();
        }
    }

    /// <summary>
    /// Best-effort : un echec d'écriture ne bloque jamais la lecture des canaux et la
    /// réattribution future.
    /// </summary>
    private void TrySaveRoleOverrides(string hardwareFingerprint, Dictionary<string, FanChannelKind> roles)
    {
        try
        {
            // Without a parent directory there is nowhere to create the file, so the save is
            // skipped.
            string? directory = Path.GetDirectoryName(_roleMapPath);
            if (string.IsNullOrWhiteSpace(directory))
                return;

            Directory.CreateDirectory(directory);
            FanChannelRoleMap roleMap = new(
                FanChannelRoleMapSchemaVersion,
                hardwareFingerprint,
                new Dictionary<string, FanChannelKind>(roles, StringComparer.Ordinal));
            // A copy of the shared options is made because a JsonSerializerOptions instance cannot
            // be changed once it has been used.
            JsonSerializerOptions options = new(RoleMapJsonOptions) { WriteIndented = true };
            string json = JsonSerializer.Serialize(roleMap, options);
            // The JSON is written to a sibling ".tmp" file and then moved over the target, so the
            // target is replaced in one step rather than written in place.
            string temporaryPath = _roleMapPath + ".tmp";
            File.WriteAllText(temporaryPath, json);
            File.Move(temporaryPath, _roleMapPath, overwrite: true);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Reads Fingerprint.CriticalSha256 from the hardware profile, matching both names ignoring
    /// case; true only for a non-blank string, false on a missing file, a missing property or any
    /// exception.
    /// </summary>
    private bool TryReadCurrentHardwareFingerprint(out string? fingerprint)
    {
        fingerprint = null;
        try
        {
            if (!File.Exists(_hardwareProfilePath))
                return false;

            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(_hardwareProfilePath));
            if (!TryGetPropertyIgnoreCase(document.RootElement, "Fingerprint", out JsonElement fingerprintElement) ||
                !TryGetPropertyIgnoreCase(fingerprintElement, "CriticalSha256", out JsonElement sha) ||
                sha.ValueKind != JsonValueKind.String)
            {
                return false;
            }

            fingerprint = sha.GetString();
            return !string.IsNullOrWhiteSpace(fingerprint);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the first property whose name matches ignoring case; a non-object element, including
    /// the default one from a failed lookup, gives false, so lookups can be chained.
    /// </summary>
    private static bool TryGetPropertyIgnoreCase(JsonElement element, string name, out JsonElement value)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (JsonProperty property in element.EnumerateObject())
            {
                if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }
            }
        }

        value = default;
        return false;
    }

    private static JsonSerializerOptions CreateRoleMapJsonOptions()
        => new()
        {
            PropertyNameCaseInsensitive = true,
            // A stable on-disk/on-wire role name. A numeric renumbering of the enum
            // must never silently reinterpret an existing configuration file.
            Converters = { new JsonStringEnumConverter() }
        };

    /// <summary>
    /// Depth-first and parent first: a motherboard is yielded before each of its sub-hardware
    /// items, at any depth.
    /// </summary>
    private static IEnumerable<IHardware> Flatten(IEnumerable<IHardware> roots)
    {
        foreach (IHardware hardware in roots)
        {
            yield return hardware;
            foreach (IHardware child in Flatten(hardware.SubHardware))
                yield return child;
        }
    }

    private static string Describe(Exception exception)
    {
        // The innermost exception is reported, as "TypeName: message", so wrapped errors show
        // their underlying cause.
        Exception root = exception.GetBaseException();
        return root.GetType().Name + ": " + root.Message;
    }

    public void Dispose()
    {
        // A second call does nothing, so Close runs at most once.
        if (_disposed)
            return;

        _computer.Close();
        _disposed = true;
    }
}
