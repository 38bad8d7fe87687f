/*
 * Carries one UI process's requests to the loader through ControlPipeClient and runs its single
 * background event reader. SendAsync puts a deadline on each request and turns a rejected reply
 * into ControlUiRequestException. The typed reads and settings patch go through it too. The static
 * settings helpers diff an edited Settings object against the snapshot it was loaded from, then
 * rebase or combine the resulting patches against newer host snapshots. StartEventsAsync may be
 * called only once; its loop keeps _epoch and _cursor current until DisposeAsync cancels _lifetime
 * and waits briefly for it.
 */
using System.IO;
using System.Text.Json;
using Torvovo.Control;

namespace LanviTia;

/// <summary>One UI process's guarded session to the loader.</summary>
internal sealed class ControlHostUiConnection : IAsyncDisposable
{
    private readonly ControlPipeClient _pipe;
    /// <summary>
    /// Deadline applied to every request from the moment it is created; it defaults to 15 seconds
    /// when the constructor gets null.
    /// </summary>
    private readonly TimeSpan _requestTimeout;
    /// <summary>
    /// Linked into every request and into the event loop, so DisposeAsync stops both with a single
    /// Cancel.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Makes starting the event loop and DisposeAsync's read of _events take turns, so dispose
    /// cannot miss a loop that was just started.
    /// </summary>
    private readonly object _eventGate = new();
    /// <summary>
    /// Task of the single event loop; it is set only once, and a second StartEventsAsync call
    /// throws.
    /// </summary>
    private Task? _events;
    /// <summary>
    /// Epoch of the last event batch that was attached; it stays null until the first batch
    /// succeeds.
    /// </summary>
    private string? _epoch;
    /// <summary>
    /// Sequence of the last event record handed to the consumer; it is read and written through
    /// Interlocked because pages on other threads read EventCursor.
    /// </summary>
    private long _cursor;
    /// <summary>
    /// Is 0 while live and set to 1 exactly once by DisposeAsync's Interlocked.Exchange.
    /// </summary>
    private int _disposed;
    // Settings owned by fixed-process actions, branches, persisted work
    // products and cycle books. Runtime.Save writes the whole DTO; an old
    // snapshot must not restore any of them by omission.
    private static readonly HashSet<string> HostOwnedSettings = new(StringComparer.Ordinal)
    {
        "TemplateAuthority", "ExpectedMining", "ExpectedMiningRestoreAttempts",
        "ExitedForUpdate", "ResumeMiningOnceId", "NetbarRunContext",
        "NetbarListInitialized", "MachineMinPowerPctSaved", "OcAdvancedEnabled",
        "GpuOcKnownGood", "CloudOcRecovery", "CloudOcBlockedKeys", "GpuOcAppliedBuses",
        "GpuOcLockedBuses", "GpuOcLockOwners", "GpuMiningBase", "GpuCoreLockPending",
        "OcTrialPaused", "OcMem810Migrated", "OcMem810ClearBuses",
        "SmartOcInheritReset", "OcManualBeforeSmart", "SmartOcFleetParams",
        "GpuOcTrial", "GpuOcDeferredRecovery", "GpuOcWatch", "SmartOc",
        "GpuOcLastRollback", "ScheduleFiredFor", "DriverCrashRebootsUtc",
        "DriverCrashRebootNotice", "DriverCrashBlockedBootUtc",
        "FaultAppRestartsUtc", "FaultAppRestartNotice"
    };

    internal long EventCursor => Interlocked.Read(ref _cursor);
    internal string? EventEpoch => _epoch;

    internal ControlHostUiConnection(string pipe, TimeSpan? requestTimeout = null)
    {
        _pipe = new ControlPipeClient(pipe);
        _requestTimeout = requestTimeout ?? TimeSpan.FromSeconds(15);
    }

    /// <summary>
    /// Without requestId, a fresh GUID in "N" form is used. A non-null payload is serialized to a
    /// JsonElement before sending.
    /// </summary>
    internal async Task<ControlResponse> SendAsync(string action, object? payload = null,
        CancellationToken cancellation = default, string? requestId = null,
        TimeSpan? responseTimeout = null)
    {
        using CancellationTokenSource limit = CancellationTokenSource.CreateLinkedTokenSource(
            cancellation, _lifetime.Token);
        // This deadline also covers the wait before the pipe client invokes the sent callback.
        limit.CancelAfter(_requestTimeout);
        var request = new ControlRequest(requestId ?? Guid.NewGuid().ToString("N"), action, null,
            null, payload is null ? null : JsonSerializer.SerializeToElement(payload));
        bool sent = false;
        ControlResponse response;
        try
        {
            response = await _pipe.SendAsync(request, limit.Token, () =>
            {
                sent = true;
                // CancelAfter reschedules the same timer, so responseTimeout replaces the
                // remaining budget. For example, with a 15s limit, a send at 2s and a 60s wait,
                // cancellation fires 60s after the callback rather than at 15s.
                if (responseTimeout is TimeSpan wait) limit.CancelAfter(wait);
            }).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (sent && !cancellation.IsCancellationRequested
                                                 && !_lifetime.IsCancellationRequested)
        {
            throw new ControlUiReplyPendingException();
        }
        // A reply with no error text is reported under the code "action_failed".
        if (!response.Ok) throw new ControlUiRequestException(response.Error ?? "action_failed",
            response);
        return response;
    }

    /// <summary>
    /// Each typed read sends one action and deserializes the payload through ReadPayload, which
    /// throws if the payload is absent or null.
    /// </summary>
    internal async Task<ControlHostSnapshot> ReadStateAsync(CancellationToken cancellation = default)
        => ReadPayload<ControlHostSnapshot>(await SendAsync("state", null,
            cancellation).ConfigureAwait(false));

    internal async Task<ControlSettingsSnapshot> ReadSettingsAsync(
        CancellationToken cancellation = default)
        => ReadPayload<ControlSettingsSnapshot>(await SendAsync("settings.read", null, cancellation)
            .ConfigureAwait(false));

    internal async Task<ControlSettingsSnapshot> PatchSettingsAsync(
        ControlSettingsPatch patch, CancellationToken cancellation = default)
        => ReadPayload<ControlSettingsSnapshot>(await SendAsync("settings.patch", patch, cancellation)
            .ConfigureAwait(false));

    /// <summary>Changes that took the full edited object away from its exact
    /// loaded basis. Fields that merely kept their old value remain outside the
    /// opaque whole-document write, so a read from another process cannot
    /// become an accidental overwrite.</summary>
    internal static ControlSettingsPatch? ChangedSettings(
        ControlSettingsSnapshot basis, Settings edited)
    {
        // Compares only top-level properties, so any change inside a nested object puts that whole
        // property in the patch. For example, if the basis has Worker "a" and the edit has "b",
        // the patch holds {Worker:"b"} with base {Worker:"a"}. The patch is never null. An
        // unchanged edit still gives a patch, with empty objects.
        JsonElement replacement = JsonSerializer.SerializeToElement(edited);
        var changes = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        var previous = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (JsonProperty property in replacement.EnumerateObject())
        {
            // Fields owned by the host are never put in a UI patch, even when the edited copy
            // differs.
            if (HostOwnedSettings.Contains(property.Name)) continue;
            bool present = basis.Settings.TryGetProperty(property.Name, out JsonElement before);
            if (present && SameJson(before, property.Value)) continue;
            // Clone keeps each stored value usable apart from the document it was read from.
            changes[property.Name] = property.Value.Clone();
            // A property missing from the basis is recorded with a JSON null base.
            previous[property.Name] = present ? before.Clone() : JsonSerializer.SerializeToElement<object?>(null);
        }
        // The basis revision and epoch go with the patch so the host can check which snapshot it
        // was computed against.
        return new ControlSettingsPatch(basis.Revision,
            JsonSerializer.SerializeToElement(changes), JsonSerializer.SerializeToElement(previous),
            basis.Epoch);
    }

    /// <summary>Independently rebases one failed patch onto current host
    /// truth. Any field whose current value no longer matches its exact old
    /// base makes the whole patch stale; every untouched field stays owned by
    /// whichever process changed it first.</summary>
    internal static ControlSettingsPatch? RebasePending(ControlSettingsPatch pending,
        ControlSettingsSnapshot latest) => Rebase(pending, latest, false);

    /// <summary>Rebases only a newly entered unsaved edit. Saved repairs owed
    /// to a previously stale submit are deliberately not reapplied over a
    /// newer host base; unresolved manual-tuning fields may be restored only
    /// for that newer edit.</summary>
    internal static ControlSettingsPatch? RebaseNewEdits(ControlSettingsPatch pending,
        ControlSettingsSnapshot latest) => Rebase(pending, latest, true);

    /// <summary>
    /// True when any changed top-level name is in the fixed list below. An empty Changes object
    /// gives false.
    /// </summary>
    internal static bool AffectsMiningStart(ControlSettingsPatch patch)
    {
        return patch.Changes.EnumerateObject().Any(field => field.Name switch
        {
            "Wallet" or "Worker" or "WalletByCoin" or "WorkerPrefix" or "Profile" or
            "Devices" or "MinerSoftware" or "CustomKernels" or "KernelVersions" or
            "CustomKernelEnabled" or "WorkerPrefixEnabled" or "WorkerRandomEnabled" or
            "Transport" or "DirectTls" or "DirectProxyAddr" or "CustomPoolNodes" or
            "DirectNodeProfile" or "CfRelayUrl" or "SingleBackgroundSilent" => true,
            _ => false
        });
    }

    /// <summary>
    /// Values from next override earlier ones, but TryAdd keeps the first recorded base. For
    /// example, Worker a→b followed by b→c becomes change c with base a. Both patches need
    /// BaseValues, and next must record a base for each field it changes, or GetProperty throws
    /// KeyNotFoundException.
    /// </summary>
    internal static ControlSettingsPatch CombinePending(ControlSettingsPatch? previous,
        ControlSettingsPatch next)
    {
        if (previous is null) return next;
        var changes = previous.Changes.EnumerateObject()
            .ToDictionary(field => field.Name, field => field.Value, StringComparer.Ordinal);
        var bases = previous.BaseValues!.Value.EnumerateObject()
            .ToDictionary(field => field.Name, field => field.Value, StringComparer.Ordinal);
        foreach (JsonProperty field in next.Changes.EnumerateObject())
        {
            changes[field.Name] = field.Value;
            bases.TryAdd(field.Name, next.BaseValues!.Value.GetProperty(field.Name));
        }
        // The combined patch takes next's revision, epoch and other members through the record
        // `with` expression.
        return next with
        {
            Changes = JsonSerializer.SerializeToElement(changes),
            BaseValues = JsonSerializer.SerializeToElement(bases)
        };
    }

    /// <summary>
    /// Walks each pending field against the latest snapshot. A field the host no longer has, or one
    /// with no recorded base, makes the whole patch stale (null). A field already at its target
    /// value is dropped. A field whose base still matches is kept, with the current value as its
    /// new base. When the base has moved, only a new edit may try ManualOcSettingsMerge; a null
    /// merge makes the patch stale. If every field is dropped, the result has empty changes and is
    /// not null.
    /// </summary>
    private static ControlSettingsPatch? Rebase(ControlSettingsPatch pending,
        ControlSettingsSnapshot latest, bool newEdit)
    {
        var changes = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        var bases = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (JsonProperty field in pending.Changes.EnumerateObject())
        {
            if (!latest.Settings.TryGetProperty(field.Name, out JsonElement current)) return null;
            if (SameJson(current, field.Value)) continue;
            if (pending.BaseValues is not { } recorded
                || recorded.ValueKind != JsonValueKind.Object
                || !recorded.TryGetProperty(field.Name, out JsonElement pendingBase))
            {
                return null;
            }
            JsonElement value = field.Value;
            // For example, base "x" and value "y": if the host now holds "y", the field is dropped
            // at 167; if it holds "x", the field is kept; if it holds "z", the field goes through
            // this branch.
            if (!SameJson(current, pendingBase))
            {
                if (!newEdit || ManualOcSettingsMerge.Merge(
                        field.Name, pendingBase, value, current) is not { } merged)
                {
                    return null;
                }
                value = merged;
            }
            changes[field.Name] = value.Clone();
            bases[field.Name] = current.Clone();
        }
        // The result takes the latest revision and epoch. Only a new edit lists its kept fields
        // that ManualOcSettingsMerge.IsField accepts.
        return new ControlSettingsPatch(latest.Revision,
            JsonSerializer.SerializeToElement(changes), JsonSerializer.SerializeToElement(bases),
            latest.Epoch) { LatestManualOcFields = newEdit
                ? changes.Keys.Where(ManualOcSettingsMerge.IsField).ToArray() : null };
    }

    /// <summary>
    /// Compares JSON structurally. Object members match by name regardless of order, arrays compare
    /// in order, and scalars compare by raw text, so 1 and 1.0 count as different. If the first
    /// object has duplicate member names, ToDictionary throws.
    /// </summary>
    private static bool SameJson(JsonElement first, JsonElement second)
    {
        if (first.ValueKind != second.ValueKind) return false;
        if (first.ValueKind == JsonValueKind.Object)
        {
            var left = first.EnumerateObject().ToDictionary(p => p.Name, p => p.Value,
                StringComparer.Ordinal);
            JsonProperty[] right = second.EnumerateObject().ToArray();
            return left.Count == right.Length && right.All(p => left.TryGetValue(p.Name, out var value)
                && SameJson(value, p.Value));
        }
        if (first.ValueKind == JsonValueKind.Array)
        {
            JsonElement[] left = first.EnumerateArray().ToArray();
            JsonElement[] right = second.EnumerateArray().ToArray();
            return left.Length == right.Length && left.Zip(right).All(pair => SameJson(pair.First, pair.Second));
        }
        return first.GetRawText() == second.GetRawText();
    }

    private static T ReadPayload<T>(ControlResponse response)
    {
        if (response.Payload is not JsonElement payload
            || JsonSerializer.Deserialize<T>(payload) is not { } value)
        {
            // A missing payload and one that deserializes to null both become the same
            // IOException.
            throw new IOException("control_payload_missing");
        }
        return value;
    }

    /// <summary>Starts the one long-read correlation loop for this WPF
    /// process. Active pages may still use ordinary one-shot requests; this
    /// loop owns cursor advancement and gap recovery.</summary>
    internal Task StartEventsAsync(
        Func<ControlEventRecord, CancellationToken, Task> consume,
        Func<bool, CancellationToken, Task> refreshState,
        Action<Exception>? report = null,
        Func<ControlEventBatch, CancellationToken, Task>? attach = null)
    {
        // The disposed check and the start happen under the gate, so DisposeAsync either sees this
        // task or makes this call throw. The returned task completes at once. Loop failures go to
        // report, not to the caller.
        CancellationToken lifetime;
        lock (_eventGate)
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
            if (_events is not null) throw new InvalidOperationException("event_reader_already_started");
            lifetime = _lifetime.Token;
            _events = Task.Run(() => ReadEventsAsync(consume, refreshState, report, attach, lifetime));
        }
        return Task.CompletedTask;
    }

    private async Task ReadEventsAsync(
        Func<ControlEventRecord, CancellationToken, Task> consume,
        Func<bool, CancellationToken, Task> refreshState, Action<Exception>? report,
        Func<ControlEventBatch, CancellationToken, Task>? attach, CancellationToken cancellation)
    {
        // lastFailure suppresses repeated reports. The retry delay goes 250, 500, 1000, 2000, 4000
        // and then stays at 5000 ms.
        string? lastFailure = null;
        int delay = 250;
        bool refreshAfterAttach = false;
        while (!cancellation.IsCancellationRequested)
        {
            try
            {
                // Every read resumes after EventCursor. A reply-pending timeout from SendAsync
                // reaches the general catch below, like any other failure.
                ControlResponse response = await SendAsync("events.read",
                    new ControlEventQuery(EventCursor, 200, 1000), cancellation)
                    .ConfigureAwait(false);
                var batch = ReadPayload<ControlEventBatch>(response);
                if (_epoch != batch.Epoch)
                {
                    bool reconnecting = _epoch is not null;
                    // On a later epoch change the cursor goes back to 0, so the new epoch's
                    // records are not skipped at 281 because of the old epoch's higher sequences.
                    if (reconnecting) Interlocked.Exchange(ref _cursor, 0);
                    // Page preparation goes over the same request socket as
                    // event reads; it must not run beneath EventGate. Attach
                    // before advancing the local epoch so a failed cold-state
                    // read retries rather than treating the NetBar page as
                    // prepared.
                    if (attach is not null) await attach(batch, cancellation).ConfigureAwait(false);
                    _epoch = batch.Epoch;
                    refreshAfterAttach = reconnecting;
                }
                // After a reconnect, the batch was read with the old cursor. It is dropped, state
                // is refreshed, and the next pass reads again from cursor 0.
                if (refreshAfterAttach)
                {
                    await refreshState(true, cancellation).ConfigureAwait(false);
                    refreshAfterAttach = false;
                    continue;
                }
                // When the host reports a gap, state is refreshed first, and then this batch's
                // records are still consumed.
                if (batch.Gap) await refreshState(true, cancellation).ConfigureAwait(false);
                foreach (ControlEventRecord record in batch.Events)
                {
                    // Skips records at or below the cursor, so repeated deliveries reach the
                    // consumer only once.
                    if (record.Sequence <= EventCursor) continue;
                    // A consumer failure is reported and then ignored. An exception thrown by
                    // report itself is swallowed, so it cannot stop the loop.
                    try { await consume(record, cancellation).ConfigureAwait(false); }
                    catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { throw; }
                    catch (Exception ex) { try { report?.Invoke(ex); } catch { } }
                    // One bad visual record is quarantined and the cursor
                    // still advances; retrying it forever would block all
                    // later confirmations.
                    Interlocked.Exchange(ref _cursor, record.Sequence);
                }
                // Any successful pass resets both the report suppression and the backoff.
                lastFailure = null;
                delay = 250;
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                // The failure class is the exception type name, plus the request code for a
                // rejected action. A different code therefore counts as a new class and is
                // reported again.
                string failure = ex.GetType().Name
                                 + (ex is ControlUiRequestException request ? ":" + request.Code : "");
                // Report a failure class once until success. Three dormant
                // UIs retrying every 15 seconds otherwise turn a stopped or
                // corrupt broker into four developer-log entries per minute.
                // Subsequent classes and recoveries are still recorded.
                if (failure != lastFailure)
                {
                    try { report?.Invoke(ex); } catch { }
                }
                lastFailure = failure;
                try { await Task.Delay(delay, cancellation).ConfigureAwait(false); }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { break; }
                delay = Math.Min(delay * 2, 5000);
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call does any work; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _lifetime.Cancel();
        Task? events; lock (_eventGate) events = _events;
        if (events is not null)
        {
            // Waits at most two seconds. A timeout or the loop's own exception is swallowed before
            // the token source is disposed.
            try { await events.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); }
            catch (Exception) { }
        }
        _lifetime.Dispose();
    }
}

/// <summary>
/// Fixed message; the host's error code and the full reply are kept as properties, and the event
/// loop uses Code to tell failure classes apart.
/// </summary>
internal sealed class ControlUiRequestException : IOException
{
    public ControlUiRequestException(string code, ControlResponse? response = null)
        : base("control_action_failed") { Code = code; Response = response; }
    internal string Code { get; }
    internal ControlResponse? Response { get; }
}
