/*
 * Syncs overclock state with the advanced toggle: when off it is reset, and when on it is read
 * from the driver and, while mining, replayed and locked, then the UI is refreshed.
 */
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using TextBox = System.Windows.Controls.TextBox;
using MenuItem = System.Windows.Controls.MenuItem;
using CheckBox = System.Windows.Controls.CheckBox;
using Forms = System.Windows.Forms;
using Point = System.Windows.Point;
using Color = System.Windows.Media.Color;
using Brushes = System.Windows.Media.Brushes;

namespace LanviTia
{
    public partial class MainWindow : Window
    {
        private async Task<string?> ApplyOcSwitchStateAsync()
        {
            string? result;
            // A missing toggle counts as off, since null is not true.
            if (OcAdvancedToggle?.IsChecked != true)
            {
                result = await OnOcSwitchTurnedOffAsync(OcResetWhy.SwitchOff);
            }
            else
            {
                await ReadOcFromDriverAsync();
                // Outside mining nothing is replayed, so the result is null.
                result = _isMining ? await ReplayKnownGoodOcAsync(null) : null;
                // Locks are applied after the replay, and only while mining.
                if (_isMining) await ApplyOcLocksForMiningAsync(null);
            }
            // Runs on both branches, so the UI shows the state just applied.
            RefreshOcUi();
            return result;
        }
    }
}
