/*
 * Composes the control host: one constructor wires the settings, diagnostics, runtime, mining,
 * overclocking, scheduling, update and driver-crash services to each other, mostly through lambdas
 * that read the other services only when invoked. It registers the request-handling domains with
 * the dispatcher. A fleet owner can be attached later, before or after start, and that switches
 * how cloud tuning profiles are read. At boot, RestoreMiningIntentAsync decides whether to resume
 * mining from the restored checkpoint and settings. StartAsync starts the domains and then the
 * background services, and DisposeAsync takes them down in a fixed order under the same lock that
 * guards fleet registration.
 */
using LanviTia;
using System.Text;
using System.Text.Json;

namespace Torvovo.Control;

public sealed class ControlApplication : IAsyncDisposable {
    private string? _deviceId;
    private readonly ProcessMiningExecution _process;
    private readonly HardwareManagedMiningExecution _managedExecution;
    private readonly ExistingMiningInstanceOwner _instance;
    private readonly HostMiningComponent _miningComponent;
    private readonly BackendProcessOwner? _backend;
    /// <summary>
    /// Intent revision captured right after the runtime restores its checkpoint; any later change
    /// means something else has already set the intent.
    /// </summary>
    private readonly long _startupRevision;
    /// <summary>
    /// When set, startup resumes mining only if the restored intent was Running and ignores the
    /// settings-based boot policy.
    /// </summary>
    private readonly bool _restoreCheckpointOnly;
    /// <summary>
    /// Set to "update" or "user" by the dispatcher exit hooks; DisposeAsync sends a fleet exit
    /// notice only when it is non-null.
    /// </summary>
    private string? _exitReason;
    private AccountSessionService? _accounts;
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Single-slot lock shared by RegisterFleetAsync, StartAsync and DisposeAsync, so fleet
    /// registration never overlaps domain start or teardown.
    /// </summary>
    private readonly SemaphoreSlim _domainsLifecycle = new(1, 1);
    /// <summary>
    /// Tells a late fleet registration that the domain start loop has already run, so it must start
    /// its own domains.
    /// </summary>
    private bool _started;
    /// <summary>
    /// 0 or 1, swapped atomically so DisposeAsync runs its body once.
    /// </summary>
    private int _disposed;
    public string ProductVersion { get; }
    public string ComponentVersion { get; }
    /// <summary>
    /// Read with Volatile because RegisterFleetAsync may replace the value from another thread.
    /// </summary>
    public string DeviceId => Volatile.Read(ref _deviceId)!;
    public ControlEventJournal Events { get; }
    public ControlSettingsOwner Settings { get; }
    public ControlHostDiagnostics Diagnostics { get; }
    public ControlRuntime Runtime { get; }
    public ControlHostDispatcher Dispatcher { get; }
    public HostMiningCoordinator Mining { get; }
    public HostIdleHeartbeatService IdleHeartbeat { get; }
    public HostOcExecutionService Hardware { get; }
    public HostOcDomain Oc { get; }
    public HostNetbarRestService Netbar { get; }
    public HostMiningHealthFacts Health { get; }
    public HostScheduleService Schedule { get; }
    public HostOperatorNoticeService OperatorNotices { get; }
    public HostRunLogJournal Logs { get; }
    public HostComponentUpdateService Updates { get; }
    public HostBaseUpdateSource BaseUpdateSource { get; }
    public HostSystemSettingsService SystemSettings { get; }
    public HostDriverCrashService DriverCrash { get; }
    public HostFleetService? Fleet { get; private set; }
    /// <summary>Builds every host service from the product options.</summary>
    public ControlApplication(ControlProductOptions options, Func<RuntimeCheckpoint, CancellationToken, Task> persistCheckpoint,
        RunIntent restoredIntent, long restoredRevision, LaunchPlan? restoredPlan, BackendProcessOwner? backend)
        : this(options, persistCheckpoint, restoredIntent, restoredRevision, restoredPlan, backend, null) { }
    internal ControlApplication(ControlProductOptions options, Func<RuntimeCheckpoint, CancellationToken, Task> persistCheckpoint,
        RunIntent restoredIntent, long restoredRevision, LaunchPlan? restoredPlan, BackendProcessOwner? backend,
        ControlApplicationDependencies? dependencies) {
        // Each dependency left null falls back to a native or file-backed implementation built
        // below.
        dependencies ??= new();
        _instance = new ExistingMiningInstanceOwner();
        _miningComponent = options.Mining;
        _backend = backend;
        _restoreCheckpointOnly = options.RestoreCheckpointOnly;
        _deviceId = options.DeviceId;
        ProductVersion = options.ProductVersion;
        // With no separate component version, both versions report the product version.
        ComponentVersion = options.ComponentVersion ?? options.ProductVersion;
        // All host state files sit in the directory that holds the state file.
        var stateDirectory = Path.GetDirectoryName(Path.GetFullPath(options.StateFile))!;
        // A non-blank environment value overrides the default fault queue root.
        var queueRoot = Environment.GetEnvironmentVariable("TORVOVO_FAULT_QUEUE_ROOT");
        Events = new ControlEventJournal();
        // Settings gets Report before Diagnostics exists; Report uses a null-conditional call, so
        // anything reported during settings creation is dropped instead of throwing.
        Settings = ControlSettingsOwner.Create(options.Root, Events, Report, options.SettingsDirectory);
        Diagnostics = new ControlHostDiagnostics(Events, string.IsNullOrWhiteSpace(queueRoot) ? ClientProfile.FaultQueueRoot : queueRoot,
            Path.Combine(stateDirectory, "control-faults.jsonl"), () => Settings.Current, () => DeviceId, ProductVersion, ComponentVersion);
        // Without an account no cloud profile is selected; RegisterFleet and AwaitAccountRegistration replace this.
        CloudProfile = _ => Task.FromResult<CloudOcProfile?>(null);
        // These lambdas read Mining and Runtime only when called, which lets them be built before
        // those properties are assigned.
        Health = new HostMiningHealthFacts(() => Mining.Metrics, () => Runtime.Snapshot, () => Mining.MetricsAt);
        // The helper binding is built on demand and is null when no helper executable is
        // configured; a configured helper is expected to come with its hash.
        var driver = dependencies.HardwareDriver ?? new NativeHostOcDriver(
            () => options.HelperExecutable is null ? null : new HostOcHelperBinding(options.HelperExecutable, options.HelperSha256!),
            fault => Diagnostics.Record("oc-" + fault.Step, fault.Code, fault.Detail ?? ""));
        // Both journal transforms pass bytes through unchanged, and writes go through the fault
        // queue writer.
        var journals = dependencies.Journals ?? new OcRecoveryJournalStorage(
            Path.Combine(stateDirectory, "oc-power-owned.json"), Path.Combine(stateDirectory, "oc-fan-owned.json"),
            static bytes => bytes, static bytes => bytes, static (path, bytes) => FaultReportQueue.Write(path, bytes, true));
        // Owned hardware state is copied into settings under the "oc" tag and flushed with a
        // two-second limit; the flush task's result is returned to the caller.
        Hardware = new HostOcExecutionService(() => Settings.Current, (owned, _) => {
                Settings.Update(settings => HostOcExecutionService.CopyOwnedState(owned, settings), "oc");
                return Settings.FlushAsync(TimeSpan.FromSeconds(2));
            }, driver, journals, PublishRunEvent,
            privateFault: fault => Diagnostics.Record("oc-" + fault.Step, fault.Code, fault.Detail ?? ""));
        _process = new ProcessMiningExecution(Report);
        // Before mining starts the idle heartbeat is stopped and success is reported as true; the
        // last lambda reports true only while the runtime is neither Starting nor Running.
        _managedExecution = new HardwareManagedMiningExecution(_process, Hardware, async ct => (await ReadCloudProfile(ct))!,
            Health.Read, PublishRunEvent,
            async ct => { await IdleHeartbeat.StopForMiningAsync(ct); return true; },
            () => Runtime.Snapshot.Execution is not (ExecutionState.Starting or ExecutionState.Running));
        // Every miner output line goes to the mining coordinator first, then to the driver-crash
        // detector.
        Runtime = new ControlRuntime(_managedExecution, persistCheckpoint, (line, error) => { Mining.Output(line, error); DriverCrash.NoteOutput(line); },
            restoredIntent, restoredRevision, Report, restoredPlan);
        _startupRevision = Runtime.Snapshot.IntentRevision;
        Runtime.Changed += Health.NoteRuntime;
        IdleHeartbeat = new HostIdleHeartbeatService(() => Runtime.Snapshot, () => Mining.IdleHeartbeatPlan(), Report);
        Mining = new HostMiningCoordinator(Runtime, Settings, Events, Diagnostics, Health, _miningComponent, Report, () => DeviceId);
        // The backend snapshot is null when there is no backend or it has no last snapshot; its
        // fault prefers Fault and falls back to RoutingFault.
        Dispatcher = new ControlHostDispatcher(Runtime, Settings, Events,
            () => _backend?.LastSnapshot is { } state ? new ControlBackendSnapshot(state.Available, state.Pid, state.Fault ?? state.RoutingFault) : null,
            () => Mining.Snapshot, Diagnostics.UiFault);
        Oc = new HostOcDomain(Runtime, Settings, Hardware, () => Mining.Snapshot!);
        Updates = new HostComponentUpdateService(stateDirectory, Events) {
            InstallRoot = options.Root, Candidate = ct => BaseUpdateSource.ReadAsync(ct)
        };
        BaseUpdateSource = new HostBaseUpdateSource(options.Root, ProductVersion, Report, stateDirectory);
        // Recovery restarts go through the mining domain as a "mining.restart" request with a
        // fresh id and a "recovery" start tagged with the crash revision; only the response's Ok
        // flag is returned.
        DriverCrash = new HostDriverCrashService(Runtime, Settings, () => Mining.Metrics, () => Mining.MetricsAt,
            dependencies.DriverEvidence ?? new NativeHostDriverCrashEvidence(OwnedPids, (code, detail) => Diagnostics.Record("driver-crash", code, detail)),
            dependencies.DriverActions ?? new NativeHostDriverCrashActions(),
            (revision, ct) => Runtime.PauseForRebootIfCurrentAsync(revision, ct),
            (revision, ct) => Runtime.ResumeAfterRebootCancelledAsync(revision, ct),
            async (revision, ct) => (await Mining.HandleAsync(new ControlRequest(Guid.NewGuid().ToString("N"), "mining.restart", null, null,
                JsonSerializer.SerializeToElement(new ControlMiningStart("recovery", true, revision))), ct)).Ok,
            Updates.RequestControlRestartAsync,
            crash => Events.Publish("driver", crash.Code, crash.English, crash.Error, crash.Detail is null ? null : JsonSerializer.SerializeToElement(crash.Detail)),
            diagnoseStop: (revision, code, ct) => Runtime.PauseForDiagnosisIfCurrentAsync(revision, code, ct));
        // The miner is identified by its executable name without extension, e.g. "bin/miner.exe"
        // gives "miner".
        Netbar = new HostNetbarRestService(Runtime, Settings, Events, dependencies.NetbarSignals, _miningComponent.InstallRoot,
            [Path.GetFileNameWithoutExtension(_miningComponent.Executable)]);
        Dispatcher.Netbar = () => JsonSerializer.SerializeToElement(Netbar.Snapshot);
        // Scheduled actions take the same dispatcher path as external requests; only
        // "mining.start" carries a payload, marked as coming from "schedule".
        Schedule = new HostScheduleService(Runtime, Settings, Events, (action, ct) => Dispatcher.HandleAsync(
            new ControlRequest(Guid.NewGuid().ToString("N"), action, null, null,
                action == "mining.start" ? JsonSerializer.SerializeToElement(new ControlMiningStart("schedule")) : null), ct));
        OperatorNotices = new HostOperatorNoticeService(Events, Path.Combine(stateDirectory, "operator-notices.json"));
        Logs = new HostRunLogJournal(Events, options.Root);
        SystemSettings = new HostSystemSettingsService(Settings, options.Root);
        // Builds the hardware view from the overclocking projection plus a "mining" key holding
        // the re-parsed telemetry, or null when there is none.
        Dispatcher.Hardware = () => {
            var hardware = System.Text.Json.Nodes.JsonObject.Create(Oc.Projection)!;
            hardware["mining"] = Mining.Telemetry is { } telemetry ? System.Text.Json.Nodes.JsonNode.Parse(telemetry.GetRawText()) : null;
            return JsonSerializer.SerializeToElement(hardware);
        };
        // Missing backend or helper paths are reported as empty strings, not null.
        Dispatcher.Tools = () => new ControlToolPaths(Path.GetFullPath(_miningComponent.Executable), _backend?.SelectedExecutable ?? "",
            options.HelperExecutable is null ? "" : Path.GetFullPath(options.HelperExecutable));
        Dispatcher.BeforeReplacement = _ => Settings.FlushAsync(TimeSpan.FromSeconds(2));
        // The ExitedForUpdate flag survives the restart and is read and cleared by the next
        // RestoreMiningIntentAsync.
        Dispatcher.ReplacementConfirmed = () => {
            Volatile.Write(ref _exitReason, "update");
            Settings.Update(settings => settings.ExitedForUpdate = true, "host-replace");
        };
        // Blocks until settings are flushed; a failed or timed-out flush throws, so the exit
        // request fails instead of losing settings.
        Dispatcher.BeforeUserExit = () => {
            Volatile.Write(ref _exitReason, "user");
            if (!Settings.FlushAsync(TimeSpan.FromSeconds(2)).GetAwaiter().GetResult()) throw new IOException("exit_settings_save_failed");
        };
        // StartAsync starts domains in Dispatcher.Domains order and DisposeAsync disposes them in
        // reverse.
        Dispatcher.Register(Mining);
        Dispatcher.Register(Oc);
        Dispatcher.Register(Updates);
        Dispatcher.Register(BaseUpdateSource);
        Dispatcher.Register(OperatorNotices);
        Dispatcher.Register(SystemSettings);
        Dispatcher.Register(new HostDriverCrashDomain(DriverCrash, Runtime, SystemSettings.ApplyStartupAsync));
    }
    /// <summary>
    /// Diagnostics can still be null here while the constructor runs.
    /// </summary>
    private void Report(string stage, Exception error) => Diagnostics?.Report(stage, error);
    private void PublishRunEvent(HostRunEvent value) {
        // Health sees each run event before it is published to the journal.
        Health.NoteDomainEvent(value);
        Events.Publish(value.Kind, value.Code, value.English, value.Error, value.Details is null ? null : JsonSerializer.SerializeToElement(value.Details));
    }
    /// <summary>The host's own children (miner, idle heartbeat, fault carrier) and their descendants.</summary>
    private IReadOnlyCollection<int> OwnedPids() {
        var owned = new HashSet<int>();
        // Null pids are skipped. A root that has exited or cannot be opened keeps only its own
        // pid, without descendants.
        foreach (var pid in new[] { _process.Pid, IdleHeartbeat.Pid, Diagnostics.CarrierPid }.OfType<int>()) {
            owned.Add(pid);
            try {
                using var root = System.Diagnostics.Process.GetProcessById(pid);
                foreach (var child in ProcessDescendants.Capture(root)) using (child) owned.Add(child.Id);
            } catch (Exception error) when (error is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception) { }
        }
        return owned;
    }
    /// <summary>
    /// Blocking wrapper over RegisterFleetAsync with no cancellation.
    /// </summary>
    public void RegisterFleet(AccountSessionService accounts, IHostFleetExecution execution, string executedPath) { RegisterFleetAsync(accounts, execution, executedPath).GetAwaiter().GetResult(); }
    public async Task RegisterFleetAsync(AccountSessionService accounts, IHostFleetExecution execution, string executedPath, CancellationToken cancellation = default) {
        await _domainsLifecycle.WaitAsync(cancellation);
        try {
            ObjectDisposedException.ThrowIf(_disposed != 0, this);
            // Only one fleet owner per application; a second registration throws.
            if (Fleet != null) throw new InvalidOperationException("fleet_owner_already_registered");
            _accounts = accounts;
            // From here on, the device id comes from the account session instead of the product
            // options.
            Volatile.Write(ref _deviceId, accounts.Snapshot.DeviceId);
            Fleet = new(accounts, execution, executedPath, Events, Diagnostics.Report);
            Dispatcher.Register(Fleet);
            // An execution that is also a control domain receives requests and lifecycle calls
            // like the built-in domains.
            if (execution is IControlDomain owned) Dispatcher.Register(owned);
            // The profile cache uses this scope. Ready needs a ready snapshot and, while an
            // account is active, a fleet lease; e.g. Active with no lease gives ready=false, an
            // empty username, and the snapshot's device id and generation.
            CloudProfileScope = () => {
                var snapshot = accounts.Snapshot;
                var lease = accounts.CaptureFleetLease();
                var ready = snapshot.Ready && (!snapshot.Active || lease is not null);
                return new(lease?.Credential.Username.Trim().ToUpperInvariant() ?? "",
                           lease?.Credential.DeviceId ?? snapshot.DeviceId,
                           lease?.Intent ?? snapshot.Generation,
                           lease is not null,
                           ready);
            };
            var cache = new HostCloudProfileCache(
                Path.Combine(_miningComponent.InstallRoot, "config", "cloud-oc-confirmed.json"),
                CloudProfileScope,
                async ct => {
                    // The cloud read gets at most eight seconds on top of the caller's own token.
                    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    timeout.CancelAfter(TimeSpan.FromSeconds(8));
                    var result = await Fleet.ReadCloudProfileResultAsync(timeout.Token);
                    // If the caller cancelled, that cancellation surfaces instead of being
                    // reported as a cloud timeout.
                    ct.ThrowIfCancellationRequested();
                    var problem = OcFailurePresentation.CloudReadError(result, timeout.IsCancellationRequested);
                    if (problem is not null) {
                        // The failure is recorded only while an account is active; every read
                        // problem still throws an unavailable error with its reason.
                        if (accounts.Snapshot.Active)
                            Diagnostics.Record("cloud-oc-read", "cloud_oc_read_unavailable", JsonSerializer.Serialize(new {
                                status = result.Status,
                                reason = problem,
                                phase = result.FailurePhase ?? "account-fleet-request",
                                kind = result.FailureKind ?? (problem == "cloud_oc_read_timeout" ? "timeout" : null),
                                trace_id = result.TraceId
                            }), false);
                        throw new HostCloudProfileUnavailableException(reason: problem);
                    }
                    // A usable response is a JSON object with a "profile" property; anything else
                    // is an invalid response.
                    if (result.Body is not JsonElement body || body.ValueKind != JsonValueKind.Object || !body.TryGetProperty("profile", out var profileNode))
                        throw new HostCloudProfileUnavailableException(reason: "cloud_oc_invalid_response");
                    // device_uuid is optional, but when present it must be a string equal to the
                    // current account device id.
                    if (body.TryGetProperty("device_uuid", out var deviceNode) &&
                        (deviceNode.ValueKind != JsonValueKind.String || deviceNode.GetString() != accounts.Snapshot.DeviceId)) {
                        Diagnostics.Record("cloud-oc-read", "cloud_oc_device_mismatch", "Cloud tuning response did not match the current machine.", false);
                        throw new HostCloudProfileUnavailableException(reason: "cloud_oc_device_mismatch");
                    }
                    try {
                        // A JSON null profile means no profile and returns null; a non-null
                        // profile must pass Valid().
                        var parsed = profileNode.ValueKind == JsonValueKind.Null ? null : JsonSerializer.Deserialize<CloudOcProfile?>(profileNode);
                        if (parsed is not null && !parsed.Valid()) throw new HostCloudProfileUnavailableException(reason: "cloud_oc_profile_invalid");
                        return parsed;
                    } catch (JsonException e) {
                        throw new HostCloudProfileUnavailableException(error: e, reason: "cloud_oc_profile_invalid");
                    }
                },
                error => Diagnostics.Report("cloud-profile-cache", error));
            // Polls every 50 ms for a ready account session, for up to eight seconds. Running out
            // of time is reported as local unavailability, while caller cancellation propagates.
            // The cache read itself uses only the caller's token.
            CloudProfile = async ct => {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(TimeSpan.FromSeconds(8));
                try { while (!accounts.Snapshot.Ready) await Task.Delay(50, timeout.Token); }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw new HostCloudProfileUnavailableException(reason: "cloud_oc_local_unavailable"); }
                return await cache.ReadAsync(ct);
            };
            // StartAsync's domain loop has already run, so the new fleet and execution domains are
            // started here under the same lock.
            if (_started) {
                await Fleet.StartAsync(_stop.Token);
                if (execution is IControlDomain domain) await domain.StartAsync(_stop.Token);
            }
        } finally { _domainsLifecycle.Release(); }
    }
    /// <summary>
    /// Until a fleet is registered, every profile read fails with "cloud_oc_read_unavailable"
    /// instead of returning no profile.
    /// </summary>
    public void AwaitAccountRegistration() => CloudProfile = _ => Task.FromException<CloudOcProfile?>(new HostCloudProfileUnavailableException(reason: "cloud_oc_read_unavailable"));
    public Func<CancellationToken, Task<CloudOcProfile?>>? CloudProfile { get; set; }
    internal Func<HostCloudProfileScope>? CloudProfileScope { get; private set; }
    /// <summary>
    /// The confirmed apply is checked through IsCurrent and passed to the managed start, so the
    /// restart uses that specific cloud profile.
    /// </summary>
    internal Task<ControlResponse> RestartWithCloudProfileAsync(ControlRequest request, ConfirmedCloudOcApply apply, CancellationToken ct)
        => Mining.HandleAsync(request, ct, apply.IsCurrent, (plan, output, token) => _managedExecution.StartAsync(plan, output, token, apply));
    /// <summary>
    /// Calls whichever profile reader is currently installed: the constructor default,
    /// AwaitAccountRegistration, or RegisterFleetAsync.
    /// </summary>
    private Task<CloudOcProfile?> ReadCloudProfile(CancellationToken ct) => CloudProfile!(ct);
    public async Task<RuntimeSnapshot> RestoreMiningIntentAsync(CancellationToken cancellation) {
        try {
            var settings = Settings.Current;
            var snapshot = Runtime.Snapshot;
            // Leaves the runtime alone if the intent changed since startup, a start is already in
            // progress, or a miner is running while the intent is not Running.
            if (snapshot.IntentRevision != _startupRevision || snapshot.Execution == ExecutionState.Starting || snapshot.Intent != RunIntent.Running && snapshot.MinerPid is not null)
                return snapshot;
            if (_restoreCheckpointOnly && snapshot.Intent != RunIntent.Running)
                return snapshot;
            var mode = NetbarPolicy.ParseMode(settings.NetbarMode);
            // Latest recorded driver-crash reboot, or null when none were recorded.
            var latestDriverCrash = settings.DriverCrashRebootsUtc.Count == 0 ? (DateTime?)null : settings.DriverCrashRebootsUtc.Max();
            var exitedForUpdate = settings.ExitedForUpdate;
            var skipManualStart = NetbarPolicy.SkipBootMineForManual(
                settings.SingleBackgroundSilent,
                mode,
                exitedForUpdate,
                TimeSpan.FromMilliseconds(Environment.TickCount64),
                latestDriverCrash,
                DateTime.UtcNow);
            // Auto-mine applies whenever background-silent mode is off; with it on, the netbar
            // mode must allow mining on boot.
            var automaticMine = settings.AutoMine &&
                                (!settings.SingleBackgroundSilent || NetbarPolicy.AutoMineOnBoot(mode));
            // Always clear the marker after successful boot-marker inspection.
            if (exitedForUpdate)
                Settings.Update(settings => settings.ExitedForUpdate = false, "update-resumed");
            // Checkpoint-only mode follows the restored intent alone; otherwise a prior Running
            // intent or expected mining is weighed against the manual-skip and auto-mine rules.
            var restore = _restoreCheckpointOnly
                ? snapshot.Intent == RunIntent.Running
                : MiningStartupIntentPolicy.ShouldRestore(
                    snapshot.Intent == RunIntent.Running || settings.ExpectedMining,
                    skipManualStart,
                    automaticMine);
            // A Running intent that should not be restored is paused to Stopped, which is recorded
            // through the runtime.
            if (!restore)
                return snapshot.Intent == RunIntent.Running
                    ? await Runtime.PauseAsync(RunIntent.Stopped, cancellation)
                    : snapshot;
            // With no wallet configured nothing is started and the snapshot is returned unchanged.
            if (string.IsNullOrWhiteSpace(settings.Wallet)) return snapshot;
            return await Mining.RecoverAsync(cancellation);
        } finally {
            // Runs on every path, including early returns and exceptions, so the mining
            // coordinator always learns that the startup decision is over.
            Mining.CompleteStartupDecision();
        }
    }
    public async Task StartAsync(CancellationToken cancellation) {
        // The caller's token cancels _stop, the token every started service receives.
        cancellation.Register(_stop.Cancel);
        await _domainsLifecycle.WaitAsync(cancellation);
        try {
            ObjectDisposedException.ThrowIf(_disposed != 0, this);
            // Domains start under the lifecycle lock, and _started is set afterwards, so a
            // concurrent fleet registration either joins this loop or starts itself.
            foreach (var domain in Dispatcher.Domains) await domain.StartAsync(_stop.Token);
            _managedExecution.StartHealthMonitor();
            _started = true;
        } finally { _domainsLifecycle.Release(); }
        // These services start outside the lock, after all domains.
        await Netbar.StartAsync(_stop.Token);
        await Schedule.StartAsync(_stop.Token);
        await Logs.StartAsync(_stop.Token);
        await IdleHeartbeat.StartAsync(_stop.Token);
        try {
            // Component validation or carrier start failures are only reported; a failed
            // validation skips the carrier and leaves the host running.
            Mining.ValidateComponent();
            Diagnostics.StartCarrier(
                _miningComponent.Executable,
                _miningComponent.InstallRoot);
        }
        catch (Exception e) { Diagnostics.Report("fault-delivery-component", e); }
    }
    public async ValueTask DisposeAsync() {
        // Later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // Stop ingress before waiting on workers.
        _stop.Cancel();
        // The runtime and idle heartbeat are disposed before the lock is taken, so a registration
        // holding the lock cannot delay them.
        await Runtime.DisposeAsync();
        await IdleHeartbeat.DisposeAsync();
        // Waited without a token, so teardown cannot be abandoned while a registration holds the
        // lock.
        await _domainsLifecycle.WaitAsync();
        try {
            if (Fleet != null) {
                var reason = Volatile.Read(ref _exitReason);
                if (reason != null) await Fleet.SendExitNoticeAsync(reason);
            }
            await Netbar.DisposeAsync();
            await Schedule.DisposeAsync();
            // Reverse order means domains registered later, such as the fleet, are torn down
            // first.
            foreach (var domain in Enumerable.Reverse(Dispatcher.Domains)) await domain.DisposeAsync();
            if (_accounts != null) {
                // A failed or slow account-cache flush is recorded, not thrown, and the session is
                // still disposed.
                if (!await _accounts.FlushCacheAsync(TimeSpan.FromSeconds(2))) Diagnostics.Record(
                    "account-cache",
                    "save_pending",
                    "Latest account cache update could not be confirmed on disk.",
                    false);
                await _accounts.DisposeAsync();
            }
            // Runs after the domains and accounts are disposed, so the intent flush sees their
            // final changes; failure is only recorded.
            if (!await Runtime.FlushIntentAsync(TimeSpan.FromSeconds(2))) Diagnostics.Record("intent","save_pending","Latest mining intent could not be confirmed on disk.",false);
            await Logs.DisposeAsync();
            // Settings and diagnostics are disposed near the end so the earlier steps can still
            // record faults.
            await Settings.DisposeAsync();
            await Diagnostics.DisposeAsync();
            _instance.Dispose();
            _stop.Dispose();
        } finally { _domainsLifecycle.Release(); }
    }
}
