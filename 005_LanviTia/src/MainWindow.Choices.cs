using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace LanviTia;

/// <summary>
/// The choice of coin, pool family, node, miner, wallet and worker. The pool catalog comes from
/// tools/obvitor_pools.json or, without one, from the local backend's /v1/pools.
/// </summary>
public partial class MainWindow
{
    private void CoinBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || _updatingChoices) return;
        var coin = ComboValue(CoinBox, _selectedCoin);
        if (string.Equals(coin, _selectedCoin, StringComparison.OrdinalIgnoreCase)) return;
        // Each coin keeps its own wallet.
        if (!string.IsNullOrWhiteSpace(_selectedCoin)) _walletByCoin[_selectedCoin] = WalletBox.Text.Trim();
        _selectedCoin = coin;
        var wasLoading = _loading;
        _loading = true;
        try { WalletBox.Text = _walletByCoin.TryGetValue(coin, out var wallet) ? wallet : ""; }
        finally { _loading = wasLoading; }
        UpdatePoolChoices(true);
    }

    private void PoolFamilyBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || _updatingChoices) return;
        UpdatePoolChoices(true);
    }

    private void PoolBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || _updatingChoices) return;
        var wasUpdating = _updatingChoices;
        _updatingChoices = true;
        try { UpdateMinerForPoolSelection(CurrentProfileForSave(), ComboValue(MinerBox, "auto")); }
        finally { _updatingChoices = wasUpdating; }
        UpdateRunButtonsForCompatibility();
        SaveSettingsFromUi(false);
    }

    private void TransportBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || _updatingChoices) return;
        RefreshTransportNodeChoices();
        SaveSettingsFromUi(false);
    }

    private string CurrentSelectedCoin()
    {
        var coin = CoinBox.SelectedItem != null ? ComboValue(CoinBox, _selectedCoin) : _selectedCoin;
        return string.IsNullOrWhiteSpace(coin) ? MiningPoolSelection.ProfileCoin(
            _allPools.TryGetValue(_settings.Profile ?? "", out var saved) ? saved : new PoolProfile()) : coin;
    }

    private string? CoinOfSavedProfile() =>
        _allPools.TryGetValue(_settings.Profile ?? "", out var saved) ? MiningPoolSelection.ProfileCoin(saved) : null;

    private bool CoinMatches(PoolRow pool) =>
        MiningPoolSelection.ProfileCoinMatchesSelected(pool.Coin, CurrentSelectedCoin());

    private string PoolFamilyForProfile(string profile) =>
        _allPools.TryGetValue(profile ?? "", out var p) ? p.PoolFamily : "";

    private static string NormalizeMiner(string miner) => MiningPoolSelection.NormalizeMiner(miner);

    private static string CompatibilityLabel(string miner, string status) =>
        MiningPoolSelection.CompatibilityLabel(miner, status);

    private static string SelectPoolForCoinFamilyMiner(IEnumerable<PoolRow> pools, string coin, string family,
        string miner, string preferredPool) =>
        MiningPoolSelection.SelectPoolForCoinFamilyMiner(pools, coin, family, miner, preferredPool);

    /// <summary>
    /// The execution profile the controls describe: the visible pool of the chosen coin and family
    /// that the chosen miner runs, keeping the saved one when it still fits.
    /// </summary>
    private string CurrentProfileForSave()
    {
        var family = ComboValue(PoolFamilyBox, "");
        var miner = ComboValue(MinerBox, "auto");
        // A chosen pool wins; a node or the automatic choice runs on the family's best pool.
        var node = PoolBox.SelectedItem != null ? ComboValue(PoolBox, "") : "";
        var preferred = node.Length > 0 ? node : _settings.Profile ?? "";
        var visible = _pools.Where(p => !p.Hidden && IsSinglePoolVisible(p) && IsPoolCompatibleWithMiner(p, miner));
        var chosen = SelectPoolForCoinFamilyMiner(visible, CurrentSelectedCoin(), family, miner, preferred);
        if (chosen.Length == 0 && !miner.Equals("auto", StringComparison.OrdinalIgnoreCase))
            chosen = SelectPoolForCoinFamilyMiner(_pools.Where(p => !p.Hidden && IsSinglePoolVisible(p)),
                CurrentSelectedCoin(), family, "auto", preferred);
        return chosen;
    }

    private bool IsKnownPoolProfileForCurrentCoin(string profile) =>
        !string.IsNullOrWhiteSpace(profile) && _allPools.TryGetValue(profile, out var p)
        && MiningPoolSelection.ProfileCoinMatchesSelected(MiningPoolSelection.ProfileCoin(p), CurrentSelectedCoin());

    /// <summary>The miner to save: "auto" stays automatic, an explicit choice is normalized.</summary>
    private string CurrentMinerSoftwareForSave(string profile)
    {
        var selected = ComboValue(MinerBox, "auto");
        if (string.IsNullOrWhiteSpace(selected) || selected.Equals("auto", StringComparison.OrdinalIgnoreCase)) return "auto";
        return NormalizeMiner(selected);
    }

    /// <summary>"auto" resolves to the pool's preferred miner for this GPU; an explicit miner stays.</summary>
    private string ResolveMinerForPool(string profile, string selectedMiner, LocalGpuCompatibility? gpu = null)
    {
        if (!string.IsNullOrWhiteSpace(selectedMiner) && !selectedMiner.Equals("auto", StringComparison.OrdinalIgnoreCase))
            return NormalizeMiner(selectedMiner);
        if (!_allPools.TryGetValue(profile ?? "", out var p))
            throw new InvalidOperationException(Txt("No pool is selected.", "未选择矿池。"));
        var row = PoolRow.From(profile!, p);
        var preferred = PreferredMinerForPool(row, gpu ?? GpuForChoices(_localGpu), allowUnknown: true);
        return string.IsNullOrWhiteSpace(preferred) ? row.NormalizedMiner : preferred;
    }

    private bool ValidatePoolMinerSelection(string profile, string requestedMiner, out string resolvedMiner, out string error)
    {
        resolvedMiner = "";
        error = "";
        if (string.IsNullOrWhiteSpace(profile) || !_allPools.TryGetValue(profile, out var p))
        {
            error = LocalGpuNoCompatibleMessage();
            return false;
        }
        var row = PoolRow.From(profile, p);
        try { resolvedMiner = ResolveMinerForPool(profile, requestedMiner); }
        catch (Exception ex) { error = ex.Message; return false; }
        if (!PoolSupportsMiner(row, resolvedMiner))
        {
            error = Txt($"Pool {profile} does not support miner {resolvedMiner}.", $"矿池 {profile} 不支持挖矿内核 {resolvedMiner}。");
            return false;
        }
        if (!IsMinerAllowedByLocalGpu(resolvedMiner))
        {
            error = LocalGpuMinerBlockReason(resolvedMiner);
            return false;
        }
        return true;
    }

    private string CompatibilityTradeoffText(string profileName, PoolProfile profile)
    {
        var parts = new List<string>();
        if (profile.UsernameOnly)
            parts.Add(Txt("This pool needs a pool username instead of a wallet.", "此矿池需要填写矿池用户名而不是钱包。"));
        else if (profile.UsernameLogin)
            parts.Add(Txt("This pool accepts a wallet or a pool username.", "此矿池可填写钱包或矿池用户名。"));
        if (profile.UpstreamTls)
            parts.Add(Txt("Connects with TLS.", "使用 TLS 连接。"));
        if (!string.IsNullOrWhiteSpace(profile.NodeRegion))
            parts.Add(Txt("Region: " + profile.NodeRegion + ".", "区域：" + profile.NodeRegion + "。"));
        return string.Join(" ", parts);
    }

    // One random worker suffix per run of the client.
    private readonly string _workerSessionSuffix = MiningLaunchChoices.GenerateRandomWorkerSuffix();

    /// <summary>The worker name the miner gets: prefix (when on) and the worker or random suffix.</summary>
    private string ComposeWorkerName() => MiningLaunchChoices.Worker(new Settings
    {
        Worker = WorkerBox.Text.Trim(),
        WorkerPrefix = _settings.WorkerPrefix,
        WorkerPrefixEnabled = WorkerPrefixCheck.IsChecked == true,
        WorkerRandomEnabled = WorkerRandomCheck.IsChecked == true,
    }, _workerSessionSuffix, Environment.MachineName);

    private void UpdateWalletBoxValidity()
    {
        var result = ValidateCurrentMiningConfiguration();
        WalletBox.BorderBrush = result.IsValid || string.IsNullOrWhiteSpace(WalletBox.Text)
            ? (System.Windows.Media.Brush)FindResource("BorderBrushSoft")
            : System.Windows.Media.Brushes.IndianRed;
        WalletBox.ToolTip = result.IsValid ? WalletBox.ToolTip : (IsZh ? result.Chinese : result.English);
    }

    /// <summary>Shows which coin, pool and wallet the pool statistics belong to.</summary>
    private void UpdatePoolCardIdentity()
    {
        var family = ComboValue(PoolFamilyBox, "");
        PoolStatsGrid.ToolTip = string.IsNullOrWhiteSpace(family) ? null
            : $"{CurrentSelectedCoin()} · {family} · {WalletBox.Text.Trim()}";
    }

    private void LoadLocalPoolsForUi()
    {
        var profiles = LoadLocalPoolProfiles();
        _lastPoolCatalogSig = BuildPoolCatalogSignature(profiles);
        RenderPools(profiles);
    }

    /// <summary>tools/obvitor_pools.json (also configures the coin and miner catalogs); empty when absent.</summary>
    private Dictionary<string, PoolProfile> LoadLocalPoolProfiles()
    {
        try
        {
            var text = PoolTableSource.ResolveTextFromBundled(ToolEnv.ResolveToolPath(_root, "obvitor_pools.json"));
            return string.IsNullOrWhiteSpace(text) ? new() : MiningPoolCatalog.Load(text);
        }
        catch (Exception ex)
        {
            AppendLog(FailUi("Pool list could not be read", "矿池列表读取失败", ex));
            return new();
        }
    }

    private static string BuildPoolCatalogSignature(Dictionary<string, PoolProfile> profiles) =>
        string.Join("|", profiles.OrderBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => p.Key + "=" + System.Text.Json.JsonSerializer.Serialize(p.Value)));

    private bool AnyPoolChoiceDropdownOpen() =>
        CoinBox.IsDropDownOpen || PoolFamilyBox.IsDropDownOpen || PoolBox.IsDropDownOpen || MinerBox.IsDropDownOpen;

    /// <summary>Takes a new catalog (custom nodes added) and lists its coins.</summary>
    private void RenderPools(Dictionary<string, PoolProfile> profiles)
    {
        _allPools = new Dictionary<string, PoolProfile>(CustomPoolNodesForUi(profiles), StringComparer.OrdinalIgnoreCase);
        _pools = _allPools.Select(p => PoolRow.From(p.Key, p.Value)).ToList();
        var coins = _pools.Where(p => !p.NodeOnly && !p.Hidden && IsWindowsPool(p))
            .Select(MiningPoolSelection.RowCoin)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(c => c, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var keep = string.IsNullOrWhiteSpace(_selectedCoin) ? CoinOfSavedProfile() ?? "" : _selectedCoin;
        var wasUpdating = _updatingChoices;
        _updatingChoices = true;
        try
        {
            CoinBox.Items.Clear();
            foreach (var coin in coins) CoinBox.Items.Add(new ComboBoxItem { Content = coin, Tag = coin });
            if (coins.Count > 0)
            {
                var chosen = coins.FirstOrDefault(c => c.Equals(keep, StringComparison.OrdinalIgnoreCase)) ?? coins[0];
                SelectComboText(CoinBox, chosen);
                _selectedCoin = chosen;
            }
        }
        finally
        {
            _updatingChoices = wasUpdating;
        }
    }

    /// <summary>
    /// Lists the pool families of the coin (whatever miner was chosen), then the pools and nodes of
    /// the chosen family that the miner can run, for the chosen connection ("" = automatic choice).
    /// </summary>
    private void PopulatePoolChoices(string miner)
    {
        var wasUpdating = _updatingChoices;
        _updatingChoices = true;
        try
        {
            var families = _pools.Where(p => !p.NodeOnly && !p.Hidden && CoinMatches(p) && IsPoolCompatibleWithMiner(p, "auto"))
                .OrderBy(p => p.PoolHashrateRank > 0 ? p.PoolHashrateRank : int.MaxValue)
                .Select(p => p.PoolFamily)
                .Where(f => !string.IsNullOrWhiteSpace(f))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            var keepFamily = ComboValue(PoolFamilyBox, "");
            if (string.IsNullOrWhiteSpace(keepFamily))
                keepFamily = !string.IsNullOrWhiteSpace(_settings.UiFamily) ? _settings.UiFamily : PoolFamilyForProfile(_settings.Profile);
            PoolFamilyBox.Items.Clear();
            foreach (var family in families) PoolFamilyBox.Items.Add(new ComboBoxItem { Content = family, Tag = family });
            if (families.Count > 0)
                SelectComboText(PoolFamilyBox, families.FirstOrDefault(f => f.Equals(keepFamily, StringComparison.OrdinalIgnoreCase)) ?? families[0]);

            var selectedFamily = ComboValue(PoolFamilyBox, "");
            var relay = ComboValue(TransportBox, "direct") == "relay";
            // The pools and nodes of the family, as far as the miner and the connection can use
            // them; "" is the automatic choice.
            var nodes = _pools.Where(p => CoinMatches(p) && p.PoolFamily.Equals(selectedFamily, StringComparison.OrdinalIgnoreCase)
                    && !p.Hidden && IsSinglePoolVisible(p)
                    && (p.NodeOnly || CustomPoolNode.IsCustomId(p.Id)
                        ? NodeMatchesCurrentDialect(p, miner)
                        : IsPoolCompatibleWithMiner(p, miner) && (relay || p.UpstreamTls == SelectedDirectTls)))
                .ToList();
            var keepNode = ComboValue(PoolBox, "");
            if (PoolBox.Items.Count == 0 && string.IsNullOrWhiteSpace(keepNode)) keepNode = _settings.UiNode ?? "";
            PoolBox.Items.Clear();
            PoolBox.Items.Add(new ComboBoxItem { Content = Txt("Automatic selection", "自动选择"), Tag = "" });
            foreach (var node in nodes.OrderBy(n => NodeSortKey(n.Id)).ThenBy(n => n.Id, StringComparer.OrdinalIgnoreCase))
                PoolBox.Items.Add(new ComboBoxItem { Content = $"{node.Id}  {node.Endpoint}", Tag = node.Id });
            SelectComboText(PoolBox, MiningNodeChoices.ResolvePoolNodeChoice(nodes, _pools, keepNode, "", automaticFallback: true));
            if (PoolBox.SelectedIndex < 0) PoolBox.SelectedIndex = 0;
            ApplyTransportNodeVisibility();
        }
        finally
        {
            _updatingChoices = wasUpdating;
        }
    }

    /// <summary>
    /// Rebuilds every dependent choice after a coin, family, miner or catalog change. startup
    /// takes the saved miner; persist saves the result.
    /// </summary>
    private void UpdatePoolChoices(bool persist, bool startup = false)
    {
        var wasUpdating = _updatingChoices;
        _updatingChoices = true;
        try
        {
            var miner = startup ? (string.IsNullOrWhiteSpace(_settings.MinerSoftware) ? "auto" : _settings.MinerSoftware)
                : ComboValue(MinerBox, "auto");
            PopulatePoolChoices(miner);
            PopulateMinerChoices(miner, ComboValue(PoolFamilyBox, ""));
            // The nodes follow the miner re-resolved for the family.
            PopulatePoolChoices(ComboValue(MinerBox, "auto"));
            RefreshTlsModeAvailability();
            UpdateMinerForPoolSelection(CurrentProfileForSave(), ComboValue(MinerBox, "auto"));
            UpdateWalletLabelForPool();
            UpdatePoolDashboardButton();
        }
        finally
        {
            _updatingChoices = wasUpdating;
        }
        UpdateRunButtonsForCompatibility();
        if (persist && !_loading) SaveSettingsFromUi(false);
    }

    /// <summary>
    /// Selects a pool or node in the pool box: the preferred id, then the fallback, each also by a
    /// matching endpoint; otherwise the automatic choice.
    /// </summary>
    private void SelectPoolNodeChoice(string preferred, string fallback)
    {
        var listed = PoolBox.Items.OfType<ComboBoxItem>()
            .Select(i => i.Tag?.ToString() ?? "")
            .Where(id => id.Length > 0)
            .Select(id => _pools.FirstOrDefault(p => p.Id.Equals(id, StringComparison.OrdinalIgnoreCase)))
            .OfType<PoolRow>()
            .ToList();
        SelectComboText(PoolBox, MiningNodeChoices.ResolvePoolNodeChoice(listed, _pools, preferred ?? "", fallback ?? "", automaticFallback: true));
        if (PoolBox.SelectedIndex < 0 && PoolBox.Items.Count > 0) PoolBox.SelectedIndex = 0;
    }

    /// <summary>
    /// Relay keeps the node field in place but disabled; the TLS choice and the custom node
    /// button follow the connection.
    /// </summary>
    private void ApplyTransportNodeVisibility()
    {
        PoolBox.IsEnabled = ComboValue(TransportBox, "direct") != "relay" && !_isMining;
        RefreshTlsModeAvailability();
        RefreshCustomNodeUi();
    }

    private void WalletLockToggle_Click(object sender, RoutedEventArgs e) => ApplyWalletLock();

    /// <summary>A locked wallet cannot be edited until it is unlocked again.</summary>
    private void ApplyWalletLock()
    {
        WalletBox.IsReadOnly = WalletLockToggle.IsChecked == true;
        UpdateWalletBoxValidity();
    }
}
