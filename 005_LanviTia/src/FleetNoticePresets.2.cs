using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Windows.Threading;

namespace LanviTia;

/// <summary>
/// Pre-written English/Chinese messages the admin can send to a device through
/// a <c>show-notice</c> command.
/// </summary>
internal static class FleetNoticePresets
{
    /// <summary>Cap on the length of a published message.</summary>
    public const int MaxTextLength = 300;

    /// <summary>
    /// Keys are case-sensitive and must match the preset id in a show-notice command exactly. Each
    /// entry holds the English text first, then the Chinese text.
    /// </summary>
    private static readonly Dictionary<string, (string En, string Zh)> Presets =
        new(StringComparer.Ordinal)
        {
            ["reboot_pc"] = ("A GPU in this PC has failed (it hung). Please restart the PC.",
                             "这台电脑的显卡出现故障(卡死),请重启电脑。"),
            ["virtual_memory"] = ("Windows virtual memory on this PC is too small, so the miner keeps restarting. Set virtual memory to at least the total memory of all GPUs plus 4 GB, then restart the PC.",
                                  "这台电脑的 Windows 虚拟内存不足,挖矿内核反复重启。请把虚拟内存调到不少于所有显卡显存之和再加 4GB,然后重启电脑。"),
            ["gpu_unsupported"] = ("The GPU in this PC cannot mine the selected coin (older GPUs such as the GTX 10 series cannot mine OBVITOR). Use a supported GPU or choose another coin.",
                                   "这台电脑的显卡无法挖所选币种(GTX 10 系列等较老的显卡不能挖 OBVITOR)。请更换支持的显卡,或改选其他币种。"),
            ["enable_fault_restart"] = ("We recommend turning on \"Auto restart on failure\" in System Settings, so mining recovers by itself when a GPU hangs or its driver crashes.",
                                        "建议在系统设置中开启「故障自动重启」,显卡卡死或掉驱动时可以自动恢复挖矿。"),
        };

    /// <summary>Title of the on-device message box, bilingual like every notice.</summary>
    public static readonly (string En, string Zh) Title = ("Message from Torvovo", "Torvovo 官方提示");

    /// <summary>Caption of the single button that dismisses the notice.</summary>
    public static readonly (string En, string Zh) Ok = ("OK", "知道了");

    /// <summary>
    /// The match is ordinal and case-sensitive, so "Reboot_PC" is not a known preset.
    /// </summary>
    public static bool IsKnown(string preset) => Presets.ContainsKey(preset);

    /// <summary>All preset keys in catalog order, for validation and UI.</summary>
    public static IEnumerable<string> Keys => Presets.Keys;

    /// <summary>The bilingual text of a preset, or <c>null</c> when unknown.</summary>
    public static (string En, string Zh)? Text(string preset) =>
        Presets.TryGetValue(preset, out var text) ? text : null;
}
