/*
 * Serialises an OpenRGB mode change into the SDK's binary packets and sends it over TCP.
 * OpenRgbModeData copies a library Mode into plain values. Packet wraps any payload in a 16-byte
 * header. Send connects, sends the client name, negotiates the protocol version, and only then
 * builds and writes the update packet. The update packet depends on that negotiated version,
 * because brightness fields are written only for protocol 3 and above. ReadProtocolReply and
 * ReadExactly consume whole packets, so the stream stays aligned on packet boundaries.
 */
using OpenRGB.NET;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace Sentinel.Core.Rgb;

/// <summary>
/// Holds a library Mode's settings as plain values so the packet builder needs no live library
/// object.
/// </summary>
internal sealed record OpenRgbModeData(string Name, int Value, uint Flags, uint SpeedMin, uint SpeedMax,
    uint BrightnessMin, uint BrightnessMax, uint ColorMin, uint ColorMax, uint Speed, uint Brightness,
    uint Direction, uint ColorMode, IReadOnlyList<(byte R, byte G, byte B)> Colors)
{
    /// <summary>
    /// Direction is written as 0 when the mode does not support it. Colours are copied into a new
    /// array of RGB tuples.
    /// </summary>
    public static OpenRgbModeData FromMode(Mode mode)
        => new(mode.Name, mode.Value, (uint)mode.Flags, mode.SpeedMin, mode.SpeedMax,
            mode.BrightnessMin, mode.BrightnessMax, mode.ColorMin, mode.ColorMax, mode.Speed,
            mode.Brightness, mode.SupportsDirection ? (uint)mode.Direction : 0u, (uint)mode.ColorMode,
            mode.Colors.Select(color => (color.R, color.G, color.B)).ToArray());
}

internal static class OpenRgbModeSender
{
    /// <summary>
    /// Shared bound for the connect wait, the socket send and receive timeouts, and the protocol
    /// reply deadline.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(3);
    private const uint CommandRequestProtocolVersion = 40;
    private const uint CommandSetClientName = 50;
    private const uint CommandUpdateMode = 1101;
    /// <summary>
    /// Highest protocol version this client offers; the server's reply is capped at this value.
    /// </summary>
    private const uint MaxClientProtocol = 4;

    internal static byte[] BuildUpdateModePacket(OpenRgbModeData mode, int deviceIndex, int modeIndex, uint protocol)
    {
        var name = Encoding.ASCII.GetBytes(mode.Name);
        var protocol3 = protocol >= 3;
        using var descriptionStream = new MemoryStream();
        using (var writer = new BinaryWriter(descriptionStream))
        {
            // The length prefix counts the zero terminator written two lines below, so a name like
            // "Static" is sent as length 7.
            writer.Write((ushort)(name.Length + 1));
            writer.Write(name);
            writer.Write((byte)0);
            writer.Write(mode.Value);
            writer.Write(mode.Flags);
            writer.Write(mode.SpeedMin);
            writer.Write(mode.SpeedMax);
            // Brightness range and brightness exist only from protocol 3 onward, so older versions
            // get a shorter description.
            if (protocol3)
            {
                writer.Write(mode.BrightnessMin);
                writer.Write(mode.BrightnessMax);
            }
            writer.Write(mode.ColorMin);
            writer.Write(mode.ColorMax);
            writer.Write(mode.Speed);
            if (protocol3) writer.Write(mode.Brightness);
            writer.Write(mode.Direction);
            writer.Write(mode.ColorMode);
            writer.Write((ushort)mode.Colors.Count);
            // Each colour takes 4 bytes: red, green, blue and a zero padding byte.
            foreach (var (red, green, blue) in mode.Colors)
            {
                writer.Write(red);
                writer.Write(green);
                writer.Write(blue);
                writer.Write((byte)0);
            }
            writer.Flush();
        }
        var description = descriptionStream.ToArray();
        using var payloadStream = new MemoryStream();
        using (var writer = new BinaryWriter(payloadStream))
        {
            // The size field counts itself, the mode index and the description. With a 6-character
            // name, no colours and protocol 3, the description is 59 bytes, so this writes 67,
            // which equals the whole payload length.
            writer.Write((uint)(8 + description.Length));
            writer.Write((uint)modeIndex);
            writer.Write(description);
            writer.Flush();
            // The device index travels in the header, while the mode index is inside the payload.
            return Packet((uint)deviceIndex, CommandUpdateMode, payloadStream.ToArray());
        }
    }

    internal static byte[] Packet(uint deviceIndex, uint command, byte[] payload)
    {
        // Header layout: the magic bytes, then device index, command and payload length, each 4
        // bytes little-endian.
        using var stream = new MemoryStream(16 + payload.Length);
        using var writer = new BinaryWriter(stream);
        writer.Write("ORGB"u8.ToArray());
        writer.Write(deviceIndex);
        writer.Write(command);
        writer.Write((uint)payload.Length);
        writer.Write(payload);
        writer.Flush();
        return stream.ToArray();
    }

    public static bool Send(string host, int port, OpenRgbModeData mode, int deviceIndex, int modeIndex)
    {
        using var client = new TcpClient { NoDelay = true, ReceiveTimeout = (int)Timeout.TotalMilliseconds, SendTimeout = (int)Timeout.TotalMilliseconds };
        if (!client.ConnectAsync(host, port).Wait(Timeout)) throw new TimeoutException("Connexion au moteur d'éclairage trop lente.");
        var stream = client.GetStream();
        var clientName = Encoding.ASCII.GetBytes("EldeVo Sentinel (mode)\0");
        stream.Write(Packet(0, CommandSetClientName, clientName));
        // Asks for a version by sending MaxClientProtocol as a 4-byte payload.
        stream.Write(Packet(0, CommandRequestProtocolVersion, BitConverter.GetBytes(MaxClientProtocol)));
        // For example, a server answering 5 is treated as 4, while one answering 2 stays at 2 and
        // is rejected below.
        var protocol = Math.Min(ReadProtocolReply(stream), MaxClientProtocol);
        // Returns false for a server older than protocol 3, without sending any mode packet.
        if (protocol < 3) return false;
        stream.Write(BuildUpdateModePacket(mode, deviceIndex, modeIndex, protocol));
        stream.Flush();
        // OpenRGB applies UPDATEMODE asynchronously without sending a third packet that this
        // client could use to detect completion. Closing with unread protocol bytes can make
        // its receive loop treat the TCP stream as corrupt.
        return true;
    }

    private static uint ReadProtocolReply(NetworkStream stream)
    {
        // The command sits at offset 8 and the payload length at offset 12.
        var header = new byte[16];
        var deadline = DateTime.UtcNow + Timeout;
        // The deadline is checked only between packets; each individual read is bounded by the
        // socket's ReceiveTimeout.
        while (DateTime.UtcNow < deadline)
        {
            ReadExactly(stream, header);
            if (header[0] != 'O' || header[1] != 'R' || header[2] != 'G' || header[3] != 'B') throw new InvalidDataException("Réponse inattendue du moteur d'éclairage.");
            var command = BitConverter.ToUInt32(header, 8);
            var length = (int)BitConverter.ToUInt32(header, 12);
            // Math.Max keeps the array size non-negative if the cast length comes out negative.
            var payload = new byte[Math.Max(0, length)];
            // Payloads of unrelated packets are still read, so the next header read starts at a
            // packet boundary.
            ReadExactly(stream, payload);
            // Replies to other commands, and version replies shorter than 4 bytes, are skipped and
            // the loop reads the next packet.
            if (command == CommandRequestProtocolVersion && payload.Length >= 4)
                return BitConverter.ToUInt32(payload, 0);
        }
        throw new TimeoutException("Le moteur d'éclairage n'a pas répondu à la négociation du protocole.");
    }

    private static void ReadExactly(NetworkStream stream, byte[] buffer)
    {
        var total = 0;
        while (total < buffer.Length)
        {
            // Read may return fewer bytes than requested, so the loop keeps going until the buffer
            // is full. A return of 0 means the peer closed the connection.
            var read = stream.Read(buffer, total, buffer.Length - total);
            if (read <= 0) throw new EndOfStreamException("Connexion fermée par le moteur d'éclairage.");
            total += read;
        }
    }
}
