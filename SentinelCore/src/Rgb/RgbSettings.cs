namespace Sentinel.Core.Rgb;

/// <summary>Réglages d'un périphérique dans le profil actif.</summary>
public sealed record RgbDeviceSetting
{
    /// <summary>Clé stable du périphérique (voir <see cref="RgbDevice.StableKey"/>).</summary>
    public string Key { get; init; } = string.Empty;

    /// <summary>Source de couleur utilisée pour générer les frames.</summary>
    public RgbDriveMode Drive { get; init; } = RgbDriveMode.Effect;

    /// <summary>Réglages envoyés au matériel.</summary>
    public RgbHardwareSettings Hardware { get; init; } = new();

    /// <summary>Réglages de l'effet du périphérique.</summary>
    public RgbEffectSettings Effect { get; init; } = new();

    /// <summary>Effets spécifiques zone par zone (index de zone → effet).</summary>
    public IReadOnlyDictionary<int, RgbEffectSettings> ZoneEffects { get; init; } =
        new Dictionary<int, RgbEffectSettings>();
}

/// <summary>Un profil : l'ensemble des réglages nommé.</summary>
public sealed record RgbProfile
{
    /// <summary>Identifiant stable du profil.</summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>Nom affiché dans l'interface.</summary>
    public string Name { get; init; } = "Profil";

    /// <summary>Luminosité globale 0-100, multipliée par celle de chaque périphérique.</summary>
    public int MasterBrightness { get; init; } = 100;

    /// <summary>Réglages propres à chaque périphérique.</summary>
    public IReadOnlyList<RgbDeviceSetting> Devices { get; init; } = [];

    /// <summary>Réglages d'un périphérique par sa clé, ou null s'il n'y en a pas.</summary>
    public RgbDeviceSetting? FindDevice(string key) =>
        Devices.FirstOrDefault(device =>
            string.Equals(device.Key, key, StringComparison.OrdinalIgnoreCase));
}

/// <summary>Réglages de RGB persistés sur disque.</summary>
public sealed record RgbSettings
{
    /// <summary>Version du schéma, incrémentée à chaque changement incompatible.</summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>Nombre d'images par seconde minimal envoyées aux périphériques.</summary>
    public const int MinFrameRate = 5;

    /// <summary>Nombre d'images par seconde maximal envoyées aux périphériques.</summary>
    public const int MaxFrameRate = 30;

    /// <summary>Version du schéma du fichier, pour les migrations futures.</summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    /// <summary>Tous les profils.</summary>
    public IReadOnlyList<RgbProfile> Profiles { get; init; } = [];

    /// <summary>Profil actif, null si aucun n'est sélectionné.</summary>
    public Guid? ActiveProfileId { get; init; }

    /// <summary>
    /// Profil appliqué au démarrage ; null s'il faut reprendre le profil actif.
    /// </summary>
    public Guid? StartupProfileId { get; init; }

    /// <summary>
    /// Profil appliqué pendant un jeu détecté par le moteur de détection ; null pour
    /// reprendre le profil actif.
    /// </summary>
    public Guid? GameProfileId { get; init; }

    /// <summary>Applique le profil de démarrage automatiquement au lancement.</summary>
    public bool ApplyOnStartup { get; init; } = true;

    /// <summary>Se connecte automatiquement à OpenRGB au démarrage du service.</summary>
    public bool AutoConnect { get; init; }

    /// <summary>Adopte l'effet en cours des nouveaux périphériques détectés.</summary>
    public bool AdoptNewDevices { get; init; } = true;

    /// <summary>
    /// Pilote les barrettes de RAM comme des appareils distincts pour réduire les
    /// incompatibilités de SPD/SMBus.
    /// </summary>
    public bool SeparateMemoryModules { get; init; }

    /// <summary>Les suggestions concernant les jeux ont déjà été proposées.</summary>
    public bool GameDefaultsApplied { get; init; }

    /// <summary>
    /// Prend le contrôle exclusif : les modes OpenRGB sont verrouillés en Direct tant qu'un
    /// contrôle est actif, afin que d'autres logiciels ne reprennent pas la main.
    /// </summary>
    public bool ExclusiveControl { get; init; } = true;

    /// <summary>
    /// Surcharges de taille de zone persistées par l'utilisateur : clé du périphérique →
    /// (index de zone → nombre de LEDs). Sans entrée, la taille détectée par OpenRGB est utilisée.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyDictionary<int, int>> ZoneSizes { get; init; } =
        new Dictionary<string, IReadOnlyDictionary<int, int>>();

    /// <summary>Taille surchargée d'une zone, ou null si aucune n'est définie.</summary>
    public int? ZoneSizeFor(string deviceKey, int zoneIndex)
    {
        // The lookup scans every entry instead of indexing, because the dictionary's own comparer
        // may be case-sensitive while device keys are matched ignoring case.
        foreach (var (key, zones) in ZoneSizes)
        {
            if (string.Equals(key, deviceKey, StringComparison.OrdinalIgnoreCase)
                && zones.TryGetValue(zoneIndex, out var size))
            {
                // The first matching entry wins; after WithZoneSize only one entry per key
                // remains, whatever its casing.
                return size;
            }
        }

        // Null tells the caller to use the zone size detected by OpenRGB.
        return null;
    }

    /// <summary>Copie des réglages avec une taille surchargée pour une zone.</summary>
    public RgbSettings WithZoneSize(string deviceKey, int zoneIndex, int ledCount)
    {
        // Every entry whose key matches deviceKey ignoring case is dropped here and merged below,
        // so keys differing only by case collapse into one entry stored under the casing passed
        // in.
        var sizes = ZoneSizes
            .Where(pair => !string.Equals(pair.Key, deviceKey, StringComparison.OrdinalIgnoreCase))
            .ToDictionary(pair => pair.Key, pair => pair.Value);
        // If case-variant entries define the same zone index, ToDictionary throws on the duplicate
        // key.
        var zones = ZoneSizes
            .Where(pair => string.Equals(pair.Key, deviceKey, StringComparison.OrdinalIgnoreCase))
            .SelectMany(pair => pair.Value)
            .ToDictionary(pair => pair.Key, pair => pair.Value);
        // Any existing size for this zone is overwritten; ledCount is stored as given, with no
        // range check.
        zones[zoneIndex] = ledCount;
        sizes[deviceKey] = zones;
        // A new dictionary is built each time, so the original settings instance keeps its own
        // ZoneSizes untouched.
        return this with { ZoneSizes = sizes };
    }

    /// <summary>Comportement des effets pendant un jeu détecté.</summary>
    public RgbGamePolicy GamePolicy { get; init; } = RgbGamePolicy.Resume;

    /// <summary>Nombre d'images par seconde envoyées aux périphériques.</summary>
    public int FrameRate { get; init; } = 15;

    /// <summary>Hôte du serveur OpenRGB auquel se connecter.</summary>
    public string Host { get; init; } = "127.0.0.1";

    /// <summary>Port du serveur OpenRGB.</summary>
    public int Port { get; init; } = 6742;

    /// <summary>Chemin personnalisé vers OpenRGB.exe, vide pour utiliser la détection.</summary>
    public string OpenRgbPath { get; init; } = string.Empty;

    /// <summary>Crée les réglages initiaux avec un profil par défaut.</summary>
    public static RgbSettings CreateDefault()
    {
        // The profile is created first so its freshly generated Guid can become the active id.
        var profile = new RgbProfile { Name = DefaultProfileName };
        return new RgbSettings
        {
            Profiles = [profile],
            ActiveProfileId = profile.Id,
        };
    }

    /// <summary>Nom du profil créé automatiquement à la première synchronisation.</summary>
    public const string DefaultProfileName = "Par défaut";

    /// <summary>Retrouve un profil par son identifiant, ou null.</summary>
    public RgbProfile? FindProfile(Guid? id) =>
        id is { } value ? Profiles.FirstOrDefault(profile => profile.Id == value) : null;

    /// <summary>Profil actif, premier de la liste si aucun n'est sélectionné.</summary>
    public RgbProfile ActiveProfile =>
        FindProfile(ActiveProfileId) ?? Profiles.FirstOrDefault() ?? new RgbProfile
        {
            Name = DefaultProfileName,
        };

    /// <summary>Renvoie une version corrigée des réglages lus depuis le disque.</summary>
    public RgbSettings Normalized()
    {
        // An empty profile list is replaced by the default profile, but every user preference
        // except the profile ids, FrameRate and SchemaVersion is carried over; FrameRate falls
        // back to 15 and the ids are re-derived below. This guarantees Profiles[0] exists on the
        // next line.
        var source = Profiles.Count == 0 ? CreateDefault() with
        {
            AutoConnect = AutoConnect,
            AdoptNewDevices = AdoptNewDevices,
            SeparateMemoryModules = SeparateMemoryModules,
            GameDefaultsApplied = GameDefaultsApplied,
            ExclusiveControl = ExclusiveControl,
            ZoneSizes = ZoneSizes,
            ApplyOnStartup = ApplyOnStartup,
            GamePolicy = GamePolicy,
            Host = Host,
            Port = Port,
            OpenRgbPath = OpenRgbPath,
        } : this;

        // An active id that matches no profile falls back to the first profile, so after
        // normalization ActiveProfileId is never null.
        var active = source.FindProfile(source.ActiveProfileId)?.Id ?? source.Profiles[0].Id;
        // Startup and game ids pointing at a deleted profile become null, which means "reuse the
        // active profile" rather than an error.
        return source with
        {
            ActiveProfileId = active,
            StartupProfileId = source.FindProfile(source.StartupProfileId)?.Id,
            GameProfileId = source.FindProfile(source.GameProfileId)?.Id,
            FrameRate = Math.Clamp(source.FrameRate, MinFrameRate, MaxFrameRate),
            Port = source.Port is > 0 and <= 65535 ? source.Port : 6742,
            Host = string.IsNullOrWhiteSpace(source.Host) ? "127.0.0.1" : source.Host.Trim(),
        };
    }
}
