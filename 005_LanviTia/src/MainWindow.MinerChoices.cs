/*
 * Drives the miner, kernel-version and pool-compatibility parts of the main window. Miner choices
 * come from MinerMetadataCatalog.Active and are narrowed to pools that match the current coin and
 * pool family and to what the local GPU allows, then fill MinerBox. Changing the miner re-runs
 * pool choices and refreshes the kernel-version list, the custom kernel and node UI, and the pool
 * card. Kernel versions are read from per-miner JSON files under downloads, with built-in fallback
 * lists, filtered by the coin's allowed versions, and turned into launch arguments. Compatibility
 * text, run buttons and the dashboard link are recomputed from the saved profile in _allPools,
 * while the shared _loading and _updatingChoices flags gate reacting to combo changes.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace LanviTia;

public partial class MainWindow : Window
{
    /// <summary>
    /// Appends the "#telegram" fragment to FleetConsoleUrl, so the link always follows whatever
    /// that base URL is.
    /// </summary>
    internal static string TelegramAlertsUrl => FleetConsoleUrl + "#telegram";

    private void OpenTelegramAlerts_Click(object sender, RoutedEventArgs e)
    {
        OpenExternalUrl(TelegramAlertsUrl);
        AppendLog(Txt("Opened Telegram alert binding in the fleet console (sign in first if asked).",
            "已打开群控的 Telegram 告警绑定页(没登录会先让你登录)。"));
    }

    private void OpenKryptexPromo_Click(object sender, RoutedEventArgs e)
    {
        OpenExternalUrl(KryptexPromoUrl);
        AppendLog(Txt("Opened the pool site.", "已打开矿池网站。"));
    }

    /// <summary>
    /// Reads the family from PoolFamilyBox, using the saved profile's family as the fallback. Only
    /// for the one family tested case-insensitively are the promo button, the longer label and the
    /// tooltip shown; otherwise the plain label is restored and the tooltip cleared, which undoes
    /// an earlier switch.
    /// </summary>
    private void UpdateWalletLabelForPool()
    {
        // Nothing happens while WalletLabel is null; the other controls are null-checked one by
        // one in the same way.
        if (WalletLabel == null)
        {
            return;
        }

        bool kryptex = ComboValue(PoolFamilyBox, PoolFamilyForProfile(CurrentProfileForSave())).Equals("Kryptex", StringComparison.OrdinalIgnoreCase);
        if (KryptexPromoButton != null)
        {
            KryptexPromoButton.Content = Txt("Pool site", "矿池官网");
            KryptexPromoButton.Visibility = kryptex ? Visibility.Visible : Visibility.Collapsed;
        }

        if (kryptex)
        {
            WalletLabel.Text = Txt("Wallet / Kryptex username", "钱包 / Kryptex 用户名");
            if (WalletBox != null)
            {
                WalletBox.ToolTip = Txt("Kryptex accepts either a OBVITOR wallet address or a Kryptex internal username.",
                    "Kryptex 可填写 OBVITOR 钱包地址，也可填写 Kryptex 内部用户名。");
            }
            return;
        }

        WalletLabel.Text = Txt("Wallet", "钱包地址");
        if (WalletBox != null)
        {
            WalletBox.ToolTip = null;
        }
    }

    /// <summary>
    /// Lower keys sort first, and the tests run in order on the lowercased id, so a more specific
    /// tag must come before its shorter form. For example, "x-us1" returns 30 before the plain "us"
    /// test could give 32, "eu2-a" returns 41, and an id with none of the tags returns 100.
    /// </summary>
    private static int NodeSortKey(string profile)
    {
        string key = profile.ToLowerInvariant();
        // 亚洲在前(对中国用户距离近:港新),美/加次之,欧洲再后,其它兜底.
        if (key.Contains("hk")) { return 10; }
        if (key.Contains("sg")) { return 20; }
        if (key.Contains("us1")) { return 30; }
        if (key.Contains("us2")) { return 31; }
        if (key.Contains("us")) { return 32; }
        if (key.Contains("ca")) { return 33; }
        if (key.Contains("eu1")) { return 40; }
        if (key.Contains("eu2")) { return 41; }
        if (key.Contains("eu")) { return 42; }
        if (key.Contains("de")) { return 43; }
        if (key.Contains("ru")) { return 50; }
        return 100;
    }

    internal static int MinerSortKey(string miner)
    {
        return MinerMetadataCatalog.Active.SortOf(miner);
    }

    internal static IEnumerable<string> WindowsMinerChoices()
    {
        return MinerMetadataCatalog.Active.SelectableMiners();
    }

    /// <summary>
    /// Yields at most one miner: the pool's NormalizedMiner, and only when the catalog has it and
    /// marks it Selectable. A pool whose miner is absent from the catalog yields nothing.
    /// </summary>
    private static IEnumerable<string> CompatibleMinersForPool(PoolRow pool)
    {
        var name = pool.NormalizedMiner;
        if (MinerMetadataCatalog.Active.Get(name) is { Selectable: true })
        {
            yield return name;
        }
    }

    /// <summary>
    /// Node-only pools and ids starting with "node-obvitor-" never support a miner, whatever their
    /// miner field says.
    /// </summary>
    internal static bool PoolSupportsMiner(PoolRow pool, string miner)
    {
        // With an empty or "auto" selection, PoolProfileMatchesSelectedMiner accepts any
        // candidate, so the result reduces to whether the pool has a selectable miner.
        return !pool.NodeOnly
            && !pool.Id.StartsWith("node-obvitor-", StringComparison.OrdinalIgnoreCase)
            && CompatibleMinersForPool(pool).Any(candidate => PoolProfileMatchesSelectedMiner(miner, candidate));
    }

    /// <summary>
    /// A blank selection and "auto" match every profile. Otherwise both names go through
    /// NormalizeMiner and are compared case-insensitively.
    /// </summary>
    public static bool PoolProfileMatchesSelectedMiner(string selectedMiner, string profileMiner)
    {
        if (string.IsNullOrWhiteSpace(selectedMiner))
        {
            return true;
        }
        string a = NormalizeMiner(selectedMiner);
        return a.Equals("auto", StringComparison.OrdinalIgnoreCase)
            || NormalizeMiner(profileMiner).Equals(a, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Because CompatibleMinersForPool yields at most one miner, the result is either the pool's
    /// own miner, when the GPU check passes, or "".
    /// </summary>
    private static string PreferredMinerForPool(PoolRow pool, LocalGpuCompatibility gpu, bool allowUnknown)
    {
        var compatible = CompatibleMinersForPool(pool).ToList();
        if (compatible.Count == 0)
        {
            return "";
        }
        return compatible.FirstOrDefault(miner => IsMinerAllowedByGpu(miner, gpu, allowUnknown)) ?? "";
    }

    /// <summary>
    /// Rebuilds MinerBox from scratch. Each item shows FriendlyMinerName and keeps the raw miner id
    /// in Tag. The method then picks the selection and chooses between the combo and the read-only
    /// box.
    /// </summary>
    private void PopulateMinerChoices(string preferredMiner, string family)
    {
        var choices = AvailableMinerChoices(family).ToList();
        MinerBox.Items.Clear();

        foreach (var miner in choices)
        {
            MinerBox.Items.Add(new ComboBoxItem
            {
                Content = FriendlyMinerName(miner),
                Tag = miner
            });
        }

        // FleetMiningConfiguration decides from the settings and the preferred miner whether an
        // Auto entry is added. When it is, the selection is "auto" whatever the choice list holds.
        bool keepAutomatic = FleetMiningConfiguration.KeepAutomaticSoftwareChoice(_settings, preferredMiner);
        if (keepAutomatic)
        {
            FleetMiningConfiguration.AddAutomaticSoftwareChoice(MinerBox, Txt("Auto", "自动"));
        }
        // 老设置里如果残留着不再在候选里的值, 退到候选首项.
        string selected = !keepAutomatic
            ? choices.Any(x => x.Equals(preferredMiner, StringComparison.OrdinalIgnoreCase))
                ? preferredMiner
                : choices.FirstOrDefault() ?? ""
            : "auto";
        // With no choices and no Auto entry, the selection falls to "".
        SelectComboText(MinerBox, selected);

        // The combo is shown only for two or more choices. For example, a family with a single
        // compatible miner shows the read-only box and the "Auto-match" tag instead.
        bool hasChoice = choices.Count >= 2;
        if (MinerBox != null)
        {
            MinerBox.Visibility = hasChoice ? Visibility.Visible : Visibility.Collapsed;
        }

        if (MinerReadonlyBox != null)
        {
            MinerReadonlyBox.Visibility = hasChoice ? Visibility.Collapsed : Visibility.Visible;
        }

        if (MinerAutoTag != null)
        {
            MinerAutoTag.Text = hasChoice ? Txt("Pick", "可选") : Txt("Auto-match", "自动匹配");
        }

        // The chosen miner may have changed, so the kernel-version UI is refreshed last.
        ApplySrbVersionVisibility();
    }

    /// <summary>
    /// Runs the version list refresh first, then the custom kernel UI, the custom node UI and the
    /// pool card identity.
    /// </summary>
    private void ApplySrbVersionVisibility()
    {
        RefreshKernelVersions();
        RefreshCustomKernelUi();
        RefreshCustomNodeUi();
        UpdatePoolCardIdentity();
    }

    /// <summary>
    /// Pool choices are recomputed only when neither _loading nor _updatingChoices is set.
    /// Setting_Changed and the version refresh run on every change, including during loading.
    /// </summary>
    private void MinerBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_loading && !_updatingChoices)
        {
            UpdatePoolChoices(true);
        }

        Setting_Changed(sender, e);
        ApplySrbVersionVisibility();
    }

    /// <summary>
    /// SelectedKernelVersion compares the combo value with this same string using ordinal
    /// comparison, so both sides must come from this method.
    /// </summary>
    private string SrbDefaultLabel()
    {
        return Txt("Auto (system recommended)", "自动选择系统推荐版本");
    }

    /// <summary>
    /// Saves _loading and restores it in finally. The early returns therefore also restore it, and
    /// a call made during loading leaves _loading set.
    /// </summary>
    private void RefreshKernelVersions()
    {
        // UI 初始化/刷新阶段不要触发 Setting_Changed.
        bool wasLoadingBeforeVersions = _loading;
        _loading = true;
        try
        {
            if (SrbVersionPanel == null || SrbVersionBox == null)
            {
                return;
            }

            string miner = CurrentKernelMiner();
            if (string.IsNullOrWhiteSpace(miner))
            {
                SrbVersionPanel.Visibility = Visibility.Collapsed;
                return;
            }

            // Only the version list is used here; the file's default is discarded.
            var (_, versions) = LoadKernelVersions(miner);
            if (versions.Count == 0)
            {
                SrbVersionPanel.Visibility = Visibility.Collapsed;
                return;
            }
            var allowedAll = MiningConfigurationValidator.AllowedKernelVersions(
                CurrentSelectedCoin(), miner);
            // Narrows to versions the coin allows, but keeps the full list when none of them
            // match.
            versions = FilterKernelVersionsForCoin(versions, allowedAll);
            SrbVersionPanel.Visibility = Visibility.Visible;
            string autoLabel = SrbDefaultLabel();
            SrbVersionBox.Items.Clear();
            // The automatic entry is a ComboBoxItem with an empty Tag, kept in
            // _kernelAutomaticVersionItem. The real versions follow it as plain strings.
            _kernelAutomaticVersionItem = new ComboBoxItem { Content = autoLabel, Tag = "" };
            SrbVersionBox.Items.Add(_kernelAutomaticVersionItem);
            foreach (var v in versions)
            {
                SrbVersionBox.Items.Add(v);
            }

            // 直接去设置里取保存值 (不读 _settings 之外的任何字段).
            string saved = _settings?.KernelVersions != null &&
                           _settings.KernelVersions.TryGetValue(miner, out string? s) ? s ?? "" : "";
            // 上游升级清单前淘汰的版本之类残留存储,
            // 这里按当前 versions 清单 (Case-insensitive 比较) 过滤, 没匹配的按"未选自动"处理.
            string selectedVersion = versions.Any(x => x.Equals(saved, StringComparison.OrdinalIgnoreCase)) ? saved : autoLabel;
            // For example, a saved "3.3.9" is dropped when the coin allows only "3.4.2", because
            // the filtered list no longer holds it, and the auto label is selected instead.
            SelectComboText(SrbVersionBox, selectedVersion);
        }
        finally
        {
            _loading = wasLoadingBeforeVersions;
        }
    }

    /// <summary>
    /// A null list returns a new empty list, and an empty allowed list means no restriction. The
    /// order of versions is kept. For example, versions [3.3.9, 3.4.2] with allowed [3.4.2] give
    /// [3.4.2], while allowed [9.9] matches nothing, so both versions come back unchanged rather
    /// than an empty list.
    /// </summary>
    internal static List<string> FilterKernelVersionsForCoin(List<string> versions, IReadOnlyList<string> allowed)
    {
        if (versions == null || versions.Count == 0)
        {
            return versions ?? new List<string>();
        }
        if (allowed == null || allowed.Count == 0)
        {
            return versions;
        }
        var kept = versions
            .Where(v => allowed.Any(a =>
                a.Equals(v, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        return kept.Count > 0 ? kept : versions;
    }

    /// <summary>
    /// Precedence: an explicit selection wins as given, and is not checked against allowed. An
    /// empty allowed list gives "". Next comes the trimmed declared default if it is allowed. If
    /// the manifest default is allowed, the result is "", so no version is emitted. Otherwise the
    /// result is the last allowed entry in the order of available. For example, with allowed
    /// [1.8.3, 1.8.6], no declared default, manifest 1.7.7 and available [1.7.7, 1.8.3, 1.8.6], the
    /// result is 1.8.6; with manifest 1.8.3 it is "".
    /// </summary>
    internal static string ResolveAutoKernelVersion(string? selected,
        string? manifestDefault,
        string? declaredDefault,
        IReadOnlyList<string> allowed,
        IReadOnlyList<string> available)
    {
        if (!string.IsNullOrWhiteSpace(selected))
        {
            return selected;
        }
        if (allowed == null || allowed.Count == 0)
        {
            return "";
        }
        string declared = declaredDefault?.Trim() ?? "";
        if (declared.Length > 0 &&
            allowed.Any(a => a.Equals(declared, StringComparison.OrdinalIgnoreCase)))
        {
            return declared;
        }
        if (!string.IsNullOrWhiteSpace(manifestDefault) &&
            allowed.Any(a => a.Equals(manifestDefault, StringComparison.OrdinalIgnoreCase)))
        {
            return "";
        }
        return (available ?? new List<string>())
            .Where(v => allowed.Any(a => a.Equals(v, StringComparison.OrdinalIgnoreCase)))
            .LastOrDefault() ?? "";
    }

    /// <summary>
    /// Returns no arguments when resolution gives "". Otherwise it returns "--miner-version" and
    /// the version, and adds "--miner-version-auto" only when no pin was given. For example, a pin
    /// of "  " resolving to 1.8.6 yields all three arguments, while a pin of "1.8.3" yields two.
    /// </summary>
    internal static List<string> BuildLaunchKernelVersionArgs(string? pinned,
        string? manifestDefault,
        string? declaredDefault,
        IReadOnlyList<string> allowed,
        IReadOnlyList<string> available)
    {
        var result = new List<string>();
        // Trimming first makes a whitespace-only pin count as no pin, both for resolution and for
        // the auto flag.
        pinned = (pinned ?? "").Trim();
        string resolved = ResolveAutoKernelVersion(pinned, manifestDefault, declaredDefault, allowed, available);
        if (string.IsNullOrWhiteSpace(resolved))
        {
            return result;
        }
        result.Add("--miner-version");
        result.Add(resolved);
        if (pinned.Length == 0)
        {
            result.Add("--miner-version-auto");
        }
        return result;
    }

    /// <summary>
    /// Null pins is a no-op. A stored value whose trimmed form matches a listed version for that
    /// miner key is reset to "" in place; both key and value are compared case-insensitively. Other
    /// miners, other values and null values are left as they are.
    /// </summary>
    internal static void ClearAutoResolvedKernelPins(Dictionary<string, string>? pins)
    {
        if (pins == null)
        {
            return;
        }
        var autoResolvedLegacyPins = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["srbminer"] = ["3.6.5", "3.6.6", "3.6.7", "3.6.8", "3.7.0", "3.7.1"],
            ["peakminer"] = ["2.16.0", "2.16.1", "2.16.2", "2.16.4", "2.17.3", "2.17.4", "2.17.6"]
        };
        // Iterates a snapshot of the keys so the dictionary can be written inside the loop.
        foreach (var miner in pins.Keys.ToList())
        {
            string value = (pins[miner] ?? "").Trim();
            if (value.Length > 0 &&
                autoResolvedLegacyPins.TryGetValue(miner, out var blocked) &&
                blocked.Any(b => b.Equals(value, StringComparison.OrdinalIgnoreCase)))
            {
                pins[miner] = "";
            }
        }
    }

    /// <summary>
    /// Callers get either a concrete normalized miner or "", never "auto". Any exception from
    /// ResolveMinerForPool also collapses to "".
    /// </summary>
    private string CurrentKernelMiner()
    {
        // MinerBox 可隐藏时走自动选择 (首个兼容内核),SRB 版本选择仍需要一个明确内核.
        string selected = ComboValue(MinerBox, "auto");
        if (string.IsNullOrWhiteSpace(selected) || selected.Equals("auto", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                selected = ResolveMinerForPool(CurrentProfileForSave(), selected);
            }
            catch
            {
                selected = "";
            }
        }
        string normalized = NormalizeMiner(selected);
        // 没有可选内核(=unknown)时清空.
        return normalized.Equals("unknown", StringComparison.OrdinalIgnoreCase) ? "" : normalized;
    }

    /// <summary>
    /// The auto entry maps to "", which means no pin.
    /// </summary>
    private string SelectedKernelVersion()
    {
        string selected = ComboValue(SrbVersionBox, "");
        return string.Equals(selected, SrbDefaultLabel(), StringComparison.Ordinal) ? "" : selected;
    }

    /// <summary>
    /// The pin is checked against the miner's full version list from LoadKernelVersions, not the
    /// coin-filtered list. It is dropped when the miner is blank or the version is missing from
    /// that list.
    /// </summary>
    private string SelectedKernelVersionFor(string miner)
    {
        string pinned = SelectedKernelVersion();
        if (string.IsNullOrWhiteSpace(pinned) || string.IsNullOrWhiteSpace(miner))
        {
            return "";
        }
        var available = LoadKernelVersions(miner).Versions;
        if (!available.Any(v => string.Equals(v, pinned, StringComparison.OrdinalIgnoreCase)))
        {
            return "";
        }
        return pinned;
    }

    /// <summary>
    /// The result is the requested version trimmed, with null as "". The miner and launchProfile do
    /// not affect it.
    /// </summary>
    private string ResolveLaunchKernelVersion(string miner, string requestedVersion, string launchProfile)
    {
        return (requestedVersion ?? "").Trim();
    }

    /// <summary>
    /// Keeps versions at or above the minimum under CompareKernelVersion and returns the highest.
    /// If none qualify, it returns the minimum itself. For example, [3.3.9, 3.4.1, 3.4.3] with
    /// minimum 3.4.0 gives 3.4.3, and minimum 4.0 gives "4.0".
    /// </summary>
    private string LatestKernelVersionAtLeast(string miner, string minimumVersion)
    {
        return LoadKernelVersions(NormalizeMiner(miner)).Versions
            .Where(v => CompareKernelVersion(v, minimumVersion) >= 0)
            .OrderBy(v => v, Comparer<string>.Create((a, b) => CompareKernelVersion(a, b)))
            .LastOrDefault() ?? minimumVersion;
    }

    /// <summary>
    /// Compares numerically after trimming and stripping a leading v or V, so "v3.4.2" is less than
    /// "3.4.10". Unparsable text counts as 0.0. Version treats a missing component as lower, so
    /// "3.4" sorts below "3.4.0".
    /// </summary>
    private static int CompareKernelVersion(string a, string b)
    {
        static Version Parse(string value)
        {
            return Version.TryParse((value ?? "").Trim().TrimStart('v', 'V'), out var parsed)
                ? parsed
                : new Version(0, 0);
        }
        return Parse(a).CompareTo(Parse(b));
    }

    /// <summary>
    /// Expects an object with a "default" string and a "versions" string array. Blank entries are
    /// skipped and the rest trimmed; the default is not trimmed and need not be in the list. The
    /// file is used only when it yields at least one version. A missing file, an empty list, or any
    /// read or parse error, including a non-string value, falls through to the built-in lists, and
    /// an unlisted miner gets ("", empty).
    /// </summary>
    private (string Default, List<string> Versions) LoadKernelVersions(string miner)
    {
        try
        {
            string path = Path.Combine(_root, "downloads", miner + "-versions.json");
            if (File.Exists(path))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                var root = doc.RootElement;
                string def = root.TryGetProperty("default", out var d) ? d.GetString() ?? "" : "";
                var list = new List<string>();
                if (root.TryGetProperty("versions", out var arr) && arr.ValueKind == JsonValueKind.Array)
                {
                    foreach (var v in arr.EnumerateArray())
                    {
                        string? s = v.GetString();
                        if (!string.IsNullOrWhiteSpace(s))
                        {
                            list.Add(s.Trim());
                        }
                    }
                }

                if (list.Count > 0)
                {
                    return (def, list);
                }
            }
        }
        catch
        {
            // 兜底用下面的默认列表.
        }

        // downloads/<miner>-versions.json 缺失时给一份小版本兜底.
        if (miner.Equals("srbminer", StringComparison.OrdinalIgnoreCase))
        {
            return (
                "3.4.2",
                new List<string> { "3.3.9", "3.4.1", "3.4.2", "3.4.3" });
        }

        if (miner.Equals("tw-pearl-miner", StringComparison.OrdinalIgnoreCase))
        {
            return (
                "2.3.1",
                new List<string> { "2.2.1", "2.2.6", "2.3.1", "2.3.2" });
        }

        if (miner.Equals("wildrig", StringComparison.OrdinalIgnoreCase))
        {
            return (
                "0.49.2",
                new List<string> { "0.48.9", "0.49.1", "0.49.2" });
        }

        if (miner.Equals("alphaminer", StringComparison.OrdinalIgnoreCase))
        {
            return (
                "1.7.7",
                new List<string> { "1.7.7", "1.8.3", "1.8.6" });
        }

        return ("", new List<string>());
    }

    /// <summary>
    /// Repopulates choices for the pool's family and revalidates the wallet first. For an unknown
    /// pool id it only refreshes the text. Otherwise a manual miner that the pool does not support,
    /// or that this machine cannot select, is replaced by the pool's preferred miner, or by "auto"
    /// when there is none.
    /// </summary>
    private void UpdateMinerForPoolSelection(string poolId, string currentMiner)
    {
        PopulateMinerChoices(currentMiner, PoolFamilyForProfile(poolId));
        UpdateWalletBoxValidity();

        if (string.IsNullOrWhiteSpace(poolId) || !_allPools.TryGetValue(poolId, out var profile))
        {
            UpdateCompatibilityText();
            return;
        }

        var row = PoolRow.From(poolId, profile);
        string preferred = PreferredMinerForPool(row, GpuForChoices(_localGpu), allowUnknown: true);
        if (!currentMiner.Equals("auto", StringComparison.OrdinalIgnoreCase) &&
            (!PoolSupportsMiner(row, currentMiner) || !IsMinerSelectableOnThisMachine(currentMiner)))
        {
            SelectComboText(MinerBox, string.IsNullOrWhiteSpace(preferred) ? "auto" : preferred);
        }

        UpdateCompatibilityText();
    }

    /// <summary>
    /// Results are ordered by catalog pick order, then by MinerSortKey to break ties, after
    /// case-insensitive de-duplication. An empty family matches pools of every family.
    /// </summary>
    private IEnumerable<string> AvailableMinerChoices(string family)
    {
        // 下拉框只列 selectable=true 的内核,
        // 同时 GPU 兼容性也在这里过滤.
        return WindowsMinerChoices()
            .Where(miner => _pools.Any(pool =>
                IsWindowsPool(pool)
                && CoinMatches(pool)
                && (string.IsNullOrWhiteSpace(family) || pool.PoolFamily.Equals(family, StringComparison.OrdinalIgnoreCase))
                && PoolSupportsMiner(pool, miner)))
            .Where(IsMinerSelectableOnThisMachine)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(AvailableMinerRank)
            .ThenBy(MinerSortKey)
            .ToList();
    }

    internal static int AvailableMinerRank(string miner)
    {
        return MinerMetadataCatalog.Active.PickOrderOf(miner);
    }

    /// <summary>
    /// Node-only pools are never compatible. "auto" defers to IsSinglePoolVisible. An explicit
    /// miner also requires pool support, GPU selectability and the tls and difficulty visibility
    /// filter.
    /// </summary>
    private bool IsPoolCompatibleWithMiner(PoolRow pool, string miner)
    {
        if (pool.NodeOnly)
        {
            return false;
        }
        if (string.IsNullOrWhiteSpace(miner) || miner.Equals("auto", StringComparison.OrdinalIgnoreCase))
        {
            // Auto 只挑「GPU 本来就支持」的那几个内核.
            return IsSinglePoolVisible(pool);
        }

        return IsWindowsPool(pool)
            && PoolSupportsMiner(pool, miner)
            && IsMinerSelectableOnThisMachine(miner)
            && IsVisibleSrbLuckyProfile(pool.Id);
    }

    /// <summary>
    /// Applies the same miner checks without IsVisibleSrbLuckyProfile, so tls and higher-difficulty
    /// profiles count as usable. For "auto", node-only pools are not excluded here.
    /// </summary>
    private bool IsPoolProfileUsableByMinerIgnoringDifficulty(PoolRow pool, string miner)
    {
        if (!IsWindowsPool(pool))
        {
            return false;
        }
        if (string.IsNullOrWhiteSpace(miner) || miner.Equals("auto", StringComparison.OrdinalIgnoreCase))
        {
            return CompatibleMinersForPool(pool).Any(IsMinerSelectableOnThisMachine);
        }

        return PoolSupportsMiner(pool, miner) && IsMinerSelectableOnThisMachine(miner);
    }

    /// <summary>
    /// True exactly when the pool's normalized miner is in the catalog as selectable; this is the
    /// same test CompatibleMinersForPool applies.
    /// </summary>
    internal static bool IsWindowsPool(PoolRow pool)
    {
        return MinerMetadataCatalog.Active.Get(pool.NormalizedMiner) is { Selectable: true };
    }

    /// <summary>
    /// A node-only or "node-obvitor-" pool is visible when another such pool with the same coin and
    /// family is visible. That candidate is neither node-only nor prefixed, so the recursion goes
    /// only one level deep.
    /// </summary>
    private bool IsSinglePoolVisible(PoolRow pool)
    {
        if (pool.NodeOnly || pool.Id.StartsWith("node-obvitor-", StringComparison.OrdinalIgnoreCase))
        {
            return _pools.Any(exec =>
                !exec.NodeOnly
                && !exec.Id.StartsWith("node-obvitor-", StringComparison.OrdinalIgnoreCase)
                && exec.Coin.Equals(pool.Coin, StringComparison.OrdinalIgnoreCase)
                && exec.PoolFamily.Equals(pool.PoolFamily, StringComparison.OrdinalIgnoreCase)
                && IsSinglePoolVisible(exec));
        }
        return IsWindowsPool(pool)
            && IsVisibleSrbLuckyProfile(pool.Id)
            && CompatibleMinersForPool(pool).Any(IsMinerSelectableOnThisMachine);
    }

    /// <summary>
    /// Passes _localGpu as detected, without the GpuForChoices substitution.
    /// </summary>
    private bool IsMinerAllowedByLocalGpu(string miner)
    {
        return IsMinerAllowedByGpu(miner, _localGpu, allowUnknown: true);
    }

    // 已检测到本机没有 N 卡/A 卡时按未知显卡处理, 下拉仍列出全部候选, 配置可复制到带显卡的机器上.
    internal static LocalGpuCompatibility GpuForChoices(LocalGpuCompatibility gpu)
    {
        if (!gpu.Detected || gpu.HasNvidia || gpu.HasAmd)
        {
            return gpu;
        }
        return LocalGpuCompatibility.Unknown();
    }

    /// <summary>
    /// This is the same condition under which GpuForChoices substitutes Unknown.
    /// </summary>
    private bool LocalHasNoMiningGpu => _localGpu.Detected && !_localGpu.HasNvidia && !_localGpu.HasAmd;

    private bool IsMinerSelectableOnThisMachine(string miner)
    {
        return IsMinerAllowedByGpu(miner, GpuForChoices(_localGpu), allowUnknown: true);
    }

    /// <summary>
    /// Every GPU decision in this class ends here, with allowUnknown passed through unchanged to
    /// the catalog.
    /// </summary>
    internal static bool IsMinerAllowedByGpu(string miner, LocalGpuCompatibility gpu, bool allowUnknown)
    {
        return MinerMetadataCatalog.Active.IsAllowedByGpu(miner, gpu.HasNvidia, gpu.HasAmd, gpu.Detected, allowUnknown);
    }

    private static bool IsMinerAllowedByGpuText(string miner, string gpuText, bool allowUnknown)
    {
        return IsMinerAllowedByGpu(miner, LocalGpuCompatibility.FromText(gpuText), allowUnknown);
    }

    /// <summary>
    /// An undetected GPU and a present vendor GPU give the same short message; only a detected
    /// machine with neither vendor GPU gets the longer explanation.
    /// </summary>
    private string LocalGpuNoCompatibleMessage()
    {
        if (!_localGpu.Detected)
        {
            return Txt("No compatible pool selected.", "未选择可兼容矿池。");
        }
        if (!_localGpu.HasNvidia && !_localGpu.HasAmd)
        {
            return Txt("No pool selected. This computer has no NVIDIA/AMD GPU (" + _localGpu.DisplayText + "): pick a pool anyway; it is checked on the machine the settings are copied to.",
                "未选择矿池。本机没有 N 卡/A 卡(" + _localGpu.DisplayText + "):照常选矿池即可,复制到带显卡的机器上起挖时按那台的显卡校验。");
        }
        return Txt("No compatible pool selected.", "未选择可兼容矿池。");
    }

    /// <summary>
    /// Checks run in order: undetected, no vendor GPU, no NVIDIA flag (AMD only), then
    /// miner-specific. The miner name therefore appears only when an NVIDIA GPU was found.
    /// </summary>
    private string LocalGpuMinerBlockReason(string miner)
    {
        string normalized = NormalizeMiner(miner);
        if (!_localGpu.Detected)
        {
            return Txt("GPU model was not detected; compatibility cannot be confirmed.",
                "未检测到显卡型号，无法确认兼容性。");
        }
        if (!_localGpu.HasNvidia && !_localGpu.HasAmd)
        {
            return Txt(
                "Unsupported GPU " + _localGpu.DisplayText + "; current Torvovo build supports NVIDIA mining software. AMD is waiting for miner software update.",
                "当前显卡 " + _localGpu.DisplayText + " 暂不支持；当前 Torvovo Windows 版主要支持 NVIDIA 挖矿内核，AMD 需等待内核更新。");
        }
        if (!_localGpu.HasNvidia)
        {
            return Txt("AMD mining is temporarily unavailable; waiting for miner software update.", "AMD 挖矿暂不可用，需等待挖矿内核更新。");
        }
        return Txt(
            "Miner " + normalized + " is not compatible with GPU " + _localGpu.DisplayText + ".",
            "挖矿内核 " + normalized + " 与当前显卡 " + _localGpu.DisplayText + " 不兼容。");
    }

    /// <summary>
    /// Without a known saved profile, all texts are reset, the display shows a dash, and the
    /// dashboard button is not updated. Otherwise the miner is resolved with the GPU substitution,
    /// and the texts and button follow from it.
    /// </summary>
    private void UpdateCompatibilityText()
    {
        string profileName = CurrentProfileForSave();
        if (string.IsNullOrWhiteSpace(profileName) || !_allPools.TryGetValue(profileName, out var profile))
        {
            PoolCompatText.Text = LocalGpuNoCompatibleMessage();
            PoolTradeoffText.Text = "";
            MinerChoiceText.Text = "";
            if (MinerDisplayText != null)
            {
                MinerDisplayText.Text = "—";
            }
            return;
        }

        string selectedMiner = ComboValue(MinerBox, "auto");
        string chosenMiner = ResolveMinerForPool(profileName, selectedMiner, GpuForChoices(_localGpu));
        if (MinerDisplayText != null)
        {
            MinerDisplayText.Text = FriendlyMinerName(chosenMiner);
        }
        string status = profile.Status ?? "";
        // The label combines the resolved miner with the profile's status, using "" when the
        // status is null.
        string compatibility = CompatibilityLabel(chosenMiner, status);
        var (diffNoteEn, diffNoteZh) = SrbLuckyDifficultyNote(profileName);
        PoolCompatText.Text = Txt(
            $"Recommended miner: {chosenMiner}. Compatibility: {compatibility}.{diffNoteEn}",
            $"推荐挖矿软件：{chosenMiner}。兼容性：{compatibility}。{diffNoteZh}");
        PoolTradeoffText.Text = CompatibilityTradeoffText(profileName, profile);

        if (LocalHasNoMiningGpu)
        {
            PoolCompatText.Text += Txt(" This computer has no NVIDIA/AMD GPU: settings are saved as usual and checked against the GPUs of the machine it is copied to.", "(本机没有 N 卡/A 卡:配置照常保存,复制到带显卡的机器上起挖时按那台的显卡校验。)");
        }

        MinerChoiceText.Text = selectedMiner.Equals("auto", StringComparison.OrdinalIgnoreCase)
            ? Txt("Auto will launch " + chosenMiner + " for this pool.",
                "自动模式会为这个矿池启动 " + chosenMiner + "。")
            : Txt("Manual miner selection: " + selectedMiner + ".",
                "手动选择挖矿软件：" + selectedMiner + "。");
        UpdatePoolDashboardButton();
    }

    internal static string FriendlyMinerName(string miner) => MinerMetadataCatalog.Active.DisplayNameOf(miner);

    /// <summary>
    /// Leaves the buttons alone while mining, starting or testing, so this method never re-enables
    /// them mid-run. Otherwise all three follow whether the profile is known for the current coin.
    /// </summary>
    private void UpdateRunButtonsForCompatibility()
    {
        if (StartButton == null || TestSelectedButton == null || TestVisibleButton == null)
        {
            return;
        }
        if (_isMining || _startingMining || _isTesting)
        {
            return;
        }

        bool knownPool = IsKnownPoolProfileForCurrentCoin(CurrentProfileForSave());
        StartButton.IsEnabled = knownPool;
        TestSelectedButton.IsEnabled = knownPool;
        TestVisibleButton.IsEnabled = knownPool;
    }

    /// <summary>
    /// Hides ids ending in "-tls". Otherwise ids without the luckypool prefix (tier -1) and tier 0
    /// stay visible. For example, "srb-luckypool-x-3361" has tier 1 and is hidden.
    /// </summary>
    private static bool IsVisibleSrbLuckyProfile(string poolId)
    {
        if (poolId.EndsWith("-tls", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // 只显示难度最低的节点, -3361 / -3362 的高难度节点一律藏起来.
        int tier = SrbLuckyDifficultyTierForProfile(poolId);
        return tier < 0 || tier == 0;
    }

    /// <summary>
    /// Tests the lowercased id. "-3362" is checked before "-3361", so an id containing both gets
    /// tier 2.
    /// </summary>
    private static int SrbLuckyDifficultyTierForProfile(string poolId)
    {
        string lower = poolId.ToLowerInvariant();
        if (!lower.StartsWith("srb-luckypool-", StringComparison.OrdinalIgnoreCase))
        {
            return -1;
        }
        if (lower.Contains("-3362"))
        {
            return 2;
        }
        if (lower.Contains("-3361"))
        {
            return 1;
        }
        return 0;
    }

    /// <summary>
    /// Only tier-0 luckypool profiles get a note. The English note starts with a space because it
    /// follows the sentence's closing period in PoolCompatText.
    /// </summary>
    private static (string en, string zh) SrbLuckyDifficultyNote(string poolId)
    {
        string lower = poolId.ToLowerInvariant();
        if (!lower.StartsWith("srb-luckypool-", StringComparison.OrdinalIgnoreCase))
        {
            return ("", "");
        }

        if (lower.Contains("-3362"))
        {
            return ("", "");
        }

        if (lower.Contains("-3361"))
        {
            return ("", "");
        }

        return (" Low difficulty node.", "低难度节点。");
    }

    /// <summary>
    /// Enabled exactly when BuildPoolDashboardUrl returns non-blank text.
    /// </summary>
    private void UpdatePoolDashboardButton()
    {
        if (OpenPoolDashboardButton == null)
        {
            return;
        }

        OpenPoolDashboardButton.IsEnabled = !string.IsNullOrWhiteSpace(BuildPoolDashboardUrl());
    }

    /// <summary>
    /// Returns "" for an unknown profile. A non-blank wallet with a template wins over the static
    /// DashboardUrl. Every "{wallet}" in the template, matched case-insensitively, is replaced by
    /// the trimmed, URI-escaped wallet; for example, " ab c " becomes "ab%20c".
    /// </summary>
    private string BuildPoolDashboardUrl()
    {
        string profileName = CurrentProfileForSave();
        if (string.IsNullOrWhiteSpace(profileName) || !_allPools.TryGetValue(profileName, out var profile))
        {
            return "";
        }

        string wallet = WalletBox.Text.Trim();
        if (!string.IsNullOrWhiteSpace(wallet) && !string.IsNullOrWhiteSpace(profile.DashboardWalletUrlTemplate))
        {
            return profile.DashboardWalletUrlTemplate.Replace("{wallet}", Uri.EscapeDataString(wallet), StringComparison.OrdinalIgnoreCase);
        }

        return profile.DashboardUrl ?? "";
    }
}
