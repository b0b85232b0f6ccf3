/*
 * Keeps the RGB profile settings and a backend connection, and turns each device's stored setting
 * into backend calls: all-off, a firmware hardware mode, or per-LED frames rendered locally.
 * Public commands change settings under one lock, save them through the store and re-apply the
 * affected devices. A background loop calls Tick over and over; Tick reconnects after failures,
 * polls for new devices during a detection window, reacts to game state and sends software frames,
 * then returns how long to wait before the next tick. Per-device runtime state is rebuilt whenever
 * the device list is re-read. Any RgbBackendException during work drops the connection into the
 * Error state, and Tick retries while a connection is still wanted.
 */
using System.Diagnostics;

namespace Sentinel.Core.Rgb;

/// <summary>
/// Drives RGB devices according to the active profile. Software effects are
/// rendered by our own tick engine and pushed to the controllers' direct mode
/// as per-LED colors; hardware modes are written once when a device is applied.
/// Static software frames are re-sent at a bounded interval, and devices on a
/// shared bus are rate-limited.
/// </summary>
public sealed class RgbController : IDisposable
{
    /// <summary>
    /// Minimum gap between connection attempts in Tick. It is also the delay returned while not
    /// connected or after a failure, and the loop's fallback delay when Tick throws.
    /// </summary>
    private static readonly TimeSpan ReconnectInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Tick delay when no software device is animated or audio-driven; also returned after dispose
    /// and right after a reconnect succeeds.
    /// </summary>
    private static readonly TimeSpan IdleInterval = TimeSpan.FromMilliseconds(500);

    // After connecting we poll for a while instead of reading the devices once,
    // so slow controllers are still picked up. The set is only re-applied when
    // it actually changed.
    private static readonly TimeSpan DetectionWindow = TimeSpan.FromSeconds(45);
    /// <summary>
    /// With a 45 s window and 2 s polls, the device list is re-read about 22 times after each
    /// successful connect.
    /// </summary>
    private static readonly TimeSpan DetectionPollInterval = TimeSpan.FromSeconds(2);

    // Static software frames are re-sent at this interval.
    private static readonly TimeSpan ReassertInterval = TimeSpan.FromSeconds(4);

    // Minimum gap between frames to a device on a shared bus.
    private static readonly TimeSpan SharedBusInterval = TimeSpan.FromMilliseconds(50);

    /// <summary>
    /// Caps the configured frame rate and is also the floor while any audio effect runs. For
    /// example, FrameRate 60 clamps to 30, giving about 33.3 ms per tick; FrameRate 10 with an
    /// audio effect is raised to 30.
    /// </summary>
    private const int AudioFrameRate = 30;

    private readonly IRgbBackend _backend;
    private readonly RgbSettingsStore _store;
    /// <summary>
    /// Sampled once per tick and passed to every render; the default delegate returns
    /// default(RgbSensors).
    /// </summary>
    private readonly Func<RgbSensors> _sensors;
    private readonly Func<bool> _isGameActive;
    /// <summary>
    /// Monotonic time base for effect animation: seconds since construction, used unless Tick gets
    /// a time override.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    /// <summary>
    /// When false, StartLoop does nothing and Tick runs only when called directly.
    /// </summary>
    private readonly bool _runLoop;
    /// <summary>
    /// Wall clock for reconnect throttling, the detection window and send gaps; kept separate from
    /// _clock, which drives animation.
    /// </summary>
    private readonly Func<DateTime> _utcNow;

    /// <summary>
    /// Guards every mutable field below. All backend calls except Dispose are made while holding
    /// it, so ticks and commands never interleave on the backend.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Created lazily by RuntimeFor and cleared whenever _devices is replaced, so direct-mode flags
    /// and cached frames never carry over to a re-read device list.
    /// </summary>
    private readonly Dictionary<string, DeviceRuntime> _runtime = new(StringComparer.OrdinalIgnoreCase);

    private RgbSettings _settings;
    private IReadOnlyList<RgbDeviceInfo> _devices = Array.Empty<RgbDeviceInfo>();
    private RgbConnectionState _state = RgbConnectionState.Disconnected;
    private string? _lastError;
    /// <summary>
    /// Set only by the SwitchProfile game policy. It takes precedence over ActiveProfileId in
    /// CurrentProfileLocked without being saved, and create, delete and activate clear it.
    /// </summary>
    private Guid? _profileOverrideId;
    /// <summary>
    /// Last observed game state; Tick compares against it so only transitions trigger
    /// OnGameChangedLocked.
    /// </summary>
    private bool _gameActive;
    /// <summary>
    /// MinValue lets the first reconnect attempt in Tick run without waiting.
    /// </summary>
    private DateTime _lastReconnectAttemptUtc = DateTime.MinValue;
    private DateTime _detectUntilUtc = DateTime.MinValue;
    private DateTime _nextDetectPollUtc = DateTime.MinValue;
    /// <summary>
    /// Set by Connect and cleared by Disconnect and Dispose; Tick retries the connection only while
    /// it is true.
    /// </summary>
    private bool _wantConnected;
    private bool _disposed;
    /// <summary>
    /// Non-null while a loop is running; StartLoop checks it so at most one loop exists.
    /// </summary>
    private CancellationTokenSource? _loopCts;
    private bool _detecting;

    /// <summary>
    /// The optional delegates fall back to harmless defaults. Settings are loaded once here, and
    /// the DevicesChanged subscription is removed in Dispose.
    /// </summary>
    public RgbController(
        IRgbBackend backend,
        RgbSettingsStore store,
        Func<RgbSensors>? sensors = null,
        Func<bool>? isGameActive = null,
        bool runLoop = true,
        Func<DateTime>? utcNow = null)
    {
        _runLoop = runLoop;
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
        _backend = backend ?? throw new ArgumentNullException(nameof(backend));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _sensors = sensors ?? (static () => default);
        _isGameActive = isGameActive ?? (static () => false);
        _settings = _store.Load();

        _backend.DevicesChanged += OnBackendDevicesChanged;
    }

    public event EventHandler? Changed;

    public RgbConnectionState State
    {
        // _devices is only ever replaced with a new array, never mutated, so callers get a stable
        // snapshot.
        get { lock (_sync) { return _state; } }
    }

    public string? LastError
    {
        get { lock (_sync) { return _lastError; } }
    }

    public IReadOnlyList<RgbDeviceInfo> Devices
    {
        get { lock (_sync) { return _devices; } }
    }

    public RgbSettings Settings
    {
        get { lock (_sync) { return _settings; } }
    }

    public RgbProfile CurrentProfile
    {
        // While a game profile override is active, this returns the override profile rather than
        // the saved active one.
        get { lock (_sync) { return CurrentProfileLocked(); } }
    }

    public string? DeviceProblem(string deviceKey)
    {
        // Returns a code such as "no-direct-mode", "no-off" or "bad-mode". It returns null when
        // the device has no runtime entry, for instance right after the device list was reloaded.
        lock (_sync) { return _runtime.TryGetValue(deviceKey, out var rt) ? rt.Problem : null; }
    }

    // ----- Lifecycle -----

    public bool Connect()
    {
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _wantConnected = true;
            // Connecting is published before the attempt so listeners can show it while the
            // backend connects.
            _state = RgbConnectionState.Connecting;
            _lastError = null;
        }
        RaiseChanged();
        var success = TryConnect();
        // The loop starts whether or not the first attempt worked, so Tick can keep retrying every
        // ReconnectInterval.
        StartLoop();
        return success;
    }

    public void Disconnect()
    {
        // The loop is stopped before the state is reset, so it schedules no further ticks after
        // the disconnect.
        StopLoop();
        lock (_sync)
        {
            _wantConnected = false;
            _backend.Disconnect();
            _devices = Array.Empty<RgbDeviceInfo>();
            _runtime.Clear();
            _state = RgbConnectionState.Disconnected;
            _detecting = false;
            _lastError = null;
        }
        RaiseChanged();
    }

    public void RefreshDevices()
    {
        try
        {
            lock (_sync)
            {
                // Returning here skips the Changed notification as well.
                if (_state != RgbConnectionState.Connected) return;
                _devices = ReadVisibleDevicesLocked();
                _runtime.Clear(); // Fresh handles after a device change.
                ApplyAllLocked();
            }
        }
        catch (RgbBackendException exception)
        {
            // The backend failed while re-reading or applying; the connection is torn down and the
            // next tick retries.
            HandleConnectionLost(exception);
        }
        RaiseChanged();
    }

    public bool IsDetecting
    {
        get { lock (_sync) { return _detecting; } }
    }

    public bool WantsConnection
    {
        get { lock (_sync) { return _wantConnected; } }
    }

    public bool ShouldConnectAtStartup
    {
        // Both flags are required. TryConnectLocked sets AutoConnect on the first successful
        // connect, so this can only become true after a connection has worked.
        get { lock (_sync) { return _settings.ApplyOnStartup && _settings.AutoConnect; } }
    }

    /// <summary>
    /// Points the active selection at the startup profile.
    /// </summary>
    public void ActivateStartupProfile()
    {
        lock (_sync)
        {
            // This only changes the saved selection. Devices are updated by the apply that follows
            // a connect, and Changed is not raised here.
            if (!_settings.ApplyOnStartup) return;
            var profile = _settings.FindProfile(_settings.StartupProfileId);
            // An unknown startup profile, or one that is already active, leaves the settings
            // unsaved.
            if (profile is null || _settings.ActiveProfileId == profile.Id) return;
            _settings = _settings with { ActiveProfileId = profile.Id };
            _store.Save(_settings);
        }
    }

    public void StartupApply()
    {
        // The profile is selected before connecting, so the first ApplyAllLocked inside
        // TryConnectLocked already uses it.
        ActivateStartupProfile();
        if (ShouldConnectAtStartup) Connect();
    }

    // ----- Commands -----

    public void SetDevice(RgbDeviceSetting setting)
    {
        SetDevices(new[] { setting });
    }

    /// <summary>
    /// Stores several device settings in one profile change and then applies
    /// each changed device.
    /// </summary>
    public void SetDevices(IEnumerable<RgbDeviceSetting> settings)
    {
        lock (_sync)
        {
            var profile = CurrentProfileLocked();
            var devices = profile.Devices.ToList();
            var keys = new List<string>();
            // Each incoming setting replaces the entry with the same key (case-insensitive) or is
            // appended. If the input holds the same key twice, the later setting wins and that key
            // is applied twice.
            foreach (var setting in settings)
            {
                var index = devices.FindIndex(existing => string.Equals(existing.Key, setting.Key, StringComparison.OrdinalIgnoreCase));
                if (index >= 0) devices[index] = setting; else devices.Add(setting);
                keys.Add(setting.Key);
            }

            // Edits the current profile, which may be the game override. ActiveProfileId stays as
            // it is.
            ReplaceProfileLocked(profile with { Devices = devices }, persistActive: false);
            // Only the touched devices are re-applied; no adoption or zone resizing happens here.
            foreach (var key in keys) ApplyDeviceByKeyLocked(key);
        }
        RaiseChanged();
    }

    public void SetMasterBrightness(int percent)
    {
        lock (_sync)
        {
            var profile = CurrentProfileLocked();
            // Values are clamped, so 150 is stored as 100. Every device is re-applied because
            // master brightness affects both hardware and software output.
            ReplaceProfileLocked(profile with { MasterBrightness = Math.Clamp(percent, 0, 100) }, persistActive: false);
            ApplyAllLocked();
        }
        RaiseChanged();
    }

    /// <summary>
    /// Sets every controllable device to <c>Drive = Off</c> in the current
    /// profile and applies it.
    /// </summary>
    public void TurnAllOff()
    {
        lock (_sync)
        {
            var profile = CurrentProfileLocked();
            // Only devices that are present and controllable are targeted; settings for absent
            // devices stay untouched.
            var targets = _devices.Where(device => device.IsControllable).ToArray();
            // The existing setting is kept apart from Drive, so switching Drive back later
            // restores its effect and hardware choices.
            var offs = targets.Select(device => (profile.FindDevice(device.Key) ?? new RgbDeviceSetting { Key = device.Key }) with { Drive = RgbDriveMode.Off });
            // Old entries for the targets are dropped and their Off versions appended, which moves
            // the targets to the end of the list.
            var devices = profile.Devices
                .Where(existing => targets.All(device => !string.Equals(device.Key, existing.Key, StringComparison.OrdinalIgnoreCase)))
                .Concat(offs)
                .ToList();

            ReplaceProfileLocked(profile with { Devices = devices }, persistActive: false);
            ApplyAllLocked();
        }
        RaiseChanged();
    }

    // ----- Profiles -----

    public RgbProfile CreateProfile(string name, bool copyCurrent)
    {
        lock (_sync)
        {
            var source = CurrentProfileLocked();
            // A copy keeps every field of the current profile but gets a new Id and the cleaned
            // name.
            var profile = copyCurrent
                ? source with { Id = Guid.NewGuid(), Name = CleanName(name) }
                : new RgbProfile { Name = CleanName(name) };

            _settings = _settings with
            {
                Profiles = _settings.Profiles.Append(profile).ToList(),
                ActiveProfileId = profile.Id,
            };
            // The override is cleared so the new profile takes effect even while a game is
            // running.
            _profileOverrideId = null;
            _store.Save(_settings);
            ApplyAllLocked();
            // Changed is queued because the method still holds the lock as it returns.
            RaiseChangedLater();
            return profile;
        }
    }

    public void RenameProfile(Guid id, string name)
    {
        lock (_sync)
        {
            var profile = _settings.FindProfile(id);
            if (profile is null) return;
            // Works on any profile, not only the current one. Nothing is re-applied because the
            // name does not affect device output.
            ReplaceProfileLocked(profile with { Name = CleanName(name) }, persistActive: false);
        }
        RaiseChanged();
    }

    public bool DeleteProfile(Guid id)
    {
        lock (_sync)
        {
            // The last remaining profile and unknown ids are refused with false.
            if (_settings.Profiles.Count <= 1 || _settings.FindProfile(id) is null) return false;
            _settings = _settings with { Profiles = _settings.Profiles.Where(profile => profile.Id != id).ToList() };
            // Nothing here resets ActiveProfileId or GameProfileId; the result goes through
            // Normalized before it is saved.
            _settings = _settings.Normalized();
            _profileOverrideId = null;
            _store.Save(_settings);
            ApplyAllLocked();
        }
        RaiseChanged();
        return true;
    }

    public void ActivateProfile(Guid id)
    {
        lock (_sync)
        {
            if (_settings.FindProfile(id) is null) return;
            _settings = _settings with { ActiveProfileId = id };
            _profileOverrideId = null;
            _store.Save(_settings);
            ApplyAllLocked();
        }
        RaiseChanged();
    }

    /// <summary>
    /// Steps the active profile forward or backward by <paramref name="step"/>,
    /// wrapping around at either end.
    /// </summary>
    public RgbProfile? CycleProfile(int step)
    {
        Guid target;
        lock (_sync)
        {
            var profiles = _settings.Profiles;
            if (profiles.Count < 2 || step == 0) return null;
            // Cycling starts from the saved active profile, not from a game override.
            var current = _settings.ActiveProfile.Id;
            var index = 0;
            // If the active id is not found, cycling starts from index 0.
            for (var i = 0; i < profiles.Count; i++)
                if (profiles[i].Id == current) { index = i; break; }
            // The double modulo handles negative steps. With 3 profiles at index 0 and step −1:
            // (−1 % 3 + 3) % 3 = 2. From index 1 with step 5: (6 % 3 + 3) % 3 = 0.
            var next = ((index + step) % profiles.Count + profiles.Count) % profiles.Count;
            target = profiles[next].Id;
        }
        // Runs outside the lock, so the list can change in between. ActivateProfile ignores an id
        // that has disappeared, and the lookup below may then return null.
        ActivateProfile(target);
        lock (_sync) return _settings.FindProfile(target);
    }

    public void UpdateSettings(Func<RgbSettings, RgbSettings> change)
    {
        lock (_sync)
        {
            // The change delegate runs under the lock against the current settings. Devices are
            // not re-applied here; frame rate and game policy are read by later ticks.
            _settings = change(_settings).Normalized();
            _store.Save(_settings);
        }
        RaiseChanged();
    }

    /// <summary>
    /// True while some device would render an audio-reactive effect.
    /// </summary>
    public bool NeedsAudio
    {
        get
        {
            lock (_sync)
            {
                if (_state != RgbConnectionState.Connected) return false;
                // While a game runs under the None or TurnOff policy, software frames are not
                // rendered, so no audio is needed.
                if (_gameActive && _settings.GamePolicy is RgbGamePolicy.None or RgbGamePolicy.TurnOff) return false;
                var profile = CurrentProfileLocked();
                // Uses the same device filter as the send loop in Tick: controllable,
                // direct-capable and set to Software.
                return _devices.Any(device => device.IsControllable
                    && device.SupportsDirectControl
                    && profile.FindDevice(device.Key) is { Drive: RgbDriveMode.Software } setting
                    && EffectsOf(setting).Any(RgbEffects.IsAudioDriven));
            }
        }
    }

    // ----- Zone resizing -----

    public void ResizeZone(string deviceKey, int zoneIndex, int ledCount)
    {
        lock (_sync)
        {
            var device = _devices.FirstOrDefault(candidate => string.Equals(candidate.Key, deviceKey, StringComparison.OrdinalIgnoreCase));
            if (device is null || _state != RgbConnectionState.Connected) return;
            var zone = device.Zones.FirstOrDefault(candidate => candidate.Index == zoneIndex);
            if (zone is null || !zone.Resizable) return;

            // Example: a request for 500 LEDs on a zone with MaxLeds 120 stores and sends 120.
            var count = Math.Clamp(ledCount, zone.MinLeds, zone.MaxLeds);
            // The size is saved before the backend call, so it is remembered even if the call
            // fails, and EnsureZoneSizesLocked sends it again on a later apply.
            _settings = _settings.WithZoneSize(device.Key, zoneIndex, count);
            _store.Save(_settings);

            try
            {
                _backend.ResizeZone(device.Index, zoneIndex, count);
            }
            catch (RgbBackendException exception)
            {
                HandleConnectionLostLocked(exception);
                return;
            }
        }
        // Re-reads the devices so the new LED count is visible, then re-applies everything.
        RefreshDevices();
    }

    // ----- Effect rendering -----

    /// <summary>
    /// Renders an effect into a device frame: every zone uses its own effect or
    /// the device effect (phased across its own LEDs) with that effect's
    /// brightness; a device without matching zones is treated as one strip.
    /// </summary>
    public static RgbColor[] RenderDeviceFrame(RgbDeviceInfo info, RgbDeviceSetting setting, int masterBrightness, double time, RgbSensors sensors)
    {
        // A negative LedCount gives an empty frame, which callers treat as nothing to send.
        var frame = new RgbColor[Math.Max(0, info.LedCount)];
        if (frame.Length == 0) return frame;

        var zones = info.Zones;
        // Reported zones are used only when their LED counts add up to the device total. For
        // example, zones of 10 and 20 on a 32-LED device are replaced by one linear zone of 32
        // LEDs with index 0, so a ZoneEffects entry for index 0 would then cover the whole device.
        if (zones.Count == 0 || zones.Sum(zone => zone.LedCount) != frame.Length)
            zones = new[] { new RgbZoneInfo(0, info.Name, frame.Length, 0, RgbZoneLayout.Linear, 0, 0, frame.Length, frame.Length) };

        var master = Math.Clamp(masterBrightness, 0, 100) / 100.0;
        foreach (var zone in zones)
        {
            // A zone takes its own effect when ZoneEffects has its index; otherwise it uses the
            // device effect.
            var effect = setting.ZoneEffects.TryGetValue(zone.Index, out var own) ? own : setting.Effect;
            var span = frame.AsSpan(zone.FirstLedIndex, zone.LedCount);
            RgbEffects.Render(effect, zone.ToLayout(), time, sensors, span);

            // Example: effect brightness 80 with master 50 gives 0.4. At the full 1.0 the scaling
            // pass is skipped.
            var zoneBrightness = Math.Clamp(effect.Brightness, 0, 100) / 100.0 * master;
            if (zoneBrightness < 1.0)
                for (var i = 0; i < span.Length; i++) span[i] = span[i].Scale(zoneBrightness);
        }
        return frame;
    }

    // ----- Tick -----

    internal TimeSpan Tick(double? timeOverride = null)
    {
        lock (_sync)
        {
            // After dispose the loop only idles and the backend is not touched.
            if (_disposed) return IdleInterval;

            if (_state != RgbConnectionState.Connected)
            {
                // At most one attempt per ReconnectInterval. Changed is queued because the lock is
                // held.
                if (_wantConnected && _utcNow() - _lastReconnectAttemptUtc >= ReconnectInterval) { TryConnectLocked(); RaiseChangedLater(); }
                // After a successful reconnect, the short idle delay brings the first rendering
                // tick soon.
                return _state == RgbConnectionState.Connected ? IdleInterval : ReconnectInterval;
            }

            // A poll can fail and drop the connection, which the state check below catches.
            PollForNewDevicesLocked();
            if (_state != RgbConnectionState.Connected) return ReconnectInterval;

            // A failing game check must read as "no game", never as a dead
            // tick loop.
            var game = SafeIsGameActive();
            if (game != _gameActive)
            {
                _gameActive = game;
                OnGameChangedLocked(game);
            }

            // Under any game policy other than Ambient and SwitchProfile, software frames stop
            // while a game runs.
            var suspended = _gameActive && _settings.GamePolicy is not (RgbGamePolicy.Ambient or RgbGamePolicy.SwitchProfile);
            var profile = CurrentProfileLocked();
            var sensors = _sensors();
            // An explicit time makes rendering repeatable; otherwise the monotonic clock is used.
            var time = timeOverride ?? _clock.Elapsed.TotalSeconds;

            var animated = false;
            var audio = false;
            var now = _utcNow();
            try
            {
                foreach (var device in _devices)
                {
                    var setting = profile.FindDevice(device.Key);
                    if (setting is null || setting.Drive != RgbDriveMode.Software
                        || !device.IsControllable || !device.SupportsDirectControl) continue;

                    var effects = EffectsOf(setting);
                    var deviceAnimated = effects.Any(RgbEffects.IsAnimated);
                    var deviceSensors = effects.Any(RgbEffects.IsSensorDriven);
                    var deviceAudio = effects.Any(RgbEffects.IsAudioDriven);
                    // The flags are collected even while suspended, so the tick rate still follows
                    // the profile's effects.
                    animated |= deviceAnimated;
                    audio |= deviceAudio;

                    if (suspended) continue;
                    // Dynamic effects are rendered every tick, and identical frames are dropped in
                    // SendFrameLocked. Shared-bus devices wait at least 50 ms since their last
                    // actual send, so at about 33 ms per tick they send roughly every other tick.
                    if (deviceAnimated || deviceSensors || deviceAudio)
                    {
                        if (!RgbDefaults.IsSharedBus(device)
                            || now - RuntimeFor(device).LastSendUtc >= SharedBusInterval)
                            SendFrameLocked(device, setting, profile.MasterBrightness, time, sensors);
                    }
                    else if (now - RuntimeFor(device).LastSendUtc >= ReassertInterval)
                    {
                        SendFrameLocked(device, setting, profile.MasterBrightness, time, sensors, force: true);
                    }
                }
            }
            catch (RgbBackendException exception)
            {
                HandleConnectionLostLocked(exception);
                return ReconnectInterval;
            }

            var frameRate = Math.Clamp(_settings.FrameRate, RgbSettings.MinFrameRate, AudioFrameRate);
            if (audio) frameRate = Math.Max(frameRate, AudioFrameRate);
            // Example: FrameRate 20 with no audio gives 50 ms per tick; with an audio effect the
            // rate becomes 30, giving about 33.3 ms.
            return animated || audio ? TimeSpan.FromMilliseconds(1000.0 / frameRate) : IdleInterval;
        }
    }

    // ----- Connection management -----

    private bool TryConnect()
    {
        bool success;
        // Changed is raised after the lock is released, whether the attempt worked or not.
        lock (_sync) { success = TryConnectLocked(); }
        RaiseChanged();
        return success;
    }

    private void PollForNewDevicesLocked()
    {
        if (!_detecting) return;
        var now = _utcNow();
        // When the window ends, polling stops and listeners are told the detecting state changed.
        if (now >= _detectUntilUtc)
        {
            _detecting = false;
            RaiseChangedLater();
            return;
        }
        if (now < _nextDetectPollUtc) return;
        _nextDetectPollUtc = now + DetectionPollInterval;

        IReadOnlyList<RgbDeviceInfo> fresh;
        try { fresh = ReadVisibleDevicesLocked(); }
        catch (RgbBackendException exception) { HandleConnectionLostLocked(exception); return; }

        // Compares keys, LED counts and zone counts position by position, so a reordered list
        // counts as a change.
        if (SameDevices(_devices, fresh)) return;
        _devices = fresh;
        // A changed device set means old handles and cached frames no longer match, so runtime
        // state is dropped before everything is applied again.
        _runtime.Clear(); // Fresh handles after a device change.
        ApplyAllLocked();
        RaiseChangedLater();
    }

    private static bool SameDevices(IReadOnlyList<RgbDeviceInfo> current, IReadOnlyList<RgbDeviceInfo> fresh)
    {
        // The count check comes first because Zip stops at the shorter list.
        return current.Count == fresh.Count
            && current.Zip(fresh).All(pair =>
                string.Equals(pair.First.Key, pair.Second.Key, StringComparison.OrdinalIgnoreCase)
                && pair.First.LedCount == pair.Second.LedCount
                && pair.First.Zones.Count == pair.Second.Zones.Count);
    }

    private bool TryConnectLocked()
    {
        // The timestamp is taken before the attempt, so failed attempts also count toward the
        // reconnect throttle.
        _lastReconnectAttemptUtc = _utcNow();
        try
        {
            _backend.Connect();
            _devices = ReadVisibleDevicesLocked();
            _runtime.Clear();
            _state = RgbConnectionState.Connected;
            _lastError = null;
            // Each successful connect opens a new detection window, and the first poll is one
            // interval away.
            _detecting = true;
            _detectUntilUtc = _utcNow() + DetectionWindow;
            _nextDetectPollUtc = _utcNow() + DetectionPollInterval;
            // A working connection turns on AutoConnect and saves it.
            if (!_settings.AutoConnect) { _settings = _settings with { AutoConnect = true }; _store.Save(_settings); }
            ApplyAllLocked();
            return true;
        }
        catch (RgbBackendException exception)
        {
            // On failure the backend is disconnected and the device list emptied; _runtime is left
            // as it is.
            _backend.Disconnect();
            _devices = Array.Empty<RgbDeviceInfo>();
            _state = RgbConnectionState.Error;
            // The inner exception's message is preferred, as it is usually the more specific one.
            _lastError = exception.InnerException?.Message ?? exception.Message;
            return false;
        }
    }

    private void HandleConnectionLost(RgbBackendException exception)
    {
        lock (_sync) { HandleConnectionLostLocked(exception); }
        RaiseChanged();
    }

    private void HandleConnectionLostLocked(RgbBackendException exception)
    {
        // Leaves the controller in the Error state with no devices. _wantConnected is not changed,
        // so Tick retries if a connection is still wanted.
        _backend.Disconnect();
        _devices = Array.Empty<RgbDeviceInfo>();
        _runtime.Clear();
        _state = RgbConnectionState.Error;
        // No detection window after a loss; a successful reconnect starts a
        // new one.
        _detecting = false;
        _lastError = exception.InnerException?.Message ?? exception.Message;
        // The loss counts as an attempt, so the next reconnect waits a full ReconnectInterval.
        _lastReconnectAttemptUtc = _utcNow();
        RaiseChangedLater();
    }

    private void OnGameChangedLocked(bool game)
    {
        switch (_settings.GamePolicy)
        {
            // Entering a game points the override at the game profile if it exists; leaving clears
            // it. All devices are then re-applied from the resulting profile.
            case RgbGamePolicy.SwitchProfile:
                var gaming = game ? _settings.FindProfile(_settings.GameProfileId) : null;
                _profileOverrideId = gaming?.Id;
                ApplyAllLocked();
                break;
            // Any other policy only notifies here: Ambient keeps rendering, and other policies are
            // handled by the suspension check in Tick.
            case RgbGamePolicy.TurnOff:
                if (game) BlackoutLocked(); else ApplyAllLocked();
                break;
        }
        RaiseChangedLater();
    }

    private void BlackoutLocked()
    {
        try
        {
            // Devices the profile leaves to the firmware (Inherit) are not
            // touched.
            foreach (var device in _devices)
                if (device.IsControllable && CurrentProfileLocked().FindDevice(device.Key) is { Drive: not RgbDriveMode.Inherit })
                    ApplyOffLocked(device);
        }
        catch (RgbBackendException exception) { HandleConnectionLostLocked(exception); }
    }

    // ----- Apply -----

    /// <summary>
    /// The devices the profile can drive; display devices stay out.
    /// </summary>
    private IReadOnlyList<RgbDeviceInfo> ReadVisibleDevicesLocked()
        => _backend.ReadDevices().Where(device => !device.IsDisplayDevice).ToArray();

    private void AdoptNewDevicesLocked()
    {
        // The adopted defaults go into the saved active profile, not into a game override.
        if (!_settings.AdoptNewDevices) return;
        // Every visible device without a setting gets its defaults in the
        // active profile.
        var profile = _settings.ActiveProfile;
        List<RgbDeviceSetting>? additions = null;
        foreach (var device in _devices)
        {
            if (profile.FindDevice(device.Key) is not null) continue;
            var defaults = RgbDefaults.For(device);
            // A device for which RgbDefaults.For returns null stays without a setting, so apply
            // leaves it to its firmware.
            if (defaults is not null) (additions ??= new()).Add(defaults);
        }
        if (additions is not null)
            ReplaceProfileLocked(profile with { Devices = profile.Devices.Concat(additions).ToList() }, persistActive: false);

        // New devices join the game profile too, with its own defaults.
        var game = _settings.FindProfile(_settings.GameProfileId);
        // The game profile gets game defaults, unless it is also the active profile and so already
        // received the regular ones above.
        if (game is not null && game.Id != profile.Id)
        {
            List<RgbDeviceSetting>? gameAdditions = null;
            foreach (var device in _devices)
            {
                if (game.FindDevice(device.Key) is not null) continue;
                var defaults = RgbDefaults.ForGame(device);
                if (defaults is not null) (gameAdditions ??= new()).Add(defaults);
            }
            if (gameAdditions is not null)
                ReplaceProfileLocked(game with { Devices = game.Devices.Concat(gameAdditions).ToList() }, persistActive: false);
        }
    }

    /// <summary>
    /// Sets up a game profile with the SwitchProfile policy once, unless a
    /// game policy or game profile is already configured. A second call
    /// changes nothing.
    /// </summary>
    public void ApplyGameDefaults(string profileName)
    {
        lock (_sync)
        {
            // The flag makes this a one-time setup, even when a policy or profile already existed.
            if (_settings.GameDefaultsApplied) return;

            if (_settings.GamePolicy == RgbGamePolicy.None && _settings.GameProfileId is null)
            {
                var game = new RgbProfile { Name = CleanName(profileName) };
                _settings = _settings with
                {
                    Profiles = _settings.Profiles.Append(game).ToList(),
                    GamePolicy = RgbGamePolicy.SwitchProfile,
                    GameProfileId = game.Id,
                    GameDefaultsApplied = true,
                };
            }
            else
            {
                _settings = _settings with { GameDefaultsApplied = true };
            }
            _store.Save(_settings);
            // The new profile and policy are applied immediately only when connected.
            if (_state == RgbConnectionState.Connected) ApplyAllLocked();
        }
        RaiseChanged();
    }

    private void EnsureZoneSizesLocked()
    {
        var resized = false;
        var recorded = false;
        foreach (var device in _devices)
            foreach (var zone in device.Zones.Where(candidate => candidate.Resizable))
            {
                var wanted = _settings.ZoneSizeFor(device.Key, zone.Index);
                // Only a zone with no saved size and zero LEDs gets a default length; saved sizes
                // always win.
                if (wanted is null && zone.LedCount == 0)
                {
                    // First use of a freshly added strip: give it a sensible
                    // run instead of an unlit connector, and remember the
                    // choice so it survives restarts.
                    wanted = Math.Clamp(RgbDefaults.DefaultArgbLength, zone.MinLeds, zone.MaxLeds);
                    _settings = _settings.WithZoneSize(device.Key, zone.Index, wanted.Value);
                    recorded = true;
                }
                if (wanted is not { } count) continue;
                count = Math.Clamp(count, zone.MinLeds, zone.MaxLeds);
                // Zones already at the wanted size are skipped, so repeated applies do not resize
                // again.
                if (count == zone.LedCount) continue;
                // A backend failure here propagates to the caller's catch in ApplyAllLocked.
                _backend.ResizeZone(device.Index, zone.Index, count);
                resized = true;
            }
        if (recorded) _store.Save(_settings);
        if (resized)
        {
            // After a resize the list is re-read so LED counts and frame lengths match, and
            // runtime state is rebuilt.
            _devices = ReadVisibleDevicesLocked();
            _runtime.Clear();
        }
    }

    private void ApplyAllLocked()
    {
        // Adoption runs first so new devices have settings, and resizing runs before any frame is
        // sent so frames use the final LED counts.
        if (_state != RgbConnectionState.Connected) return;
        try
        {
            AdoptNewDevicesLocked();
            EnsureZoneSizesLocked();
            foreach (var device in _devices) ApplyDeviceLocked(device);
        }
        catch (RgbBackendException exception)
        {
            HandleConnectionLostLocked(exception);
        }
    }

    /// <summary>
    /// One device of "Apply these settings" — the same rule the full apply
    /// uses for it, without adopting or resizing anything.
    /// </summary>
    private void ApplyDeviceByKeyLocked(string key)
    {
        if (_state != RgbConnectionState.Connected) return;
        // A key that matches no present device is ignored.
        var device = _devices.FirstOrDefault(candidate => string.Equals(candidate.Key, key, StringComparison.OrdinalIgnoreCase));
        if (device is null) return;
        try { ApplyDeviceLocked(device); }
        catch (RgbBackendException exception) { HandleConnectionLostLocked(exception); }
    }

    private void ApplyDeviceLocked(RgbDeviceInfo device)
    {
        // Uncontrollable devices are never written to.
        if (!device.IsControllable) return;
        var profile = CurrentProfileLocked();
        var setting = profile.FindDevice(device.Key);
        // No customized behavior: firmware keeps whatever it is doing.
        if (setting is null || setting.Drive == RgbDriveMode.Inherit) return;

        var runtime = RuntimeFor(device);
        // Each apply clears the previous problem, so a code reflects only the latest attempt.
        runtime.Problem = null;

        switch (setting.Drive)
        {
            case RgbDriveMode.Off:
                ApplyOffLocked(device);
                break;

            case RgbDriveMode.Hardware:
                ApplyHardwareLocked(device, setting, profile.MasterBrightness, runtime);
                break;

            case RgbDriveMode.Software:
                if (!device.SupportsDirectControl)
                {
                    runtime.Problem = "no-direct-mode";
                    break;
                }
                // Forced, so the frame is sent even if it matches the cached one, for example
                // after a mode change on the device.
                SendFrameLocked(device, setting, profile.MasterBrightness, _clock.Elapsed.TotalSeconds, _sensors(), force: true);
                break;
        }
    }

    private void ApplyOffLocked(RgbDeviceInfo device)
    {
        var runtime = RuntimeFor(device);
        // Direct-capable devices are blacked out with a zero-filled frame of their own LED count.
        if (device.SupportsDirectControl)
        {
            EnsureDirectLocked(device, runtime);
            var black = new RgbColor[device.LedCount];
            _backend.SetLeds(device.Index, black);
            // LastSendUtc is not updated here; a Software device re-applied later is sent with
            // force anyway.
            runtime.LastFrame = black;
            return;
        }

        // Devices without direct control need a firmware mode named "Off", matched
        // case-insensitively.
        var off = device.Modes.FirstOrDefault(mode => string.Equals(mode.Name, "Off", StringComparison.OrdinalIgnoreCase));
        if (off is null)
        {
            // No Off mode: report it and leave the device as it is.
            runtime.Problem = "no-off";
            return;
        }

        // Every request field is null, so the Off mode gets no speed, brightness, direction or
        // colors.
        _backend.SetHardwareMode(device.Index, off.Index, new RgbHardwareModeRequest(null, null, null, null));
        // Clearing Direct makes the next software send enter direct mode again.
        runtime.Direct = false;
        runtime.LastFrame = null;
    }

    private void ApplyHardwareLocked(RgbDeviceInfo device, RgbDeviceSetting setting, int master, DeviceRuntime runtime)
    {
        var hw = setting.Hardware;
        // A mode index outside the device's list is reported and nothing is sent.
        if (hw.ModeIndex < 0 || hw.ModeIndex >= device.Modes.Count)
        {
            runtime.Problem = "bad-mode";
            return;
        }

        // The mode's own brightness is scaled by the master; without one the
        // master itself is sent, unless it is full.
        var brightness = hw.BrightnessPercent is { } value
            ? (int?)Math.Round(value * Math.Clamp(master, 0, 100) / 100.0)
            : master >= 100 ? (int?)null : master;

        _backend.SetHardwareMode(device.Index, hw.ModeIndex, new RgbHardwareModeRequest(hw.SpeedPercent, brightness, hw.Direction, hw.Colors));
        runtime.Direct = false;
        runtime.LastFrame = null;
    }

    private void SendFrameLocked(RgbDeviceInfo device, RgbDeviceSetting setting, int master, double time, RgbSensors sensors, bool force = false)
    {
        var runtime = RuntimeFor(device);
        var frame = RenderDeviceFrame(device, setting, master, time, sensors);
        // An empty frame sends nothing and does not switch the device to direct mode.
        if (frame.Length == 0) return;

        EnsureDirectLocked(device, runtime);
        // Unforced sends skip a frame identical to the last one; LastSendUtc then stays unchanged.
        if (!force && runtime.LastFrame is { } previous && previous.AsSpan().SequenceEqual(frame))
            return;

        _backend.SetLeds(device.Index, frame);
        runtime.LastFrame = frame;
        runtime.LastSendUtc = _utcNow();
    }

    private void EnsureDirectLocked(RgbDeviceInfo device, DeviceRuntime runtime)
    {
        // Direct mode is entered once per runtime entry and again after a hardware or Off mode
        // clears the flag.
        if (runtime.Direct) return;
        _backend.EnterDirectMode(device.Index);
        runtime.Direct = true;
    }

    private DeviceRuntime RuntimeFor(RgbDeviceInfo device)
    {
        if (!_runtime.TryGetValue(device.Key, out var runtime))
        {
            runtime = new DeviceRuntime();
            _runtime[device.Key] = runtime;
        }
        return runtime;
    }

    /// <summary>
    /// Includes the device effect even when every zone has its own, so the animated, sensor and
    /// audio checks consider it too.
    /// </summary>
    private static RgbEffectSettings[] EffectsOf(RgbDeviceSetting setting)
        => setting.ZoneEffects.Values.Append(setting.Effect).ToArray();

    /// <summary>
    /// The override only wins while its profile still exists.
    /// </summary>
    private RgbProfile CurrentProfileLocked()
        => _settings.FindProfile(_profileOverrideId) ?? _settings.ActiveProfile;

    private void ReplaceProfileLocked(RgbProfile profile, bool persistActive)
    {
        // Replaces the profile with the same Id. An unknown Id leaves the list unchanged but still
        // saves.
        _settings = _settings with
        {
            Profiles = _settings.Profiles.Select(existing => existing.Id == profile.Id ? profile : existing).ToList(),
            ActiveProfileId = persistActive ? profile.Id : _settings.ActiveProfileId,
        };
        _store.Save(_settings);
    }

    private bool SafeIsGameActive()
    {
        // Any exception from the game check counts as no game.
        try { return _isGameActive(); }
        catch { return false; }
    }

    /// <summary>
    /// Blank names become "Profil"; other names are trimmed.
    /// </summary>
    private static string CleanName(string name)
        => string.IsNullOrWhiteSpace(name) ? "Profil" : name.Trim();

    // ----- Loop -----

    private void StartLoop()
    {
        CancellationToken token;
        lock (_sync)
        {
            // No loop runs when disabled, when one is already running, or after dispose.
            if (!_runLoop || _loopCts is not null || _disposed) return;
            _loopCts = new CancellationTokenSource();
            token = _loopCts.Token;
            _ = Task.Run(() => RunLoopAsync(token), token);
        }
    }

    private void StopLoop()
    {
        CancellationTokenSource? cts;
        // The source is taken under the lock but cancelled outside it, so a tick holding the lock
        // cannot block the cancel.
        lock (_sync) { cts = _loopCts; _loopCts = null; }
        cts?.Cancel();
        cts?.Dispose();
    }

    private async Task RunLoopAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            TimeSpan delay;
            // A throwing tick does not end the loop; the next attempt comes after
            // ReconnectInterval.
            try { delay = Tick(); }
            catch (Exception) { delay = ReconnectInterval; }

            // Cancelling during the wait ends the loop.
            try { await Task.Delay(delay, token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    // ----- Events -----

    // Refresh off the thread that raised the backend event.
    private void OnBackendDevicesChanged(object? sender, EventArgs e) => _ = Task.Run(RefreshDevices);

    /// <summary>
    /// Handlers run synchronously on the calling thread; callers invoke this only after releasing
    /// the lock.
    /// </summary>
    private void RaiseChanged() => Changed?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Used while the lock is held, so subscriber code never runs inside _sync.
    /// </summary>
    private void RaiseChangedLater() => _ = Task.Run(RaiseChanged);

    public void Dispose()
    {
        lock (_sync)
        {
            // Repeated calls do nothing.
            if (_disposed) return;
            _disposed = true;
            _wantConnected = false;
        }
        StopLoop();
        _backend.DevicesChanged -= OnBackendDevicesChanged;
        // The controller disposes the backend it was given.
        _backend.Dispose();
    }

    /// <summary>
    /// Per-device state for one device list: whether direct mode is on, the last frame sent, the
    /// last problem code and when a frame was last sent.
    /// </summary>
    private sealed class DeviceRuntime
    {
        public bool Direct { get; set; }
        public RgbColor[]? LastFrame { get; set; }
        public string? Problem { get; set; }
        /// <summary>
        /// MinValue makes the first reassert or shared-bus gap check pass immediately.
        /// </summary>
        public DateTime LastSendUtc { get; set; } = DateTime.MinValue;
    }
}
