/*
 * Sends JSON over HTTP to a local loopback service on behalf of the fleet features. Each public
 * method builds a path and a body, choosing account-control, legacy or core-command endpoints from
 * the constructor flags, and passes them to SendAsync. SendAsync can first check that the local
 * core transport is ready. It then applies a timeout and a size cap, decodes strict UTF-8 JSON and
 * always returns a Result instead of throwing. Requests to known paths get a fresh trace id, which
 * is sent as a header and recorded on the connection trace. The only state stored after
 * construction is Session, which ResumeAccountSessionAsync sets when a resume is accepted.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
namespace LanviTia;
/// <summary>Thin client for the Fleet API.</summary>
internal sealed class FleetClient
{
    /// <summary>
    /// The 4 MiB cap is checked twice: once against the declared Content-Length and once against
    /// the bytes actually read, so a response without a length header is still bounded.
    /// </summary>
    internal const int MaxResponseBytes = 4 * 1024 * 1024;
    /// <summary>
    /// This is the whole budget for one SendAsync call, linked with the caller's token. The
    /// core-status probe runs inside the same budget because it receives the linked token.
    /// </summary>
    static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(45);
    /// <summary>
    /// Shared client, used whenever the constructor is not given one.
    /// </summary>
    static readonly HttpClient Http = LoopbackPeerHttp.CreateClient();
    readonly string _base;
    readonly HttpClient _http;
    readonly bool _requireCoreTransport;
    readonly FleetConnectionTrace? _trace;
    internal const string CoreAuthCapability = "core-auth-v1";
    internal const string SessionMigrationProtocol = "fleet-legacy-session-migration-v1";
    /// <summary>
    /// Core commands are used only when core transport is required and the client is not in
    /// account-control mode.
    /// </summary>
    internal bool UsesCoreCommands => _requireCoreTransport && !UsesAccountControl;
    internal bool UsesAccountControl { get; }
    public FleetClient(
        string backendBase,
        HttpClient? httpClient = null,
        bool? requireCoreTransport = null,
        FleetConnectionTrace? connectionTrace = null,
        bool accountControl = false,
        bool heartbeatDeviceUuidInBody = false)
    {
        if (!Uri.TryCreate(backendBase, UriKind.Absolute, out var backend) ||
            backend.Scheme != Uri.UriSchemeHttp || !backend.IsLoopback ||
            backend.UserInfo.Length != 0 || backend.Query.Length != 0 ||
            backend.Fragment.Length != 0 || backend.AbsolutePath != "/")
        {
            throw new ArgumentException("Local service address is invalid.", nameof(backendBase));
        }
        _base = backendBase.TrimEnd('/');
        _http = httpClient ?? Http;
        // When the caller does not choose, core transport is required in every build except test
        // builds.
        _requireCoreTransport = requireCoreTransport ?? !ClientProfile.IsTestBuild;
        _trace = connectionTrace;
        UsesAccountControl = accountControl;
        _heartbeatDeviceUuidInBody = heartbeatDeviceUuidInBody;
    }
    /// <summary>
    /// Read only by DeviceHeartbeatAsync.
    /// </summary>
    readonly bool _heartbeatDeviceUuidInBody;
    /// <summary>The account session last resumed through <see cref="ResumeAccountSessionAsync"/>.</summary>
    internal FleetSessionData? Session { get; private set; }
    /// <summary>The resumed session as the session file holds it; null before any resume.</summary>
    internal string? SessionStateJson() => Session is null ? null : JsonSerializer.Serialize(Session);
    /// <summary>
    /// Resumes the account session of <paramref name="candidate"/> for its device. Only a reply
    /// naming the same device and user with a 64-character token becomes <see cref="Session"/>.
    /// </summary>
    internal async Task<FleetSessionData?> ResumeAccountSessionAsync(FleetSessionData candidate,
        CancellationToken cancellation)
    {
        // The candidate's stored token is sent as the bearer for the resume call.
        var result = await ResumeAccountAsync(candidate.Token, candidate.DeviceUuid, cancellation).ConfigureAwait(false);
        // The reply is rejected unless it is 2xx, names the same device, carries a token of
        // exactly 64 characters and names the same user, ignoring case.
        if (!result.IsOk || result.GetString("device_uuid") != candidate.DeviceUuid ||
            result.GetString("token") is not { Length: 64 } bearer ||
            !string.Equals(result.GetString("username"), candidate.Username, StringComparison.OrdinalIgnoreCase))
            return null;
        // Username and device come from the candidate. The new token replaces the old one, and the
        // account id and poll interval fall back to the candidate's values when the reply lacks
        // them. The source hash is taken from the old token, not the new one.
        var resumed = new FleetSessionData
        {
            Username = candidate.Username, Token = bearer, DeviceUuid = candidate.DeviceUuid,
            AccountId = result.GetString("account_id") ?? candidate.AccountId, AccountControl = true,
            PortableSourceHash = FleetSession.AccountSourceHash(candidate.Token),
            PollSeconds = result.GetInt("poll_seconds", candidate.PollSeconds),
            LoggedInAt = DateTime.UtcNow.ToString("o")
        };
        // Session changes only on success, so a rejected resume leaves any earlier Session in
        // place.
        Session = resumed;
        return resumed;
    }
    public async Task<Result> LoginAsync(string username, string password, string deviceUuid,
        bool verifyExisting = false, bool deviceScoped = false, bool netbarImage = false)
    {
        // In account mode only the three credentials are sent; the verify, device-scoped and
        // netbar flags are ignored.
        if (UsesAccountControl)
            return await SendAsync(HttpMethod.Post, "/v1/client/account/login", new {
                username,
                password,
                device_uuid = deviceUuid
            });
        var body = new Dictionary<string, object?> {
            ["username"] = username, ["password"] = password, ["device_uuid"] = deviceUuid,
            ["core_auth_capability"] = CoreAuthCapability
        };
        // Each optional flag is added only when it is true, so the server sees the key missing
        // rather than false.
        if (verifyExisting) body["verify_existing"] = true;
        if (deviceScoped) body["device_scoped"] = true;
        if (netbarImage) body["netbar_image"] = true;
        var response = await SendAsync(HttpMethod.Post, "/v1/client/login", body);
        // When verification was asked for, a 2xx reply without "verified_existing": true becomes a
        // bodiless 502, and callers see it as a failure.
        if (verifyExisting && response.IsOk && !response.GetBool("verified_existing"))
            return new Result(502, null, null);
        return response;
    }
    /// <summary>
    /// The token goes only in the Authorization header; the body carries just the device.
    /// </summary>
    public Task<Result> ResumeAccountAsync(string token, string deviceUuid, CancellationToken cancellation) =>
        SendAsync(HttpMethod.Post, "/v1/client/account/resume", new {
            device_uuid = deviceUuid
        }, token, cancellation);
    public Task<Result> ControlStatusAsync(string deviceUuid, string nonce, string? session) =>
        SendAsync(HttpMethod.Post, "/v1/client/control-status", new {
            device_uuid = deviceUuid, nonce
        }, session);
    public Task<Result> MigrateSessionAsync(string deviceUuid, string token) =>
        SendAsync(HttpMethod.Post, "/v1/client/migrate-session", new {
            device_uuid = deviceUuid,
            protocol = SessionMigrationProtocol
        }, token);
    internal Task<Result> EnrollNetbarDeviceAsync(
        string deviceUuid, string enrollment, string credential) =>
        SendAsync(HttpMethod.Post, "/v1/client/device-scoped-session", new {
            device_uuid = deviceUuid,
            device_enrollment = enrollment,
            device_credential = credential
        });
    /// <summary>
    /// When core transport is not required, a 503 is returned at once and no request is sent.
    /// </summary>
    internal Task<Result> UpdateDeviceSessionAsync(
        string deviceUuid, string? credential, bool revoke = false) =>
        _requireCoreTransport
            ? SendAsync(HttpMethod.Post, "/v1/client/session-refresh", new {
                device_uuid = deviceUuid, device_credential = credential,
                revoke
            })
            : Task.FromResult(new Result(503, null, "unavailable"));
    public Task<Result> MeAsync(string token) =>
        SendAsync(HttpMethod.Get, "/v1/fleet/me", null, token);
    public Task<Result> NoticesAsync(CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Get, "/v1/fleet/notices", null, null, cancellationToken);
    /// <summary>
    /// The user is escaped so that reserved characters cannot change the query string.
    /// </summary>
    public Task<Result> F2PoolDataAsync(string token, string user) =>
        SendAsync(HttpMethod.Get, "/v1/fleet/f2pool/data?user=" + Uri.EscapeDataString(user), null, token);
    public Task<Result> RegisterAsync(string username, string password, string email, string emailCode) =>
        SendAsync(HttpMethod.Post, "/v1/fleet/register", new Dictionary<string, object?> {
            ["username"] = username, ["password"] = password, ["email"] = email, ["email_code"] = emailCode });
    public Task<Result> RegisterCodeAsync(string email, string lang) =>
        SendAsync(HttpMethod.Post, "/v1/fleet/register/code", new Dictionary<string, object?> {
            ["email"] = email, ["lang"] = lang });
    public Task<Result> RecoverRequestAsync(string email) =>
        SendAsync(HttpMethod.Post, "/v1/fleet/recover/request", new Dictionary<string, object?> {
            ["email"] = email });
    public Task<Result> RecoverResetAsync(string email, string code, string newPassword) =>
        SendAsync(HttpMethod.Post, "/v1/fleet/recover/reset", new Dictionary<string, object?> {
            ["email"] = email, ["code"] = code, ["new_password"] = newPassword });
    public Task<Result> LogoutAsync(string token) =>
        SendAsync(HttpMethod.Post, "/v1/fleet/logout", new Dictionary<string, object?>(), token);
    public Task<Result> ClaimAsync(string token, string deviceUuid) =>
        SendAsync(HttpMethod.Post, "/v1/fleet/claim", new Dictionary<string, object?> { ["device_uuid"] = deviceUuid }, token);
    public Task<Result> PollAsync(string token, string deviceUuid, object? clientState, bool coreCommands,
        string? payoutIdentity = null)
    {
        // In account mode the payout identity is sent only together with a client state. The
        // capability and legacy markers apply only to the non-account paths.
        var body = new Dictionary<string, object?> { ["device_uuid"] = deviceUuid };
        if (UsesAccountControl)
        {
            if (clientState is not null)
            {
                body["client_state"] = clientState;
                if (payoutIdentity is not null) body["payout_identity"] = payoutIdentity;
            }
            return SendAsync(HttpMethod.Post, "/v1/client/account/poll", body, token);
        }
        // Exactly one of these keys is set: the capability for the command-poll path, or the
        // legacy flag for the plain poll path.
        if (coreCommands) body["capability"] = "cmd-poll-v1";
        else body["legacy_command_unknown"] = true;
        if (clientState is not null) body["client_state"] = clientState;
        return SendAsync(HttpMethod.Post,
            coreCommands ? "/v1/client/command-poll" : "/v1/client/poll", body, token);
    }
    public async Task<Result> CloudOcAsync(string deviceUuid, string? session,
        string? deviceToken, CancellationToken cancellation)
    {
        // The same dictionary is reused for the device fallback below, which adds device_token to
        // it.
        var body = new Dictionary<string, object?> { ["device_uuid"] = deviceUuid };
        // In account mode a blank session gives a local 401 with no request, and the device
        // fallback is never tried.
        if (UsesAccountControl)
            return string.IsNullOrWhiteSpace(session)
                ? new Result(401, null, null)
                : await SendAsync(HttpMethod.Post, "/v1/client/account/cloud-oc",
                    body, session, cancellation);
        if (!string.IsNullOrWhiteSpace(session))
        {
            var user = await SendAsync(HttpMethod.Post, "/v1/client/cloud-oc",
                body, session, cancellation);
            // The device endpoint is tried only when the session call got 401 or 403, a device
            // token exists and the caller has not cancelled. Any other status, including transport
            // failures (Status 0), is returned as is.
            if (user.Status is not (401 or 403) || string.IsNullOrWhiteSpace(deviceToken)
                || cancellation.IsCancellationRequested)
                return user;
        }
        // With no session this is the only request sent. A null device token is sent as an empty
        // string.
        body["device_token"] = deviceToken ?? "";
        return await SendAsync(HttpMethod.Post, "/v1/client/device-cloud-oc",
            body, null, cancellation);
    }
    /// <summary>
    /// Both ack variants share this path, so they follow the same account-mode switch as polling.
    /// </summary>
    string AckPath => UsesAccountControl
        ? "/v1/client/account/ack" : "/v1/client/ack";
    public Task<Result> AckAsync(string token, string commandId, bool ok, string message) =>
        SendAsync(HttpMethod.Post, AckPath, new Dictionary<string, object?> {
            ["command_id"] = commandId, ["ok"] = ok, ["message"] = message }, token);
    /// <summary>
    /// Here "ok" is the string "unknown", not a boolean, which tells it apart from AckAsync.
    /// </summary>
    public Task<Result> AckUnknownAsync(string token, string commandId) =>
        SendAsync(HttpMethod.Post, AckPath, new Dictionary<string, object?> {
            ["command_id"] = commandId, ["ok"] = "unknown" }, token);
    public Task<Result> DevicePollAsync(string deviceToken, string deviceUuid, object? clientState, bool coreCommands)
    {
        var body = new Dictionary<string, object?> { ["device_uuid"] = deviceUuid };
        // In core mode the device is named only by its UUID and no token is sent at all. The
        // legacy path carries the device token in the body.
        if (coreCommands) body["capability"] = "cmd-poll-v1";
        else
        {
            body["device_token"] = deviceToken;
            body["legacy_command_unknown"] = true;
        }
        if (clientState is not null) body["client_state"] = clientState;
        return SendAsync(HttpMethod.Post,
            coreCommands ? "/v1/client/device-command-poll" : "/v1/client/device-poll", body);
    }
    /// <summary>
    /// Only the two local command paths may pass, and only when UsesCoreCommands holds; anything
    /// else gets a local 503.
    /// </summary>
    internal Task<Result> CoreCommandActionAsync(string path, object body) =>
        !UsesCoreCommands || path is not ("/v1/local/command-prepare" or "/v1/local/command-complete")
            ? Task.FromResult(new Result(503, null, "unavailable"))
            : SendAsync(HttpMethod.Post, path, body);
    public Task<Result> LogUploadAsync(string auth, string deviceUuid, string commandId,
        string b64, int lines, bool truncated, bool gzip = true)
    {
        // The key name tells the server how b64 is encoded: gzip_b64 when compressed, plain_b64
        // otherwise.
        var body = new Dictionary<string, object?> {
            ["device_uuid"] = deviceUuid,
            ["command_id"] = commandId,
            [gzip ? "gzip_b64" : "plain_b64"] = b64,
            ["lines"] = lines, ["truncated"] = truncated
        };
        // In account mode auth is sent as a bearer token; otherwise it goes in the body as
        // device_token with no Authorization header.
        if (UsesAccountControl)
            return SendAsync(HttpMethod.Post, "/v1/client/account/log-upload", body, auth);
        body["device_token"] = auth;
        return SendAsync(HttpMethod.Post, "/v1/client/log-upload", body);
    }
    /// <summary>
    /// Uses the account log-upload path whatever the mode, and names the device under the key
    /// "device" rather than "device_uuid".
    /// </summary>
    public Task<Result> UploadFaultPartAsync(string token, string device,
        string faultId, int part, int parts, byte[] bytes) => SendAsync(
            HttpMethod.Post, "/v1/client/account/log-upload", new {
                device,
                fault_id = faultId,
                part,
                parts,
                fault_b64 = Convert.ToBase64String(bytes)
            }, token);
    /// <summary>
    /// A device's state check-in without taking commands. Servers before 0.3.36 know the device
    /// by its token alone, so the device UUID goes in the body only when the client was built for
    /// a newer one.
    /// </summary>
    internal Task<Result> DeviceHeartbeatAsync(string deviceToken, string deviceUuid, object? clientState,
        CancellationToken cancellation)
    {
        // Sent to the legacy device-poll path without the capability or legacy flag, and the
        // device is identified only by the token in the body.
        var body = new Dictionary<string, object?> { ["device_token"] = deviceToken };
        if (_heartbeatDeviceUuidInBody) body["device_uuid"] = deviceUuid;
        if (clientState is not null) body["client_state"] = clientState;
        return SendAsync(HttpMethod.Post, "/v1/client/device-poll", body, null, cancellation);
    }
    public Task<Result> DeviceAckAsync(string deviceToken, string deviceUuid,
        string commandId, bool ok, string message) =>
        SendAsync(HttpMethod.Post, "/v1/client/device-ack", new Dictionary<string, object?> {
            ["device_token"] = deviceToken, ["device_uuid"] = deviceUuid,
            ["command_id"] = commandId, ["ok"] = ok, ["message"] = message });
    public Task<Result> DeviceAckUnknownAsync(string deviceToken, string deviceUuid,
        string commandId) =>
        SendAsync(HttpMethod.Post, "/v1/client/device-ack", new Dictionary<string, object?> {
            ["device_token"] = deviceToken, ["device_uuid"] = deviceUuid,
            ["command_id"] = commandId, ["ok"] = "unknown" });

    /// <summary>
    /// Failures are never thrown. A failed HTTP status comes back with its code, and an exception
    /// comes back as Status 0 with a message.
    /// </summary>
    async Task<Result> SendAsync(HttpMethod method, string path, object? body,
        string? token = null, CancellationToken cancellationToken = default)
    {
        // Only these paths are traced; any other path gets a null stage and no trace id.
        var stage = path switch {
            "/v1/client/account/login" => "account-login",
            "/v1/client/account/resume" => "account-resume",
            "/v1/client/account/poll" => "account-poll",
            "/v1/client/account/ack" => "account-ack",
            "/v1/client/account/cloud-oc" => "account-cloud-oc",
            "/v1/client/control-status" => "control-status",
            "/v1/client/migrate-session" => "migrate-session",
            "/v1/client/session-refresh" => "session-refresh",
            "/v1/client/poll" => "client-poll",
            "/v1/client/device-poll" => "device-poll",
            "/v1/client/command-poll" => "command-poll",
            "/v1/client/device-command-poll" => "device-command-poll",
            "/v1/client/ack" => "client-ack",
            "/v1/client/device-ack" => "device-ack",
            "/v1/local/command-prepare" => "command-prepare",
            "/v1/local/command-complete" => "command-complete",
            _ => null
        };
        // A trace id is made only when a trace sink exists and the path has a stage. Without one,
        // no trace header is sent and TraceId stays null.
        var traceId = _trace is null || stage is null ? null : Guid.NewGuid().ToString("N");
        // Records the outcome and returns a copy of the result. FailureKind is null for a plain
        // "http" outcome. FailurePhase keeps any phase already set from the response header, else
        // uses the outcome; for example, a timeout gives kind "timeout" and phase "timeout".
        Result Traced(Result result, string outcome)
        {
            if (traceId is not null) _trace!.Record(stage, traceId, outcome, result.Status);
            return result with {
                FailureKind = outcome == "http" ? null : outcome,
                FailurePhase = result.FailurePhase ?? (outcome == "http" ? "http-response" : outcome),
                TraceId = traceId
            };
        }
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(RequestTimeout);
            // When core transport is required, the readiness probe runs before every request. If
            // it fails, the request is not sent and a localized 503 with outcome
            // "local-unavailable" comes back.
            if (_requireCoreTransport && !await CoreTransportReadyAsync(cts.Token).ConfigureAwait(false))
                return Traced(new Result(503, null, ClientI18n.Current == "zh"
                    ? "请更新完整 Torvovo 安装包后使用群控，本机挖矿仍可继续。"
                    : ClientI18n.Tr("Update the complete Torvovo package to use Fleet. Local mining remains available.")),
                    "local-unavailable");
            using var req = new HttpRequestMessage(method, _base + path);
            if (traceId is not null)
                req.Headers.Add("X-Torvovo-Fleet-Trace", traceId);
            // An empty or null token means no Authorization header at all.
            if (!string.IsNullOrEmpty(token)) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (body is not null) req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            // ResponseHeadersRead lets the length checks run before the body is buffered.
            using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead,
                cts.Token).ConfigureAwait(false);
            // A declared length over the cap is rejected before any of the body is read.
            if (resp.Content.Headers.ContentLength is > MaxResponseBytes)
                return Traced(ResponseUnavailable(), "invalid-response");
            await using var stream = await resp.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false);
            using var bytes = new MemoryStream();
            var buffer = new byte[8192];
            while (true)
            {
                // Each read asks for at most the remaining allowance plus one byte, so going over
                // by a single byte is caught. For example, after 4,194,300 bytes the next read
                // asks for at most 5, and reading all 5 gives 4,194,305, which is over the cap.
                var read = await stream.ReadAsync(buffer.AsMemory(0,
                    (int)Math.Min(buffer.Length, MaxResponseBytes + 1L - bytes.Length)),
                    cts.Token).ConfigureAwait(false);
                if (read == 0) break;
                bytes.Write(buffer, 0, read);
                if (bytes.Length > MaxResponseBytes)
                    return Traced(ResponseUnavailable(), "invalid-response");
            }
            string text;
            try
            {
                // The decoder throws on invalid bytes instead of substituting them. GetBuffer is
                // read only up to Length, because the buffer may be larger.
                text = new UTF8Encoding(false, true).GetString(bytes.GetBuffer(), 0, (int)bytes.Length);
            }
            catch (DecoderFallbackException)
            {
                return Traced(ResponseUnavailable(), "invalid-response");
            }
            JsonElement? json = null;
            long? parseOffset = null;
            // An empty or whitespace body leaves json null and records no parse offset.
            if (!string.IsNullOrWhiteSpace(text))
            {
                try
                {
                    using var doc = JsonDocument.Parse(text);
                    // The element is cloned so that it stays valid after the document is disposed
                    // at the end of this block.
                    json = doc.RootElement.Clone();
                }
                catch (JsonException e)
                {
                    // A parse failure is not fatal. The position within the line is kept, and json
                    // stays null.
                    parseOffset = e.BytePositionInLine;
                }
            }
            string? failedPhase = null;
            // The phase header is read only on 5xx replies. Its first value maps to one of two
            // phase names, and any other value leaves the phase unset.
            if ((int)resp.StatusCode >= 500
                && resp.Headers.TryGetValues("X-OBVITOR-Fleet-Error", out var phaseValues))
                failedPhase = phaseValues.FirstOrDefault() switch {
                    "unreached" => "upstream-connect",
                    "1" => "upstream-exchange-unknown",
                    _ => null
                };
            // A 2xx reply with no usable JSON, an empty body included, is tagged
            // "invalid-response" but keeps its 2xx status. Non-2xx replies are tagged "http"
            // whatever their body.
            return Traced(new Result((int)resp.StatusCode, json, null) {
                ResponseBytes = bytes.Length,
                ParseOffset = parseOffset,
                FailurePhase = failedPhase
            }, resp.IsSuccessStatusCode && json is null ? "invalid-response" : "http");
        }
        catch (Exception e)
        {
            // Cancellation, whether from the caller or the 45-second limit, is reported as
            // "timeout". Any other exception reports its type name, and both give Status 0.
            var timeout = e is TaskCanceledException or OperationCanceledException;
            var message = timeout ? "timeout" : e.GetType().Name;
            return Traced(new Result(0, null, message),
                message == "timeout" ? "timeout" : "transport-error");
        }
    }
    /// <summary>
    /// A 502 with a localized message, used for oversized or undecodable responses.
    /// </summary>
    static Result ResponseUnavailable() => new(502, null,
        ClientI18n.Current == "zh"
            ? "群控暂不可用，请稍后重试。"
            : ClientI18n.Tr("Fleet is temporarily unavailable. Try again."));
    /// <summary>
    /// Ready means a 2xx reply within 3 seconds whose body is a JSON object of at most 2048 bytes
    /// with the expected protocol string and core_only true. Outside account mode, device_sign must
    /// also be true. JSON and HTTP errors give false; cancellation propagates to SendAsync's
    /// handler.
    /// </summary>
    async Task<bool> CoreTransportReadyAsync(CancellationToken cancellation)
    {
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            timeout.CancelAfter(TimeSpan.FromSeconds(3));
            using var req = new HttpRequestMessage(HttpMethod.Get,
                _base + "/v1/local/fleet-core-status");
            using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead,
                timeout.Token).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode || resp.Content.Headers.ContentLength is > 2048)
                return false;
            await using var stream = await resp.Content.ReadAsStreamAsync(timeout.Token)
                .ConfigureAwait(false);
            // The buffer is one byte larger than the limit, so a body without a length header that
            // runs long fills it to 2049 and is rejected.
            var bytes = new byte[2049];
            var count = 0;
            while (count < bytes.Length)
            {
                var read = await stream.ReadAsync(bytes.AsMemory(count), timeout.Token)
                    .ConfigureAwait(false);
                if (read == 0) break;
                count += read;
            }
            // An empty body or one that reached the extra byte is refused before parsing.
            if (count == 0 || count > 2048) return false;
            using var doc = JsonDocument.Parse(bytes.AsMemory(0, count));
            var root = doc.RootElement;
            return root.ValueKind == JsonValueKind.Object &&
                root.TryGetProperty("protocol", out var protocol) &&
                protocol.ValueKind == JsonValueKind.String &&
                protocol.GetString() == "fleet-core-transport-v1" &&
                root.TryGetProperty("core_only", out var owner) &&
                owner.ValueKind == JsonValueKind.True &&
                (UsesAccountControl || (root.TryGetProperty("device_sign", out var device) &&
                device.ValueKind == JsonValueKind.True));
        }
        catch (JsonException) { return false; }
        catch (HttpRequestException) { return false; }
    }
    /// <summary>
    /// Status 0 means no HTTP response was received. Body is null when the reply was empty or was
    /// not valid JSON.
    /// </summary>
    public sealed record Result(int Status, JsonElement? Body, string? Error)
    {
        public string? FailureKind { get; init; }
        public string? FailurePhase { get; init; }
        public string? TraceId { get; init; }
        public long? ResponseBytes { get; init; }
        public long? ParseOffset { get; init; }
        /// <summary>
        /// True for any 2xx, including the 2xx replies that SendAsync tagged "invalid-response".
        /// </summary>
        public bool IsOk => Status is >= 200 and < 300;
        /// <summary>The device the server names in the body (device_uuid).</summary>
        public string? Device => GetString("device_uuid");
        /// <summary>
        /// Prefers a string "error" field in the server body and otherwise falls back to the local
        /// Error message.
        /// </summary>
        public string? ErrorText()
        {
            if (Body is { ValueKind: JsonValueKind.Object } b &&
                b.TryGetProperty("error", out var err) && err.ValueKind == JsonValueKind.String)
                return err.GetString();
            return Error;
        }
        /// <summary>
        /// Returns null when the body is not an object, or the field is missing or is not a JSON
        /// string; numbers are not converted.
        /// </summary>
        public string? GetString(string name) =>
            Body is { ValueKind: JsonValueKind.Object } b &&
            b.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        /// <summary>
        /// The fallback is returned when the body is not an object, the field is missing or not a
        /// number, or its value does not fit in an Int32.
        /// </summary>
        public int GetInt(string name, int fallback) =>
            Body is { ValueKind: JsonValueKind.Object } b &&
            b.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : fallback;
        /// <summary>
        /// True only for a literal JSON true; the string "true" or the number 1 gives false.
        /// </summary>
        public bool GetBool(string name) =>
            Body is { ValueKind: JsonValueKind.Object } b &&
            b.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
    }
}
