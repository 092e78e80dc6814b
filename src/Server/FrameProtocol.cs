/*
 * Frames messages on a stream as a 4-byte big-endian length, then a one-byte type, then the
 * payload, where the length counts the type byte plus the payload. Writers build each frame in one
 * buffer and flush it. ReadAsync returns null only on a clean end of stream before any header
 * byte. It throws on a bad length or on a stream that ends mid-frame. JSON payloads use the shared
 * serializer options.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace WeldaTec.App.Server;

internal static class FrameProtocol
{
    /// <summary>
    /// Upper bound on the length field, 32 MiB, checked before the body buffer is allocated.
    /// </summary>
    public const int MaxFrameSize = 32 * 1024 * 1024;

    public const int MsgHello = 1;
    public const int MsgDisconnect = 14;
    public const int MsgPing = 15;
    public const int MsgPong = 16;
    public const int MsgError = 18;
    public const int MsgRendezvousResponse = 21;
    public const int MsgPunchRequest = 22;

    public static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = null
    };

    public static async Task WriteAsync(Stream stream, int type, byte[] payload, CancellationToken ct)
    {
        var frame = new byte[4 + 1 + payload.Length];
        // Example: a 10-byte payload gives a 15-byte frame whose length field is 11.
        BinaryPrimitives.WriteInt32BigEndian(frame.AsSpan(0, 4), payload.Length + 1);
        frame[4] = (byte)type;
        payload.CopyTo(frame, 5);
        await stream.WriteAsync(frame, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }

    public static Task WriteJsonAsync<T>(Stream stream, int type, T value, CancellationToken ct) =>
        WriteAsync(stream, type, JsonSerializer.SerializeToUtf8Bytes(value, JsonOptions), ct);

    public static async Task<Frame?> ReadAsync(Stream stream, CancellationToken ct)
    {
        var header = new byte[4];
        if (await ReadExactAsync(stream, header, allowEndOfStream: true, ct).ConfigureAwait(false) == 0)
            return null;

        int length = BinaryPrimitives.ReadInt32BigEndian(header);
        // Zero is rejected because every frame carries at least the type byte.
        if (length <= 0 || length > MaxFrameSize)
            throw new InvalidDataException($"Invalid frame length {length}.");

        var body = new byte[length];
        await ReadExactAsync(stream, body, allowEndOfStream: false, ct).ConfigureAwait(false);

        // The first body byte is the type and the remaining length minus one bytes are the
        // payload.
        var payload = new byte[length - 1];
        Buffer.BlockCopy(body, 1, payload, 0, payload.Length);
        return new Frame(body[0], payload);
    }

    public static T? Parse<T>(byte[] payload) =>
        JsonSerializer.Deserialize<T>(payload, JsonOptions);

    public static byte[] Json<T>(T value) =>
        JsonSerializer.SerializeToUtf8Bytes(value, JsonOptions);

    /// <summary>
    /// Loops because one read may return fewer bytes than asked. Returns 0 only when the stream
    /// ends before any byte and the caller allows it; otherwise an early end throws.
    /// </summary>
    private static async Task<int> ReadExactAsync(Stream stream, byte[] buffer, bool allowEndOfStream, CancellationToken ct)
    {
        int offset = 0;
        while (offset < buffer.Length)
        {
            int read = await stream.ReadAsync(buffer.AsMemory(offset), ct).ConfigureAwait(false);
            if (read == 0)
            {
                if (allowEndOfStream && offset == 0) return 0;
                throw new EndOfStreamException("The connection ended inside a frame.");
            }
            offset += read;
        }
        return offset;
    }

    public sealed record Frame(int Type, byte[] Payload);
}
