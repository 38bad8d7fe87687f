/*
 * Keeps one account session against an HTTPS backend and covers login, resume from a stored
 * credential, sign-out, allocation reads and forwarding of fleet requests. Login, resume and
 * logout queue behind one semaphore. A shared intent counter lets a later login or logout make an
 * earlier operation discard its result. Each install or sign-out bumps a generation under a leaf
 * lock, queues a cache write and then notifies listeners with a fresh snapshot. A background loop
 * persists only the newest queued write and retries it after failures. Every request goes through
 * RequestAsync, which caps bodies at 4 MiB and turns failures into typed exceptions with redacted
 * error bodies.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using LanviTia;
using System.Text.RegularExpressions;
using System.Threading.Channels;

namespace Torvovo.Control;

// The only mutation owner for the public account authority. It serializes login/resume/sign-out,
// publishes through one monotonically ordered observer path, and keeps secrets off UI/log peers.
// Redirects are disabled by the caller's handler so header-bearing requests stay HTTPS-only.
public sealed class AccountSessionService : IAsyncDisposable
{
    private readonly HttpClient _http;
    private readonly Uri _backend;
    private readonly string _device;
    private readonly IAccountSessionStorage _storage;
    private readonly Action<string, Exception> _fault;
    /// <summary>
    /// Admits one login, resume or logout at a time; those operations await network calls while
    /// holding it, so it is a semaphore rather than a lock.
    /// </summary>
    private readonly SemaphoreSlim _change = new(1, 1);
    private readonly object _stateGate = new(); // Leaf lock: never perform I/O under it.
    /// <summary>
    /// Guards the cache queue fields; QueueCacheLocked takes it while _stateGate is already held,
    /// so the order is state gate first, then cache gate.
    /// </summary>
    private readonly object _cacheGate = new();
    private Task _cacheTask = Task.CompletedTask;
    private readonly CancellationTokenSource _lifetime = new();
    private AccountCredential? _session;
    /// <summary>
    /// Bumped by every install and every logout; it doubles as the revision of the queued cache
    /// write and lets ReadAllocationAsync detect a swap across an await.
    /// </summary>
    private long _generation;
    /// <summary>
    /// Incremented by each login and logout; an operation captures it up front and gives up when it
    /// has moved, so the newest change wins.
    /// </summary>
    private long _changeIntent;
    /// <summary>
    /// Nonzero while a login is in flight; it blocks fleet leases and is cleared by the installing
    /// login, by a logout, or by that login's finally block if still its own.
    /// </summary>
    private long _pendingLoginIntent;
    /// <summary>
    /// Volatile because ResumeAsync reads it outside _stateGate.
    /// </summary>
    private volatile bool _signedOut;
    /// <summary>
    /// False until some outcome is known; until then Snapshot reports "reconnecting" and
    /// ResumeUntilReadyAsync keeps retrying.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Generation of the last login; a cache write from that login may clear _loginCacheDirty only
    /// while this still matches its lineage.
    /// </summary>
    private long _loginLineage;
    private string? _loginPortable;
    /// <summary>
    /// True from a login install until its SaveLogin succeeds, so a later resume install still
    /// saves as a login and carries the portable token.
    /// </summary>
    private bool _loginCacheDirty;
    /// <summary>
    /// _pendingCache is the next write the loop takes; _desiredCache is the latest requested write,
    /// kept so a failed save can be retried when nothing newer has arrived.
    /// </summary>
    private CacheWrite? _pendingCache;
    private CacheWrite? _desiredCache;
    private bool _cacheSaving;
    /// <summary>
    /// Revision of the last successful save; FlushCacheAsync compares it with the desired revision.
    /// </summary>
    private long _persistedCache;
    private int _disposed;

    public event Action<AccountSessionSnapshot>? Changed;
    /// <summary>
    /// State precedence: an installed session gives "active", otherwise sign-out gives
    /// "signed_out", a finished resume gives "no_session", and anything else gives "reconnecting";
    /// account and username are empty without a session.
    /// </summary>
    public AccountSessionSnapshot Snapshot { get { lock (_stateGate) { var c = _session; return new(c?.AccountId ?? "", _device, _generation, c != null) { Ready = _ready, State = c != null ? "active" : _signedOut ? "signed_out" : _ready ? "no_session" : "reconnecting", Username = c?.Username ?? "" }; } } }

    public AccountSessionService(HttpClient http, Uri backend, string device, IAccountSessionStorage storage, Action<string, Exception> fault)
    {
        if (!backend.IsAbsoluteUri || backend.UserInfo.Length != 0 || backend.Query.Length != 0 || backend.Fragment.Length != 0 || backend.AbsolutePath != "/" || backend.Scheme != "https" && !(backend.Scheme == "http" && backend.IsLoopback)) throw new ArgumentException("invalid_backend", nameof(backend));
        _http = http; _backend = backend; _device = device; _storage = storage; _fault = fault;
    }

    /// <summary>
    /// Publishes a new credential under the state lock, bumps the generation and marks the service
    /// ready. It then queues a cache write and notifies listeners after leaving the lock.
    /// </summary>
    private void Install(AccountCredential session, string? portableToken, long intent, bool login = false)
    {
        lock (_stateGate)
        {
            // A newer login or logout has moved the intent, so this result is stale; a resume also
            // may not revive a session after sign-out, while a fresh login may.
            if (intent != Interlocked.Read(ref _changeIntent) || !login && _signedOut) throw new OperationCanceledException("account_changed");
            if (login) { _signedOut = false; _pendingLoginIntent = 0; }
            Volatile.Write(ref _session, session); Interlocked.Increment(ref _generation); _ready = true;
            // A login starts a new lineage keyed by this generation, so later resume installs keep
            // its portable token until the login save succeeds.
            if (login) { _loginLineage = _generation; _loginPortable = portableToken; _loginCacheDirty = true; }
            // Non-login installs pass the current lineage fields, so while the login save is still
            // dirty they are saved through SaveLogin with the portable token.
            QueueCacheLocked(new(_generation, session, _loginCacheDirty, _loginPortable, _loginLineage));
        }
        // Called after the lock is released, so listener code never runs inside the leaf lock.
        NotifyChanged();
    }
    /// <summary>
    /// Builds one snapshot and calls each handler separately; a throwing handler is reported and
    /// the remaining handlers still run.
    /// </summary>
    private void NotifyChanged() { var s = Snapshot; foreach (var d in Changed?.GetInvocationList() ?? []) { try { ((Action<AccountSessionSnapshot>)d)(s); } catch (Exception e) { ReportFault("account-state-listener", e); } } }

    // A fleet snapshot may hold an immutable credential reference while a later login installs a
    // different account generation. Such an exchange is visible to periodic observers, but its
    // response must not win the shared table/projection. A signed-out session cannot keep serving
    // its credential, while an invisible restoration may safely adopt the same login lineage.
    internal FleetLease? CaptureFleetLease()
    {
        lock (_stateGate)
        {
            // Returns no lease while signed out or while a login is pending; otherwise the lease
            // pins the credential reference and the intent at capture time.
            return _session is null || _pendingLoginIntent != 0
                ? null
                : new(_session, _changeIntent);
        }
    }

    internal bool IsCurrentFleetLease(FleetLease lease)
    {
        lock (_stateGate)
        {
            // An empty account ID on either side counts as a match, because a session may learn
            // its canonical ID later through ReadAllocationAsync.
            return !_signedOut && _pendingLoginIntent == 0 &&
                _session is { } current && lease.Intent == _changeIntent &&
                string.Equals(lease.Credential.Username, current.Username, StringComparison.OrdinalIgnoreCase) &&
                lease.Credential.DeviceId == current.DeviceId &&
                (lease.Credential.AccountId.Length == 0 || current.AccountId.Length == 0 ||
                    lease.Credential.AccountId == current.AccountId);
        }
    }

    /// <summary>
    /// Checks the lease both before and after the exchange. A response that arrives after an
    /// account change comes back as 503 "account_changed" instead of 200, and exceptions are mapped
    /// to Result codes.
    /// </summary>
    internal async Task<FleetClient.Result> SendFleetAsync(
        FleetLease lease,
        string path,
        object? body,
        CancellationToken cancellation)
    {
        // Enter account transport only after the client has admitted an overlap slot. This avoids
        // unbounded sleeping requests while retaining one global HttpConnectionPool.
        if (!IsCurrentFleetLease(lease))
            return new(503, null, "account_changed");
        try
        {
            // Sends with the credential pinned in the lease, not the current session, so the token
            // matches the identity that was checked.
            var response = await RequestAsync(path, body, lease.Credential.Token, cancellation);
            return IsCurrentFleetLease(lease)
                ? new(200, response, null)
                : new(503, null, "account_changed");
        }
        catch (AccountRequestException e)
        {
            // A non-success HTTP status keeps its status code and the redacted error projection
            // built by ProjectError.
            return new(e.Status, e.Response, null) { TraceId = e.TraceId, FailurePhase = e.Phase, ResponseBytes = e.ResponseBytes };
        }
        catch (AccountProtocolException e)
        {
            return new(0, null, "invalid_response") { TraceId = e.TraceId, FailureKind = "invalid-response", FailurePhase = e.Phase, ResponseBytes = e.ResponseBytes, ParseOffset = e.ParseOffset };
        }
        catch (AccountTransportException e)
        {
            // RequestAsync marks the 45-second budget expiry and other cancellations not requested
            // by the caller as Timeout; other transport failures report their exception type name.
            return new(0, null, e.Timeout ? "timeout" : e.TypeCode) { TraceId = e.TraceId, FailureKind = e.Timeout ? "timeout" : "transport-error", FailurePhase = "account-fleet-request" };
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // Only the caller's own token lands here; budget timeouts were already converted into
            // AccountTransportException.
            return new(0, null, "cancelled");
        }
        catch (Exception e)
        {
            ReportFault("account-fleet-request", e);
            return new(0, null, e.GetType().Name) { FailureKind = "transport", FailurePhase = "account-fleet-request" };
        }
    }

    /// <summary>
    /// Called with _stateGate held. The new write replaces both slots, so any older unsaved write
    /// is dropped in favour of the newest state.
    /// </summary>
    private void QueueCacheLocked(CacheWrite write)
    {
        lock (_cacheGate)
        {
            _desiredCache = _pendingCache = write;
            // A running loop picks up the replaced pending write on its next pass, so only one
            // loop ever runs at a time.
            if (_cacheSaving) return;
            _cacheSaving = true;
            _cacheTask = Task.Run(CacheLoopAsync);
        }
    }

    /// <summary>
    /// Drains the pending slot one write at a time. It clears _cacheSaving under the same lock that
    /// QueueCacheLocked uses, so a write queued just as the loop exits starts a new loop.
    /// </summary>
    private async Task CacheLoopAsync()
    {
        // After disposal a failed save is retried once more; a second failure ends the loop.
        var shutdownRetryUsed = false;
        while (true)
        {
            CacheWrite? write;
            lock (_cacheGate)
            {
                write = _pendingCache;
                if (write is null) { _cacheSaving = false; break; }
                _pendingCache = null;
            }
            try
            {
                // A null session means sign-out; a login write also stores the portable token; any
                // other write stores only the credential.
                var ok = write.Session is null
                    ? _storage.SignOut()
                    // Persist the canonical ID with the token. Login ordinarily names no account;
                    // the server's signed response supplies the ID that the next offline launch needs.
                    : write.Login ? _storage.SaveLogin(write.Session, write.Portable!) : _storage.Save(write.Session);
                // Storage-reported faults are forwarded even when the save returned true.
                foreach (var fault in _storage.TakeSaveFaults()) ReportFault(fault, new IOException(fault));
                if (!ok) throw new IOException("session_save_failed");
                // Only a save of the current login lineage clears the dirty flag, so a slow save
                // from an older login cannot mark a newer login as saved.
                lock (_stateGate) if (write.Login && write.Lineage == _loginLineage) _loginCacheDirty = false;
                Interlocked.Exchange(ref _persistedCache, write.Revision);
            }
            catch (Exception e)
            {
                ReportFault(write.Session is null ? "account-signout-save" : "account-session-save", e);
                lock (_cacheGate)
                {
                    // Retries the latest desired write unless a newer one was queued during the
                    // failed attempt.
                    if (_pendingCache is null) _pendingCache = _desiredCache;
                    if (Volatile.Read(ref _disposed) != 0)
                    {
                        if (shutdownRetryUsed) { _cacheSaving = false; break; }
                        shutdownRetryUsed = true;
                    }
                }
                // The lifetime token is cancelled on disposal, so this delay ends immediately once
                // shutdown has begun.
                try { await Task.Delay(1000, _lifetime.Token); } catch (OperationCanceledException) { }
            }
        }
    }

    /// <summary>
    /// Captures the loop task and the target revision together, waits up to the timeout, then
    /// reports whether the saved revision reached the target. For example, with desired revision 5
    /// and a loop that gave up after saving 4, it returns false; with nothing ever queued the
    /// target is 0 and it returns true.
    /// </summary>
    public async Task<bool> FlushCacheAsync(TimeSpan timeout)
    {
        Task pending; long target;
        lock (_cacheGate) { pending = _cacheTask; target = _desiredCache?.Revision ?? 0; }
        try { await pending.WaitAsync(timeout); }
        catch (TimeoutException) { return false; }
        return Interlocked.Read(ref _persistedCache) >= target;
    }
    /// <summary>
    /// Runs only once, through the exchange on _disposed. It cancels the lifetime token so retry
    /// delays end early, then flushes for up to 2 seconds and reports a save that is still pending.
    /// </summary>
    public async ValueTask DisposeAsync() { if (Interlocked.Exchange(ref _disposed, 1) != 0) return; _lifetime.Cancel(); if (!await FlushCacheAsync(TimeSpan.FromSeconds(2))) ReportFault("account-final-cache-pending", new IOException("session_save_pending")); }

    /// <summary>
    /// Exceptions from the fault callback are swallowed so reporting cannot break the operation
    /// that reports.
    /// </summary>
    private void ReportFault(string phase, Exception error) { try { _fault(phase, error); } catch { } }

    /// <summary>
    /// Tags each request with a fresh 32-hex-digit trace ID. Caller cancellation and application
    /// errors propagate unchanged, and network, I/O and budget-cancellation failures are wrapped as
    /// AccountTransportException.
    /// </summary>
    private async Task<JsonElement> RequestAsync(string path, object? body, string? token, CancellationToken cancellation)
    {
        var trace = Guid.NewGuid().ToString("N");
        try
        {
            return await RequestCoreAsync(path, body, token, cancellation, trace);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            throw;
        }
        catch (AccountRequestException)
        {
            // `accepted:false` is an application outcome, not a transport failure.
            throw;
        }
        catch (Exception e) when (e is HttpRequestException or IOException or OperationCanceledException)
        {
            throw new AccountTransportException(e.GetType().Name, trace, e is OperationCanceledException);
        }
    }

    private async Task<JsonElement> RequestCoreAsync(string path, object? body, string? token, CancellationToken cancellation, string trace)
    {
        // The linked source adds a 45-second overall budget that covers headers and body on top of
        // the caller's token.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        budget.CancelAfter(TimeSpan.FromSeconds(45));
        // A request with no body is a GET and any other is a POST; the path is resolved against
        // the bare-origin backend.
        using var request = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, new Uri(_backend, path));
        request.Headers.Add("X-Torvovo-Fleet-Trace", trace);
        if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body != null) request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        // Headers-only completion lets the body be streamed and size-limited instead of buffered
        // by HttpClient.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, budget.Token);
        // 4,194,304 bytes is 4 MiB; a declared oversized body is rejected before any of it is
        // read.
        if (response.Content.Headers.ContentLength is > 4_194_304)
            throw new AccountProtocolException(trace, "response-size", response.Content.Headers.ContentLength, null);
        await using var stream = await response.Content.ReadAsStreamAsync(budget.Token);
        using var bytes = new MemoryStream();
        byte[] buffer = new byte[8192];
        for (;;)
        {
            // Each read asks for at most one byte past the limit. With 4,194,300 bytes buffered,
            // the next read requests at most 5, so an oversized body is caught after at most
            // 4,194,305 bytes.
            int read = await stream.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, 4_194_305 - bytes.Length)), budget.Token);
            if (read == 0) break;
            bytes.Write(buffer, 0, read);
            if (bytes.Length > 4_194_304) throw new AccountProtocolException(trace, "response-size", bytes.Length, null);
        }
        JsonElement? root = null;
        // The element is cloned so it stays valid after the document is disposed.
        try { using var document = JsonDocument.Parse(bytes.ToArray()); root = document.RootElement.Clone(); }
        catch (JsonException) when (!response.IsSuccessStatusCode) { }
        catch (JsonException e) { throw new AccountProtocolException(trace, "response-json", bytes.Length, e.BytePositionInLine); }

        var phase = "http-response";
        // For 5xx responses the header refines the failure phase; unknown values keep
        // "http-response".
        if (response.StatusCode >= HttpStatusCode.InternalServerError &&
            response.Headers.TryGetValues("X-OBVITOR-Fleet-Error", out var values))
            phase = values.FirstOrDefault() switch { "unreached" => "upstream-connect", "1" => "upstream-exchange-unknown", _ => phase };
        if (!response.IsSuccessStatusCode)
            throw new AccountRequestException((int)response.StatusCode, ProjectError(root, body, token, (int)response.StatusCode), trace, phase, bytes.Length);
        return root ?? throw new AccountProtocolException(trace, "response-empty", bytes.Length, null);
    }

    /// <summary>
    /// Builds a new small object from http_status plus the error, code and retry_after fields, so
    /// no other part of the server body reaches the caller.
    /// </summary>
    private static JsonElement ProjectError(JsonElement? response, object? request, string? token, int status)
    {
        List<string> secrets = [];
        // Secrets are the bearer token and every non-empty string request property whose name
        // contains password, token, credential, secret or code, case-insensitively.
        if (!string.IsNullOrEmpty(token)) secrets.Add(token);
        if (request != null)
        {
            var requestElement = JsonSerializer.SerializeToElement(request);
            if (requestElement.ValueKind == JsonValueKind.Object)
                foreach (var property in requestElement.EnumerateObject())
                    if (property.Value.ValueKind == JsonValueKind.String && Regex.IsMatch(property.Name, "password|token|credential|secret|code", RegexOptions.IgnoreCase) && property.Value.GetString() is { Length: > 0 } secret) secrets.Add(secret);
        }
        var projected = new Dictionary<string, object?> { ["http_status"] = status };
        if (response is { ValueKind: JsonValueKind.Object } json)
        {
            foreach (var name in new[] { "error", "code" })
                if (json.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String)
                {
                    var projectedValue = value.GetString() ?? "";
                    foreach (var secret in secrets) projectedValue = projectedValue.Replace(secret, "[redacted]", StringComparison.Ordinal);
                    // Also masks any standalone run of 64 hex digits, optionally prefixed by
                    // "bearer", which is the token length that ReadSession requires.
                    projectedValue = Regex.Replace(projectedValue, @"(?i)\b(?:bearer\s+)?[0-9a-f]{64}\b", "[redacted]");
                    projectedValue = PublicLogSafety.Clean(LogSanitizer.Redact(projectedValue, privateContext: false), privateContext: false);
                    // Caps each projected string at 512 characters after all redaction.
                    projected[name] = projectedValue[..Math.Min(projectedValue.Length, 512)];
                }
            // retry_after is copied only when it is a number that fits in an int.
            if (json.TryGetProperty("retry_after", out var retry) && retry.ValueKind == JsonValueKind.Number && retry.TryGetInt32(out var seconds)) projected["retry_after"] = seconds;
        }
        // Guarantees a non-empty error string, so callers always have a code to show.
        if (!projected.ContainsKey("error") || projected["error"] is not string { Length: > 0 }) projected["error"] = "account_request_failed";
        return JsonSerializer.SerializeToElement(projected);
    }

    /// <summary>
    /// An unauthenticated POST that goes through the same size limits, trace tagging and error
    /// projection.
    /// </summary>
    internal Task<JsonElement> SendPublicAsync(string path, object body, CancellationToken cancellation) =>
        RequestAsync(path, body, token: null, cancellation);

    /// <summary>
    /// Accepts a session response only if the device matches, the token is exactly 64 characters
    /// and the username matches case-insensitively; account_id must be a string, null or absent.
    /// The server's spelling is kept, so a request for "Alice" answered with "alice" stores
    /// "alice".
    /// </summary>
    private AccountCredential ReadSession(JsonElement response, string username, string fallbackAccountId = "")
    {
        if (ReadString(response, "device_uuid") != _device) throw new AccountProtocolException(null, "session-response");
        var token = ReadString(response, "token"); if (token is not { Length: 64 }) throw new AccountProtocolException(null, "session-response");
        var canonical = ReadString(response, "username"); if (canonical is null || !string.Equals(username, canonical, StringComparison.OrdinalIgnoreCase)) throw new AccountProtocolException(null, "session-response");
        if (response.TryGetProperty("account_id", out var accountElement) && accountElement.ValueKind is not JsonValueKind.String and not JsonValueKind.Null) throw new AccountProtocolException(null, "session-response");
        var account = ReadString(response, "account_id") ?? "";
        // Resume passes the stored account ID here, so an empty server value does not erase an
        // already known ID.
        if (account.Length == 0) account = fallbackAccountId;
        return new(account, canonical, _device, token);
    }

    public async Task<AccountSessionSnapshot> LoginAsync(string username, string password, CancellationToken cancellation = default)
    {
        long intent;
        // The intent is bumped before waiting for the semaphore, so an in-flight resume or earlier
        // login sees the change and abandons its install.
        lock (_stateGate) { intent = Interlocked.Increment(ref _changeIntent); _pendingLoginIntent = intent; }
        NotifyChanged();
        var entered = false;
        try
        {
            await _change.WaitAsync(cancellation); entered = true;
            // A logout or newer login during the wait or the request supersedes this one, which
            // then throws "account_changed" instead of installing.
            if (intent != Interlocked.Read(ref _changeIntent)) throw new OperationCanceledException("account_changed");
            var response = await RequestAsync("/v1/client/account/login", new { username, password, device_uuid = _device }, null, cancellation);
            if (intent != Interlocked.Read(ref _changeIntent)) throw new OperationCanceledException("account_changed");
            var session = ReadSession(response, username);
            // An absent field leaves portableElement undefined, which yields a null portable token
            // below.
            if (response.TryGetProperty("portable_token", out var portableElement) && portableElement.ValueKind is not JsonValueKind.String and not JsonValueKind.Null) throw new AccountProtocolException(null, "session-response");
            // A server that has not deployed the additive login field is tolerated, but no invented
            // portable credential is installed. Older accounts become portable after one ordinary login.
            var portable = portableElement.ValueKind == JsonValueKind.String ? portableElement.GetString() : null;
            Install(session, portable, intent, login: true);
            return Snapshot;
        }
        finally
        {
            // Releases only if WaitAsync succeeded, since a cancelled wait never acquired the
            // semaphore.
            if (entered) _change.Release();
            var cleared = false;
            // Clears the pending marker only if it is still this login's, so a failed older login
            // cannot unblock leases during a newer login.
            lock (_stateGate) if (_pendingLoginIntent == intent) { _pendingLoginIntent = 0; cleared = true; }
            if (cleared) NotifyChanged();
        }
    }

    public async Task<AccountSessionSnapshot> ResumeAsync(CancellationToken cancellation = default)
    {
        // Resume reads the intent without bumping it, so any login or logout started later
        // supersedes it.
        var intent = Interlocked.Read(ref _changeIntent);
        await _change.WaitAsync(cancellation);
        try
        {
            if (_signedOut || intent != Interlocked.Read(ref _changeIntent)) return Snapshot;
            // Prefers the in-memory credential and falls back to storage only on first launch.
            var source = _session ?? _storage.Load();
            // With nothing stored, the service becomes ready with no session ("no_session"),
            // unless a change happened meanwhile.
            if (source is null) { lock (_stateGate) if (intent == Interlocked.Read(ref _changeIntent) && !_signedOut) _ready = true; return Snapshot; }
            JsonElement response;
            try { response = await RequestAsync("/v1/client/account/resume", new { device_uuid = _device }, source.Token, cancellation); }
            catch (AccountRequestException e) when (e.Status == 401)
            {
                // Usernames can be recycled, so a password-style login key is never identity proof.
                // No portable credential means ordinary sign-in remains the only valid path.
                var fallback = _storage.LoadPortable(source.Username);
                // The portable credential is used only if it is a different token for the same
                // username and, when both IDs are known, the same account; otherwise the 401
                // propagates.
                if (fallback is null || fallback.Token == source.Token
                    || !string.Equals(fallback.Username, source.Username, StringComparison.OrdinalIgnoreCase)
                    || (fallback.AccountId.Length > 0 && source.AccountId.Length > 0 && fallback.AccountId != source.AccountId)) throw;
                // A 401 on this retry propagates to the caller.
                response = await RequestAsync("/v1/client/account/resume", new { device_uuid = _device }, fallback.Token, cancellation);
            }
            if (_signedOut || intent != Interlocked.Read(ref _changeIntent)) throw new OperationCanceledException("account_changed");
            // A portable token restores identity but never refreshes the TTL.
            Install(ReadSession(response, source.Username, source.AccountId), null, intent);
            return Snapshot;
        }
        finally { _change.Release(); }
    }

    /// <summary>
    /// The session is cleared, the intent bumped and the sign-out save queued before waiting for
    /// the semaphore, so sign-out takes effect even while a login or resume is blocked. The server
    /// logout then runs with the prior token, and its failure is only reported.
    /// </summary>
    public async Task<AccountSessionSnapshot> LogoutAsync(CancellationToken cancellation = default)
    {
        AccountCredential? prior; long intent;
        lock (_stateGate) { prior = _session; _signedOut = true; intent = Interlocked.Increment(ref _changeIntent); _pendingLoginIntent = 0; Volatile.Write(ref _session, null); Interlocked.Increment(ref _generation); _ready = true; _loginCacheDirty = false; _loginPortable = null; QueueCacheLocked(new(_generation, null, false, null, 0)); }
        NotifyChanged();
        await _change.WaitAsync(cancellation);
        try
        {
            // Skips the server call if there was no session or a newer login has already
            // superseded this logout.
            if (prior != null && intent == Interlocked.Read(ref _changeIntent))
            {
                try { await RequestAsync("/v1/fleet/logout", new { }, prior.Token, cancellation); }
                catch (Exception e) { ReportFault("account-signout-request", e); }
            }
            return Snapshot;
        }
        finally { _change.Release(); }
    }

    /// <summary>
    /// Runs outside the semaphore, so it captures the session reference, generation and intent and
    /// checks all three after every await. A 401 triggers one resume and one retry, provided the
    /// resumed session has the same username and compatible account ID.
    /// </summary>
    public async Task<JsonElement> ReadAllocationAsync(JsonElement selection, CancellationToken cancellation = default)
    {
        var session = Volatile.Read(ref _session) ?? throw new InvalidOperationException("account_not_signed_in");
        var generation = Interlocked.Read(ref _generation); var intent = Interlocked.Read(ref _changeIntent);
        JsonElement response;
        try { response = await RequestAsync("/v1/client/account/allocation-config", new { device_uuid = _device, selection }, session.Token, cancellation); }
        catch (AccountRequestException e) when (e.Status == 401)
        {
            // A 401 for a session that has already been replaced is not resumed, because the
            // resume would act for a different state.
            if (!ReferenceEquals(session, Volatile.Read(ref _session)) || generation != Interlocked.Read(ref _generation) || intent != Interlocked.Read(ref _changeIntent)) throw new InvalidOperationException("account_changed");
            var username = session.Username; var priorAccount = session.AccountId; await ResumeAsync(cancellation);
            session = Volatile.Read(ref _session) ?? throw new InvalidOperationException("account_not_signed_in");
            if (intent != Interlocked.Read(ref _changeIntent) || !string.Equals(username, session.Username, StringComparison.OrdinalIgnoreCase) || (priorAccount.Length > 0 && session.AccountId.Length > 0 && priorAccount != session.AccountId)) throw new InvalidOperationException("account_changed");
            // Adopts the resumed generation so the final checks compare against the refreshed
            // session.
            generation = Interlocked.Read(ref _generation);
            response = await RequestAsync("/v1/client/account/allocation-config", new { device_uuid = _device, selection }, session.Token, cancellation);
        }
        if (!ReferenceEquals(session, Volatile.Read(ref _session)) || generation != Interlocked.Read(ref _generation) || intent != Interlocked.Read(ref _changeIntent)) throw new InvalidOperationException("account_changed");
        // The response must be an object with string device_uuid and account_id fields.
        if (response.ValueKind != JsonValueKind.Object || !response.TryGetProperty("device_uuid", out var device) || device.ValueKind != JsonValueKind.String || !response.TryGetProperty("account_id", out var account) || account.ValueKind != JsonValueKind.String) throw new AccountProtocolException(null, "allocation-response");
        var serverAccount = account.GetString() ?? "";
        if (device.GetString() != _device || (session.AccountId.Length > 0 && session.AccountId != serverAccount)) throw new InvalidDataException("allocation_account_mismatch");
        lock (_stateGate)
        {
            if (!ReferenceEquals(session, _session) || generation != _generation || intent != Interlocked.Read(ref _changeIntent)) throw new InvalidOperationException("account_changed");
            // The first ordinary login usually has an empty canonical ID; this signed response binds
            // the portable token to the same account for the next no-password launch.
            if (session.AccountId.Length > 0 && session.AccountId != serverAccount) throw new InvalidDataException("allocation_account_mismatch");
            if (session.AccountId.Length == 0 && serverAccount.Length > 0)
            {
                // Mutates the shared credential in place, then queues a save with the current
                // lineage fields so a still-dirty login save keeps its portable token.
                session.LearnCanonicalAccountId(serverAccount);
                QueueCacheLocked(new(_generation, session, _loginCacheDirty, _loginPortable, _loginLineage));
            }
        }
        return response;
    }

    // Offline launch is deliberately allowed to finish while initial resume continues in the base.
    // The task itself retries transport/server failures and wakes on connectivity observed elsewhere.
    public Task ResumeUntilReadyAsync(CancellationToken cancellation = default) => Task.Run(async () =>
    {
        // Backoff doubles from 1 second and is capped at 30: 1, 2, 4, 8, 16, 30, 30 seconds.
        var delay = TimeSpan.FromSeconds(1);
        while (!cancellation.IsCancellationRequested && !Snapshot.Ready)
        {
            try { await ResumeAsync(cancellation); if (Snapshot.Ready) break; }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { break; }
            catch (Exception e) { if (Snapshot.Ready) break; ReportFault("resume-account", e); }
            try { await Task.Delay(delay, cancellation); }
            catch (OperationCanceledException) { break; }
            delay = TimeSpan.FromSeconds(Math.Min(30, delay.TotalSeconds * 2));
        }
    }, cancellation);

    public async Task<ControlResponse> HandleAsync(ControlRequest request, CancellationToken cancellation)
    {
        // Login and allocation.read need a payload; without one, or for any other action, the
        // switch throws "unsupported_action". A missing username or password property makes
        // GetProperty throw.
        object result = request.Action switch
        {
            "account.session" => Snapshot,
            "account.login" when request.Payload is { } p => await LoginAsync(p.GetProperty("username").GetString() ?? "", p.GetProperty("password").GetString() ?? "", cancellation),
            "account.resume" => await ResumeAsync(cancellation),
            "account.logout" => await LogoutAsync(cancellation),
            "allocation.read" when request.Payload is { } p => await ReadAllocationAsync(p, cancellation),
            _ => throw new ArgumentException("unsupported_action")
        };
        // Whatever result the action produced is serialized into the response payload; exceptions
        // propagate to the caller.
        return new(request.Id, true, null, null) { Payload = JsonSerializer.SerializeToElement(result) };
    }

    /// <summary>
    /// Returns null for a non-object, a missing property or a non-string value.
    /// </summary>
    internal static string? ReadString(JsonElement json, string name) => json.ValueKind == JsonValueKind.Object && json.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    // A complete, token and generation snapshot. Portable is either the login-installed token or
    // null; persisting null replaces any stale token after a later ordinary login of the same lineage.
    internal sealed record FleetLease(AccountCredential Credential, long Intent);

    /// <summary>
    /// Revision is the generation at queue time, Login selects SaveLogin with Portable, and Lineage
    /// ties the write to the login whose dirty flag it may clear.
    /// </summary>
    private sealed record CacheWrite(long Revision, AccountCredential? Session, bool Login, string? Portable, long Lineage);
}
