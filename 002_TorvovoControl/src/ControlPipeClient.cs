/*
 * Sends one control request to a local named pipe and waits for its reply, framed as a 4-byte
 * little-endian length followed by UTF-8 JSON capped at 1 MiB. Each SendAsync call opens its own
 * connection, writes one frame through ControlFraming, then reads exactly one frame back on the
 * same pipe. A reply is accepted only if its Id equals the request's Id.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text.Json;

namespace Torvovo.Control;
public sealed class ControlPipeClient(string name)
{
    public async Task<ControlResponse> SendAsync(ControlRequest request, CancellationToken cancellation = default, Action? sent = null)
    {
        await using NamedPipeClientStream pipe = new(".", name, PipeDirection.InOut, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        await pipe.ConnectAsync(cancellation).ConfigureAwait(false);
        await ControlFraming.WriteAsync(pipe, request, cancellation).ConfigureAwait(false);
        // Runs after the request frame is flushed and before the reply is awaited, so a caller
        // learns the request went out even if reading the reply later fails.
        sent?.Invoke();
        ControlResponse response = await ControlFraming.ReadAsync<ControlResponse>(pipe, cancellation).ConfigureAwait(false);
        if (response.Id != request.Id) throw new IOException("response_mismatch");
        return response;
    }
}
public static class ControlFraming
{
    const int MaxBytes = 1024 * 1024;
    public static async Task<T> ReadAsync<T>(Stream stream, CancellationToken cancellation)
    {
        byte[] length = new byte[4];
        await stream.ReadExactlyAsync(length, cancellation).ConfigureAwait(false);
        int size = BinaryPrimitives.ReadInt32LittleEndian(length);
        // A prefix that reads as zero, negative or above 1 MiB is rejected before any payload
        // buffer is allocated.
        if (size is <= 0 or > MaxBytes) throw new IOException("invalid_frame");
        byte[] payload = new byte[size];
        await stream.ReadExactlyAsync(payload, cancellation).ConfigureAwait(false);
        // A payload of JSON null deserializes to null and is turned into an exception, so callers
        // never get a null result.
        return JsonSerializer.Deserialize<T>(payload) ?? throw new JsonException("invalid_frame");
    }
    public static async Task WriteAsync<T>(Stream stream, T value, CancellationToken cancellation)
    {
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(value);
        // Oversized payloads fail here before any bytes are written, so the peer never sees a
        // partial frame.
        if (payload.Length > MaxBytes) throw new IOException("frame_too_large");
        byte[] length = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(length, payload.Length);
        await stream.WriteAsync(length, cancellation).ConfigureAwait(false);
        await stream.WriteAsync(payload, cancellation).ConfigureAwait(false);
        await stream.FlushAsync(cancellation).ConfigureAwait(false);
    }
}
