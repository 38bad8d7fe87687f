/*
 * Parses paired command-line options into a control host, claims a single-instance lock beside the
 * state file, restores a saved run intent, and wires optional account, backend and mining services
 * before serving a named control pipe until cancelled. Which services exist depends on which
 * options are present: mining options build a ControlApplication that owns the runtime, and
 * without them a bare ControlRuntime is made. Backend health polling and mining recovery run as
 * background tasks while the pipe server holds Main. On exit the finally block cancels, disposes,
 * flushes with two-second limits, and disposes the backend owner last.
 */
using System.Text.Json;
using Torvovo.Control;

internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        // Options are stored by exact, case-sensitive key, and values are taken verbatim.
        var options = new Dictionary<string, string>(StringComparer.Ordinal);
        var recognized = new HashSet<string>(StringComparer.Ordinal) { "--pipe-name", "--state-file", "--client-root", "--account-backend", "--device-id", "--session-cache-dir", "--backend-component-file", "--backend-component-sha", "--backend-listen", "--backend-public-peers", "--mining-component-file", "--mining-component-sha", "--oc-helper-file", "--oc-helper-sha", "--settings-dir", "--product-version", "--control-component-version", "--restore-checkpoint-only" };
        // Arguments must come as name/value pairs, so an odd count such as three items is rejected
        // with exit code 2 before any parsing.
        if (args.Length % 2 != 0)
        {
            return 2;
        }
        for (var index = 0; index < args.Length; index += 2)
        {
            // An unknown name or a repeated name fails, because TryAdd returns false on a second
            // "--pipe-name", so duplicates never overwrite.
            if (!recognized.Contains(args[index]) || !options.TryAdd(args[index], args[index + 1]))
            {
                return 2;
            }
        }
        if (!options.TryGetValue("--pipe-name", out var pipeName) || !options.TryGetValue("--state-file", out var stateFileText))
        {
            return 2;
        }

        // In registration-only mode an account backend and a mining component are given but no
        // device id, so the account session is created only after a device is resolved. For
        // example, "--account-backend" plus "--mining-component-file" without "--device-id" gives
        // registrationOnly true and hasAccount false.
        var registrationOnly = options.ContainsKey("--account-backend") && !options.ContainsKey("--device-id") && options.ContainsKey("--mining-component-file");
        // In that mode the account check below is skipped. Otherwise naming either account option
        // demands all three of client root, account backend and device id.
        var hasAccount = (options.ContainsKey("--account-backend") || options.ContainsKey("--device-id")) && !registrationOnly;
        string[] accountOptions = ["--client-root", "--account-backend", "--device-id"];
        if (hasAccount && accountOptions.Any(option => !options.ContainsKey(option)))
        {
            return 2;
        }
        // Backend and mining each need their file and hash together plus a client root, and giving
        // only one of the pair fails.
        var hasBackend = options.ContainsKey("--backend-component-file") || options.ContainsKey("--backend-component-sha");
        if (hasBackend && new[] { "--backend-component-file", "--backend-component-sha", "--client-root" }.Any(option => !options.ContainsKey(option)))
        {
            return 2;
        }
        var hasMining = options.ContainsKey("--mining-component-file") || options.ContainsKey("--mining-component-sha");
        if (hasMining && new[] { "--mining-component-file", "--mining-component-sha", "--client-root" }.Any(option => !options.ContainsKey(option)))
        {
            return 2;
        }
        // The helper file and hash must both be present or both absent.
        if (options.ContainsKey("--oc-helper-file") != options.ContainsKey("--oc-helper-sha"))
        {
            return 2;
        }
        // The pipe name is limited to 128 characters and may contain no slashes, which keeps it a
        // single name segment.
        if (string.IsNullOrWhiteSpace(pipeName) || pipeName.Length > 128 || pipeName.IndexOfAny(['\\', '/']) >= 0)
        {
            return 2;
        }
        string stateFile;
        FileStream lease;
        try
        {
            // The state path is made absolute and its directory is created before the lock is
            // taken, so the lock file sits next to the state file.
            stateFile = Path.GetFullPath(stateFileText);
            Directory.CreateDirectory(Path.GetDirectoryName(stateFile)!);
            // The lock file opened with FileShare.None acts as a single-instance lease. A second
            // host fails to open it with a sharing violation (32) or lock violation (33) in the
            // low word of HResult (on Linux the lock refusal EWOULDBLOCK, 11), and exits 0 rather
            // than as an error.
            lease = new FileStream(stateFile + ".host.lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException error) when ((error.HResult & 0xFFFF) is 32 or 33 || !OperatingSystem.IsWindows() && error.HResult == 11)
        {
            return 0;
        }
        catch (Exception error)
        {
            // Other open failures are recorded (only when mining is configured) and rethrown, so
            // the process ends with an unhandled exception rather than an exit code.
            RecordEarlyFault("control-state-open", error);
            throw;
        }
        // The using declaration keeps the lock held until Main returns, after all cleanup in the
        // finally block.
        using var ownershipLease = lease;
        ControlApplication? application = null;
        RunIntent restoredIntent = default;
        var restoredRevision = 0L;
        LaunchPlan? saved = null;
        try
        {
            // Load faults are reported and ignored, and the host then starts with the default
            // intent, revision zero and no launch plan.
            if (File.Exists(stateFile))
            {
                var savedIntent = JsonSerializer.Deserialize<IntentState>(await File.ReadAllTextAsync(stateFile));
                if (savedIntent != null && Enum.IsDefined(savedIntent.Intent))
                {
                    // Negative stored revisions are clamped to zero.
                    restoredRevision = Math.Max(0, savedIntent.Revision);
                    // A saved Exiting intent is not adopted and the default intent is kept. Only
                    // its revision carries over, so later saves still count up from it.
                    if (savedIntent.Intent != RunIntent.Exiting)
                    {
                        restoredIntent = savedIntent.Intent;
                        saved = savedIntent.Launch;
                    }
                }
            }
        }
        catch (Exception error)
        {
            Report("load-run-intent", error);
        }
        using var shutdown = new CancellationTokenSource();
        // Ctrl+C is intercepted so the process does not end at once. It cancels the shared token
        // and lets the finally block run.
        Console.CancelKeyPress += (_, event_) => { event_.Cancel = true; shutdown.Cancel(); };
        // Account calls use a client with no proxy, no automatic redirects and no client-side
        // timeout.
        using var accountHttp = new HttpClient(new SocketsHttpHandler
        {
            UseProxy = false,
            AllowAutoRedirect = false,
        }) { Timeout = Timeout.InfiniteTimeSpan };

        // These local functions capture stateFile, options and application. Report reads
        // application when it is called, so faults after construction go to the application's
        // diagnostics and earlier ones go to the early-fault record and stderr.
        async Task PersistCheckpoint(RuntimeCheckpoint checkpoint, CancellationToken cancellation)
            => await ControlIntentPersistence.SaveAsync(stateFile, checkpoint, cancellation);
        // Early faults are recorded only when mining is configured, tagged with the product and
        // control versions if they were given.
        void RecordEarlyFault(string phase, Exception error)
        {
            if (hasMining)
                ControlHostDiagnostics.RecordEarlyStartupFault(phase, error, options.GetValueOrDefault("--product-version"), options.GetValueOrDefault("--control-component-version"));
        }
        void Report(string phase, Exception error)
        {
            if (application is not null)
            {
                application.Diagnostics.Report(phase, error);
                return;
            }
            RecordEarlyFault(phase, error);
            // Only the phase and the exception type name are written, as one JSON line, and write
            // failures are swallowed so reporting itself never throws.
            try { Console.Error.WriteLine(JsonSerializer.Serialize(new { phase, type = error.GetType().Name })); } catch { }
        }

        AccountSessionService? accounts = null;
        HostAccountRegistrationService? registration = null;
        BackendProcessOwner? backendOwner = null;
        // Account and backend setup failures are recorded with their phase and rethrown, so
        // startup stops before reaching the pipe.
        try { if (hasAccount) accounts = ControlAccountBootstrap.Create(accountHttp, new Uri(options["--account-backend"]), options["--device-id"], options["--client-root"], Report, options.GetValueOrDefault("--session-cache-dir")); }
        catch (Exception error) { RecordEarlyFault("control-account-initialize", error); throw; }
        // The output callback reads application lazily, so lines that arrive before the
        // application exists are dropped by the null-conditional call.
        try { if (hasBackend) backendOwner = BackendBootstrap.Create(options["--client-root"], options["--backend-component-file"], options["--backend-component-sha"], Report, options.GetValueOrDefault("--backend-listen"), options.GetValueOrDefault("--backend-public-peers"), options.GetValueOrDefault("--settings-dir"), (line, error) => application?.Diagnostics.BackendOutput(line, error)); }
        catch (Exception error) { RecordEarlyFault("control-backend-initialize", error); throw; }
        if (hasMining)
        {
            try
            {
                // Both environment variables are set for the process before the application is
                // built, exposing the pipe name and the absolute client root.
                Environment.SetEnvironmentVariable("TORVOVO_CONTROL_PIPE", pipeName);
                Environment.SetEnvironmentVariable("TORVOVO_CLIENT_ROOT", Path.GetFullPath(options["--client-root"]));
                // The mining component's policy URL is built from the backend listen address,
                // falling back to BackendBootstrap.DefaultListen. Restore-checkpoint-only is
                // turned on only by the exact text "true".
                application = new ControlApplication(new ControlProductOptions(options["--client-root"], stateFile, new HostMiningComponent(options["--mining-component-file"], options["--mining-component-sha"], options["--client-root"], "http://" + options.GetValueOrDefault("--backend-listen", BackendBootstrap.DefaultListen) + "/v1/policy"), options.GetValueOrDefault("--oc-helper-file"), options.GetValueOrDefault("--oc-helper-sha"), options.GetValueOrDefault("--settings-dir"), options.GetValueOrDefault("--device-id"), options.GetValueOrDefault("--product-version", "0.3.38"), options.GetValueOrDefault("--control-component-version"), options.GetValueOrDefault("--restore-checkpoint-only") == "true"), PersistCheckpoint, restoredIntent, restoredRevision, saved, backendOwner);
            }
            catch (Exception error) { RecordEarlyFault("control-initialize", error); throw; }
            // With a known device the fleet is registered at once with the existing session, and
            // executed commands are logged to config/fleet-executed.jsonl.
            if (accounts is not null)
                application.RegisterFleet(accounts, new HostFleetRuntimeAdapter(application, options["--client-root"]), Path.Combine(options["--client-root"], "config", "fleet-executed.jsonl"));
            if (registrationOnly)
            {
                var app = application;
                // The application is told to wait for an account, and a second mining component
                // with an empty policy URL serves only to resolve the existing device index.
                app.AwaitAccountRegistration();
                var component = new HostMiningComponent(options["--mining-component-file"], options["--mining-component-sha"], options["--client-root"], "");
                registration = new HostAccountRegistrationService(ct => ExistingDeviceIndexResolver.ResolveAsync(component, Report, ct), async (device, ct) =>
                {
                    // Once a device is found, a session is created and registered. accounts is
                    // assigned only after success, and the session is disposed if registration
                    // throws.
                    var created = ControlAccountBootstrap.Create(accountHttp, new Uri(options["--account-backend"]), device, options["--client-root"], Report, options.GetValueOrDefault("--session-cache-dir"));
                    try { await app.RegisterFleetAsync(created, new HostFleetRuntimeAdapter(app, options["--client-root"]), Path.Combine(options["--client-root"], "config", "fleet-executed.jsonl"), ct); accounts = created; }
                    catch { await created.DisposeAsync(); throw; }
                }, Report);
            }
        }
        // Without mining, a standalone ControlRuntime runs processes directly, and its output
        // callback finds application still null.
        var runtime = application?.Runtime ?? new ControlRuntime(new ProcessMiningExecution(Report), PersistCheckpoint, (line, error) => application?.Mining.Output(line, error), restoredIntent, restoredRevision, Report, saved);
        // Without an application nothing else drives the account session, so its resume loop is
        // started here and left running.
        if (accounts is not null && application is null)
            _ = accounts.ResumeUntilReadyAsync(shutdown.Token);

        try
        {
            // The application and registration start before the background loops and the pipe
            // server.
            if (application is not null) await application.StartAsync(shutdown.Token);
            if (registration is not null) await registration.StartAsync(shutdown.Token);
            // The backend poll calls EnsureAsync every five seconds and reports a fault only when
            // its text changes. For example, faults A, A, null, A report A twice, because null
            // resets the previous value.
            if (hasBackend) _ = Task.Run(async () =>
            {
                try
                {
                    var owner = backendOwner;
                    string? previous = null;
                    while (!shutdown.IsCancellationRequested)
                    {
                        BackendSnapshot snapshot = await owner!.EnsureAsync(shutdown.Token);
                        string? current = snapshot.Fault ?? snapshot.RoutingFault;
                        if (current != null && current != previous)
                            Report("backend-availability", new IOException(snapshot.HttpStatus is int status ? $"{current} (HTTP {status})" : current));
                        previous = current;
                        await Task.Delay(TimeSpan.FromSeconds(5), shutdown.Token);
                    }
                }
                catch (OperationCanceledException) when (shutdown.IsCancellationRequested) { }
                catch (Exception error) { Report("backend-lifecycle", error); }
            });
            _ = Task.Run(async () =>
            {
                try
                {
                    // Recovery goes through the runtime directly or through the application's
                    // restore path, and a "launch_plan_missing" result is reported rather than
                    // thrown.
                    var recovered = application is null ? await runtime.RecoverInitialAsync(shutdown.Token) : await application.RestoreMiningIntentAsync(shutdown.Token);
                    if (recovered.FaultCode == "launch_plan_missing")
                        Report("recover-mining", new IOException("Saved run intent has no launch plan."));
                }
                catch (OperationCanceledException) when (shutdown.IsCancellationRequested) { }
                catch (Exception error) { Report("recover-mining", error); }
            });
            // The pipe server holds Main until cancellation. It is given a shutdown callback, plus
            // the account and dispatcher handlers only when those services exist.
            await new ControlPipeServer(pipeName, runtime, () => shutdown.Cancel(), Report, accounts is null ? null : accounts.HandleAsync, application is null ? null : application.Dispatcher.HandleAsync).RunAsync(shutdown.Token);
            return 0;
        }
        catch (Exception error) { Report("control-host", error); return 1; }
        finally
        {
            // Cancelling first signals the background loops before any service is disposed.
            shutdown.Cancel();
            // When an application exists it is disposed instead of the runtime it owns.
            if (application is not null) await application.DisposeAsync(); else await runtime.DisposeAsync();
            if (registration is not null) await registration.DisposeAsync();
            // The intent flush gets two seconds, and a timeout is reported rather than thrown.
            if (!await runtime.FlushIntentAsync(TimeSpan.FromSeconds(2)))
                Report("flush-run-intent", new IOException("Latest run intent could not be confirmed on disk before shutdown."));
            // Accounts are flushed and disposed here only when no application was built.
            if (accounts is not null && application is null)
            {
                if (!await accounts.FlushCacheAsync(TimeSpan.FromSeconds(2)))
                    Report("flush-account-cache", new IOException("Latest account cache update could not be confirmed before shutdown."));
                await accounts.DisposeAsync();
            }
            // The backend owner is disposed last, after the runtime and the intent flush.
            var exitingOwner = Volatile.Read(ref backendOwner);
            if (exitingOwner is not null) await exitingOwner.DisposeAsync();
        }
    }
}
