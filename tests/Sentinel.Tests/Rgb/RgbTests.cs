using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using OpenRGB.NET;
using Sentinel.Core.GameMode.PawnIo;
using Sentinel.Core.Rgb;

namespace Sentinel.Tests.Rgb;

/// <summary>
/// An OpenRGB SDK server on 127.0.0.1 speaking protocol 4: an addressable strip (direct mode,
/// resizable zone) and a fan hub with firmware modes only. It keeps every packet it receives.
/// </summary>
internal sealed class SdkServer : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly List<NetworkStream> _sessions = [];
    private int _stripLeds = 10;

    public SdkServer()
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var client = await _listener.AcceptTcpClientAsync();
                lock (_sessions) _sessions.Add(client.GetStream());
                _ = Task.Run(() => Serve(client.GetStream()));
            }
        });
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
    public ConcurrentQueue<(uint Device, uint Command, byte[] Payload)> Received { get; } = new();

    /// <summary>The latest payload of a command to a device, once it has arrived.</summary>
    public byte[] Last(uint device, uint command, Func<byte[], bool>? match = null)
    {
        byte[]? found = null;
        Assert.True(SpinWait.SpinUntil(() => (found = Received.LastOrDefault(packet => packet.Device == device && packet.Command == command
            && (match?.Invoke(packet.Payload) ?? true)).Payload) is not null, TimeSpan.FromSeconds(5)), $"commande {command} absente");
        return found!;
    }

    public void NotifyDevicesChanged()
    {
        lock (_sessions) Reply(_sessions[0], 0, 100, []);
    }

    public void Dispose()
    {
        _listener.Stop();
        lock (_sessions) _sessions.ForEach(session => session.Dispose());
    }

    private void Serve(NetworkStream stream)
    {
        try
        {
            var header = new byte[16];
            while (true)
            {
                stream.ReadExactly(header);
                var (device, command) = (BitConverter.ToUInt32(header, 4), BitConverter.ToUInt32(header, 8));
                var payload = new byte[BitConverter.ToUInt32(header, 12)];
                stream.ReadExactly(payload);
                if (command == 1000) _stripLeds = BitConverter.ToInt32(payload, 4);
                Received.Enqueue((device, command, payload));
                if (command is 40 or 0 or 1)
                {
                    Reply(stream, device, command, command switch
                    {
                        40 => BitConverter.GetBytes(4u),
                        0 => BitConverter.GetBytes(2u),
                        _ when device == 0 => Describe("Strip", 4, _stripLeds, true, ("Direct", ModeFlags.HasPerLedColor, ColorMode.PerLed)),
                        _ => Describe("Hub", 3, 4, false, ("Static", ModeFlags.HasModeSpecificColor, ColorMode.ModeSpecific),
                            ("Rainbow Wave", ModeFlags.HasSpeed | ModeFlags.HasBrightness | ModeFlags.HasDirectionLR, ColorMode.ModeSpecific)),
                    });
                }
            }
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException)
        {
        }
    }

    private static void Reply(NetworkStream stream, uint device, uint command, byte[] payload)
    {
        lock (stream) stream.Write([.. "ORGB"u8, .. BitConverter.GetBytes(device), .. BitConverter.GetBytes(command), .. BitConverter.GetBytes(payload.Length), .. payload]);
    }

    /// <summary>A controller description: one zone, modes with speed and brightness 0..100 and one colour each.</summary>
    private static byte[] Describe(string name, int type, int leds, bool resizable, params (string Name, ModeFlags Flags, ColorMode Colors)[] modes)
    {
        using var buffer = new MemoryStream();
        using var writer = new BinaryWriter(buffer);
        void Text(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text + "\0");
            writer.Write((ushort)bytes.Length);
            writer.Write(bytes);
        }

        writer.Write(0u);
        writer.Write(type);
        foreach (var text in new[] { name, "ACME", "", "1.0", "SN-" + name, "USB" }) Text(text);
        writer.Write((ushort)modes.Length);
        writer.Write(0);
        foreach (var (modeName, flags, colors) in modes)
        {
            Text(modeName);
            // Value, flags, speed and brightness ranges, colour range, speed, brightness, direction, colour mode.
            foreach (var value in new uint[] { 0, (uint)flags, 0, 100, 0, 100, 1, 1, 20, 100, 1, (uint)colors }) writer.Write(value);
            writer.Write((ushort)1);
            writer.Write(0x0000FFu);
        }

        writer.Write((ushort)1);
        Text("Zone");
        writer.Write(1);
        foreach (var value in new[] { resizable ? 0 : leds, resizable ? 120 : leds, leds }) writer.Write(value);
        writer.Write((ushort)0);
        writer.Write((ushort)0);
        writer.Write((ushort)leds);
        for (var led = 0; led < leds; led++)
        {
            Text("LED " + led);
            writer.Write(0u);
        }

        writer.Write((ushort)0);
        return buffer.ToArray();
    }
}

public sealed class RgbTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("sentinel-rgb").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void A_server_listening_on_every_interface_is_reachable_on_loopback()
    {
        var listener = new TcpListener(IPAddress.Any, 0);
        listener.Start();
        try
        {
            Assert.True(OpenRgbLocator.IsServerReachable("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port));
        }
        finally
        {
            listener.Stop();
        }
    }

    [Fact]
    public void Turning_exclusive_control_off_through_an_ensure_restarts_the_services_the_sweep_stopped()
    {
        using var server = new SdkServer();
        var host = new ConflictHost();
        var guard = new RgbConflictGuard(host, [new("acme", "ACME Light", [], ["AcmeLightService"])], _dir);
        using var supervisor = new RgbEngineSupervisor(new OpenRgbEngine(), new PawnIoAvailabilitySource(),
            _ => Task.FromResult(new PawnIoInstallResult(true, null)), _dir, port: server.Port, conflicts: guard);
        supervisor.SetExclusive(true, applyNow: false);
        Assert.Equal(["ACME Light"], guard.Sweep().PausedApps);

        supervisor.BeginEnsure(exclusive: false);

        Assert.True(SpinWait.SpinUntil(() => host.State == RgbServiceState.Running, TimeSpan.FromSeconds(5)));
    }

    /// <summary>One running service of a competing app, and no processes.</summary>
    private sealed class ConflictHost : IRgbConflictHost
    {
        public volatile RgbServiceState State = RgbServiceState.Running;

        public IReadOnlyList<RgbProcessInfo> ListProcesses() => [];
        public bool KillProcess(int processId) => false;
        public RgbServiceState GetServiceState(string serviceName) => State;
        public bool IsServiceDisabled(string serviceName) => false;

        public bool StopService(string serviceName)
        {
            State = RgbServiceState.Stopped;
            return true;
        }

        public bool StartService(string serviceName, bool waitUntilRunning = true)
        {
            State = RgbServiceState.Running;
            return true;
        }
    }

    [Fact]
    public void The_controller_drives_an_sdk_server_through_the_client()
    {
        using var server = new SdkServer();
        var store = new RgbSettingsStore(Path.Combine(_dir, "rgb-settings.json"));
        using var controller = new RgbController(new OpenRgbBackend("127.0.0.1", server.Port), store, runLoop: false);

        Assert.True(controller.Connect());

        var strip = controller.Devices.Single(device => device.Kind == RgbDeviceKind.LedStrip);
        var hub = controller.Devices.Single(device => device.Kind == RgbDeviceKind.Cooler);
        Assert.Equal(("ACME|Strip|SN-Strip|USB", 10, true), (strip.Key, strip.LedCount, strip.Zones[0].Resizable));
        Assert.Equal(("Rainbow Wave", true, RgbDirectionStyles.LeftRight), (hub.Modes[1].Name, hub.Modes[1].SupportsBrightness, hub.Modes[1].DirectionStyles));
        // New devices get their defaults: a software effect on the strip, a firmware mode on the hub.
        server.Last(0, 1100);
        var frame = server.Last(0, 1050);
        Assert.Equal((46u, (ushort)10), (BitConverter.ToUInt32(frame), BitConverter.ToUInt16(frame, 4)));
        Assert.Contains(frame[6..], value => value != 0);
        using (var mode = new BinaryReader(new MemoryStream(server.Last(1, 1101))))
        {
            mode.ReadUInt32();
            Assert.Equal(1u, mode.ReadUInt32());
            Assert.Equal("Rainbow Wave\0", Encoding.ASCII.GetString(mode.ReadBytes(mode.ReadUInt16())));
            var fields = Enumerable.Range(0, 12).Select(_ => mode.ReadUInt32()).ToArray();
            // Speed 50 % of 0..100, brightness kept, direction left, the profile's colour.
            Assert.Equal((50u, 100u, 0u), (fields[8], fields[9], fields[10]));
            Assert.Equal(new byte[] { 1, 0, 255, 46, 136, 0 }, mode.ReadBytes(6));
        }

        controller.TurnAllOff();
        server.Last(0, 1050, payload => payload.Length == 46 && payload[6..].All(value => value == 0));
        Assert.Equal("no-off", controller.DeviceProblem(hub.Key));

        controller.ResizeZone(strip.Key, 0, 30);
        Assert.Equal(new byte[] { 0, 0, 0, 0, 30, 0, 0, 0 }, server.Last(0, 1000));
        Assert.Equal(30, controller.Devices.Single(device => device.Key == strip.Key).LedCount);
        server.Last(0, 1050, payload => payload.Length == 6 + 4 * 30);

        var reads = server.Received.Count(packet => packet.Command == 0);
        server.NotifyDevicesChanged();
        Assert.True(SpinWait.SpinUntil(() => server.Received.Count(packet => packet.Command == 0) > reads, TimeSpan.FromSeconds(5)));

        Assert.Equal(new RgbProfileSummary(RgbSettings.DefaultProfileName, 1), RgbProfileSummaryReader.ReadFile(store.StorePath));
        Assert.Equal((true, (int?)30), (store.Load().AutoConnect, store.Load().ZoneSizeFor(strip.Key, 0)));

        server.Dispose();
        controller.Disconnect();
        Assert.False(controller.Connect());
        Assert.Equal(RgbConnectionState.Error, controller.State);
    }

    [Fact]
    public void Effects_render_each_zone_with_its_brightness_and_follow_sensors_and_sound()
    {
        var device = new RgbDeviceInfo(0, "k", "Strip", "ACME", RgbDeviceKind.LedStrip, "", "", 8,
            [new(0, "A", 4, 0, RgbZoneLayout.Linear, 0, 0, 4, 4), new(1, "B", 4, 4, RgbZoneLayout.Linear, 0, 0, 4, 4)], [], [], -1);
        var red = new RgbColor(255, 0, 0);
        var setting = new RgbDeviceSetting
        {
            Key = "k",
            Effect = new RgbEffectSettings { EffectId = RgbEffects.Static, Colors = [red], Brightness = 50 },
            ZoneEffects = new Dictionary<int, RgbEffectSettings> { [1] = RgbEffects.CreateDefault(RgbEffects.Temperature) },
        };

        var hot = RgbController.RenderDeviceFrame(device, setting, 50, 0, new RgbSensors(90, null, null, null, null));
        Assert.Equal([.. Enumerable.Repeat(red.Scale(0.25), 4), .. Enumerable.Repeat(new RgbColor(255, 20, 20).Scale(0.5), 4)], hot);
        // Without a reading the temperature zone shows its first colour at a quarter.
        Assert.Equal(new RgbColor(0, 200, 255).Scale(0.25).Scale(0.5), RgbController.RenderDeviceFrame(device, setting, 50, 0, default)[4]);

        var vu = RgbEffects.CreateDefault(RgbEffects.AudioVu);
        var output = new RgbColor[8];
        RgbEffects.Render(vu, RgbLayout.Linear(8), 0, default, output);
        Assert.All(output, color => Assert.Equal(RgbColor.Black, color));
        var analyzer = new RgbAudioAnalyzer(48000);
        analyzer.Push(Enumerable.Range(0, 8192).Select(index => (float)(0.8 * Math.Sin(2 * Math.PI * 80 * index / 48000))).ToArray());
        Assert.True(analyzer.Current.Bass > analyzer.Current.Treble);
        RgbEffects.Render(vu, RgbLayout.Linear(8), 0, new RgbSensors(null, null, null, null, null, analyzer.Current), output);
        Assert.NotEqual(RgbColor.Black, output[0]);

        // A looping palette blends the last colour back into the first.
        Assert.Equal(RgbColor.Lerp(RgbColor.White, red, 0.6), RgbPalette.Sample([red, red, red, RgbColor.White], 0.9, wrap: true));
    }
}
