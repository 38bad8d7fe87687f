namespace LanviTia;

/// <summary>Texts and small state readers used by the fault, overclock and netbar files.</summary>
public partial class MainWindow
{
    /// <summary>Session, device and wallet values a fault report must never carry.</summary>
    private static IEnumerable<string> PrivateFaultValues(FleetSessionData? session, string? device, string? wallet) =>
        new[] { session?.Token, session?.RefreshCredential, session?.Username, session?.AccountId, device, wallet }
            .Where(v => !string.IsNullOrWhiteSpace(v) && v!.Length >= 4)
            .Select(v => v!)
            .Distinct(StringComparer.Ordinal)
            .OrderByDescending(v => v.Length);

    /// <summary>Why the local service did not start, as recorded by the last launch attempt.</summary>
    private string BackendStartupFailureDetail() => _backend.LastFailure is { } failure
        ? $"{failure.Stage}:{failure.Code}" + (failure.HttpStatus is { } status ? $" http={status}" : "")
            + (failure.ExceptionType is { } type ? $" {type}" : "")
        : "no_failure_recorded";

    /// <summary>True while mining stands aside for a netbar customer or a rest.</summary>
    private bool NetbarYieldedNow() => (_silentPausedByActivity || _silentPauseInProgress || IsRestingNow()) && !_allowExit;

    private string AdminConfirmText() => IsRunningAsAdministrator()
        ? Txt("Power, fan and clock changes apply to the GPUs right away. Check temperatures after changing them.",
            "功耗、风扇和频率改动会立即作用于显卡，改动后请留意温度。")
        : Txt("Run Torvovo as administrator to change power, fan and clocks.",
            "请以管理员身份运行 Torvovo，才能修改功耗、风扇和频率。");

    private static string OcOriginEn(string origin) => origin switch
    {
        "local" => "this PC",
        "fleet" => "fleet",
        "cloud" => "cloud OC",
        "smart" => "smart OC",
        "startup-replay" => "start-up",
        _ => origin,
    };

    private static string OcOriginZh(string origin) => origin switch
    {
        "local" => "本机",
        "fleet" => "群控",
        "cloud" => "云 OC",
        "smart" => "智能超频",
        "startup-replay" => "启动恢复",
        _ => origin,
    };

    private static (string En, string Zh) OcResetWhyText(OcResetWhy why) => why switch
    {
        OcResetWhy.SwitchOff => ("Overclocking was switched off", "超频已关闭"),
        OcResetWhy.MiningStopped => ("Mining stopped", "挖矿已停止"),
        OcResetWhy.AppExit => ("Torvovo is closing", "Torvovo 正在退出"),
        OcResetWhy.Startup => ("Start-up recovery", "启动恢复"),
        _ => (why.ToString(), why.ToString()),
    };

    // ---- manual power mode (one click for all GPUs, or per GPU)

    private void SyncManualPowerModeFromSettings()
    {
        var perGpu = _settings.ManualPowerMode == ManualPowerModePerGpu;
        if (ManualPerGpuRadio != null) ManualPerGpuRadio.IsChecked = perGpu;
        if (ManualOneClickRadio != null) ManualOneClickRadio.IsChecked = !perGpu;
    }

    private void SyncManualPowerModeFromRadios() =>
        _settings.ManualPowerMode = ManualPerGpuRadio?.IsChecked == true ? ManualPowerModePerGpu : ManualPowerModeOneClick;

    /// <summary>Per GPU shows the table's target column; one click uses the preset for all GPUs.</summary>
    private void RefreshManualPowerModeUi()
    {
        var perGpu = IsPerGpuPowerMode();
        PerfTargetPercentColumn.Visibility = perGpu ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        foreach (var row in _gpuTuningRows) row.ManualEditable = perGpu;
    }

    // ---- GPU table status column

    /// <summary>Sets the status of one row (by key), or of every row when key is "".</summary>
    private void SetGpuTuningStatus(string key, string text)
    {
        foreach (var row in _gpuTuningRows)
            if (key.Length == 0 || row.Key == key) row.Status = text;
    }

    /// <summary>Each row's status follows what the row can do and whether mining runs.</summary>
    private void UpdateGpuTuningStatuses()
    {
        foreach (var row in _gpuTuningRows)
        {
            row.Status = !row.SupportsPowerLimit ? Txt("Power limit not supported", "不支持功耗限制")
                : !row.Enabled ? Txt("Not managed", "未启用")
                : row.NotMining ? Txt("Saved; applies when mining starts", "已保存，开始挖矿时生效")
                : Txt("Applied", "已应用");
        }
    }
}
