/*
 * Applies a mining configuration patch for this rig to the window's controls and settings, and
 * provides helpers for timing mining reconnects. ConfigureMiningAsync handles a lone name change
 * on an idle rig through a shortcut. Any other patch is resolved into a plan from the current
 * configuration, and that plan goes to FleetMiningConfiguration.CommitAsync as lambdas. One lambda
 * sets controls and builds candidate settings, one persists them, one restores the earlier state,
 * and one does post-commit work, with a final report kick. Both paths raise _loading while
 * controls change, stop _saveTimer, and restore _loading to its entry value in finally.
 */
using System.Windows.Controls;

namespace LanviTia;

public partial class MainWindow
{
    private sealed partial class FleetActions : IFleetActions
    {
        /// <summary>Edits only the fixed rig display name while mining is idle. The prefix/random
        /// name options are turned off, and the change is rolled back if settings persistence
        /// fails.</summary>
        private async Task<string?> RenameIdleAsync(string name)
        {
            // The settings, worker text, _loading flag and both name-option checkboxes are
            // captured before anything changes, so the restore lambda can put each one back.
            var previous = _w._settings;
            var oldName = _w.WorkerBox.Text;
            var loading = _w._loading;
            var prefix = _w.WorkerPrefixCheck.IsChecked;
            var random = _w.WorkerRandomCheck.IsChecked;
            // The candidate settings are computed up front from the current settings and the new
            // name. The persist step saves this object rather than reading the controls back.
            var candidate = FleetMiningConfiguration.IdleRename(previous, name);
            // An empty string is the fallback, so the restore lambda reselects "" in MinerBox if
            // no miner was chosen.
            var oldMiner = _w.ComboValue(_w.MinerBox, "");
            ComboBoxItem? addedAuto = null;
            try
            {
                return await FleetMiningConfiguration.CommitAsync(() =>
                {
                    // The save timer is stopped before controls are edited so a pending timed save
                    // does not tick in the middle of the change.
                    _w._saveTimer.Stop();
                    _w._loading = true;
                    // When the candidate uses automatic software, an Auto item is added and kept
                    // in addedAuto, so the restore can remove exactly that item.
                    if (candidate.FleetAutomaticSoftware)
                    {
                        addedAuto = FleetMiningConfiguration.AddAutomaticSoftwareChoice(_w.MinerBox, _w.Txt("Auto", "自动"));
                        _w.SelectComboText(_w.MinerBox, "auto");
                    }
                    _w.WorkerPrefixCheck.IsChecked = false;
                    _w.WorkerRandomCheck.IsChecked = false;
                    _w.WorkerBox.Text = name;
                },
                () => { PersistMiningSettings(candidate); _w._settings = candidate; },
                () =>
                {
                    _w._settings = previous;
                    if (addedAuto is not null) _w.MinerBox.Items.Remove(addedAuto);
                    _w.SelectComboText(_w.MinerBox, oldMiner);
                    _w.WorkerPrefixCheck.IsChecked = prefix;
                    _w.WorkerRandomCheck.IsChecked = random;
                    _w.WorkerBox.Text = oldName;
                },
                () => Task.FromResult<string?>(null),
                () => _w.KickFleetReport());
            }
            finally
            {
                // _loading is restored to its entry value rather than false, and the timer is
                // stopped again so edits made during the commit leave no queued save.
                _w._loading = loading;
                _w._saveTimer.Stop();
            }
        }

        /// <summary>
        /// Returns "CF endpoint unavailable" for relay mode without an endpoint, and null when the
        /// plan matches the current configuration. Otherwise the result comes from CommitAsync.
        /// </summary>
        public async Task<string?> ConfigureMiningAsync(FleetMiningConfigPatch patch)
        {
            // A patch holding only "name" on a rig that is neither mining nor starting takes the
            // rename path. For example, {name: "rig7"} changes just the worker name and leaves
            // coin, pool and kernel untouched.
            if (patch.Fields.Count == 1 && patch["name"] is { } onlyName && !IsMining
                && !_w._startingMining)
                return await RenameIdleAsync(onlyName);
            // The cached kernel versions are refreshed first so the version check inside Resolve
            // sees the current list, without syncing the text box before commit.
            var version = patch["version"];
            if (version is not null && version.Length > 0)
                await _w.RefreshKernelVersionCacheAsync(synchronizeTextBox: false);
            // wasStarting is captured before Resolve and the commit, and the same value feeds
            // allowDefaults and ApplyCommittedMiningConfigAsync.
            var wasStarting = _w._startingMining;
            var current = CurrentMiningConfiguration();
            // The version check must use the final coin, including a coin changed in the same patch.
            var finalCoin = patch["coin"] ?? current.Coin;
            // First-time apply can materialize the implicit default pool. Ordinary partial Apply
            // must use the remote rig's displayed selections, not the host machine's defaults.
            var allowDefaults = !IsMining && !wasStarting && current.Wallet.Length == 0
                && patch.Fields.Keys.All(field => field is "name" or "mode" or "node");
            // allowDefaults is negated here. An idle rig with no wallet receiving {name, mode} may
            // fill defaults, but adding "coin" to that patch disables them. A kernel version
            // passes only if it is installed for the miner and allowed for finalCoin, compared
            // case-insensitively. A miner with no stored version yields "".
            var plan = FleetMiningConfiguration.Resolve(current, patch, _w._pools,
                _w.IsSinglePoolVisible, PoolSupportsMiner,
                (miner, candidate) => FilterKernelVersionsForCoin(_w.LoadKernelVersions(miner).Item2,
                    MiningConfigurationValidator.AllowedKernelVersions(finalCoin, miner)).Contains(candidate,
                    StringComparer.OrdinalIgnoreCase), miner =>
                        _w._settings.KernelVersions.TryGetValue(miner, out var stored) ? stored : "",
                !allowDefaults);
            // Relay mode needs a CF relay endpoint in settings, and without one the patch is
            // refused before any control changes.
            if (plan.Mode == "relay" && !MiningNetworkSettings.HasCfEndpoint(_w._settings.CfRelayUrl))
                return "CF endpoint unavailable";
            // NodeSelection is blanked on both sides, so a plan differing only in node selection
            // counts as unchanged. A name patch still proceeds when prefix or random naming is
            // enabled, because those options must be switched off.
            if (plan with { NodeSelection = "" } == current with { NodeSelection = "" } &&
                (patch["name"] is null ||
                    (!_w._settings.WorkerPrefixEnabled && !_w._settings.WorkerRandomEnabled))) return null;

            var selection = TakeSelection();
            var oldSettings = _w._settings;
            // The wallets are copied into a new dictionary because the UI step writes into
            // _walletByCoin in place.
            var oldWallets = new Dictionary<string, string>(_w._walletByCoin, StringComparer.OrdinalIgnoreCase);
            var oldWorker = _w.WorkerBox.Text;
            var oldPrefix = _w.WorkerPrefixCheck.IsChecked;
            var oldRandom = _w.WorkerRandomCheck.IsChecked;
            var oldMode = _w.ComboValue(_w.TransportBox, "direct");
            var oldCoin = _w._selectedCoin;
            var oldLoading = _w._loading;
            // candidate is assigned inside the UI lambda and read by the persist lambda, so
            // persisting relies on the UI step having completed.
            Settings? candidate = null;
            ComboBoxItem? addedAuto = null;
            try
            {
                return await FleetMiningConfiguration.CommitAsync(() =>
                {
                    _w._saveTimer.Stop();
                    _w._loading = true;
                    _w._walletByCoin[plan.Coin] = plan.Wallet;
                    _w.SelectComboText(_w.CoinBox, plan.Coin);
                    // Each selection is verified after SelectComboText. A value absent from the
                    // list throws with a short reason, which stops the UI step before later
                    // controls change.
                    if (!Selected(_w.CoinBox, plan.Coin)) throw new InvalidOperationException("coin unavailable");
                    _w.WalletBox.Text = plan.Wallet;
                    _w.SelectComboText(_w.PoolFamilyBox, plan.Pool);
                    // Pool choices are rebuilt for the newly selected family before the family
                    // check runs.
                    _w.UpdatePoolChoices(persist: false, startup: false);
                    if (!Selected(_w.PoolFamilyBox, plan.Pool))
                        throw new InvalidOperationException("pool unavailable");
                    _w.SelectComboText(_w.MinerBox, plan.EffectiveKernel);
                    if (!Selected(_w.MinerBox, plan.EffectiveKernel))
                        throw new InvalidOperationException("kernel unavailable");
                    _w.PopulatePoolChoices("auto");
                    // Direct mode picks the node by NodeSelection, and other modes pick it by
                    // Node.
                    _w.SelectPoolNodeChoice(plan.Mode == "direct" ? plan.NodeSelection : plan.Node, "");
                    // The Auto item is added only after EffectiveKernel has been checked, so
                    // validation runs against a concrete kernel while Auto becomes the visible
                    // choice.
                    if (plan.Kernel.Equals("auto", StringComparison.OrdinalIgnoreCase))
                    {
                        addedAuto = FleetMiningConfiguration.AddAutomaticSoftwareChoice(
                            _w.MinerBox, _w.Txt("Auto", "自动"));
                        _w.SelectComboText(_w.MinerBox, "auto");
                    }
                    _w.RefreshKernelVersions();
                    // An empty version selects the first listed version when the list has any
                    // items.
                    if (plan.Version.Length > 0)
                    {
                        _w.SelectComboText(_w.SrbVersionBox, plan.Version);
                        if (!Selected(_w.SrbVersionBox, plan.Version))
                            throw new InvalidOperationException("version unavailable");
                    }
                    else if (_w.SrbVersionBox.Items.Count > 0)
                        _w.SrbVersionBox.SelectedIndex = 0;
                    _w.SelectComboText(_w.TransportBox, plan.Mode);
                    _w.RefreshTransportNodeChoices();
                    // Restore the direct node selection after the transport list is rebuilt.
                    if (plan.Mode is "direct" or "direct-tls" ||
                        plan.Pool.Equals("Peryn", StringComparison.OrdinalIgnoreCase))
                        _w.SelectPoolNodeChoice(plan.NodeSelection, "");
                    if (patch["name"] is not null)
                    {
                        _w.WorkerPrefixCheck.IsChecked = false;
                        _w.WorkerRandomCheck.IsChecked = false;
                    }
                    _w.WorkerBox.Text = plan.Name;
                    _w.WalletBox.Text = plan.Wallet;
                    _w.ApplyTransportNodeVisibility();
                    // Settings are read from the controls once all are set. Plan values then
                    // overwrite key fields so they do not depend on what the controls hold.
                    candidate = _w.ReadSettingsFromUi();
                    candidate.Profile = plan.Profile;
                    // Carry the previous software tuning over to the new settings.
                    FleetMiningConfiguration.PreserveSoftwareSettings(
                        candidate, oldSettings, plan, patch);
                    candidate.Transport = MiningNetworkSettings.NormalizeTransport(plan.Mode);
                    // Relay keeps the previous DirectTls, while other modes derive it from the
                    // mode string. Switching to relay therefore leaves an earlier TLS choice
                    // unchanged.
                    candidate.DirectTls = plan.Mode == "relay" ? oldSettings.DirectTls
                        : MiningNetworkSettings.IsTlsSelection(plan.Mode);
                    candidate.DirectNodeProfile = plan.Node;
                    candidate.Worker = plan.Name;
                    candidate.Wallet = plan.Wallet;
                    if (patch["name"] is not null) FleetMiningConfiguration.SetFixedName(candidate, plan.Name);
                    candidate.WalletByCoin[plan.Coin] = plan.Wallet;
                },
                () =>
                {
                    // The candidate is persisted before it becomes _settings, so a failed save
                    // leaves _settings unassigned for the restore to reset.
                    PersistMiningSettings(candidate!);
                    _w._settings = candidate!;
                    _w._loading = oldLoading;
                },
                () =>
                {
                    // The restore raises _loading again so control changes made while restoring
                    // happen under the same flag as the UI step.
                    _w._loading = true;
                    _w._settings = oldSettings;
                    if (addedAuto is not null) _w.MinerBox.Items.Remove(addedAuto);
                    RestoreSelection(selection);
                    _w._selectedCoin = oldCoin;
                    _w.WorkerPrefixCheck.IsChecked = oldPrefix;
                    _w.WorkerRandomCheck.IsChecked = oldRandom;
                    _w.WorkerBox.Text = oldWorker;
                    _w.SelectComboText(_w.TransportBox, oldMode);
                    // Clearing and refilling keeps the same _walletByCoin instance instead of
                    // swapping in the copy.
                    _w._walletByCoin.Clear();
                    foreach (var pair in oldWallets) _w._walletByCoin[pair.Key] = pair.Value;
                    _w._saveTimer.Stop();
                    _w.ApplyTransportNodeVisibility();
                },
                () => ApplyCommittedMiningConfigAsync(wasStarting),
                () => _w.KickFleetReport());
            }
            finally
            {
                _w._loading = oldLoading;
                _w._saveTimer.Stop();
            }
        }

        private int MiningReconnectGeneration() => _w._miningReconnectGeneration;
        /// <summary>
        /// A reconnect is eligible only when the app is not exiting, not resting, and no silent
        /// pause is active.
        /// </summary>
        private bool MiningReconnectEligible() => !_w._allowExit && !_w.IsRestingNow() && !_w.IsSilentPauseActive();

        private async Task DelayMiningReconnect()
        {
            // There is a fixed 5-second wait, followed by polling every 250 ms while a start is in
            // progress. Polling stops after 240 steps, counting 60 000 ms.
            await Task.Delay(TimeSpan.FromSeconds(5));
            for (var waited = 0; _w._startingMining && waited < 60_000; waited += 250)
            {
                await Task.Delay(250);
            }
        }
    }
}
