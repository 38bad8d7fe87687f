using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using Torvovo.Control;

namespace LanviTia;

/// <summary>
/// Presentation helpers: the control host's settings round trip, pool statistics, sessions,
/// notices and the small readers the other MainWindow files share.
/// </summary>
public partial class MainWindow
{
    private const string KryptexPromoUrl = "https://pool.kryptex.com";
    private static string BackendBase => ClientProfile.BackendBase;
    private SessionsResponse? LatestSessionsResponse { get; set; }

    // ---- control host settings

    /// <summary>
    /// Sends one settings patch after the previous one finished, folding in a patch that could not
    /// be sent earlier; a failed send is kept for the next retry.
    /// </summary>
    private async Task<bool> SubmitResidentSettingsAsync(Task<bool>? previous, ControlSettingsPatch patch)
    {
        if (previous != null)
        {
            try { await previous; } catch { }
        }
        ControlSettingsPatch pending;
        lock (_residentSettingsGate)
        {
            pending = ControlHostUiConnection.CombinePending(_residentUnsentPatch, patch);
            _residentUnsentPatch = null;
        }
        try
        {
            var saved = await (_controlHost ?? throw new IOException("control_not_connected")).PatchSettingsAsync(pending);
            lock (_residentSettingsGate)
            {
                _residentSettingsQueued--;
                _residentSettings = saved;
                if (_residentSettingsQueued == 0) _residentUiDraft = saved;
                _residentSaveFailure = saved.FaultCode;
                _residentSaveRejected = false;
                _residentMiningSettingsRejected = false;
            }
            return true;
        }
        catch (Exception error)
        {
            lock (_residentSettingsGate)
            {
                _residentSettingsQueued--;
                _residentUnsentPatch = pending;
                _residentSaveFailure = (error as ControlUiRequestException)?.Code ?? "communication_unavailable";
                _residentSaveRejected = true;
                if (ControlHostUiConnection.AffectsMiningStart(pending)) _residentMiningSettingsRejected = true;
            }
            RecordClientFault("ui-settings", _residentSaveFailure!, error.GetType().Name);
            return false;
        }
    }

    /// <summary>Resends an unsent patch rebased on the host's latest settings; a stale one is dropped.</summary>
    private async Task<ControlSettingsSnapshot> RetryResidentSettingsAsync(ControlSettingsSnapshot latest)
    {
        ControlSettingsPatch? rebased;
        lock (_residentSettingsGate)
        {
            if (_residentUnsentPatch == null || _residentSettingsQueued > 0) return latest;
            rebased = ControlHostUiConnection.RebasePending(_residentUnsentPatch, latest);
            _residentUnsentPatch = null;
            if (rebased == null)
            {
                _residentSaveFailure = null;
                return latest;
            }
        }
        try
        {
            var saved = await _controlHost!.PatchSettingsAsync(rebased);
            lock (_residentSettingsGate)
            {
                _residentSaveFailure = saved.FaultCode;
                _residentSaveRejected = false;
            }
            return saved;
        }
        catch (Exception error)
        {
            lock (_residentSettingsGate) _residentUnsentPatch ??= rebased;
            RecordClientFault("ui-settings-retry", (error as ControlUiRequestException)?.Code ?? "communication_unavailable",
                error.GetType().Name);
            return latest;
        }
    }

    /// <summary>
    /// Applies an optional host snapshot on the UI thread, but only while the host epoch it was
    /// read in is still the current one.
    /// </summary>
    private async Task ApplyLatestOptionalSnapshotAsync(JsonElement snapshot, Action<JsonElement> apply)
    {
        var pending = new ResidentSnapshotApply
        {
            Owner = this,
            Epoch = _residentState?.Epoch,
            Apply = apply,
            Snapshot = snapshot.Clone(),
        };
        await Dispatcher.InvokeAsync(() =>
        {
            try { pending.ApplyIfCurrent(); }
            catch (Exception error) { RecordClientFault("ui-optional-apply", "projection_failed", error.GetType().Name); }
        });
    }

    // ---- pool statistics and sessions

    private async Task RefreshPoolStatsAsync()
    {
        if (IsF2PoolFamily(ComboValue(PoolFamilyBox, "")))
        {
            var request = _poolStatsRequests.Capture(CurrentPoolStatsContext());
            await RefreshF2PoolStatsAsync(WalletBox.Text, request);
            return;
        }
        ShowUnsupportedPoolStats();
    }

    private void ShowUnsupportedPoolStats()
    {
        ClearPoolStatsValues();
        PoolStatsGrid.Visibility = Visibility.Collapsed;
        SetPoolSource(null, null);
    }

    private void ClearPoolStatsValues()
    {
        PoolBalanceValue.Text = "—";
        PoolPaidValue.Text = "—";
        PoolHashrateValue.Text = "—";
        PoolWorkersValue.Text = "—";
        _poolSharesNa = false;
    }

    private void ApplyPoolSharesNaText()
    {
        if (_poolSharesNa) PoolPaidValue.ToolTip = Txt("This pool reports no share counts.", "此矿池不提供份额统计。");
    }

    /// <summary>Where the pool numbers come from ("refreshing…", "unavailable"); null hides it.</summary>
    private void SetPoolSource(string? en, string? zh = null)
    {
        PoolStatsGrid.ToolTip = en == null ? null : Txt("Pool data: " + en, "矿池数据：" + (zh ?? en));
    }

    /// <summary>The unit the miner reports for this coin (H/s or g/s), read from the latest sessions.</summary>
    private string HashUnitForCoin(string coin) =>
        (LatestSessionsResponse?.Sessions ?? new())
            .Where(s => _allPools.TryGetValue(s.PoolProfile, out var p)
                && MiningPoolSelection.ProfileCoinMatchesSelected(MiningPoolSelection.ProfileCoin(p), coin))
            .Select(s => MiningHashrate.ParseHashrateValue(s.Metrics.LastHashrate).Unit)
            .FirstOrDefault() ?? MiningHashrate.HashUnitHashes;

    /// <summary>Shows each running session's last hashrate and accepted/rejected shares.</summary>
    private void RenderSessions(List<SessionPayload> sessions)
    {
        _sessions = sessions.Select(SessionRow.From).ToList();
        DirectNodeStatusText.ToolTip = sessions.Count == 0 ? null
            : string.Join("\n", sessions.Select(s =>
                $"{s.PoolProfile} · {s.Miner}: {s.Metrics.LastHashrate} ({s.Metrics.Accepted}/{s.Metrics.Rejected})"));
        if (_isMining && sessions.Any(s => MiningHashrate.ParseHashrateValue(s.Metrics.LastHashrate).Value > 0))
            NoteDriverWatchPositiveLine();
    }

    private void ClearSessionsForUi()
    {
        LatestSessionsResponse = null;
        _sessions = new();
        _latestGpuHashrates = new();
        RenderSessions(new());
    }

    // ---- notices

    private void CloseNoticePopup()
    {
        NoticePopup.Visibility = Visibility.Collapsed;
        NoticePanel.Child = null;
    }

    private static bool IsInside(DependencyObject? source, DependencyObject container)
    {
        for (var node = source; node != null;
             node = node is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node))
        {
            if (ReferenceEquals(node, container)) return true;
        }
        return false;
    }

    // ---- readers

    private static string? ReadString(JsonElement o, string name) =>
        o.ValueKind == JsonValueKind.Object && o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    // ---- miner output

    /// <summary>Lines the wrapper prints about its own window recovery carry no news for the user.</summary>
    private string? StripWindowRecoveryNoise(string? line)
    {
        if (line is null) return null;
        WrapperExitWatch.AppendRawTail(_wrapperRawTail, line);
        CaptureLocalMiningFailureSignal(line);
        return line.Contains("window-recovery", StringComparison.OrdinalIgnoreCase) ? null : LogSanitizer.StripGoLogTimestamp(line);
    }

    /// <summary>
    /// A pool-side failure (login, network) is the pool's event, not a kernel fault: it becomes
    /// the last local failure and the line is logged as it is.
    /// </summary>
    private bool TryPublishKfPoolEvent(string line)
    {
        if (!MiningFailureClassifier.TryClassify(line, out var failure)
            || !failure.Code.StartsWith("pool-", StringComparison.Ordinal)) return false;
        SetLocalMiningError(line);
        return true;
    }

    /// <summary>A hashing line is the driver watch's evidence that the GPUs are working.</summary>
    private void MaybePublishResidencyDetection(string line)
    {
        if (MiningNetworkRecoveryPolicy.IsActivelyHashing(line)) NoteDriverWatchPositiveLine();
    }

    // ---- server control and price

    private async Task<ServerControlResponse?> TryGetRemoteControlAsync()
    {
        try { return await FetchCloudControlAsync(); }
        catch { return null; }
    }

    /// <summary>
    /// A server "resume_mining" request with a new id restarts mining once on a machine that
    /// was meant to mine but is not running; a remote request counts only when its signature was
    /// verified.
    /// </summary>
    private void ApplyServerControl(ServerControlResponse? control, string source)
    {
        ObserveUpdateOffer(control, source);
        if (control?.ResumeMining is not { ValueKind: JsonValueKind.Object } resume) return;
        if (source == "remote" && !control.SignatureVerified) return;
        var id = ReadString(resume, "id");
        if (string.IsNullOrWhiteSpace(id) || id == _settings.ResumeMiningOnceId) return;
        _settings.ResumeMiningOnceId = id;
        TrySaveOptionalSettings();
        if (IsControlHostUi || !_settings.ExpectedMining || _userRequestedStop || _isMining || _startingMining || _restartPending) return;
        AppendLog(Txt("The server asked to resume mining.", "服务器请求恢复挖矿。"));
        StartMining(MiningStartSource.Remote);
    }

    /// <summary>The coin price from the local service; true when a current price was shown.</summary>
    private async Task<bool> RefreshPriceAsync()
    {
        var coin = CurrentSelectedCoin();
        var price = await TryGetJsonAsync<PriceResponse>("/api/pool/price?coin=" + Uri.EscapeDataString(coin));
        if (price is null || !string.IsNullOrWhiteSpace(price.Error) || price.PriceUsdt <= 0)
        {
            PoolBalanceValue.ToolTip = null;
            return false;
        }
        PoolBalanceValue.ToolTip = $"1 {coin} ≈ {price.PriceUsdt.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture)} USDT ({price.Source})";
        return true;
    }
}
