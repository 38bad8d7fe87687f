using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using LanviTia;

namespace Torvovo.Control;

/// <summary>
/// Owns the mining pipe actions (mining.start, mining.stop, mining.restart), the startup recovery
/// and the miner's output. The launch plan is built from the saved settings and the pool list
/// (tools/obvitor_pools.json) as the client's MiningLaunchPlanBuilder builds it.
/// </summary>
public sealed class HostMiningCoordinator : IControlDomain
{
    private const string StatusPrefix = "API: [status-json]";
    private static readonly Regex ShareLine = new(@"pool share accepted gpu=(\S+) accepted=(\d+) rejected=(\d+)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private readonly ControlRuntime _runtime;
    private readonly ControlSettingsOwner _settings;
    private readonly ControlEventJournal _events;
    private readonly ControlHostDiagnostics _diagnostics;
    private readonly HostMiningHealthFacts _health;
    private readonly HostMiningComponent _component;
    private readonly Action<string, Exception> _fault;
    private readonly Func<string?> _device;
    private static readonly HttpClient Http = new(new SocketsHttpHandler { UseProxy = false, AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(5)
    };
    private readonly TaskCompletionSource _startupDecided = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly string _workerSuffix = MiningLaunchChoices.GenerateRandomWorkerSuffix();
    private readonly object _gate = new();
    private readonly Dictionary<string, (long Accepted, long Rejected)> _shares = new(StringComparer.Ordinal);
    private ControlMiningSnapshot? _snapshot;
    private LaunchPlan? _plan;
    private JsonElement? _metrics;
    private DateTimeOffset? _metricsAt;
    private long _generation = -1;
    private HostMiningTelemetry? _observed;
    private Task _poll = Task.CompletedTask;

    public HostMiningCoordinator(ControlRuntime runtime, ControlSettingsOwner settings, ControlEventJournal events,
        ControlHostDiagnostics diagnostics, HostMiningHealthFacts health, HostMiningComponent component,
        Action<string, Exception> fault, Func<string?>? device = null)
    {
        _device = device ?? (static () => null);
        _runtime = runtime;
        _settings = settings;
        _events = events;
        _diagnostics = diagnostics;
        _health = health;
        _component = component;
        _fault = fault;
    }

    /// <summary>What the running miner was started with; null while no miner runs.</summary>
    public ControlMiningSnapshot? Snapshot
    {
        get
        {
            lock (_gate)
                return _snapshot is null || _runtime.Snapshot.MinerPid is null ? null
                    : _snapshot with { WaitingForServer = _metrics is null && _shares.Count == 0 };
        }
    }
    /// <summary>The miner's last status line: {"hr", "gpus": [{"id", "hr", "w", "t"}]}.</summary>
    public JsonElement? Metrics { get { lock (_gate) return _metrics; } }
    public DateTimeOffset? MetricsAt { get { lock (_gate) return _metricsAt; } }

    /// <summary>
    /// The run's hashrate and shares as the state shows them: the local backend's observation of
    /// this device's session while it is fresh, else what the miner's lines said; null before the
    /// first report.
    /// </summary>
    public JsonElement? Telemetry
    {
        get
        {
            lock (_gate)
            {
                if (_observed is { } observed && _snapshot is not null && DateTimeOffset.UtcNow - observed.ObservedAt <= TimeSpan.FromSeconds(90))
                    return observed.Metrics;
                if (_metrics is null && _shares.Count == 0) return null;
                var cards = _metrics is { } metrics && metrics.TryGetProperty("gpus", out var gpus) && gpus.ValueKind == JsonValueKind.Array
                    ? gpus.EnumerateArray().ToArray() : [];
                var total = cards.Sum(card => Rate(card, "hr"));
                return JsonSerializer.SerializeToElement(new
                {
                    hashrate = MiningHashrate.FormatHashrate(total > 0 ? total : _metrics is { } m ? Rate(m, "hr") : 0),
                    accepted = _shares.Values.Sum(share => share.Accepted),
                    rejected = _shares.Values.Sum(share => share.Rejected),
                    per_gpu = cards.Select(card => new
                    {
                        id = card.TryGetProperty("id", out var id) ? id.ToString() : "",
                        hashrate = MiningHashrate.FormatHashrate(Rate(card, "hr")),
                        temp_c = card.TryGetProperty("t", out var t) ? t.ToString() : "",
                        power_w = card.TryGetProperty("w", out var w) ? w.ToString() : "",
                        accepted = _shares.GetValueOrDefault(card.TryGetProperty("id", out var key) ? key.ToString() : "").Accepted,
                        rejected = _shares.GetValueOrDefault(card.TryGetProperty("id", out var key2) ? key2.ToString() : "").Rejected
                    }),
                    observed_at = _metricsAt
                });
            }
        }
    }

    /// <summary>A number, or a rate text such as "30.5 MH/s", in hashes per second.</summary>
    private static double Rate(JsonElement value, string name)
    {
        if (value.ValueKind != JsonValueKind.Object || !value.TryGetProperty(name, out var field)) return 0;
        if (field.ValueKind == JsonValueKind.Number) return field.TryGetDouble(out var number) && double.IsFinite(number) ? number : 0;
        return field.ValueKind == JsonValueKind.String ? MiningHashrate.ParseHashrateValue(field.GetString() ?? "").Value : 0;
    }

    public bool CanHandle(string action) => action is "mining.start" or "mining.stop" or "mining.restart";
    public Task StartAsync(CancellationToken hostLifetime)
    {
        _poll = PollSessionsAsync(hostLifetime);
        return Task.CompletedTask;
    }
    public async ValueTask DisposeAsync()
    {
        _startupDecided.TrySetResult();
        await _poll;
    }

    /// <summary>
    /// While a miner runs, reads the sessions the mining component reports to the local backend
    /// (GET /v1/sessions beside the policy URL) every 5 s and keeps this device's observation.
    /// </summary>
    private async Task PollSessionsAsync(CancellationToken lifetime)
    {
        if (!Uri.TryCreate(_component.PolicyUrl, UriKind.Absolute, out var policy)) return;
        var sessions = new Uri(policy, "/v1/sessions");
        while (!lifetime.IsCancellationRequested)
        {
            try { await Task.Delay(TimeSpan.FromSeconds(5), lifetime); }
            catch (OperationCanceledException) { return; }
            if (Snapshot is not { } mining || _device() is not { Length: > 0 } device) continue;
            try
            {
                using var response = await Http.GetAsync(sessions, lifetime);
                if (!response.IsSuccessStatusCode) continue;
                using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(lifetime));
                var observed = HostLocalMiningTelemetry.Read(document.RootElement, device, mining.Profile, mining.StartedUtc, DateTimeOffset.UtcNow);
                lock (_gate) _observed = observed;
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { return; }
            catch (Exception error) when (error is HttpRequestException or JsonException or OperationCanceledException) { }
        }
    }
    Task<ControlResponse> IControlDomain.HandleAsync(ControlRequest request, CancellationToken cancellation) => HandleAsync(request, cancellation);

    /// <summary>A start refused before launch, with the code the client maps to its text.</summary>
    private sealed class MiningStartRefused(string code, MiningValidationResult? validation = null) : Exception(code)
    {
        public string Code { get; } = code;
        public MiningValidationResult? Validation { get; } = validation;
    }

    public async Task<ControlResponse> HandleAsync(ControlRequest request, CancellationToken cancellation,
        Func<bool>? stillCurrent = null, Func<LaunchPlan, Action<string, bool>, CancellationToken, Task>? start = null)
    {
        // A pipe action waits for the boot decision, so it never races the start-up restore.
        await _startupDecided.Task.WaitAsync(cancellation);
        if (request.Action == "mining.stop")
        {
            SetExpectedMining(false);
            var stopped = await _runtime.PauseAsync(RunIntent.Stopped, cancellation);
            lock (_gate)
            {
                (_snapshot, _metrics, _metricsAt, _observed) = (null, null, null, null);
                _shares.Clear();
            }
            return new ControlResponse(request.Id, true, stopped);
        }
        var payload = request.Payload is { ValueKind: JsonValueKind.Object } raw
            ? JsonSerializer.Deserialize<ControlMiningStart>(raw, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new()
            : new ControlMiningStart();
        var before = _runtime.Snapshot;
        var expected = payload.ExpectedIntentRevision;
        if (expected is not null && expected != before.IntentRevision)
            return new ControlResponse(request.Id, false, before, "start_superseded");
        LaunchPlan plan;
        try
        {
            ValidateComponent();
            plan = payload.ApplySavedConfiguration || Volatile.Read(ref _plan) is not { } last ? BuildPlan(_settings.Current) : last;
        }
        catch (MiningStartRefused refused)
        {
            return new ControlResponse(request.Id, false, before, refused.Code)
            {
                Payload = refused.Validation is { } validation ? JsonSerializer.SerializeToElement(new { Validation = new { validation.English, validation.Chinese } }) : null
            };
        }
        catch (IOException error) { return new ControlResponse(request.Id, false, before, error.Message); }
        RuntimeSnapshot after;
        var launchedAt = DateTimeOffset.UtcNow;
        try
        {
            if (request.Action == "mining.restart")
                after = await _runtime.RestartPreparedIfCurrentAsync(plan, expected ?? before.IntentRevision, stillCurrent, start, cancellation);
            else
            {
                SetExpectedMining(true);
                after = expected is { } revision
                    ? await _runtime.StartIfCurrentAsync(plan, revision, cancellation)
                    : await _runtime.StartAsync(plan, cancellation);
            }
        }
        catch (Exception error) when (error is not OperationCanceledException || !cancellation.IsCancellationRequested)
        {
            _fault(request.Action, error);
            return new ControlResponse(request.Id, false, _runtime.Snapshot, _runtime.Snapshot.FaultCode ?? "mining_start_not_confirmed");
        }
        // No intent change means a newer start, stop or restart took over first.
        if (after.IntentRevision == before.IntentRevision && !(after.Intent == RunIntent.Running && after.MinerPid is not null))
            return new ControlResponse(request.Id, false, after, "start_superseded");
        var running = after.Intent == RunIntent.Running && after.Execution == ExecutionState.Running;
        // A start that found the miner already running leaves the run as it was.
        if (running && after.IntentRevision != before.IntentRevision) Launched(plan, after, launchedAt);
        return new ControlResponse(request.Id, running, after, running ? null : after.FaultCode ?? "mining_start_not_confirmed");
    }

    /// <summary>Start-up restore: the saved settings give a fresh plan, else the saved plan relaunches.</summary>
    public async Task<RuntimeSnapshot> RecoverAsync(CancellationToken cancellation)
    {
        var before = _runtime.Snapshot;
        LaunchPlan plan;
        try
        {
            ValidateComponent();
            plan = BuildPlan(_settings.Current);
        }
        catch (Exception error) when (error is MiningStartRefused or IOException)
        {
            _fault("recover-mining", error);
            return before.Intent == RunIntent.Running ? await _runtime.RecoverInitialAsync(cancellation) : before;
        }
        SetExpectedMining(true);
        var launchedAt = DateTimeOffset.UtcNow;
        var after = await _runtime.StartIfCurrentAsync(plan, before.IntentRevision, cancellation);
        if (after.Intent == RunIntent.Running && after.Execution == ExecutionState.Running) Launched(plan, after, launchedAt);
        _events.Publish("mining", "recovered", null, false, JsonSerializer.SerializeToElement(new { after.Intent, after.Execution }));
        return after;
    }

    public void CompleteStartupDecision() => _startupDecided.TrySetResult();

    /// <summary>The component must exist and match the SHA-256 the host was given.</summary>
    public void ValidateComponent()
    {
        if (string.IsNullOrWhiteSpace(_component.Sha256)) throw new IOException("mining_component_integrity_missing");
        if (!File.Exists(_component.Executable)) throw new IOException("mining_component_missing");
        using var file = new FileStream(_component.Executable, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (!Convert.ToHexString(SHA256.HashData(file)).Equals(_component.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new IOException("mining_component_integrity_failed");
    }

    public void Output(string line, bool error)
    {
        _diagnostics.Output(line, error);
        _health.NoteOutput(line);
        try { Observe(line); }
        catch (Exception failure) { _fault("mining-output", failure); }
    }

    /// <summary>Reads the status, share and kernel launch lines the mining component prints.</summary>
    internal void Observe(string line)
    {
        var generation = _runtime.Snapshot.LaunchGeneration;
        lock (_gate)
        {
            // A new launch starts its counters afresh.
            if (generation != _generation)
            {
                _generation = generation;
                _shares.Clear();
                _metrics = null;
                _metricsAt = null;
            }
        }
        var text = line.TrimStart();
        if (text.StartsWith(StatusPrefix, StringComparison.OrdinalIgnoreCase))
        {
            using var document = JsonDocument.Parse(text[StatusPrefix.Length..]);
            if (document.RootElement.ValueKind != JsonValueKind.Object) return;
            lock (_gate)
            {
                _metrics = document.RootElement.Clone();
                _metricsAt = DateTimeOffset.UtcNow;
            }
            return;
        }
        if (ShareLine.Match(text) is { Success: true } share)
        {
            var counts = (long.Parse(share.Groups[2].Value, CultureInfo.InvariantCulture), long.Parse(share.Groups[3].Value, CultureInfo.InvariantCulture));
            lock (_gate) _shares[share.Groups[1].Value] = counts;
            _events.Publish("mining", "share_accepted", null, false, JsonSerializer.SerializeToElement(new
            {
                gpu = share.Groups[1].Value, accepted = counts.Item1, rejected = counts.Item2
            }));
            return;
        }
        if (CompatibilityTestRunner.IsKernelLaunchLine(text))
            _events.Publish("mining", "kernel_started", null, false);
    }

    /// <summary>The low-resource run while mining is idle, as the client starts it.</summary>
    public LaunchPlan IdleHeartbeatPlan()
    {
        var settings = _settings.Current;
        var arguments = new List<string>
        {
            "--root", _component.InstallRoot, "--policy-url", _component.PolicyUrl, "--idle-heartbeat",
            "--wallet", settings.Wallet ?? "", "--worker", MiningLaunchChoices.Worker(settings, _workerSuffix, Environment.MachineName),
            "--devices", Devices(settings), "--lang", Language(settings)
        };
        if (!string.IsNullOrWhiteSpace(settings.Profile)) arguments.AddRange(["--profile", settings.Profile.Trim()]);
        return new LaunchPlan(_component.Executable, _component.InstallRoot, [.. arguments]);
    }

    private static string Devices(Settings settings) => string.IsNullOrWhiteSpace(settings.Devices) ? "all" : settings.Devices.Trim();
    private static string Language(Settings settings) => settings.Language?.StartsWith("zh", StringComparison.OrdinalIgnoreCase) == true ? "zh" : "en";

    /// <summary>The pool list the client ships (tools/obvitor_pools.json); it also sets up the wallet checks.</summary>
    private Dictionary<string, PoolProfile> LoadPools()
    {
        var path = ToolEnv.ResolveToolPath(_component.InstallRoot, "obvitor_pools.json");
        try
        {
            var text = PoolTableSource.ResolveTextFromBundled(path);
            return string.IsNullOrWhiteSpace(text) ? new() : MiningPoolCatalog.Load(text);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            _fault("pool-list", error);
            return new();
        }
    }

    internal LaunchPlan BuildPlan(Settings settings)
    {
        var pools = LoadPools();
        if (string.IsNullOrWhiteSpace(settings.Profile) || !pools.TryGetValue(settings.Profile.Trim(), out var profile))
            throw new MiningStartRefused("pool_unavailable");
        var name = settings.Profile.Trim();
        var coin = MiningPoolSelection.ProfileCoin(profile);
        var validation = MiningConfigurationValidator.Validate(coin, profile.PoolFamily, settings.Wallet, false);
        if (!validation.IsValid) throw new MiningStartRefused("mining_identity_invalid", validation);
        var row = PoolRow.From(name, profile);
        if (!MiningPoolSelection.PoolSupportsMiner(row, settings.MinerSoftware))
            throw new MiningStartRefused("miner_pool_incompatible");
        var miner = string.IsNullOrWhiteSpace(settings.MinerSoftware) || settings.MinerSoftware.Equals("auto", StringComparison.OrdinalIgnoreCase)
            ? row.NormalizedMiner : MiningPoolSelection.NormalizeMiner(settings.MinerSoftware);
        var transport = MiningNetworkSettings.NormalizeTransport(settings.Transport);
        if (transport == "relay" && !MiningNetworkSettings.HasCfEndpoint(settings.CfRelayUrl))
            throw new MiningStartRefused("relay_endpoint_missing");
        var worker = MiningLaunchChoices.Worker(settings, _workerSuffix, Environment.MachineName);
        var kernel = MiningLaunchChoices.ResolveKernelVersion(miner, settings.KernelVersions.GetValueOrDefault(miner), name);
        // The saved node choice and custom nodes reach the wrapper as the client's direct start passes them.
        var nodes = new List<string>();
        try
        {
            if (transport == "direct")
                nodes.AddRange([.. CustomPoolNode.LaunchArguments(settings.DirectNodeProfile, settings.CustomPoolNodes, settings.DirectTls),
                    .. CustomPoolNode.RecoveryArguments(settings.CustomPoolNodes, string.IsNullOrWhiteSpace(profile.Coin) ? "OBVITOR" : profile.Coin,
                        profile.PoolFamily, settings.DirectNodeProfile, settings.DirectTls)]);
        }
        catch (DirectNodeConfigurationException error) { throw new MiningStartRefused(error.Code); }
        var selected = new ApprovedMiningLaunchSnapshot(_component.InstallRoot, _component.PolicyUrl, name, miner, transport, worker,
            Devices(settings), settings.DirectTls, profile.PoolFamily, Language(settings),
            kernel.Length > 0 ? ["--miner-version", kernel] : [], nodes, [], []);
        return new LaunchPlan(_component.Executable, _component.InstallRoot, [.. MiningLaunchPlanBuilder.Build(settings, selected)], null,
            new ControlMiningSnapshot(name, miner, coin, worker, transport, kernel, DateTimeOffset.UtcNow));
    }

    private void Launched(LaunchPlan plan, RuntimeSnapshot state, DateTimeOffset launchedAt)
    {
        Volatile.Write(ref _plan, plan);
        lock (_gate) { _snapshot = plan.Mining! with { StartedUtc = launchedAt }; _observed = null; }
        _events.Publish("mining", "started", null, false, JsonSerializer.SerializeToElement(new
        {
            plan.Mining!.Profile, plan.Mining.Miner, plan.Mining.Coin, plan.Mining.Worker, state.MinerPid
        }));
    }

    /// <summary>The saved wish to mine, which the boot restore reads when the state file has none.</summary>
    private void SetExpectedMining(bool expected)
    {
        try
        {
            if (_settings.Current.ExpectedMining != expected)
                _settings.Update(settings => settings.ExpectedMining = expected, "mining");
        }
        catch (ObjectDisposedException) { }
    }
}
