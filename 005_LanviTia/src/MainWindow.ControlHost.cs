/*
 * Handles the advanced-overclock toggle. A control-host UI sends the toggle state as an
 * "oc.advanced" request and logs any reply. While smart OC is shown, the toggle is forced back on.
 * Otherwise the preference is committed and applied locally, and the OC UI is refreshed.
 */
using System;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using WpfMessageBox = System.Windows.MessageBox;
using Microsoft.Win32;
using Forms = System.Windows.Forms;
using WpfTextBox = System.Windows.Controls.TextBox;
using Torvovo.ControlProtocol;

namespace LanviTia;

public partial class MainWindow
{
    private async void EnsureOcAdvancedStateAsync()
    {
        // Does nothing while _loading or _loadingOcUi is set; the latter is raised around the
        // toggle write below.
        if (_loading || _loadingOcUi) return;
        try
        {
            if (IsControlHostUi)
            {
                var detail =
                    await SendResidentOcAsync("oc.advanced", OcAdvancedToggle is { IsChecked: true })
                        .ConfigureAwait(true);
                if (detail is not null)
                {
                    AppendLog(detail);
                }
                return;
            }

            if (SmartOcShown())
            {
                _loadingOcUi = true;
                try
                {
                    // The toggle is forced to checked under _loadingOcUi, and finally clears that
                    // flag even if the write throws.
                    OcAdvancedToggle.IsChecked = true;
                }
                finally
                {
                    _loadingOcUi = false;
                }
                return;
            }

            try
            {
                // The apply step runs only when committing the preference returns true. A failure
                // in either step is logged, and the UI is still refreshed afterwards.
                if (CommitAdvancedOcPreference(OcAdvancedToggle?.IsChecked == true))
                {
                    await ApplyOcAdvancedToggleAsync();
                }
            }
            catch (Exception ex)
            {
                AppendLog(Txt("Clock settings: " + ex.Message, "超频设置:" + ex.Message));
            }
            RefreshOcUi();
        }
        catch (Exception ex)
        {
            // An async void method has no caller to receive its exceptions, so anything escaping
            // is logged here.
            AppendLog(FailUi("OC advanced", "进阶超频", ex));
        }
    }
}
