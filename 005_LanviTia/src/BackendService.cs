/*
 * Starts the local backend server when its health check fails and reports progress through events.
 * EnsureReadyAsync holds a shared launch gate, probes health, declines to start a second process,
 * verifies the executable, builds its arguments and routing, starts it and polls health.
 * IsOnlineAsync is the single health path; every failure passes through Failed, which sets
 * LastFailure before raising Fault. GetJsonAsync reads backend responses over one shared client.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace LanviTia;

public sealed class BackendService
{
    /// <summary>
    /// Shared by all GetJsonAsync calls; the client timeout is off so the 45-second token in each
    /// call sets the limit.
    /// </summary>
    private static readonly HttpClient Http = new(CreateLoopbackHandler())
    {
        Timeout = Timeout.InfiniteTimeSpan,
    };
    internal const string DataPeerUrls = "https://203.0.113.10:8080";
    private const string HkDataPeerCertSha256 =
        "a385c6dbe8f3c0b0d8f93c2e021d273d8b70431ce376b1b81b823069475ac38e";
    public static string BackendBase => ClientProfile.BackendBase;

    private readonly string _root;
    private Process? _serverProcess;
    private readonly Uri _health;

    /// <summary>
    /// Requests skip any system proxy, and a redirect response is returned as-is instead of being
    /// followed.
    /// </summary>
    internal static HttpClientHandler CreateLoopbackHandler() => new()
    {
        UseProxy = false,
        AllowAutoRedirect = false,
    };

    public event Action<string>? Status;
    internal event Action<BackendFailure>? Fault;
    internal BackendReadiness LastReadiness { get; private set; }
    internal BackendFailure? LastFailure { get; private set; }

    /// <summary>
    /// LastFailure is set before Fault fires, and handler exceptions are swallowed so a subscriber
    /// cannot abort startup or a probe.
    /// </summary>
    private void Failed(BackendFailure failure)
    {
        LastFailure = failure;
        try { Fault?.Invoke(failure); } catch { }
    }

    public BackendService(string root) : this(root, new Uri(BackendBase + "/healthz")) { }

    internal BackendService(string root, Uri health)
    {
        _root = root;
        _health = health;
    }

    public async Task<bool> EnsureReadyAsync()
    {
        await TrustedBackendProcess.LaunchGate.WaitAsync();
        try
        {
            CleanupStale();
            if (await IsOnlineAsync())
            {
                LastFailure = null;
                return true;
            }

            // Offline but a process is already running, launched here or registered elsewhere:
            // return false rather than start a second one.
            if (HasLiveLaunchedProcess() || TrustedBackendProcess.Current() != null)
                return false;

            string server = ToolEnv.ResolveToolPath(_root, "obvitor-server.exe");
            if (!File.Exists(server))
            {
                Failed(new BackendFailure("component-file", "component_file_missing"));
                Status?.Invoke("本地服务未启动：核心组件不存在");
                return false;
            }

            using VerifiedBackendFile? verifiedBackend =
                TrustedBackendProcess.VerifyFile(server, out BackendFailure? verificationFailure);
            // Null means the file was rejected; the failure is recorded only when one was
            // supplied.
            if (verifiedBackend == null)
            {
                if (verificationFailure != null)
                    Failed(verificationFailure);
                return false;
            }

            Directory.CreateDirectory(Path.Combine(_root, "server-state"));
            var psi = new ProcessStartInfo
            {
                FileName = server,
                WorkingDirectory = _root,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            foreach (string argument in BackendLaunchPlanBuilder.BaseArguments(
                _root, ClientProfile.BackendListen))
                psi.ArgumentList.Add(argument);
            // TryApply runs on the thread pool and may edit psi; when it fails its message is
            // shown and remote routing is disabled for the child, as it also is when
            // --fleet-core-only is among the arguments.
            var (remoteApplied, remoteStatus) = await Task.Run(() =>
            {
                bool applied = FleetRouting.TryApply(psi, server, false, out string status);
                return (applied, status);
            });
            if (!remoteApplied)
                Status?.Invoke(remoteStatus);
            TrustedBackendProcess.ConfigureServer(psi, server);
            ToolEnv.ApplySavedNetworkForChildProcess(psi);
            if (!remoteApplied || psi.ArgumentList.Contains("--fleet-core-only"))
                FleetRouting.DisableRemoteForChild(psi);

            try
            {
                _serverProcess = new Process { StartInfo = psi, EnableRaisingEvents = true };
                _serverProcess.Start();
                // A registration failure is recorded but stops neither the process nor the
                // polling.
                if (!TrustedBackendProcess.Register(_serverProcess, verifiedBackend,
                        out BackendFailure? registrationFailure) &&
                    registrationFailure != null)
                    Failed(registrationFailure);
                // Up to 12 polls 250 ms apart, about 3 seconds plus each probe's wait of up to 2
                // seconds; an early exit fails at once with its exit code.
                for (int i = 0; i < 12; i++)
                {
                    await Task.Delay(250);
                    if (_serverProcess.HasExited)
                    {
                        Failed(new BackendFailure("process-exit", "local_process_exited",
                            ExitCode: _serverProcess.ExitCode));
                        return false;
                    }
                    if (await IsOnlineAsync())
                    {
                        LastFailure = null;
                        Status?.Invoke("本地服务已启动");
                        return true;
                    }
                }

                // Still not healthy after the last poll: the process is left running and the
                // caller gets false.
                Status?.Invoke("本地服务启动中，请稍后刷新");
                Failed(new BackendFailure("process-health", "started_process_health_unavailable"));
                return false;
            }
            catch (Exception ex)
            {
                Failed(BackendFailure.FromException("process-start", "local_process_start_failed", ex));
                Status?.Invoke("本地服务启动失败：" + LogSanitizer.Redact(ex.Message, true));
                return false;
            }
        }
        finally
        {
            TrustedBackendProcess.LaunchGate.Release();
        }
    }

    public async Task<bool> IsOnlineAsync()
    {
        BackendReadiness readiness = await BackendReadinessProbe.CheckAsync(
            _health, TimeSpan.FromSeconds(2));
        LastReadiness = readiness;
        if (readiness.Ready)
            LastFailure = null;
        if (readiness.Failure != null)
            Failed(readiness.Failure);
        return readiness.Ready;
    }

    public async Task<string?> GetJsonAsync(string pathAndQuery)
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(45));
            using HttpResponseMessage resp = await Http.GetAsync(BackendBase + pathAndQuery, cts.Token);
            // Only a 2xx body is returned; other statuses, timeouts and any exception all give
            // null.
            return resp.IsSuccessStatusCode ? await resp.Content.ReadAsStringAsync(cts.Token) : null;
        }
        catch { return null; }
    }

    private void CleanupStale()
    {
        // A prior backend may still own its loopback listener after a client exits.
        // Killing by image name or visible window would affect an unrelated existing
        // backend, so startup deliberately never terminates it.
    }

    private bool HasLiveLaunchedProcess()
    {
        // False when nothing was launched, the process has exited, or querying it throws.
        try { return _serverProcess is { HasExited: false }; }
        catch { return false; }
    }
}
