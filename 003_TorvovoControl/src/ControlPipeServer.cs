/*
 * Serves control requests over a named pipe limited to the current user, with one framed request
 * and one framed reply per connection, and connections served concurrently. A request passes an
 * API check, then a table keyed by request Id. A repeated Id whose SHA-256 fingerprint of action,
 * pause, payload and launch matches shares the first execution's result, and a mismatch is
 * refused. Execution goes to the dispatcher delegate if one is given. Otherwise the extension
 * takes non-core actions, and the runtime handles the rest. The exit callback runs only after a
 * granted exit reply is written.
 */
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text.Json;
using Torvovo.ControlProtocol;

namespace Torvovo.Control;

public sealed class ControlPipeServer(string name, ControlRuntime runtime, Action exit, Action<string, Exception> fault,
    Func<ControlRequest, CancellationToken, Task<ControlResponse>>? extension = null,
    Func<ControlRequest, CancellationToken, Task<ControlResponse>>? dispatcher = null)
{
    /// <summary>
    /// A request whose Api differs gets unsupported_api and is not dispatched.
    /// </summary>
    public const int Api = 1;
    private readonly ControlRuntime _runtime = runtime;
    private readonly string _name = name;
    private readonly Action _exit = exit;
    private readonly Action<string, Exception> _fault = fault;
    private readonly Func<ControlRequest, CancellationToken, Task<ControlResponse>>? _extension = extension;
    private readonly Func<ControlRequest, CancellationToken, Task<ControlResponse>>? _dispatcher = dispatcher;
    /// <summary>
    /// Guards both _completed and _order.
    /// </summary>
    private readonly object _commands = new();
    /// <summary>
    /// Read-only actions leave the table once finished. Other Ids stay until evicted by the
    /// 256-entry limit.
    /// </summary>
    private readonly Dictionary<string, InFlight> _completed = [];
    /// <summary>
    /// Retained Ids in completion order, oldest first, for eviction.
    /// </summary>
    private readonly Queue<string> _order = [];

    /// <summary>Serves the pipe contract until cancellation.</summary>
    /// <param name="cancellation">Host shutdown token.</param>
    public async Task RunAsync(CancellationToken cancellation)
    {
        var clients = new List<Task>();
        try
        {
            while (!cancellation.IsCancellationRequested)
            {
                // A new server instance is created for every connection. The -1 allows as many
                // instances as the system permits.
                var pipe = new NamedPipeServerStream(_name, PipeDirection.InOut, -1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                // The pending instance is disposed if waiting is cancelled or fails, then the
                // error leaves the loop.
                try { await pipe.WaitForConnectionAsync(cancellation); }
                catch { pipe.Dispose(); throw; }
                // Finished client tasks are pruned so the list holds only live connections.
                clients.RemoveAll(static t => t.IsCompleted);
                // Not awaited, so the next listener opens while this client is served.
                clients.Add(ServeAsync(pipe, cancellation));
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        finally { await Task.WhenAll(clients); }
    }
    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken cancellation)
    {
        // Disposes the pipe on every path out of this method.
        await using var handle = pipe;
        ControlRequest? request = null;
        try
        {
            request = await ControlFraming.ReadAsync<ControlRequest>(pipe, cancellation);
            // A null read closes the connection without a reply.
            if (request is null) return;
            if (request.Api != Api)
                await ControlFraming.WriteAsync(pipe, new ControlResponse(
                    request.Id, false, _runtime.Snapshot, "unsupported_api"), cancellation);
            else
            {
                var response = await DispatchAsync(request, cancellation);
                await ControlFraming.WriteAsync(pipe, response, cancellation);
                // A granted exit stops the host once its reply is on the pipe.
                if (request.Action == "exit" && response.Ok) _exit();
            }
        }
        catch (UnauthorizedAccessException ex)
        {
            // Each failure kind is reported under its own phase name. None is rethrown, so one bad
            // client cannot stop RunAsync.
            _fault("peer_identity", ex);
        }
        catch (Exception ex) when (ex is InvalidDataException or JsonException or IOException { Message: "invalid_frame" }) { _fault("frame", ex); }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) { _fault("timeout", new OperationCanceledException()); }
        catch (Exception ex) { _fault("pipe", ex); }
    }

    private Task<ControlResponse> DispatchAsync(ControlRequest request, CancellationToken cancellation)
    {
        // An Id that is blank or over 128 characters is refused before it can enter the table.
        // This reply carries a null snapshot.
        if (string.IsNullOrWhiteSpace(request.Id) || request.Id.Length > 128)
            return Task.FromResult(new ControlResponse(request.Id ?? "", false, null, "invalid_request"));
        var fingerprint = Fingerprint(request);
        InFlight work;
        lock (_commands)
        {
            // A matching fingerprint returns the stored task, even if that work is still running,
            // so a retry never runs the action twice.
            if (_completed.TryGetValue(request.Id, out var existing))
                return existing.Fingerprint == fingerprint ? existing.Completion.Task
                    : Task.FromResult(new ControlResponse(request.Id, false, _runtime.Snapshot, "request_id_conflict"));
            // Continuations run asynchronously so awaiting connections do not resume inline inside
            // TrySetResult.
            work = new(fingerprint, new(TaskCreationOptions.RunContinuationsAsynchronously));
            _completed.Add(request.Id, work);
        }
        // Runs detached from the caller, which awaits the completion source instead.
        _ = Task.Run(async () =>
        {
            try
            {
            var response = await ExecuteAsync(request, cancellation);
            work.Completion.TrySetResult(response);
            }
            catch (OperationCanceledException) { work.Completion.TrySetCanceled(cancellation); }
            catch (Exception ex)
            {
                // Report swallows anything the fault callback throws, so the completion is still
                // set.
                Report(request.Action, ex);
                work.Completion.TrySetResult(new ControlResponse(
                    request.Id, false, _runtime.Snapshot, "action_failed"));
            }
            finally
            {
                lock (_commands)
                {
                    // Read-only actions are removed right away so a polled Id runs again. Others
                    // are kept, and when a 257th is queued the oldest Id is evicted.
                    if (request.Action is "state" or "account.session" or "allocation.read" or "settings.read" or
                        "events.read" or "fleet.state")
                        _completed.Remove(request.Id);
                    else
                    {
                        _order.Enqueue(request.Id);
                        while (_order.Count > 256) _completed.Remove(_order.Dequeue());
                    }
                }
            }
        });
        return work.Completion.Task;
    }
    private async Task<ControlResponse> ExecuteAsync(ControlRequest request, CancellationToken cancellation)
    {
        // A supplied dispatcher receives every request, and the extension and built-in switch are
        // skipped.
        if (_dispatcher is not null) return await _dispatcher(request, cancellation);
        // The extension receives everything except the six core actions.
        if (request.Action is not ("state" or "start" or "stop" or "pause" or "resume" or "exit") && _extension is not null)
            return await _extension(request, cancellation);
        // An unknown action, or a core action with missing or invalid arguments, throws.
        // DispatchAsync turns that into action_failed.
        var snapshot = request.Action switch
        {
            "state" => await _runtime.ObserveAsync(cancellation),
            "start" when request.Launch is not null =>
                await _runtime.StartAsync(request.Launch, cancellation),
            "stop" => await _runtime.PauseAsync(RunIntent.Stopped, cancellation),
            "pause" when request.Pause is RunIntent.Resting or RunIntent.Yielded =>
                await _runtime.PauseAsync(request.Pause!.Value, cancellation),
            "resume" when request.Pause is RunIntent.Resting or RunIntent.Yielded =>
                await _runtime.ResumeAsync(request.Pause!.Value, cancellation),
            "exit" => await _runtime.PauseAsync(RunIntent.Exiting, cancellation),
            _ => throw new ArgumentException("unsupported_action")
        };
        return new(request.Id, true, snapshot);
    }
    private void Report(string phase, Exception error)
    {
        try { _fault(phase, error); }
        catch { }
    }
    /// <summary>
    /// The Id is left out, so the same command resent under the same Id hashes equal. Environment
    /// entries are sorted by key, so their order does not change the hash.
    /// </summary>
    private static string Fingerprint(ControlRequest request)
    {
        var value = new
        {
            request.Action,
            request.Pause,
            request.Payload,
            Launch = request.Launch is null ? null : new
            {
                request.Launch.Executable,
                request.Launch.WorkingDirectory,
                request.Launch.Arguments,
                request.Launch.Mining,
                Environment = request.Launch.Environment?.OrderBy(static x => x.Key, StringComparer.Ordinal).ToArray()
            }
        };
        // The anonymous object is serialized and then re-parsed so Canonical can rewrite it with
        // sorted property names before hashing.
        using var document = JsonDocument.Parse(JsonSerializer.SerializeToUtf8Bytes(value));
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
            Canonical(writer, document.RootElement);
        return Convert.ToHexString(SHA256.HashData(stream.ToArray()));
    }
    /// <summary>
    /// Sorts object properties by ordinal name at every depth, keeps array order, and copies
    /// scalars unchanged.
    /// </summary>
    private static void Canonical(Utf8JsonWriter writer, JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            writer.WriteStartObject();
            foreach (var property in value.EnumerateObject().OrderBy(static x => x.Name, StringComparer.Ordinal))
            {
                writer.WritePropertyName(property.Name);
                Canonical(writer, property.Value);
            }
            writer.WriteEndObject();
        }
        else if (value.ValueKind == JsonValueKind.Array)
        {
            writer.WriteStartArray();
            foreach (var item in value.EnumerateArray()) Canonical(writer, item);
            writer.WriteEndArray();
        }
        else value.WriteTo(writer);
    }
    /// <summary>
    /// Pairs the fingerprint used for conflict checks with the shared completion that repeated
    /// requests await.
    /// </summary>
    private sealed record InFlight(string Fingerprint, TaskCompletionSource<ControlResponse> Completion);
}
