/*
 * Handles the Start and Stop buttons, a step-by-step connectivity test, TCP latency probing that
 * picks a direct pool node, and compatibility tests that launch a wrapper executable and classify
 * its output. A compatibility test flows from TestVisible_Click, or any caller of
 * RunCompatibilityTestAsync, through RunWrapperTest, which builds a ProcessStartInfo from
 * BuildCompatibilityTestArgs and hands it to CompatibilityTestRunner.Run with ClassifyTestOutput
 * as the classifier. Starting flows from Start_Click through StartMining and
 * StartMiningSafelyAsync into StartMiningAsync. The shared flags _isMining, _isTesting and
 * _startingMining gate each path, so tests refuse to run while mining and a second start is
 * rejected while one is in progress.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace LanviTia;

public partial class MainWindow : Window
{
    /// <summary>
    /// Resolves the selected value as a string. For a ComboBoxItem it returns the Tag when it is
    /// non-null, even if that Tag is an empty string, otherwise the Content, otherwise the
    /// fallback. Any other selected object gives its ToString(). With nothing selected it uses the
    /// typed text, trimmed. Example: an item with Tag "direct" and Content "Direct" yields
    /// "direct".
    /// </summary>
    private string ComboValue(ComboBox combo, string fallback)
    {
        // For ComboBoxItem-backed controls, read Tag first and fallback to content.
        if (combo.SelectedItem is ComboBoxItem item)
        {
            var tag = item.Tag?.ToString();
            if (tag != null)
            {
                return tag;
            }

            return item.Content?.ToString() ?? fallback;
        }

        if (combo.SelectedItem != null)
        {
            return combo.SelectedItem.ToString() ?? fallback;
        }

        // With no selection, typed text wins and SelectedValue is used only when the text is
        // blank; a blank or whitespace-only result yields the fallback.
        var text = string.IsNullOrWhiteSpace(combo.Text) ? combo.SelectedValue?.ToString() : combo.Text;
        return !string.IsNullOrWhiteSpace(text) ? (text.Trim()) : fallback;
    }

    private static string NormalizeDeviceSetting(string? value) =>
        DeviceInputRules.Normalize(value);

    /// <summary>
    /// Order matters: the click time and settings are recorded before the manual start is armed and
    /// mining begins. StartMining does not await, so this handler returns while startup is still
    /// running.
    /// </summary>
    private void Start_Click(object sender, RoutedEventArgs e)
    {
        var (hasCustomDuration, customDurationSeconds, _) = ReadUserInput();
        _userClickedStartUtc = DateTime.UtcNow;
        SaveSettingsFromUi(true);
        SetExpectedMining(true);
        // A custom duration is forwarded only when the user entered one; otherwise null is passed
        // so the armed start carries no duration.
        ArmManualMiningStart(
            MiningStartSource.LocalButton,
            hasCustomDuration ? customDurationSeconds : (uint?)null);
        StartMining(MiningStartSource.LocalButton);
    }

    /// <summary>
    /// The expectation is cleared before StopMining runs, and the fleet report is kicked
    /// afterwards.
    /// </summary>
    private void Stop_Click(object sender, RoutedEventArgs e)
    {
        SetExpectedMining(false);
        StopMining();
        KickFleetReport();
    }

    /// <summary>
    /// This is an async void handler, so every exception is caught here; an unhandled one would
    /// surface on the dispatcher. The _isTesting check makes a click during a running test do
    /// nothing.
    /// </summary>
    private async void TestSelected_Click(object sender, RoutedEventArgs e)
    {
        if (_isTesting)
        {
            return;
        }

        try
        {
            SaveSettingsFromUi(false);
            AppendLog(Txt("Connectivity test requested.", "已点击测试连通性"));
            await RunConnectivityTestAsync();
        }
        catch (Exception ex)
        {
            AppendLog(FailUi("Connectivity test failed", "连通性测试失败", ex));
        }
    }

    /// <summary>
    /// Runs three checks in sequence, each of which throws on failure, so the first failing step
    /// ends the test. Node configuration errors get their own message; every other exception
    /// produces one generic message with no technical detail. It refuses to run while mining.
    /// </summary>
    private async Task RunConnectivityTestAsync()
    {
        if (_isMining)
        {
            AppendLog(Txt("Connectivity error: mining is running. Stop mining before testing.", "连通性错误：正在挖矿，请先停止后再测试"));
            return;
        }

        SetTestingState(true);
        var startedAt = DateTime.UtcNow;

        try
        {
            // 给用户一个明确的"测试中"反馈，至少显示更新后才开始真实检测。
            SettingsHintText.Text = Txt("Testing connectivity...", "正在测试连通性...");
            // Yielding at Render priority lets the "testing" hint paint before the first network
            // call blocks progress.
            await Dispatcher.Yield(DispatcherPriority.Render);
            AppendLog(Txt("Starting connectivity test.", "开始测试连通性"));

            // 1) 后端健康检查
            await this.GetJsonAsync<HealthResponse>("/healthz");
            AppendLog(Txt("Connectivity ok: local service is online.", "连通性正常：本地服务在线"));

            // 2) 政策 API
            await this.GetJsonAsync<object>("/v1/policy");
            AppendLog(Txt("Connectivity ok: runtime policy API is reachable.", "连通性正常：运行配置接口可访问"));

            // 3) 选中矿池的所选网络线路
            var transport = MiningNetworkSettings.NormalizeTransport(ComboValue(TransportBox, "direct"));
            // Any exception from the route probe falls into the catch blocks below, exactly as a
            // failed health or policy call does.
            await ProbeSelectedNetworkAsync(transport);
            AppendLog(Txt(
                "Selected network route is reachable. Use the miner compatibility test to verify pool jobs and shares.",
                "当前所选网络线路可达。矿池任务与份额请通过内核兼容性测试进一步确认。"
            ));

            AppendLog(Txt("Connectivity test passed.", "连通性测试通过"));
            SettingsHintText.Text = Txt("Connectivity test passed.", "连通性测试通过。");
        }
        catch (DirectNodeConfigurationException ex)
        {
            var message = DirectNodeConfigurationMessage(ex.Code);
            AppendLog(message);
            SettingsHintText.Text = message;
        }
        catch (Exception)
        {
            // Keep technical details out of the log.
            AppendLog(Txt("Connectivity test did not pass; please retry later.", "连通性测试未通过，请稍后重试。"));
            SettingsHintText.Text = Txt("Connectivity test did not pass; please retry later.", "连通性测试未通过，请稍后重试。");
        }
        finally
        {
            // Keeps the testing state visible for at least 800 ms. Example: a test that finishes
            // in 300 ms waits another 500 ms before SetTestingState(false); a test that takes 2 s
            // does not wait.
            var minimumDisplayTime = TimeSpan.FromMilliseconds(800);
            var elapsed = DateTime.UtcNow - startedAt;
            var remain = minimumDisplayTime - elapsed;
            if (remain > TimeSpan.Zero)
            {
                await Task.Delay(remain);
            }

            SetTestingState(false);
        }
    }

    /// <summary>
    /// Succeeds only by completing a TCP connect within 5 seconds and sends no data. A refusal
    /// throws, and so does the timeout, through cancellation.
    /// </summary>
    private static async Task TestTcpAsync(string host, int port)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        using var client = new System.Net.Sockets.TcpClient();
        await client.ConnectAsync(host, port, cts.Token);
    }

    /// <summary>
    /// 测量到 host:port 的 TCP 连接耗时（ms）。连不上返回 -1。用于"自动连接最近的可用节点"择优。
    /// </summary>
    private static async Task<double> MeasureTcpLatencyAsync(string host, int port, int timeoutMs = 4000)
    {
        try
        {
            using var cts = new CancellationTokenSource(timeoutMs);
            using var client = new System.Net.Sockets.TcpClient();
            // The stopwatch covers only ConnectAsync, so the figure includes name resolution and
            // the TCP handshake, not client construction.
            var sw = Stopwatch.StartNew();
            await client.ConnectAsync(host, port, cts.Token);
            sw.Stop();
            return sw.Elapsed.TotalMilliseconds;
        }
        catch
        {
            // Every failure, including the timeout cancellation, maps to the -1 sentinel. Callers
            // treat any negative value as unreachable.
            return -1;
        }
    }

    /// <summary>
    /// 纯择优：从（code, latencyMs）候选里挑延迟最低的可达 code。
    /// 全不可达（或列表为空）返回 null。
    /// </summary>
    internal static string? PickLowestLatency(IReadOnlyList<(string Code, double LatencyMs)> probes)
    {
        // Uses a strict less-than, so on a tie the earlier entry wins. Example:
        // [("a",-1),("b",30),("c",30),("d",12)] returns "d"; without "d" it returns "b". An empty
        // list or all-negative latencies leave best as null.
        string? best = null;
        var bestMs = double.MaxValue;
        foreach (var (code, ms) in probes)
        {
            if (ms >= 0 && ms < bestMs)
            {
                bestMs = ms;
                best = code;
            }
        }

        return best;
    }

    private static string StratumUri(string host, int port, bool tls) =>
        $"{(tls ? "stratum+ssl" : "stratum+tcp")}://{host}:{port.ToString(CultureInfo.InvariantCulture)}";

    /// <summary>
    /// Direct 模式下选择当前所选矿池或同生态、与内核兼容的直连节点。
    /// 并发测量所有候选的 TCP 连接耗时，可达者按节点优先级、再按延迟排序，取第一个；
    /// 若与当前所选不同，则切换矿池选择。
    /// 返回（实际使用的矿池 code, 其余可达节点的备用地址列表）。全不可达返回 (null, 空)。
    /// </summary>
    private async Task<(string? BestCode, List<string> FallbackUrls)> TryDirectPoolNodeAsync(
        string poolId, PoolProfile pool)
    {
        // The row is used only for its PoolFamily, which filters the other candidates. The miner
        // is resolved so that incompatible pools are excluded.
        var selected = PoolRow.From(poolId, pool);
        var miner = ResolveMinerForPool(poolId, ComboValue(MinerBox, "auto"));

        // 候选：当前所选矿池，加上同生态且与内核兼容的其它矿池。
        var candidates = new List<(string Code, string Host, int Port, bool Tls)>();
        // The selected pool is a candidate only when it has both a host and a port. If it lacks
        // either, the result can only be another pool's code.
        if (!string.IsNullOrWhiteSpace(pool.Host) && pool.Port is int selectedPort)
        {
            candidates.Add((poolId, pool.Host, selectedPort, pool.UpstreamTls));
        }
        // Other candidates come from the visible _pools rows, excluding the selected id
        // case-insensitively. Their host, port and TLS flag are read from _allPools, and rows
        // missing there or lacking a host or port are skipped.
        foreach (var row in _pools.Where(c =>
            !c.Id.Equals(poolId, StringComparison.OrdinalIgnoreCase)
            && c.PoolFamily.Equals(selected.PoolFamily, StringComparison.OrdinalIgnoreCase)
            && IsPoolCompatibleWithMiner(c, miner)))
        {
            if (_allPools.TryGetValue(row.Id, out var p) && !string.IsNullOrWhiteSpace(p.Host) && p.Port is int pport)
            {
                candidates.Add((row.Id, p.Host, pport, p.UpstreamTls));
            }
        }

        var outList = new List<string>();
        if (candidates.Count == 0)
        {
            return (null, outList);
        }

        // All candidates are probed concurrently, each giving up after the default 4000 ms.
        // WhenAll keeps the candidate order in the results.
        var probed = await Task.WhenAll(candidates.Select(async c =>
        {
            var rtt = await MeasureTcpLatencyAsync(c.Host, c.Port);
            return (c.Code, c.Host, c.Port, c.Tls, Rtt: rtt);
        }));

        // 只保留可达节点，按节点优先级、再按延迟排序。
        var alive = probed
            .Where(p => p.Rtt >= 0)
            .OrderBy(p => NodeSortKey(p.Code))
            .ThenBy(p => p.Rtt)
            .ToList();
        // Node priority from NodeSortKey dominates latency. A reachable node with a better sort
        // key at 80 ms is chosen over one at 20 ms, and latency only breaks ties in the sort key.
        var best = alive.Count > 0 ? alive[0].Code : null;
        if (best is null)
        {
            AppendLog(Txt("No reachable direct node right now; will retry.", "暂无可达的直连节点，将自动重试。"));
            return (null, outList);
        }

        // When the winner differs from the requested pool, the PoolBox selection is changed to it.
        // The returned code is the winner either way.
        if (!best.Equals(poolId, StringComparison.OrdinalIgnoreCase))
        {
            SelectComboText(PoolBox, best);
            AppendLog(Txt(
                "Switched to a faster reachable node.",
                "已切换到更快的可达节点。"));
        }
        else
        {
            AppendLog(Txt(
                $"Direct node {best} is the preferred reachable node.",
                $"直连节点 {best} 为优先可达节点。"));
        }

        // The fallbacks are every other reachable node, in the same priority-then-latency order,
        // formatted as stratum URIs. The best node is excluded, so the list is empty when only one
        // node answered.
        outList = alive
            .Where(p => !p.Code.Equals(best, StringComparison.OrdinalIgnoreCase))
            .Select(p => StratumUri(p.Host, p.Port, p.Tls))
            .ToList();

        return (best, outList);
    }

    /// <summary>
    /// Tests every distinct id in PoolBox, one after another. It refuses while mining, while a
    /// miner process is running, or while another test runs. Leftover project miner processes are
    /// cleaned up before the ids are read.
    /// </summary>
    private async void TestVisible_Click(object sender, RoutedEventArgs e)
    {
        if (_isTesting)
        {
            return;
        }

        if (_isMining || IsMinerProcessRunning())
        {
            AppendLog(Txt("Mining is running; compatibility testing cannot run now.", "正在运行，无法执行兼容性测试"));
            return;
        }

        try
        {
            SaveSettingsFromUi(false);
            CleanupProjectMinerProcesses(true);
            var miner = ComboValue(MinerBox, "auto");
            // An id is the item's Tag for ComboBoxItem entries and ToString() otherwise. Blank ids
            // are dropped, and Distinct uses the default case-sensitive comparison.
            var pools = ((ItemsControl)PoolBox).Items
                .Cast<object>()
                .Select(x =>
                {
                    if (x is ComboBoxItem item)
                    {
                        return item.Tag?.ToString() ?? string.Empty;
                    }

                    return x?.ToString() ?? string.Empty;
                })
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Distinct()
                .ToList();
            if (pools.Count == 0)
            {
                AppendLog(Txt("No compatible visible pools are available for testing.", "当前没有可测试的兼容矿池"));
                return;
            }

            // The testing state is entered only after confirming there is something to test, so
            // the empty-list return leaves it untouched.
            SetTestingState(true);

            try
            {
                AppendLog(Txt(
                    $"Testing {pools.Count} visible pool(s), miner={miner}.",
                    $"开始测试 {pools.Count} 个可见矿池，挖矿软件={miner}"));

                if (pools.Count > 1)
                {
                    var spacingSecs = (int)CompatibilityTestRunner.BatchStartSpacing.TotalSeconds;
                    AppendLog(Txt(
                        $"Pools are tested one at a time, about {spacingSecs}s apart, so the network is not hit with many connections at once.",
                        $"矿池逐个测试,每个间隔约 {spacingSecs} 秒,避免短时间内连接过于频繁被网络限制。"));
                }

                // Stays null until the first test actually launches, so no wait happens before the
                // first pool. It is reset only by tests that launched, so skipped pools do not use
                // up spacing.
                Stopwatch? sinceLastStart = null;
                foreach (var pool in pools)
                {
                    // 只等待上一次真实启动之后尚未用完的间隔；若间隔时间已自然够了，便立即启动。
                    if (sinceLastStart is not null)
                    {
                        // The wait is whatever part of the batch spacing has not already elapsed
                        // since the last launch. It is polled in 500 ms steps so a mining start
                        // ends the wait within about half a second; the wait itself can run up to
                        // 500 ms past its target.
                        var wait = CompatibilityTestRunner.BatchWaitBeforeNext(sinceLastStart.Elapsed);
                        var waited = Stopwatch.StartNew();
                        while (waited.Elapsed < wait && !_isMining)
                        {
                            await Task.Delay(TimeSpan.FromMilliseconds(500));
                        }
                    }

                    // Checked after the wait and before every pool, so a mining start stops the
                    // batch before the next launch.
                    if (_isMining)
                    {
                        AppendLog(Txt("Mining started; compatibility testing stopped.", "已开始运行，兼容性测试已停止"));
                        break;
                    }

                    var thisStart = Stopwatch.StartNew();
                    // Passes manageState as false because this loop owns the testing state for the
                    // whole batch.
                    if (await RunCompatibilityTestAsync(pool, miner, false))
                    {
                        sinceLastStart = thisStart;
                    }
                }
                AppendLog(Txt("Visible pool compatibility testing completed.", "可见矿池兼容性测试完成"));
                return;
            }
            finally
            {
                // Cleanup runs only when not mining, so a mining session started during the batch
                // keeps its processes. The testing state is cleared in every case, including after
                // an exception.
                if (!_isMining)
                {
                    CleanupProjectMinerProcesses(true);
                }
                SetTestingState(false);
            }
        }
        catch (Exception ex)
        {
            AppendLog(FailUi("Visible pool test failed", "可见矿池测试失败", ex));
        }
    }

    /// <summary>
    /// 统一兼容性测试入口。返回值表示是否真的点火启动了测试（通过前置校验并启动了 wrapper）。
    /// 启动被跳过（运行中/钱包为空/校验不通过）时返回 false，不会消耗批量间隔。
    /// </summary>
    private async Task<bool> RunCompatibilityTestAsync(string poolId, string requestedMiner, bool manageState = true)
    {
        // Each early return reports false, which tells batch callers that no spacing should be
        // counted.
        if (_isMining)
        {
            AppendLog(Txt("Mining is running; compatibility testing cannot run now.", "正在运行，无法执行兼容性测试"));
            return false;
        }

        if (string.IsNullOrWhiteSpace(_settings.Wallet))
        {
            AppendLog(Txt("Wallet address is empty; compatibility testing was not started.", "钱包地址为空，未启动兼容性测试"));
            return false;
        }

        // Validation also supplies resolvedMiner, and that value, not requestedMiner, is what the
        // wrapper test and the log lines use.
        if (!ValidatePoolMinerSelection(poolId, requestedMiner, out var resolvedMiner, out var validationError))
        {
            AppendLog(Txt($"Compatibility test blocked: {validationError}", $"兼容性测试已阻止：{validationError}"));
            return false;
        }

        if (manageState)
        {
            SetTestingState(true);
        }

        var launched = false;
        try
        {
                AppendLog(Txt(
                    $"Compatibility test started: pool={poolId}, miner={resolvedMiner}, duration=20s after the mining kernel starts.",
                    $"兼容性测试开始：矿池={poolId}，挖矿软件={resolvedMiner}，时长=内核启动后 20s"));
                // Once launched is set, the method returns true whatever status the wrapper
                // reports; only an exception from the run prevents that return.
                launched = true;
                // Task.Run keeps the blocking wrapper run off the UI thread. The following
                // AppendLog runs after the await resumes on the WPF dispatcher context.
                var result = await Task.Run(() => RunWrapperTest(poolId, resolvedMiner));
                AppendLog(Txt(
                    $"Compatibility result: pool={poolId}, miner={resolvedMiner}, status={result.Status}, exitCode={result.ExitCode}, evidence={result.Evidence}",
                    $"兼容性结果：矿池={poolId}，挖矿软件={resolvedMiner}，状态={result.Status}，退出码={result.ExitCode}，证据={result.Evidence}"));
        }
        finally
        {
            // Cleanup after each test is skipped when mining has started; it uses false here,
            // whereas the batch handler uses true.
            if (!_isMining)
            {
                CleanupProjectMinerProcesses(false);
            }
            if (manageState)
            {
                SetTestingState(false);
            }
        }
        return launched;
    }

    /// <summary>
    /// Runs on a worker thread and produces a TestResult. The pool id can be replaced by
    /// SelectPoolForCoinFamilyMiner when it matches a visible row, while requestedPoolId keeps the
    /// original for the direct-node arguments. A missing wrapper gives "core-missing" and node
    /// configuration errors give "config-limit", both with exit code -1.
    /// </summary>
    private TestResult RunWrapperTest(string poolId, string miner)
    {
        var requestedPoolId = poolId;
        var selected = _pools.FirstOrDefault(p => p.Id.Equals(poolId, StringComparison.OrdinalIgnoreCase));
        if (selected != null)
        {
            poolId = SelectPoolForCoinFamilyMiner(_pools, _selectedCoin, selected.PoolFamily, miner, poolId);
        }

        var wrapper = ResolveToolPath("obvitor-wrapper.exe");
        if (!File.Exists(wrapper))
        {
            return new TestResult("core-missing", -1, "Core component not found");
        }

        // Example: pool id "ab_c.d" gives the worker "UI-TEST-AB-C-D"; longer results are cut to
        // 48 characters.
        var worker = "UI-TEST-" + poolId.ToUpperInvariant().Replace("_", "-").Replace(".", "-");
        if (worker.Length > 48)
        {
            worker = worker.Substring(0, 48);
        }

        // Both output streams are redirected as UTF-8 so the runner can pass the text to the
        // classifier, and no console window is shown.
        var psi = new ProcessStartInfo
        {
            FileName = wrapper,
            WorkingDirectory = _root,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            CreateNoWindow = true
        };

        // A custom kernel is passed only when it is enabled for this exact miner and a config
        // exists for it; a miner with no entry reads as disabled. An InvalidOperationException
        // from a relay without an endpoint is not converted to a TestResult and propagates to the
        // caller.
        foreach (var arg in BuildCompatibilityTestArgs(
            _root,
            _settings.Wallet,
            poolId,
            miner,
            worker,
            NormalizeDeviceSetting(_settings.Devices),
            BackendBase + "/v1/policy",
            MiningNetworkSettings.NormalizeTransport(_settings.Transport),
            _settings.DirectProxyAddr,
            _settings.CfRelayUrl,
            _settings.CustomKernelEnabled.GetValueOrDefault(miner) && _settings.CustomKernels.TryGetValue(miner, out var customKernel) ? customKernel : "",
            _settings.DirectTls))
        {
            psi.ArgumentList.Add(arg);
        }

        // Direct-node arguments are appended after the common ones; their configuration errors
        // become a "config-limit" result instead of an exception.
        if (MiningNetworkSettings.NormalizeTransport(_settings.Transport) == "direct")
        {
            try
            {
                foreach (var arg in DirectNodeLaunchArguments(poolId, requestedPoolId))
                    psi.ArgumentList.Add(arg);
            }
            catch (DirectNodeConfigurationException ex)
            {
                return new TestResult("config-limit", -1, DirectNodeConfigurationMessage(ex.Code));
            }
        }

        // Miners whose normalized id starts with "alphaminer" get exactly one attempt.
        if (NormalizeMiner(miner).StartsWith("alphaminer", StringComparison.OrdinalIgnoreCase))
        {
            psi.ArgumentList.Add("--max-attempts");
            psi.ArgumentList.Add("1");
        }
        DisableProxyForChildProcess(psi);
        try
        {
            // Validation runs after every argument has been added, so it checks the complete
            // command line.
            DirectNodeLaunchLimits.ValidateCommandLine(psi.FileName, psi.ArgumentList);
        }
        catch (DirectNodeConfigurationException ex)
        {
            return new TestResult("config-limit", -1, DirectNodeConfigurationMessage(ex.Code));
        }

        // The runner receives the phase and timeout budgets and calls ClassifyTestOutput with the
        // captured output and exit code to produce the result.
        return CompatibilityTestRunner.Run(
            psi,
            CompatibilityTestRunner.KernelPhase,
            CompatibilityTestRunner.StartupBudget,
            CompatibilityTestRunner.OuterTimeout,
            (output, exitCode) => ClassifyTestOutput(output, exitCode, miner));
    }

    /// <summary>
    /// Builds the wrapper's argument list without side effects. The transport is normalized first
    /// so the comparisons below see the normalized value. Example: transport "direct", directTls
    /// true, with no proxy or custom kernel, gives the fixed pairs followed by
    /// "--direct-local-proxy", "--direct-pool-transport", "tls". A relay transport with no CF
    /// endpoint throws InvalidOperationException.
    /// </summary>
    internal static IReadOnlyList<string> BuildCompatibilityTestArgs(
        string root,
        string wallet,
        string poolId,
        string miner,
        string worker,
        string devices,
        string policyUrl,
        string transport = "direct",
        string proxy = "",
        string cfRelayUrl = "",
        string customKernel = "",
        bool directTls = false)
    {
        transport = MiningNetworkSettings.NormalizeTransport(transport);
        var args = new List<string>
        {
            "--root", root,
            "--wallet", wallet,
            "--policy-url", policyUrl,
            "--profile", poolId,
            "--transport", transport,
            "--miner", miner,
            "--worker", worker,
            "--devices", devices,
            // duration is only a backstop for the wrapper.
            "--duration-seconds", CompatibilityTestRunner.WrapperBackstopSeconds.ToString(CultureInfo.InvariantCulture),
            "--stats-interval", "5"
        };
        if (transport == "direct")
        {
            args.Add("--direct-local-proxy");
            args.Add("--direct-pool-transport");
            args.Add(directTls ? "tls" : "tcp");
        }
        // The proxy address is added only for the direct transport; with any other transport it is
        // ignored.
        if (transport == "direct" && !string.IsNullOrWhiteSpace(proxy))
        {
            args.Add("--direct-proxy-addr");
            args.Add(proxy);
        }
        if (transport == "relay")
        {
            if (!MiningNetworkSettings.HasCfEndpoint(cfRelayUrl))
                throw new InvalidOperationException("CF endpoint is not configured.");
            args.Add("--cf-relay-url");
            args.Add(cfRelayUrl);
        }
        if (!string.IsNullOrWhiteSpace(customKernel))
        {
            args.Add("--custom-miner-config");
            args.Add(customKernel);
        }

        return args;
    }

    /// <summary>
    /// Checks run in a fixed order and the first match wins, so success signals outrank error
    /// keywords. Output containing both "share accepted" and "timeout" classifies as
    /// "verified-share". Matching is case-insensitive because the text is lowercased once.
    /// </summary>
    internal static TestResult ClassifyTestOutput(string output, int exitCode, string miner)
    {
        var lower = output.ToLowerInvariant();
        var minerId = NormalizeMiner(miner);

        if (lower.Contains("share accepted"))
        {
            return new TestResult("verified-share", exitCode, "share accepted");
        }

        // This check compares the miner string exactly as passed, not the normalized id.
        if (miner == "lpminer" && lower.Contains("authorize: ok"))
        {
            return new TestResult("authorized", exitCode, "authorize ok");
        }

        // AlphaMiner: difficulty_set, mining_params or challenge_solved show a completed handshake.
        if (minerId.StartsWith("alphaminer", StringComparison.OrdinalIgnoreCase))
        {
            if (lower.Contains("difficulty_set") || lower.Contains("mining_params")
                || lower.Contains("challenge_solved"))
            {
                return new TestResult("verified-handshake", exitCode, "alphaminer handshake");
            }
        }

        if (minerId == "srbminer"
            && (lower.Contains("pearl job received") || lower.Contains("job received")
                || lower.Contains("mining.notify")))
        {
            return new TestResult("verified-job", exitCode, "srbminer job received");
        }

        // The bare "difficulty" term also covers "set_difficulty", so any line mentioning
        // difficulty counts as a received job for wildrig.
        if (minerId == "wildrig"
            && (lower.Contains("new job") || lower.Contains("job received")
                || lower.Contains("mining.notify") || lower.Contains("set_difficulty")
                || lower.Contains("difficulty")))
        {
            return new TestResult("verified-job", exitCode, "wildrig job received");
        }

        if (lower.Contains("method not found") || lower.Contains("unknown method") || lower.Contains("malformed") || lower.Contains("not supported"))
        {
            return new TestResult("protocol-incompatible", exitCode, FirstEvidence(output));
        }

        if (lower.Contains("timeout") || lower.Contains("timed out") || lower.Contains("could not connect") || lower.Contains("no such host"))
        {
            return new TestResult("network-or-timeout", exitCode, FirstEvidence(output));
        }

        // With no recognized signal, exit code 0 gives "no-clear-signal" and any other code gives
        // "failed"; both carry the first output line as evidence.
        return exitCode == 0
            ? new TestResult("no-clear-signal", exitCode, FirstEvidence(output))
            : new TestResult("failed", exitCode, FirstEvidence(output));
    }

    /// <summary>
    /// Returns the first non-empty line, trimmed and cut to 160 characters. Example: a
    /// 200-character first line yields its first 160 characters. Empty output yields "", and a line
    /// of only spaces becomes "" after trimming.
    /// </summary>
    private static string FirstEvidence(string output)
    {
        var firstLine = output.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
        firstLine = firstLine.Trim();
        if (firstLine.Length <= 160)
        {
            return firstLine;
        }

        return firstLine[..160];
    }

    private void StartMining(MiningStartSource source)
    {
        // Fire-and-forget: the task is discarded, and StartMiningSafelyAsync catches its own
        // exceptions.
        _ = StartMiningSafelyAsync(false, source, null);
    }

    /// <summary>
    /// Wraps the start so failures never escape a discarded task. A failure is ignored when it
    /// belongs to an outdated generation or a stop request. It is otherwise passed to network
    /// recovery first, and if recovery does not take it, every start flag is reset and the error is
    /// shown and logged.
    /// </summary>
    private async Task StartMiningSafelyAsync(
        bool isAutoReconnect = false,
        MiningStartSource source = MiningStartSource.Background,
        string? expectedCloudOcPolicyKey = null)
    {
        try
        {
            await StartMiningAsync(isAutoReconnect, source, expectedCloudOcPolicyKey);
        }
        catch (Exception ex)
        {
            // A stale or stopped start must not clear the state of a newer start.
            if (_activeMiningStartGeneration != _miningReconnectGeneration || StartCancelledByStopRequest())
            {
                return;
            }

            if (TryScheduleNetworkStartupRecovery(ex)) return;

            _startingMining = false;
            _isMining = false;
            _restartPending = false;
            SetExpectedMining(false);
            SetLocalMiningError(ex.Message);
            SetMiningState(false);
            AppendLog(FailUi("Startup failed", "启动失败", ex));
        }
    }

    /// <summary>
    /// Returns silently during pending hardware recovery or exit, and with a log message when a
    /// start is already running. _startingMining is the reentry guard and is always cleared in
    /// finally. Manual starts reset the retry counter and show "Starting..."; auto-reconnects leave
    /// the button text alone.
    /// </summary>
    private async Task StartMiningAsync(
        bool isAutoReconnect,
        MiningStartSource source,
        string? expectedCloudOcPolicyKey)
    {
        // Do not launch while hardware recovery is pending or the window is exiting.
        if (_startupHardwareRecoveryPending || _allowExit) return;

        if (_startingMining)
        {
            AppendLog(Txt("Startup is already in progress.", "正在启动中，请稍候"));
            return;
        }

        _startingMining = true;
        NoteDriverWatchMiningStart(isAutoReconnect);
        NoteRestMiningStart(isAutoReconnect);
        // Slot data is cleared only for a fresh start; a restart while already mining keeps it.
        if (!_isMining)
        {
            _minerSlotBus.Clear();
        }
        // The current button content is saved so the finally block can restore it after a manual
        // start.
        var previousStartContent = StartButton.Content;
        if (!isAutoReconnect)
        {
            _malformedStartupRetryCount = 0; // a fresh manual start resets the repair retry budget
            StartButton.Content = Txt("Starting...", "启动中...");
        }
        // The UI shows the not-mining state while the start is in progress.
        SetMiningState(false);
        try
        {
            await StartMiningInternalAsync(isAutoReconnect, source, expectedCloudOcPolicyKey);
        }
        finally
        {
            _startingMining = false;
            if (!isAutoReconnect)
            {
                StartButton.Content = previousStartContent;
            }
            // Reflects whatever _isMining value the internal start left behind, whether it
            // succeeded or failed.
            SetMiningState(_isMining);
        }
    }
}
