/*
 * Turns a local broadcast file into an update snapshot for the "updates.base-source" control
 * action. It reads and checks the file's header, posts the raw bytes to the backend verifier, and
 * builds the snapshot from the verified projection it gets back. A missing file gives an idle
 * snapshot. Other failures become a snapshot carrying an error code, and the fault callback is
 * told. A separate property reads a persisted update status from the state directory. The file
 * ends with the records and the exception used around cloud profile reads.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace Torvovo.Control;

/// <summary>
/// Host-owned translation of a local base source broadcast into an update
/// snapshot. This adapter performs no raw-file signature trust; the backend
/// verifies the broadcast before a projection is returned.
/// </summary>
public sealed class HostBaseUpdateSource : IControlDomain, IAsyncDisposable
{
    /// <summary>
    /// One client is shared by every instance. Its own timeout is infinite because each read sets a
    /// 5-second budget on a linked token instead.
    /// </summary>
    private static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        UseProxy = false,
        AllowAutoRedirect = false
    })
    {
        Timeout = Timeout.InfiniteTimeSpan
    };
    private readonly string Root;
    private readonly string Version;
    private readonly Action<string, Exception>? Fault;
    private readonly string? StateDirectory;
    /// <summary>
    /// Both default in the constructor to the shared client and the profile's backend base, and can
    /// be swapped through an object initializer.
    /// </summary>
    internal HttpClient Client { get; init; }
    internal string BackendBase { get; init; }

    public HostBaseUpdateSource(string root, string productVersion,
        Action<string, Exception>? fault = null, string? stateDirectory = null)
    {
        Root = root; Version = productVersion; Fault = fault; StateDirectory = stateDirectory;
        Client = Http;
        BackendBase = LanviTia.ClientProfile.BackendBase;
    }

    public bool CanHandle(string action) => action == "updates.base-source";
    public Task StartAsync(CancellationToken lifetime) => Task.CompletedTask;
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    public async Task<ControlResponse> HandleAsync(ControlRequest request, CancellationToken cancellation)
    {
        var response = new ControlResponse(request.Id);
        // A payload such as {"CurrentVersionOnly": true} returns only the product version, with no
        // file or network access. A non-object payload, a missing flag or false runs the full
        // read.
        bool prefetch = request.Payload is { ValueKind: JsonValueKind.Object } p
            && p.TryGetProperty("CurrentVersionOnly", out var v) && v.ValueKind == JsonValueKind.True;
        response.Payload = JsonSerializer.SerializeToElement(prefetch
            ? new HostBaseUpdateSourceSnapshot(Version, 0, null, null)
            : await ReadAsync(cancellation).ConfigureAwait(false));
        return response;
    }

    internal async Task<HostBaseUpdateSourceSnapshot> ReadAsync(CancellationToken cancellation)
    {
        var none = new HostBaseUpdateSourceSnapshot(Version, 0, null, null);
        // Catch order matters here. The file- and directory-not-found cases are IOExceptions, so
        // they must come before the general IOException catch. Cancellation from the caller is
        // rethrown, while expiry of the 5-second budget becomes a timeout failure.
        try
        {
            await using var file = new FileStream(
                Path.Combine(Root, "config", "broadcast-v033.bin"), FileMode.Open,
                FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // The upper bound also keeps the int cast below in range.
            if (file.Length < 69 || file.Length > 131072)
                throw new InvalidDataException("invalid broadcast length");
            byte[] raw = new byte[(int)file.Length];
            await file.ReadExactlyAsync(raw, cancellation).ConfigureAwait(false);
            // The file must start with the "PRLB" tag followed by format byte 1.
            if (!raw.AsSpan(0, 4).SequenceEqual("PRLB"u8) || raw[4] != 1)
                throw new InvalidDataException("invalid broadcast format");
            using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            // The budget covers both sending the request and reading the response body.
            budget.CancelAfter(TimeSpan.FromSeconds(5));
            using var message = new HttpRequestMessage(HttpMethod.Post, BackendBase + "/v1/local/verify-broadcast");
            message.Content = new ByteArrayContent(raw);
            message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            // The body is streamed after the headers arrive so that its size can be capped while
            // reading.
            using var response = await Client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead,
                budget.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // A 404 maps to verifier unavailable and a 503 to verification unavailable. Any
                // other status, for example 500, gives base_source_verifier_http_error with the
                // exception message "base_source_http_500".
                string code = response.StatusCode == System.Net.HttpStatusCode.NotFound
                    ? "base_source_verifier_unavailable"
                    : response.StatusCode == System.Net.HttpStatusCode.ServiceUnavailable
                        ? "base_source_verification_unavailable"
                        : "base_source_verifier_http_error";
                return Fail(code, new IOException("base_source_http_" + (int)response.StatusCode));
            }
            // This rejects oversized bodies early when a length is declared. With no
            // Content-Length the comparison is false, and only the read loop enforces the cap.
            if (response.Content.Headers.ContentLength > 131072)
                throw new InvalidDataException("oversize broadcast projection");
            using var stream = await response.Content.ReadAsStreamAsync(budget.Token).ConfigureAwait(false);
            using var bytes = new MemoryStream();
            byte[] buffer = new byte[8192];
            int read;
            // Each read asks for at most 131073 minus the bytes already held. After 131072 bytes,
            // the next read requests a single byte, and if it arrives the length reaches 131073
            // and the check below throws.
            while ((read = await stream.ReadAsync(buffer.AsMemory(0,
                (int)Math.Min(buffer.Length, 131073 - bytes.Length)),
                budget.Token).ConfigureAwait(false)) > 0)
            {
                bytes.Write(buffer, 0, read);
                if (bytes.Length > 131072) throw new InvalidDataException("oversize broadcast projection");
            }
            // Parsing uses the current UTC time. A null result is treated as invalid data.
            var projection = LanviTia.VerifiedBroadcastProjection.Parse(
                bytes.ToArray(), DateTime.UtcNow);
            if (projection is null) throw new InvalidDataException("broadcast projection unavailable");
            var control = projection.Control;
            // If "version" is missing or not an int, the exception lands in the last catch as
            // base_update_source_unavailable. Clone detaches "update" from the document behind the
            // projection.
            return new HostBaseUpdateSourceSnapshot(Version,
                control.GetProperty("version").GetInt32(),
                projection.Expires.UtcDateTime,
                control.TryGetProperty("update", out var update) && update.ValueKind == JsonValueKind.Object
                    ? update.Clone() : null);
        }
        // A normal absence of the source channel is idle, not a degradation.
        catch (FileNotFoundException) { return none; }
        catch (DirectoryNotFoundException) { return none; }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { throw; }
        catch (OperationCanceledException error) { return Fail("base_source_verifier_timeout", error); }
        catch (HttpRequestException error) { return Fail("base_source_verifier_connection", error); }
        catch (InvalidDataException error) { return Fail("base_source_invalid_data", error); }
        catch (UnauthorizedAccessException error) { return Fail("base_source_file_access", error); }
        catch (IOException error) { return Fail("base_source_io", error); }
        catch (Exception error) { return Fail("base_update_source_unavailable", error); }
    }

    /// <summary>
    /// Reports the error under "base-update-source" and returns a version-0 snapshot whose Error
    /// holds the reason code.
    /// </summary>
    private HostBaseUpdateSourceSnapshot Fail(string reason, Exception error)
    {
        Fault?.Invoke("base-update-source", error);
        return new HostBaseUpdateSourceSnapshot(
            Version, 0, null, null) with { Error = reason };
    }

    /// <summary>
    /// Returns "idle" when there is no state directory, when the file is over 64 KiB, when it fails
    /// to read or parse, or when the attempted version is not newer than the running one. For
    /// example, a status version of "1.2.0" against a product version of "v1.3" gives idle.
    /// </summary>
    public HostBaseUpdateStatus Snapshot
    {
        get
        {
            if (StateDirectory is null) return new HostBaseUpdateStatus("idle", null, null, false, null, null);
            try
            {
                using var file = new FileStream(Path.Combine(StateDirectory, "base-update-status.json"),
                    FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                if (file.Length > 64 * 1024) return new HostBaseUpdateStatus("idle", null, null, false, null, null);
                byte[] raw = new byte[(int)file.Length];
                file.ReadExactly(raw);
                var status = JsonSerializer.Deserialize<HostBaseUpdateStatus>(raw,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                // Only the product version has a leading v or V stripped. The stored version must
                // parse as it is.
                if (status is null || !System.Version.TryParse(status.Version, out var attempted)
                    || !System.Version.TryParse(Version.TrimStart('v', 'V'), out var current)
                    || attempted <= current)
                    return new HostBaseUpdateStatus("idle", null, null, false, null, null);
                // A non-empty stored error is replaced by the generic "update failed", and an
                // empty one becomes null.
                return status with { Error = string.IsNullOrEmpty(status.Error) ? null : "update failed" };
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException
                                            or JsonException)
            { return new HostBaseUpdateStatus("idle", null, null, false, null, null); }
        }
    }
}

/// <summary>
/// Ready defaults to true when it is not given.
/// </summary>
public sealed record HostCloudProfileScope(
    string AccountId, string DeviceId, long Generation, bool Active, bool Ready = true);
public sealed record ConfirmedCloudOcApply(
    LanviTia.CloudOcProfile Profile, Func<bool> IsCurrent);
public sealed class HostCloudProfileUnavailableException : IOException
{
    public HostCloudProfileUnavailableException(LanviTia.CloudOcProfile? lastConfirmedProfile = null,
        Exception? error = null, bool hasConfirmedSelection = false,
        string reason = "cloud_oc_read_unavailable") : base("cloud_oc_read_unavailable", error)
    {
        LastConfirmedProfile = lastConfirmedProfile;
        // A selection counts as confirmed when the flag is set or when a last confirmed profile is
        // passed.
        HasConfirmedSelection = hasConfirmedSelection || lastConfirmedProfile is not null;
        // The reason becomes Code only if the classifier accepts it as a cloud read error;
        // otherwise Code falls back to the default. The message is always the default.
        Code = LanviTia.OcFailurePresentation.IsCloudReadError(reason)
            ? reason : "cloud_oc_read_unavailable";
    }
    public LanviTia.CloudOcProfile? LastConfirmedProfile { get; }
    public bool HasConfirmedSelection { get; }
    public string Code { get; }
}
