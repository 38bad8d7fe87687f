/*
 * Implements two remote fleet commands: switching the mining kernel and version, and collecting
 * and uploading recent local logs. Kernel switching changes the selection controls and retries
 * once after a forced refresh of the version catalogue. On failure it restores the earlier
 * selection; on success it commits through the save flow. Log upload resolves a device id and
 * token, packs the logs off the UI thread, and checks that device and session are unchanged before
 * sending.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Clipboard = System.Windows.Clipboard;
using ListViewItem = System.Windows.Controls.ListViewItem;
using MessageBox = System.Windows.MessageBox;
using Microsoft.Win32;

namespace LanviTia;

public partial class MainWindow
{
    sealed partial class FleetActions : IFleetActions
    {
        // ---- 远程软件配置 ----
        // 把当前挖矿设置套到选中的内核(+版本)上。直接改 controls 然后走保存流程。
        public async Task<string> SwitchKernelAsync(string kernel, string? version)
        {
            var snapshot = TakeSelection();
            var error = SelectKernel(kernel, version);
            // The retry happens only when a specific version was asked for. The snapshot is
            // restored first so that the snapshot taken after the refresh holds the selection from
            // before this call.
            if (error != null && version != null)
            {
                // Catalogue hasn't loaded this build yet - fetch it and look again.
                RestoreSelection(snapshot);
                await _w.RefreshKernelVersionCacheAsync(force: true);
                snapshot = TakeSelection();
                error = SelectKernel(kernel, version);
            }
            if (error != null)
            {
                RestoreSelection(snapshot);
                return error;
            }
            return await CommitSelectionAsync(snapshot,
                "miner → " + kernel + (version != null ? " " + version : ""),
                "内核 → " + kernel + (version != null ? " " + version : ""));
        }

        public async Task<(string? Error, string Detail)> UploadLogsAsync(string commandId, int hours)
        {
            // In account-control mode the id comes from window state read with a volatile read,
            // and the token comes from the current session. Otherwise both come from locally
            // stored identity and the heartbeat cache.
            string? deviceUuid = _w.Fleet.UsesAccountControl
                ? Volatile.Read(ref _w._accountFleetDeviceId)
                : DeviceIdentity.ReadDeviceId();
            var session = _w._fleetSession;
            string? deviceToken = _w.Fleet.UsesAccountControl
                ? session?.Token
                : UnifiedBroadcastCache.ReadHeartbeatToken(MainWindow.ClientRootDir());
            if (string.IsNullOrWhiteSpace(deviceUuid) || !_w.IsCurrentFleetDevice(deviceUuid) || string.IsNullOrWhiteSpace(deviceToken))
                return ("no device identity", "");

            var now = DateTime.Now;
            string dir = System.IO.Path.Combine(_w._root, "test-logs");
            // Collecting, adding crash diagnostics and packing run on a thread-pool thread. The
            // device token and wallet are handed to the crash-diagnostics step.
            var (body, lines, truncated, includesCrash) = await Task.Run(() =>
            {
                var (files, capped) = RigLogCollector.Collect(dir, now, hours);
                var withCrash = RigLogCollector.IncludeCrashDiagnostics((files, capped), dir,
                    System.IO.Path.Combine(ClientProfile.RoamingData, "Torvovo"), now, hours,
                    new[] { deviceToken, _w._settings.Wallet });
                return RigLogCollector.Pack(withCrash.Item1, withCrash.Item2, now,
                    TimeZoneInfo.Local.GetUtcOffset(now), hours, null);
            });
            // The device or session may have changed during the await, which would leave the
            // captured token stale. In that case the upload is dropped with the same error as a
            // missing identity.
            if (!_w.IsCurrentFleetDevice(deviceUuid) || !ReferenceEquals(_w._fleetSession, session))
                return ("no device identity", "");

            var result = await _w.Fleet.LogUploadAsync(deviceToken, deviceUuid, commandId, body, lines, truncated, includesCrash);
            if (!result.IsOk)
                return ($"upload failed: {result.Status} {result.ErrorText()}", "");
            // A null error means success, with a detail such as "uploaded 120 lines (truncated)".
            return (null, $"uploaded {lines} lines{(truncated ? " (truncated)" : "")}");
        }

        /// <summary>
        /// A missing toggle, or one that is unchecked or indeterminate, counts as off.
        /// </summary>
        private bool OverclockOn => _w.EnableOverclockToggle?.IsChecked == true;
    }
}
