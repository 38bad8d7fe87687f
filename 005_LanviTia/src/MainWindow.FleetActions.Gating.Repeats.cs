using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace LanviTia;

// Repeats of members kept in another built file; moved here unchanged from MainWindow.FleetActions.Gating.cs. Not compiled.
public partial class MainWindow
{
    private sealed partial class FleetActions
    {

        private sealed record SelectionSnapshot(
            string Coin,
            string Family,
            string Pool,
            string Miner,
            string Version,
            string Wallet,
            bool? WalletLocked,
            Settings Settings,
            Dictionary<string, string> Wallets,
            bool WasStarting);

        public async Task<string?> ConfigureMiningAsync(FleetMiningConfigPatch patch)
        {
            // A patch that changes only the name while nothing is mining or starting takes a
            // shorter path that does no restart.
            if (patch.Fields.Count == 1 && patch["name"] is { } rename && !IsMining && !_w._startingMining)
                return await RenameIdleAsync(rename);
            if (patch["version"] is { Length: > 0 })
                await _w.RefreshKernelVersionCacheAsync(false);
            bool wasStarting = _w._startingMining;
            var current = CurrentMiningConfiguration();
            string finalCoin = patch["coin"] ?? current.Coin;
            // An idle patch that has no wallet and only changes name, mode or node is resolved
            // with the final argument set to false.
            bool idleIdentityPatch = !IsMining && !wasStarting && current.Wallet.Length == 0
                && patch.Fields.Keys.All(k => k is "name" or "mode" or "node");
            var plan = FleetMiningConfiguration.Resolve(current, patch, _w._pools,
                _w.IsSinglePoolVisible,
                static (pool, miner) => PoolSupportsMiner(pool, miner),
                (miner, version) =>
                {
                    // The versions offered for the new coin are filtered with the coin from the
                    // patch, not the coin now shown.
                    var (_, versions, _) = _w.LoadKernelVersions(miner);
                    return MainWindow.FilterKernelVersionsForCoin(versions,
                        MiningConfigurationValidator.AllowedKernelVersions(
                            finalCoin, miner)).Contains(
                        version, StringComparer.OrdinalIgnoreCase);
                },
                miner => _w._settings.KernelVersions.TryGetValue(miner, out var saved)
                    ? saved : "",
                !idleIdentityPatch);
            if (plan.Mode == "relay" && !MiningNetworkSettings.HasCfEndpoint(
                _w._settings.CfRelayUrl))
                return "CF endpoint unavailable";
            // The node selection is left out of this comparison, so a patch that only changes it
            // is a no-op. A name patch still goes ahead when the prefix or random option is on,
            // because the saved name then differs from the one given.
            if (plan with { NodeSelection = "" } == current with { NodeSelection = "" }
                && (patch["name"] is null || !_w._settings.WorkerPrefixEnabled && !_w._settings.WorkerRandomEnabled))
                return null;
            var selection = TakeSelection();
            var oldSettings = _w._settings;
            var oldWallets = new Dictionary<string, string>(_w._walletByCoin,
                StringComparer.OrdinalIgnoreCase);
            string oldWorker = _w.WorkerBox.Text;
            bool? oldPrefix = _w.WorkerPrefixCheck.IsChecked;
            bool? oldRandom = _w.WorkerRandomCheck.IsChecked;
            string oldMode = _w.ComboValue(_w.TransportBox, "direct");
            string oldCoin = _w._selectedCoin;
            bool oldLoading = _w._loading;
            Settings? candidate = null;
            ComboBoxItem? addedAuto = null;
            try
            {
                // CommitAsync takes an apply step, a persist step, a rollback step, a restart step
                // and a report step; the rollback step must undo every field the apply step may
                // have touched, since the apply step can throw partway through.
                return await FleetMiningConfiguration.CommitAsync(() =>
                {
                    // The save timer is stopped here and again in finally so that a pending
                    // autosave cannot write half-applied UI state or the rolled-back state over
                    // the persisted settings.
                    _w._saveTimer.Stop();
                    _w._loading = true;
                    _w._walletByCoin[plan.Coin] = plan.Wallet;
                    _w.SelectComboText(_w.CoinBox, plan.Coin);
                    if (!Selected(_w.CoinBox, plan.Coin)) throw new InvalidOperationException("coin unavailable");
                    _w.WalletBox.Text = plan.Wallet;
                    _w.SelectComboText(_w.PoolFamilyBox, plan.Pool);
                    _w.UpdatePoolChoices(loadDefaultNode: false);
                    if (!Selected(_w.PoolFamilyBox, plan.Pool))
                        throw new InvalidOperationException("pool unavailable");
                    _w.SelectComboText(_w.MinerBox, plan.EffectiveKernel);
                    if (!Selected(_w.MinerBox, plan.EffectiveKernel))
                        throw new InvalidOperationException("kernel unavailable");
                    // The node list is rebuilt only once the miner is selected, because which
                    // pools fit depends on the miner.
                    _w.PopulatePoolChoices("auto");
                    _w.SelectPoolNodeChoice(
                        plan.Mode == "direct" ? plan.NodeSelection : plan.Node, "");
                    // An "auto" kernel is given its own temporary entry, so the rollback step must
                    // remove that entry again.
                    if (plan.Kernel.Equals("auto", StringComparison.OrdinalIgnoreCase))
                    {
                        addedAuto = FleetMiningConfiguration.AddAutomaticSoftwareChoice(
                            _w.MinerBox, _w.Txt("Auto", "自动"));
                        _w.SelectComboText(_w.MinerBox, "auto");
                    }
                    _w.RefreshKernelVersions();
                    if (plan.Version is { Length: > 0 })
                    {
                        _w.SelectComboText(_w.SrbVersionBox, plan.Version);
                        if (!Selected(_w.SrbVersionBox, plan.Version))
                            throw new InvalidOperationException("version unavailable");
                    }
                    else if (_w.SrbVersionBox.Items.Count > 0)
                        _w.SrbVersionBox.SelectedIndex = 0;
                    _w.SelectComboText(_w.TransportBox, plan.Mode);
                    _w.RefreshTransportNodeChoices();
                    if (plan.Mode is "direct" or "direct-tls")
                        _w.SelectPoolNodeChoice(plan.NodeSelection, "");
                    // A name from a patch is taken as fixed, so the prefix and random options are
                    // turned off before the text is written.
                    if (patch["name"] is not null)
                    {
                        _w.WorkerPrefixCheck.IsChecked = false;
                        _w.WorkerRandomCheck.IsChecked = false;
                    }
                    _w.WorkerBox.Text = plan.Name;
                    // The wallet is written a second time because the coin, pool and transport
                    // changes above may have reset the wallet box.
                    _w.WalletBox.Text = plan.Wallet;
                    _w.ApplyTransportNodeVisibility();
                    candidate = _w.ReadSettingsFromUi();
                    candidate.Profile = plan.Profile;
                    FleetMiningConfiguration.PreserveSoftwareSettings(candidate, oldSettings, plan, patch);
                    candidate.Transport = MiningNetworkSettings.NormalizeTransport(plan.Mode);
                    // Relay mode keeps the old TLS flag, since the mode string carries no TLS
                    // choice for it.
                    candidate.DirectTls = plan.Mode == "relay"
                        ? oldSettings.DirectTls : MiningNetworkSettings.IsTlsSelection(plan.Mode);
                    candidate.DirectNodeProfile = plan.Node;
                    candidate.Worker = plan.Name;
                    candidate.Wallet = plan.Wallet;
                    if (patch["name"] is not null)
                        FleetMiningConfiguration.SetFixedName(candidate, plan.Name);
                    candidate.WalletByCoin[plan.Coin] = plan.Wallet;
                },
                () =>
                {
                    PersistMiningSettings(candidate!);
                    _w._settings = candidate!;
                    _w._loading = oldLoading;
                },
                () =>
                {
                    // Loading is raised again before the old selection is restored, so the combo
                    // change handlers fired by the restore see a load in progress.
                    _w._loading = true;
                    _w._settings = oldSettings;
                    if (addedAuto is not null)
                        _w.MinerBox.Items.Remove(addedAuto);
                    RestoreSelection(selection);
                    _w._selectedCoin = oldCoin;
                    _w.WorkerPrefixCheck.IsChecked = oldPrefix;
                    _w.WorkerRandomCheck.IsChecked = oldRandom;
                    _w.WorkerBox.Text = oldWorker;
                    _w.SelectComboText(_w.TransportBox, oldMode);
                    // The map is cleared and refilled from the copy so that any wallet the apply
                    // step added for a new coin is dropped too.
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
                // This always runs, whether the commit succeeds, rolls back or throws, so the
                // loading flag never stays raised.
                _w._loading = oldLoading;
                _w._saveTimer.Stop();
            }
        }
    }
}
