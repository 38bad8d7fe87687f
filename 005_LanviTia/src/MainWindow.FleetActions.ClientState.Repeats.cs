using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace LanviTia;

// Repeats of members kept in another built file; moved here unchanged from MainWindow.FleetActions.ClientState.cs. Not compiled.
public partial class MainWindow
{
    private sealed partial class FleetActions
    {

            private async Task<string?> RenameIdleAsync(string name)
            {
                // Everything the rename touches is captured first, so the rollback step can
                // restore the settings object, the UI fields and the miner choice exactly.
                Settings previous = _w._settings;
                string oldName = _w.WorkerBox.Text;
                bool loading = _w._loading;
                bool? prefix = _w.WorkerPrefixCheck.IsChecked;
                bool? random = _w.WorkerRandomCheck.IsChecked;
                // The new settings are built as a separate object. The current settings are
                // replaced only in the persist step, after the write.
                Settings candidate = FleetMiningConfiguration.IdleRename(previous, name);
                string oldMiner = _w.ComboValue(_w.MinerBox, "");
                ComboBoxItem? addedAuto = null;
                try
                {
                    return await FleetMiningConfiguration.CommitAsync(
                        () =>
                        {
                            // The debounced save is stopped, and _loading is set, so UI edits made
                            // during the change do not trigger a save of a half-applied state.
                            _w._saveTimer.Stop();
                            _w._loading = true;
                            if (candidate.FleetAutomaticSoftware)
                            {
                                // The "Auto" choice is added to the miner list only when the
                                // candidate needs it. The added item is kept so rollback can
                                // remove exactly that item.
                                addedAuto = FleetMiningConfiguration.AddAutomaticSoftwareChoice(
                                    _w.MinerBox, _w.Txt("Auto", "自动"));
                                _w.SelectComboText(_w.MinerBox, "auto");
                            }
                            // Prefix and random are cleared so the worker name is used exactly as
                            // given.
                            _w.WorkerPrefixCheck.IsChecked = false;
                            _w.WorkerRandomCheck.IsChecked = false;
                            _w.WorkerBox.Text = name;
                        },
                        () =>
                        {
                            PersistMiningSettings(candidate);
                            // _settings is replaced only after the persist call returns, so a
                            // throw while writing leaves the previous settings in place.
                            _w._settings = candidate;
                        },
                        () =>
                        {
                            // Rollback undoes the UI steps in reverse and puts the previous
                            // settings object back.
                            _w._settings = previous;
                            if (addedAuto != null) _w.MinerBox.Items.Remove(addedAuto);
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
                    // The caller's _loading flag is restored in every case. The save timer is
                    // stopped again so a save queued during the change does not fire afterwards.
                    _w._loading = loading;
                    _w._saveTimer.Stop();
                }
            }
    }
}
