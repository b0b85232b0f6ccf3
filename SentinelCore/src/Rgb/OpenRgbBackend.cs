using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text;
using OpenRGB.NET;

namespace Sentinel.Core.Rgb;

/// <summary>
/// <see cref="IRgbBackend"/> over the OpenRGB SDK protocol: one TCP session to the SDK server
/// (RgbSettings.Host/Port), protocol negotiated up to 4. A reader thread hands the answers to the
/// waiting request and turns the server's device-list notice into <see cref="DevicesChanged"/>.
/// Mode changes go through <see cref="OpenRgbModeSender"/>, which carries the brightness.
/// </summary>
public sealed class OpenRgbBackend : IRgbBackend
{
    private const uint RequestControllerCount = 0;
    private const uint RequestControllerData = 1;
    private const uint RequestProtocolVersion = 40;
    private const uint SetClientName = 50;
    private const uint DeviceListUpdated = 100;
    private const uint ResizeZoneCommand = 1000;
    private const uint UpdateLeds = 1050;
    private const uint SetCustomMode = 1100;
    private const uint MaxProtocol = 4;
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(3);

    private readonly string _host;
    private readonly int _port;
    private readonly object _gate = new();
    private TcpClient? _client;
    private NetworkStream? _stream;
    private BlockingCollection<(uint Command, byte[] Payload)> _replies = new();
    private uint _protocol;
    private Mode[][] _modes = [];

    public OpenRgbBackend(string host = "127.0.0.1", int port = 6742)
    {
        _host = host;
        _port = port;
    }

    public event EventHandler? DevicesChanged;

    public bool IsConnected
    {
        get { lock (_gate) { return _stream is not null && !_replies.IsAddingCompleted; } }
    }

    public void Connect()
    {
        Disconnect();
        var client = new TcpClient { NoDelay = true };
        try
        {
            if (!client.ConnectAsync(_host, _port).Wait(Timeout))
            {
                throw new TimeoutException("Connexion au serveur OpenRGB trop lente.");
            }
        }
        catch (Exception exception) when (exception is AggregateException or SocketException or TimeoutException)
        {
            client.Dispose();
            throw new RgbBackendException($"Serveur OpenRGB injoignable ({_host}:{_port}).", exception.GetBaseException());
        }

        var replies = new BlockingCollection<(uint Command, byte[] Payload)>();
        lock (_gate)
        {
            _client = client;
            _stream = client.GetStream();
            _replies = replies;
        }

        var stream = client.GetStream();
        new Thread(() => ReadLoop(stream, replies)) { IsBackground = true, Name = "OpenRGB SDK" }.Start();
        Send(0, SetClientName, Encoding.ASCII.GetBytes("EldeVo Sentinel\0"));
        var version = Request(0, RequestProtocolVersion, BitConverter.GetBytes(MaxProtocol));
        _protocol = Math.Min(version.Length >= 4 ? BitConverter.ToUInt32(version) : 0, MaxProtocol);
    }

    public void Disconnect()
    {
        lock (_gate)
        {
            _client?.Dispose();
            _client = null;
            _stream = null;
        }
    }

    public IReadOnlyList<RgbDeviceInfo> ReadDevices()
    {
        lock (_gate)
        {
            try
            {
                var count = BitConverter.ToUInt32(Request(0, RequestControllerCount, []));
                var devices = new RgbDeviceInfo[count];
                var modes = new Mode[count][];
                for (var index = 0; index < count; index++)
                {
                    (devices[index], modes[index]) = ParseDevice(index, Request((uint)index, RequestControllerData, BitConverter.GetBytes(_protocol)));
                }

                _modes = modes;
                return devices;
            }
            catch (Exception exception) when (exception is ArgumentException or EndOfStreamException or OverflowException or IndexOutOfRangeException)
            {
                throw new RgbBackendException("Description de périphérique illisible.", exception);
            }
        }
    }

    public void EnterDirectMode(int deviceIndex) => Send((uint)deviceIndex, SetCustomMode, []);

    public void SetLeds(int deviceIndex, ReadOnlySpan<RgbColor> colors)
    {
        // Size of the whole block, LED count, then each colour as R, G, B and a padding byte.
        var payload = new byte[6 + 4 * colors.Length];
        BitConverter.TryWriteBytes(payload, (uint)payload.Length);
        BitConverter.TryWriteBytes(payload.AsSpan(4), (ushort)colors.Length);
        for (var index = 0; index < colors.Length; index++)
        {
            payload[6 + 4 * index] = colors[index].R;
            payload[7 + 4 * index] = colors[index].G;
            payload[8 + 4 * index] = colors[index].B;
        }

        Send((uint)deviceIndex, UpdateLeds, payload);
    }

    public void ResizeZone(int deviceIndex, int zoneIndex, int ledCount)
        => Send((uint)deviceIndex, ResizeZoneCommand, [.. BitConverter.GetBytes(zoneIndex), .. BitConverter.GetBytes(ledCount)]);

    /// <summary>
    /// Merges the request over the mode as last read (percentages over the mode's own ranges, the
    /// colours repeated over its colour slots) and sends it.
    /// </summary>
    public void SetHardwareMode(int deviceIndex, int modeIndex, RgbHardwareModeRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var modes = _modes;
        if (deviceIndex < 0 || deviceIndex >= modes.Length || modeIndex < 0 || modeIndex >= modes[deviceIndex].Length)
        {
            throw new ArgumentOutOfRangeException(nameof(modeIndex));
        }

        var mode = modes[deviceIndex][modeIndex];
        if (request.SpeedPercent is { } speed)
        {
            mode.Speed = Scale(mode.SpeedMin, mode.SpeedMax, speed);
        }

        if (request.BrightnessPercent is { } brightness)
        {
            mode.Brightness = Scale(mode.BrightnessMin, mode.BrightnessMax, brightness);
        }

        if (request.Direction is { } direction && mode.SupportsDirection)
        {
            var horizontal = mode.Flags.HasFlag(ModeFlags.HasDirectionLR) || !mode.Flags.HasFlag(ModeFlags.HasDirectionUD);
            mode.Direction = direction switch
            {
                RgbDirection.Bounce when mode.Flags.HasFlag(ModeFlags.HasDirectionHV) => horizontal ? Direction.Horizontal : Direction.Vertical,
                RgbDirection.Backward => horizontal ? Direction.Right : Direction.Down,
                _ => horizontal ? Direction.Left : Direction.Up,
            };
        }

        if (request.Colors is { Count: > 0 } colors)
        {
            mode.Colors = mode.Colors.Select((_, slot) => new Color(colors[slot % colors.Count].R, colors[slot % colors.Count].G, colors[slot % colors.Count].B)).ToArray();
        }

        var data = OpenRgbModeData.FromMode(mode);
        try
        {
            if (OpenRgbModeSender.Send(_host, _port, data, deviceIndex, modeIndex))
            {
                return;
            }
        }
        catch (Exception exception) when (exception is AggregateException or IOException or SocketException or TimeoutException)
        {
            throw new RgbBackendException("Le serveur OpenRGB n'a pas accepté le mode.", exception.GetBaseException());
        }

        // A server below protocol 3 takes the mode without brightness, on this session.
        Write(OpenRgbModeSender.BuildUpdateModePacket(data, deviceIndex, modeIndex, _protocol));
    }

    public void Dispose() => Disconnect();

    private static uint Scale(uint minimum, uint maximum, int percent)
        => (uint)Math.Round(minimum + ((double)maximum - minimum) * Math.Clamp(percent, 0, 100) / 100);

    private byte[] Request(uint deviceIndex, uint command, byte[] payload)
    {
        lock (_gate)
        {
            var replies = _replies;
            Send(deviceIndex, command, payload);
            var deadline = DateTime.UtcNow + Timeout;
            // Answers to earlier requests that timed out are skipped.
            while (replies.TryTake(out var reply, (int)Math.Max(0, (deadline - DateTime.UtcNow).TotalMilliseconds)))
            {
                if (reply.Command == command)
                {
                    return reply.Payload;
                }
            }

            throw new RgbBackendException("Le serveur OpenRGB n'a pas répondu.");
        }
    }

    private void Send(uint deviceIndex, uint command, byte[] payload) => Write(OpenRgbModeSender.Packet(deviceIndex, command, payload));

    private void Write(byte[] packet)
    {
        lock (_gate)
        {
            try
            {
                (_stream ?? throw new IOException("Aucune session OpenRGB.")).Write(packet);
            }
            catch (Exception exception) when (exception is IOException or ObjectDisposedException or SocketException)
            {
                throw new RgbBackendException("Connexion au serveur OpenRGB perdue.", exception);
            }
        }
    }

    private void ReadLoop(NetworkStream stream, BlockingCollection<(uint Command, byte[] Payload)> replies)
    {
        try
        {
            var header = new byte[16];
            while (true)
            {
                stream.ReadExactly(header);
                if (!header.AsSpan(0, 4).SequenceEqual("ORGB"u8))
                {
                    throw new InvalidDataException("Réponse inattendue du serveur OpenRGB.");
                }

                var command = BitConverter.ToUInt32(header, 8);
                var payload = new byte[BitConverter.ToUInt32(header, 12)];
                stream.ReadExactly(payload);
                if (command == DeviceListUpdated)
                {
                    DevicesChanged?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    replies.Add((command, payload));
                }
            }
        }
        catch (Exception)
        {
            // A closed or broken session ends the reader; waiting and later requests then fail.
        }
        finally
        {
            replies.CompleteAdding();
        }
    }

    /// <summary>
    /// One controller description, in the SDK's field order for the negotiated protocol (vendor
    /// from 1, brightness from 3, zone segments from 4).
    /// </summary>
    private (RgbDeviceInfo Device, Mode[] Modes) ParseDevice(int index, byte[] data)
    {
        using var reader = new BinaryReader(new MemoryStream(data));
        reader.ReadUInt32();
        var type = reader.ReadInt32();
        var name = Text(reader);
        var vendor = _protocol >= 1 ? Text(reader) : string.Empty;
        Text(reader);
        Text(reader);
        var serial = Text(reader);
        var location = Text(reader);
        var modes = new Mode[reader.ReadUInt16()];
        var activeMode = reader.ReadInt32();
        for (var slot = 0; slot < modes.Length; slot++)
        {
            var mode = modes[slot] = new Mode
            {
                Name = Text(reader),
                Value = reader.ReadInt32(),
                Flags = (ModeFlags)reader.ReadUInt32(),
                SpeedMin = reader.ReadUInt32(),
                SpeedMax = reader.ReadUInt32(),
            };
            if (_protocol >= 3)
            {
                mode.BrightnessMin = reader.ReadUInt32();
                mode.BrightnessMax = reader.ReadUInt32();
            }

            mode.ColorMin = reader.ReadUInt32();
            mode.ColorMax = reader.ReadUInt32();
            mode.Speed = reader.ReadUInt32();
            if (_protocol >= 3)
            {
                mode.Brightness = reader.ReadUInt32();
            }

            mode.Direction = (Direction)reader.ReadUInt32();
            mode.ColorMode = (ColorMode)reader.ReadUInt32();
            mode.Colors = Colors(reader);
        }

        var zones = new RgbZoneInfo[reader.ReadUInt16()];
        var firstLed = 0;
        for (var slot = 0; slot < zones.Length; slot++)
        {
            var zoneName = Text(reader);
            var zoneType = reader.ReadInt32();
            var minimum = checked((int)reader.ReadUInt32());
            var maximum = checked((int)reader.ReadUInt32());
            var count = checked((int)reader.ReadUInt32());
            int width = 0, height = 0;
            // The matrix block's byte length counts its height and width too.
            var matrixBytes = reader.ReadUInt16();
            if (matrixBytes >= 8)
            {
                height = checked((int)reader.ReadUInt32());
                width = checked((int)reader.ReadUInt32());
                reader.ReadBytes(matrixBytes - 8);
            }

            if (_protocol >= 4)
            {
                for (var segments = reader.ReadUInt16(); segments > 0; segments--)
                {
                    Text(reader);
                    reader.ReadBytes(12);
                }
            }

            var layout = zoneType is >= 0 and <= 2 ? (RgbZoneLayout)zoneType : RgbZoneLayout.Linear;
            zones[slot] = new RgbZoneInfo(slot, zoneName, count, firstLed, layout, width, height, minimum, maximum);
            firstLed += count;
        }

        var ledNames = new string[reader.ReadUInt16()];
        for (var slot = 0; slot < ledNames.Length; slot++)
        {
            ledNames[slot] = Text(reader);
            reader.ReadUInt32();
        }

        // Device types count from the motherboard; the kinds keep Other first.
        var kind = type is >= 0 and <= 13 ? (RgbDeviceKind)(type + 1) : RgbDeviceKind.Other;
        var hardwareModes = modes.Select((mode, slot) => new RgbHardwareMode(
            slot, mode.Name, mode.Flags.HasFlag(ModeFlags.HasSpeed), (int)mode.SpeedMin, (int)mode.SpeedMax,
            mode.Flags.HasFlag(ModeFlags.HasBrightness), (RgbDirectionStyles)(((uint)mode.Flags >> 1) & 7),
            (RgbModeColorKind)mode.ColorMode, (int)mode.ColorMin, (int)mode.ColorMax, mode.Colors.Length)).ToArray();
        var device = new RgbDeviceInfo(
            index, RgbDeviceInfo.BuildKey(vendor, name, serial, location), name, vendor, kind, serial, location,
            ledNames.Length, zones, hardwareModes, ledNames, activeMode);
        return (device, modes);
    }

    private static string Text(BinaryReader reader)
        => Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadUInt16())).TrimEnd('\0');

    private static Color[] Colors(BinaryReader reader)
    {
        var colors = new Color[reader.ReadUInt16()];
        for (var slot = 0; slot < colors.Length; slot++)
        {
            var bytes = reader.ReadBytes(4);
            colors[slot] = new Color(bytes[0], bytes[1], bytes[2]);
        }

        return colors;
    }
}
