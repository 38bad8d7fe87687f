/*
 * Accepts component update requests, records each one as a JSON request file named by its request
 * id, and reports progress by reading receipt files named by the same id under the state
 * directory. Control actions, fleet commands and control restarts all pass through RequestAsync,
 * which holds a semaphore so that only one request is checked, written or waited on at a time. A
 * request that already has a matching settled receipt is answered from that receipt without being
 * requested again. Otherwise the request file is written if absent, an event is published, and the
 * caller either gets a pending answer or polls briefly for a settled receipt.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace Torvovo.Control;

public sealed record HostComponentUpdateSnapshot(
    string Phase, string? RequestId = null, string? Generation = null,
    string? Error = null, bool Available = false, string? CurrentDigest = null,
    string? CandidateDigest = null, string? ReadyDigest = null);

public sealed partial class HostComponentUpdateService(
    string stateDirectory, ControlEventJournal events) : IControlDomain, IAsyncDisposable
{
    private readonly string _requests = Path.Combine(
        stateDirectory, "component-update-requests");
    private readonly string _receipt = Path.Combine(
        stateDirectory, "component-update-receipt.json");
    private readonly SemaphoreSlim _serial = new(1, 1);

    /// <summary>
    /// Prefers the status file when it exists and falls back to the last receipt; Read turns a
    /// missing file into idle.
    /// </summary>
    public HostComponentUpdateSnapshot Snapshot =>
        Read(File.Exists(Path.Combine(stateDirectory, "component-update-status.json"))
            ? Path.Combine(stateDirectory, "component-update-status.json")
            : _receipt);
    /// <summary>
    /// Only ids that parse as 32 hex digits in Guid N form become file names, which keeps path
    /// separators and dots out of the receipt path.
    /// </summary>
    public HostComponentUpdateSnapshot ReadRequest(string requestId) =>
        Guid.TryParseExact(requestId, "N", out _)
            ? Read(Path.Combine(stateDirectory, "component-update-receipts",
                requestId + ".json"))
            : new("failed", RequestId: requestId, Error: "invalid_update_request");

    public Task<ControlResponse> RequestFleetAsync(string commandId,
        string operation, string? expectedDigest, CancellationToken cancellation,
        bool resumeOnly = false)
    {
        // An empty digest counts as no expected digest here, whereas HandleAsync rejects an empty
        // expected_digest.
        if (string.IsNullOrEmpty(expectedDigest)) expectedDigest = null;
        // A digest must be exactly 64 lowercase hex characters, the length of a hex SHA-256 value;
        // uppercase letters fail the check.
        if (string.IsNullOrWhiteSpace(commandId) || commandId.Length > 256 ||
            operation is not ("apply" or "prefetch") ||
            expectedDigest is not null && (expectedDigest.Length != 64 ||
            expectedDigest.Any(c => c is not ((>= '0' and <= '9') or (>= 'a' and <= 'f')))))
            return Task.FromResult(new ControlResponse(commandId, false, null,
                "invalid_update_request"));
        // Derives a stable id, so a repeated command id maps to the same request and receipt
        // files. The first 16 bytes of SHA-256 over "fleet\0" plus the command id give 32
        // lowercase hex characters, the same shape as a Guid in N format, so ReadRequest accepts
        // the id.
        var requestId = Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes("fleet\0" + commandId)).AsSpan(0, 16))
            .ToLowerInvariant();
        return RequestAsync(commandId, operation, null, cancellation, expectedDigest,
            requestId, wait: false, resumeOnly);
    }

    /// <summary>
    /// Never throws: missing files and a JSON null read as idle, while oversized or unreadable
    /// files read as pending with an error code. The 64 KiB limit is checked only after the whole
    /// file has been read.
    /// </summary>
    private static HostComponentUpdateSnapshot Read(string receipt)
    {
        try
        {
            var bytes = File.ReadAllBytes(receipt);
            if (bytes.Length > 64 * 1024)
                return new HostComponentUpdateSnapshot("pending",
                    Error: "invalid_update_receipt");
            return JsonSerializer.Deserialize<HostComponentUpdateSnapshot>(bytes,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                ?? new HostComponentUpdateSnapshot("idle");
        }
        catch (FileNotFoundException) { return new("idle"); }
        catch (DirectoryNotFoundException) { return new("idle"); }
        catch (Exception)
        {
            return new HostComponentUpdateSnapshot(
                "pending", Error: "update_receipt_unavailable");
        }
    }

    public bool CanHandle(string action) =>
        action == "updates.state" ||
        action == "updates.prefetch" ||
        action == "updates.apply";

    public Task StartAsync(CancellationToken hostLifetime) => StartWorker(hostLifetime);

    public ValueTask DisposeAsync() => StopWorkerAsync();

    public async Task<ControlResponse> HandleAsync(
        ControlRequest request, CancellationToken cancellation)
    {
        // State queries go straight to Snapshot and never take the semaphore.
        if (request.Action == "updates.state")
            return new ControlResponse(request.Id, true, null, null)
            {
                Payload = JsonSerializer.SerializeToElement(Snapshot)
            };
        string? expectedDigest = null;
        // A payload that is not an object, or that lacks expected_digest, requests an update with
        // no expected digest.
        if (request.Payload is { ValueKind: JsonValueKind.Object } payload &&
            payload.TryGetProperty("expected_digest", out var digest))
        {
            // A JSON null or a number is rejected here rather than being treated as absent.
            if (digest.ValueKind != JsonValueKind.String)
                return new ControlResponse(request.Id, false, null,
                    "invalid_component_target");
            expectedDigest = digest.GetString();
            if (expectedDigest?.Length != 64 || expectedDigest.Any(c =>
                c is not ((>= '0' and <= '9') or (>= 'a' and <= 'f'))))
                return new ControlResponse(request.Id, false, null,
                    "invalid_component_target");
        }
        return await RequestAsync(request.Id,
            request.Action == "updates.apply" ? "apply" : "prefetch", null, cancellation,
            expectedDigest, wait: true);
    }

    /// <summary>
    /// Uses a fresh random id, so each call creates a new request; it returns true only when the
    /// receipt settles as applied within the polling window.
    /// </summary>
    internal async Task<bool> RequestControlRestartAsync(
        long expectedRevision, CancellationToken cancellation)
    {
        var response = await RequestAsync(Guid.NewGuid().ToString("N"),
            "restart-control", expectedRevision, cancellation, wait: true);
        // Snapshots are serialized with default options, so the property keeps the name Phase with
        // its original casing.
        return response.Ok && response.Payload is { } payload &&
            payload.GetProperty("Phase").GetString() == "applied";
    }

    private async Task<ControlResponse> RequestAsync(
        string responseId, string operation, long? expectedRevision,
        CancellationToken cancellation, string? expectedDigest = null,
        string? requestId = null, bool wait = true, bool resumeOnly = false)
    {
        await _serial.WaitAsync(cancellation);
        try
        {
            // Callers without a fixed id get a random one, so only fleet requests can meet an
            // earlier request file or receipt.
            var id = requestId ?? Guid.NewGuid().ToString("N");
            var path = Path.Combine(_requests, id + ".json");
            var receiptPath = Path.Combine(
                stateDirectory, "component-update-receipts", id + ".json");
            // A request file that is already present came from an earlier call with this id; it is
            // reused rather than rewritten.
            bool pendingCreated = File.Exists(path);
            // A request or receipt file belongs to this request when its id field names this id
            // and the operation, digest and revision it records, where present, are this call's.
            bool RequestFileMatches(string file, string idField)
            {
                try
                {
                    using var document = JsonDocument.Parse(File.ReadAllBytes(file));
                    var root = document.RootElement;
                    // A field the file does not record matches; a recorded null matches only null.
                    bool Same(string name, string? value) => !root.TryGetProperty(name, out var field)
                        || (field.ValueKind == JsonValueKind.Null ? value is null
                            : field.ValueKind == JsonValueKind.String && field.GetString() == value);
                    return root.TryGetProperty(idField, out var named) && named.ValueKind == JsonValueKind.String
                        && named.GetString() == id && Same("Operation", operation)
                        && Same("ExpectedDigest", expectedDigest)
                        && (!root.TryGetProperty("ExpectedRevision", out var revision)
                            || (revision.ValueKind == JsonValueKind.Null ? expectedRevision is null
                                : revision.TryGetInt64(out var value) && value == expectedRevision));
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { return false; }
            }
            // The same id with a different operation, digest or revision is refused instead of
            // being merged into the earlier request.
            if (pendingCreated && !RequestFileMatches(path, "Id"))
                return new ControlResponse(responseId, false, null,
                    "update_request_conflict");
            if (File.Exists(receiptPath))
            {
                var settled = Read(receiptPath);
                // A mismatched receipt counts as a conflict only when no request file exists and
                // the receipt names this id. When a request file is present, or the receipt names
                // another id, the caller gets a pending answer instead.
                if (!RequestFileMatches(receiptPath, "RequestId"))
                    return !pendingCreated && settled.RequestId == id
                        ? new ControlResponse(responseId, false, null,
                            "update_request_conflict")
                        : new ControlResponse(responseId, false, null,
                            "update_pending")
                        {
                            Payload = JsonSerializer.SerializeToElement(
                                new HostComponentUpdateSnapshot("pending", id,
                                    Error: "update_receipt_unconfirmed"))
                        };
                // The settled phases are applied, current and failed, plus prepared when the
                // operation is prefetch. Ok needs both a non-failed phase and no Error, so an
                // applied receipt that carries an error still reports failure with that error.
                if (settled.Phase is "applied" or "current" or "failed" ||
                    operation == "prefetch" && settled.Phase == "prepared")
                    return new ControlResponse(responseId,
                        settled.Phase != "failed" && settled.Error is null,
                        null, settled.Phase == "failed"
                            ? settled.Error ?? "component_update_failed"
                            : settled.Error)
                    {
                        Payload = JsonSerializer.SerializeToElement(settled)
                    };
            }
            if (!pendingCreated)
            {
                // A resume-only fleet call never creates a request; when no request file exists,
                // it reports pending and leaves the disk unchanged.
                if (resumeOnly)
                    return new ControlResponse(responseId, false, null,
                        "update_pending")
                    {
                        Payload = JsonSerializer.SerializeToElement(
                            new HostComponentUpdateSnapshot("pending", id,
                                Error: "update_request_unconfirmed"))
                    };
                // Hands the request to FaultReportQueue.Write on a pool thread; the token can stop
                // the work only before it starts, not while the write is in progress.
                await Task.Run(() => LanviTia.FaultReportQueue.Write(path,
                    JsonSerializer.SerializeToUtf8Bytes(new
                    {
                        Id = id, Operation = operation,
                        RequestedAt = DateTimeOffset.UtcNow,
                        ExpectedRevision = expectedRevision,
                        ExpectedDigest = expectedDigest
                    }), false), cancellation);
            }
            // Published on every call that reaches this point, including repeats that found an
            // existing request file.
            events.Publish("update", "requested", null, false,
                JsonSerializer.SerializeToElement(new { id }));
            if (!wait)
                return new ControlResponse(responseId, false, null, "update_pending")
                {
                    Payload = JsonSerializer.SerializeToElement(new
                        HostComponentUpdateSnapshot("pending", id))
                };
            // Caps the wait at two seconds; the linked source lets the caller's token end it
            // sooner.
            using var budget = CancellationTokenSource.CreateLinkedTokenSource(
                cancellation);
            budget.CancelAfter(TimeSpan.FromSeconds(2));
            try
            {
                while (true)
                {
                    var receipt = Read(Path.Combine(stateDirectory,
                        "component-update-receipts", id + ".json"));
                    // Besides a settled phase, the receipt must name this id and match this call's
                    // parameters, so a receipt left by a different request under the same id is
                    // never returned.
                    if (receipt.RequestId == id &&
                        RequestFileMatches(receiptPath, "RequestId") &&
                        (receipt.Phase is "applied" or "current" or "failed" ||
                         operation == "prefetch" && receipt.Phase == "prepared"))
                        return new ControlResponse(responseId,
                            receipt.Phase != "failed" && receipt.Error is null,
                            null, receipt.Phase == "failed"
                                ? receipt.Error ?? "component_update_failed"
                                : receipt.Error)
                        {
                            Payload = JsonSerializer.SerializeToElement(receipt)
                        };
                    // Polls every 50 ms while still holding the semaphore, so other requests wait
                    // behind this poll.
                    await Task.Delay(50, budget.Token);
                }
            }
            catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
            {
                // The filter lets the caller's own cancellation propagate; only the two-second
                // budget running out becomes a pending answer, and the request file stays in place
                // for a later call with the same id.
                return new ControlResponse(responseId, false, null, "update_pending")
                {
                    Payload = JsonSerializer.SerializeToElement(
                        new HostComponentUpdateSnapshot("pending", id))
                };
            }
        }
        finally { _serial.Release(); }
    }
}
