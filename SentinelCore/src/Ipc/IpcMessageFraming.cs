/*
 * Frames JSON messages on a stream as a four-byte little-endian length followed by the UTF-8 JSON
 * body. WriteAsync serializes the message, checks its size, then writes the header and the body.
 * ReadAsync reads the header, checks the same bound, reads exactly that many bytes into a pooled
 * buffer and deserializes them. Both sides refuse zero-length and over-limit bodies.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Text.Json;

namespace Sentinel.Core.Ipc;

/// <summary>
/// Encadrement explicite pour transport synchrone ou asynchrone.
/// </summary>
internal static class IpcMessageFraming
{
    internal const int MaximumMessageBytes = 1024 * 1024;

    public static async Task WriteAsync<T>(
        Stream stream,
        T message,
        CancellationToken cancellationToken)
    {
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(message);
        if (payload.Length is 0 or > MaximumMessageBytes)
        {
            throw new IpcProtocolException($"Taille IPC invalide : {payload.Length} octets.");
        }

        byte[] header = new byte[4];
        // A 300-byte body gives the header bytes 2C 01 00 00.
        BinaryPrimitives.WriteInt32LittleEndian(header, payload.Length);

        await stream.WriteAsync(header, cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(payload, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    public static async Task<T> ReadAsync<T>(
        Stream stream,
        CancellationToken cancellationToken)
    {
        byte[] header = new byte[4];
        await ReadExactlyAsync(stream, header, cancellationToken).ConfigureAwait(false);

        int length = BinaryPrimitives.ReadInt32LittleEndian(header);
        // The header is read as a signed integer, so the bytes FF FF FF FF read as -1 and are
        // refused before any buffer is rented.
        if (length is <= 0 or > MaximumMessageBytes)
        {
            throw new IpcProtocolException($"Longueur IPC refusée : {length} octets.");
        }

        // The pool may hand back a larger array, so every later use is sliced to length. The array
        // is cleared on return because it held message bytes.
        byte[] buffer = ArrayPool<byte>.Shared.Rent(length);
        try
        {
            await ReadExactlyAsync(stream, buffer.AsMemory(0, length), cancellationToken).ConfigureAwait(false);

            try
            {
                return JsonSerializer.Deserialize<T>(buffer.AsSpan(0, length))
                    ?? throw new IpcProtocolException("Le message IPC JSON est vide.");
            }
            catch (JsonException exception)
            {
                throw new IpcProtocolException("Le message IPC JSON est invalide.", exception);
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer, clearArray: true);
        }
    }

    private static async Task ReadExactlyAsync(
        Stream stream,
        Memory<byte> buffer,
        CancellationToken cancellationToken)
    {
        int offset = 0;

        while (offset < buffer.Length)
        {
            int count = await stream
                .ReadAsync(buffer[offset..], cancellationToken)
                .ConfigureAwait(false);

            // A zero-byte read means end of stream and surfaces as EndOfStreamException, not
            // IpcProtocolException. Short reads loop instead, so a 4-byte header arriving as 1
            // byte and then 3 bytes still fills the buffer.
            if (count == 0)
            {
                throw new EndOfStreamException("Le pair IPC a fermé la connexion.");
            }

            offset += count;
        }
    }
}
