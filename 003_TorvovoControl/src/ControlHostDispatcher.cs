/*
 * Turns one control request into a response by matching its action string. A fixed set of built-in
 * actions is answered first, using the runtime, the settings owner, the event journal and
 * host-supplied delegates. Any other action goes to the single registered domain whose CanHandle
 * accepts it. If no domain claims it, the runtime's start, stop, pause and resume verbs are tried.
 * Domains are added under a lock and read back as a copied array, so Register can run alongside
 * dispatch. Responses built here carry a runtime snapshot, and a refused request gets Ok false
 * with a short error code.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Torvovo.ControlProtocol;

namespace Torvovo.Control;

/// <summary>Routes one request independently of its transport.</summary>
public sealed class ControlHostDispatcher
{
    /// <summary>
    /// Source of the snapshot attached to replies, and the target of start, pause, resume, intent
    /// flushing and replacement preparation.
    /// </summary>
    private readonly ControlRuntime _runtime;
    private readonly ControlSettingsOwner _settings;
    private readonly ControlEventJournal _events;
    /// <summary>
    /// Both snapshot delegates fall back to null-returning lambdas, so "state" can call them
    /// without a null check.
    /// </summary>
    private readonly Func<ControlBackendSnapshot?> _backend;
    private readonly Func<ControlMiningSnapshot?> _mining;
    /// <summary>
    /// When no renderer is given, "ui.fault" is always refused with fault_delivery_unavailable.
    /// </summary>
    private readonly Action<ControlUiFault>? _uiFault;
    /// <summary>
    /// Null until a "ui.ready" carries a positive Pid. Only a "ui.detach" naming that same Pid
    /// clears it. All access goes through Volatile.
    /// </summary>
    private ControlUiSnapshot? _ui;
    /// <summary>
    /// Guarded by _gate. Read only through the Domains copy.
    /// </summary>
    private readonly List<IControlDomain> _domains = [];
    private readonly object _gate = new();
    /// <summary>Supplies host-only hardware telemetry and refresh commands.</summary>
    public Func<JsonElement?> Hardware { get; set; } = () => null;
    /// <summary>Supplies host-only Netbar status and operations.</summary>
    public Func<JsonElement?> Netbar { get; set; } = () => null;
    /// <summary>Supplies trusted helper paths.</summary>
    public Func<ControlToolPaths?> Tools { get; set; } = static () => null;
    /// <summary>Fences an update replacement before the durable host-exit command may win.</summary>
    public Func<CancellationToken, Task<bool>> BeforeReplacement { get; set; } =
        static _ => Task.FromResult(true);
    /// <summary>
    /// Runs during "exit" after the runtime is paused.
    /// </summary>
    public Action BeforeUserExit { get; set; } = static () => { };
    /// <summary>
    /// Invoked only when "host.replace" ends with ownerRunning true.
    /// </summary>
    public Action ReplacementConfirmed { get; set; } = static () => { };
    /// <summary>
    /// Used only to read request payloads. Reply payloads are serialized with default options.
    /// </summary>
    private readonly JsonSerializerOptions _json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Creates a dispatcher around the process-owned domain services.</summary>
    /// <param name="runtime">Canonical intent and launch owner.</param>
    /// <param name="settings">Atomic configuration owner.</param>
    /// <param name="events">Durable event journal.</param>
    /// <param name="backend">Safe subordinate runtime picture.</param>
    /// <param name="mining">Safe mining telemetry view.</param>
    /// <param name="uiFault">Host-owned disposable report renderer.</param>
    public ControlHostDispatcher(ControlRuntime runtime, ControlSettingsOwner settings, ControlEventJournal events,
        Func<ControlBackendSnapshot?>? backend = null, Func<ControlMiningSnapshot?>? mining = null,
        Action<ControlUiFault>? uiFault = null)
    {
        _runtime = runtime;
        _settings = settings;
        _events = events;
        // A null delegate argument becomes a lambda returning null.
        _backend = backend ?? (static () => null);
        _mining = mining ?? (static () => null);
        _uiFault = uiFault;
    }

    /// <summary>
    /// Reads the same volatile field that "ui.ready" and "ui.detach" write.
    /// </summary>
    public ControlUiSnapshot? Ui => Volatile.Read(ref _ui);
    /// <summary>Adds an independent capability.</summary>
    public void Register(IControlDomain domain)
    {
        // Same lock as the Domains getter, so a copy never sees a half-added entry.
        lock (_gate)
            _domains.Add(domain);
    }

    /// <summary>
    /// Returns a fresh array taken under the lock, so callers can loop over it while Register adds
    /// more domains.
    /// </summary>
    public IControlDomain[] Domains
    {
        get
        {
            lock (_gate)
                return [.. _domains];
        }
    }

    /// <summary>
    /// Returns null when the request has no payload. Malformed JSON makes the deserializer throw
    /// out of HandleAsync.
    /// </summary>
    private T? Payload<T>(ControlRequest request) where T : class =>
        request.Payload is { } value ? JsonSerializer.Deserialize<T>(value, _json) : null;
    /// <summary>
    /// Always Ok true with the current runtime snapshot. A null payload, such as Tools() returning
    /// null, leaves Payload empty.
    /// </summary>
    private ControlResponse Reply(ControlRequest r, object? payload = null) => new(r.Id, true, _runtime.Snapshot)
    {
        Payload = payload is null ? null : JsonSerializer.SerializeToElement(payload)
    };

    /// <summary>Handles one validated action and its response correlation.</summary>
    /// <param name="request">Schema-versioned command.</param>
    /// <param name="cancellation">Per-action deadline.</param>
    public async Task<ControlResponse> HandleAsync(ControlRequest request, CancellationToken cancellation = default)
    {
        // Built-in actions are matched here before any registered domain is consulted, so a domain
        // cannot take over these names.
        switch (request.Action)
        {
            case "components.paths":
                return Reply(request, Tools());
            // Observes the runtime freshly rather than using the cached Snapshot. It advertises
            // three fixed capability names alongside the settings, backend, UI, mining, hardware
            // and Netbar views.
            case "state": return Reply(request, new ControlHostSnapshot(_events.Epoch, await _runtime.ObserveAsync(cancellation), _settings.Snapshot, _backend(), ["settings-v1", "events-v1", "ui-attach-v1"])
                {
                    Ui = Ui, Mining = _mining(), Hardware = Hardware(), Netbar = Netbar(), HostPid = Environment.ProcessId
                });
            case "settings.read": return Reply(request, _settings.Snapshot);
            case "updates.component-download-policy":
                // Downloads are allowed exactly when SingleBackgroundSilent is off.
                return Reply(request, new { Allowed = !_settings.Current.SingleBackgroundSilent });
            case "settings.flush":
            {
                var flush = Payload<ControlSettingsFlush>(request);
                // The revision must lie between 0 and the current snapshot revision. For example,
                // with current revision 7, a request for 9 is refused while 7 or 3 proceed.
                if (flush is null || flush.Revision < 0 || flush.Revision > _settings.Snapshot.Revision)
                    return new ControlResponse(request.Id, false, _runtime.Snapshot, "invalid_settings_revision");
                using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
                // The caller's timeout is clamped to 1–2000 ms. A request asking 0 ms gets 1 ms,
                // and one asking 5000 ms gets 2000 ms.
                budget.CancelAfter(Math.Clamp(flush.TimeoutMilliseconds, 1, 2000));
                var durable = false;
                try { durable = await _settings.FlushRevisionAsync(flush.Revision, budget.Token); }
                catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) { }
                // A failed flush still returns the current settings snapshot, so the caller sees
                // what is stored.
                return new ControlResponse(request.Id, durable, _runtime.Snapshot, durable ? null : "settings_save_failed")
                {
                    Payload = JsonSerializer.SerializeToElement(_settings.Snapshot)
                };
            }
            case "settings.patch":
            {
                var patch = Payload<ControlSettingsPatch>(request);
                if (patch is null) return new ControlResponse(request.Id, false, _runtime.Snapshot, "invalid_settings_patch");
                // The patch result decides Ok and the error code. Its snapshot is returned whether
                // or not the patch was accepted.
                var result = _settings.Patch(patch);
                return new ControlResponse(request.Id, result.Accepted, _runtime.Snapshot, result.Error)
                {
                    Payload = JsonSerializer.SerializeToElement(result.Snapshot)
                };
            }
            case "events.read":
            {
                // A request without a query payload is read with a fixed default query.
                return Reply(request, await _events.ReadAsync(Payload<ControlEventQuery>(request) ?? new(0, 200, 1000), cancellation));
            }
            case "ui.ready":
            {
                var ready = Payload<ControlUiReady>(request);
                // A missing payload or a Pid of zero or less is refused before any UI state
                // changes.
                if (ready is null || ready.Pid <= 0)
                    return new ControlResponse(request.Id, false, _runtime.Snapshot, "invalid_ui_ready");
                // Overwrites any earlier UI record, whatever its Pid.
                Volatile.Write(ref _ui, new ControlUiSnapshot(ready.Pid, ready.Version, true));
                // The ready payload is journaled as received.
                _events.Publish("ui", "ready", null, false, JsonSerializer.SerializeToElement(ready));
                return Reply(request);
            }
            case "ui.fault":
            {
                var fault = Payload<ControlUiFault>(request);
                if (fault is null || _uiFault is null)
                    return new ControlResponse(request.Id, false, _runtime.Snapshot, "fault_delivery_unavailable");
                _uiFault(fault);
                return Reply(request);
            }
            case "ui.detach":
            {
                var detach = Payload<ControlUiDetach>(request);
                // The UI record is cleared only when the detaching Pid matches the recorded one. A
                // stale or empty detach still journals "detached" and replies Ok.
                if (detach is not null && Volatile.Read(ref _ui)?.Pid == detach.Pid)
                    Volatile.Write(ref _ui, null);
                _events.Publish("ui", "detached", null, false, null);
                return Reply(request);
            }
            case "ui.replace":
                // Only journals the event. No runtime or UI state changes here.
                _events.Publish("ui", "replace", null, false, null);
                return Reply(request);
            case "host.replace":
            {
                var replacement = Payload<ControlHostReplacement>(request);
                // Three gated steps: flush the intent within a fixed two seconds (not tied to the
                // caller's token), then run the BeforeReplacement fence, then prepare the runtime.
                // Each step runs only if the previous one succeeded.
                var saved = await _runtime.FlushIntentAsync(TimeSpan.FromSeconds(2));
                if (saved)
                    saved = await BeforeReplacement(cancellation);
                RuntimeSnapshot? prepared = null;
                if (saved)
                    prepared = await _runtime.PrepareReplacementAsync(
                        cancellation, replacement?.ExpectedIntentRevision, replacement?.Rollback ?? false);
                // Success requires a saved intent and a runtime the prepare handed over: its miner
                // stopped (Exited) at the expected revision, with the saved intent kept for the new
                // host, not an exit; ReplacementConfirmed fires only in that case.
                var ownerRunning = saved && prepared is { Execution: ExecutionState.Exited, Intent: not RunIntent.Exiting }
                    && (replacement is null || prepared.IntentRevision == replacement.ExpectedIntentRevision);
                // The confirmation callback runs before the reply is built.
                if (ownerRunning) ReplacementConfirmed();
                // saved false covers both a failed intent flush and a fence returning false, and
                // both report run_intent_save_failed. Any later mismatch reports
                // update_superseded.
                return new ControlResponse(request.Id, ownerRunning, _runtime.Snapshot,
                    ownerRunning ? null : saved ? "update_superseded" : "run_intent_save_failed");
            }
            case "exit":
            {
                // The runtime is paused with Exiting first; a throw from BeforeUserExit becomes a
                // fault event and does not change the successful reply.
                var paused = await _runtime.PauseAsync(RunIntent.Exiting, cancellation);
                try { BeforeUserExit(); }
                catch { _events.Publish("fault", "exit_settings_save_failed", null, true); }
                // Replies with the snapshot returned by the pause, not a fresh read.
                return new(request.Id, true, paused);
            }
        }
        // Every domain is asked. Two domains claiming the same action throw instead of silently
        // picking one.
        IControlDomain? found = null;
        foreach (var candidate in Domains)
        {
            if (!candidate.CanHandle(request.Action)) continue;
            if (found is not null) throw new InvalidOperationException("ambiguous_control_action");
            found = candidate;
        }
        if (found is not null)
            return await found.HandleAsync(request, cancellation);
        // Runtime verbs only: "start" needs a Launch, and "pause"/"resume" accept only Resting or
        // Yielded. Anything else yields null.
        var snapshot = request.Action switch
        {
            "start" when request.Launch is not null => await _runtime.StartAsync(request.Launch, cancellation),
            "stop" => await _runtime.PauseAsync(RunIntent.Stopped, cancellation),
            "pause" when request.Pause is RunIntent.Resting or RunIntent.Yielded =>
                await _runtime.PauseAsync(request.Pause!.Value, cancellation),
            "resume" when request.Pause is RunIntent.Resting or RunIntent.Yielded =>
                await _runtime.ResumeAsync(request.Pause!.Value, cancellation),
            _ => null
        };
        // A null snapshot means no handler matched the action or its arguments.
        return snapshot is null
            ? new ControlResponse(request.Id, false, _runtime.Snapshot, "unsupported_action")
            : new ControlResponse(request.Id, true, snapshot);
    }
}
