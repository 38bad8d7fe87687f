/*
 * Turns one remote fleet command into at most one call on an IFleetActions object: this code
 * checks and normalizes parameters, and the actions object does the real work. ExecuteAsync first
 * discards any pending settings-commit notice. It then refuses per-item GPU overrides while cloud
 * OC owns the settings, then refuses expired commands, and only then switches on the command type.
 * Each branch returns (false, message) on bad input and otherwise awaits the matching action.
 * Actions that return a nullable error go through ResultAsync, which attaches the settings-commit
 * notice; actions that return an (error, detail) pair map straight to the result. Exceptions
 * inside the switch become failure results unless the caller asks for them to propagate.
 */
using System.Globalization;
using System.Text.Json;

namespace LanviTia;

/// <summary>
/// 判别式受限命令执行器。纯交给调用者一个小动作表,自己只做参数校验/过期判定/异常兜底。
/// 没有任何 shell 或任意进程入口:命令类型是闭集,
/// 未知类型一律回失败,所以"收到命令"不等于"任意执行"。
/// </summary>
internal static class FleetCommandExecutor
{
    // 当前支持的命令类型(闭集)。
    public const string Start = "start";
    public const string Stop = "stop";
    public const string RestartKernel = "restart_kernel";
    public const string ApplyCloudOc = "apply_cloud_oc";
    public const string SwitchPool = "switch_pool";
    public const string SwitchCoin = "switch_coin";
    public const string SwitchKernel = "switch_kernel";
    public const string SetFan = "set_fan";
    public const string Rename = "rename";
    public const string SetAutostart = "set_autostart";
    public const string SetAutomine = "set_automine";
    public const string SetPowerLimit = "set_power_limit";
    public const string SetOverclock = "set_overclock";
    public const string SetManualTuning = "set_manual_tuning";
    public const string SetOcAdvanced = "set_oc_advanced";
    public const string SetSmartOc = "set_smart_oc";
    public const string SwitchWallet = "switch_wallet";
    public const string SetThermal = "set_thermal";
    /// <summary>
    /// This type is in the cloud OC guard's blocked list, but it can still pass when it only
    /// restores clocks: core and mem both present and zero, and both locks zero or absent.
    /// </summary>
    public const string SetGpuOffsets = "set_gpu_offsets";
    /// <summary>旧命令名,仍可接受:单侧偏移,参数是 mhz。</summary>
    public const string SetCoreOffset = "set_core_offset";
    public const string SetMemOffset = "set_mem_offset";
    public const string SetNetbar = "set_netbar";
    public const string SetNetbarEnabled = "set_netbar_enabled";
    public const string EditNetbarAvoid = "edit_netbar_avoid";
    public const string Reboot = "reboot";
    public const string Shutdown = "shutdown";
    public const string UploadLogs = "upload_logs";
    public const string SetAutoUpdate = "set_auto_update";
    public const string UpdateNow = "update_now";
    public const string PrefetchUpdate = "prefetch_update";
    public const string SetFaultRestart = "set_fault_restart";
    public const string ShowNotice = "show_notice";

    /// <summary>解析 buses 数组:朴素约定是 null = 未传、空数组 = 格式错。</summary>
    private static (System.Collections.Generic.IReadOnlyList<int>? Buses, string? Error) ParseBuses(FleetCommand cmd)
    {
        if (!cmd.HasParam("buses")) return (null, null);
        var buses = cmd.ParamIntList("buses");
        // A count that differs from the raw array length means some element did not come back as
        // an integer. Such an array is reported as malformed rather than silently shortened. For
        // example, [3, "x", 5] gives a two-item list against a length of 3, so it is rejected.
        if (buses is null || buses.Count != cmd.ParamArrayLength("buses"))
            return (null, "bad params: buses 必须是整数数组");
        if (buses.Count == 0) return (null, "bad params: buses 是空数组");
        return (buses, null);
    }

    /// <summary>
    /// Returns null for null, empty or whitespace-only input, and otherwise the trimmed text.
    /// Optional string parameters use it so that a value of only spaces counts as not given.
    /// </summary>
    private static string? Trimmed(string? s)
    {
        var t = (s ?? "").Trim();
        return t.Length == 0 ? null : t;
    }

    /// <summary>
    /// 执行一条命令。过期命令不执行、返回失败;未知类型/坏参数返回失败;动作抛异常会兜底成失败结果。
    /// 返回 (成功, 说明)。
    /// <paramref name="propagateActionExceptions"/> 为 true 时动作异常原样抛出,不封装成失败结果。
    /// </summary>
    public static async Task<(bool Ok, string Message)> ExecuteAsync(
        FleetCommand cmd, IFleetActions actions, DateTime nowUtc, bool propagateActionExceptions = false)
    {
        // 先清掉之前遗留的设置提交提示,免得混进本条命令的回执。
        actions.TakeSettingsCommitNotice();

        // 云 OC 独占写入方:群控/诊断来的单项覆盖一律不执行。不经过期判定——这是写入主体的归属,
        // 和命令新鲜度无关。
        // 例外:本机支持时钟恢复时,全零偏移且不锁频的 set_gpu_offsets 只是把时钟恢复原样,不算覆盖云配置。
        bool recoversCloudClocks = cmd.Type == SetGpuOffsets && actions.CanRecoverCloudClocks &&
            cmd.ParamInt("core") == 0 && cmd.ParamInt("mem") == 0 &&
            (cmd.ParamInt("core_lock") ?? 0) == 0 && (cmd.ParamInt("mem_lock") ?? 0) == 0;
        // The guard runs before the expiry check and outside the try block, so it applies even to
        // expired commands. Anything thrown here escapes regardless of propagateActionExceptions.
        // Only the eight listed types are blocked; every other command still runs while cloud OC
        // is active.
        if (actions.CloudOcManaged && !recoversCloudClocks && cmd.Type switch
        { SetPowerLimit or SetGpuOffsets or SetCoreOffset or SetFan or SetManualTuning or SetThermal or SetMemOffset or SetSmartOc => true, _ => false })
            return (false, "云 OC 正在管理参数，请在群控中修改云配置");

        // The comparison is strict, so a command whose expiry equals nowUtc still runs. A command
        // with no expiry never expires here. The clock comes from the caller rather than being
        // read locally.
        if (cmd.ExpiresAtUtc is { } exp && nowUtc > exp)
            return (false, "expired: 命令送达时已过期,未执行");

        // The exception filter covers both the parameter checks and the awaited actions inside
        // this block.
        try
        {
            switch (cmd.Type)
            {
                case Start:
                    // 已在挖矿:幂等成功,避免把"再次 start"当失败。
                    if (actions.IsMining) return (true, "already mining");
                    return await ResultAsync(actions.StartAsync());

                case Stop:
                    return await ResultAsync(actions.StopAsync());

                case ApplyCloudOc:
                    // Revision must be the only parameter, must parse with NumberStyles.None (no
                    // sign, spaces or separators), and must be positive. For example, "42" passes,
                    // while "+42", " 42" and "0" are rejected.
                    if (cmd.UnknownParams("revision").Count != 0 ||
                        !long.TryParse(cmd.ParamString("revision"), NumberStyles.None, CultureInfo.InvariantCulture, out var revision) ||
                        revision <= 0)
                        return (false, "bad params: cloud OC revision");
                    return await ResultAsync(actions.ApplyCloudOcAsync(revision));

                case RestartKernel:
                    if (!actions.IsMining) return (false, "not mining: 未在挖矿,无内核可重启");
                    return await ResultAsync(actions.RestartKernelAsync());

                case SetFan:
                {
                    // 参数必须显式认识:旧版本会忽略 buses 后对整机执行,不认识就拒绝。
                    var unknown = cmd.UnknownParams("pct", "buses", "gpu", "all");
                    // UnknownParams may return null, which is treated the same as an empty list.
                    // The same pattern repeats in every branch that uses it.
                    if (unknown is not null && unknown.Count > 0)
                        return (false, "unsupported: 本客户端不认识这些参数:" + string.Join(",", unknown) + "(请升级客户端)");

                    // 逐卡:buses 是 PCI 总线号数组(物理身份,序号会随热插拔漂);
                    // pct='auto' 只在逐卡时表示把那几张卡切回自动。
                    var (buses, bErr) = ParseBuses(cmd);
                    if (bErr is not null) return (false, bErr);
                    // 只给 gpu 序号又不是整机时拒绝,不能错成整机。
                    if (buses is null && cmd.ParamString("gpu") is not null &&
                        cmd.ParamBool("all") != true)
                        return (false, "unsupported: 逐卡风扇请用 buses(PCI 总线号),gpu 序号不支持");
                    // The text is trimmed and lower-cased before matching. " AUTO " therefore
                    // becomes "auto", and "050" parses to 50 and is forwarded as "50". The action
                    // always receives either "auto" or a canonical 1-100 string.
                    var pctText = (cmd.ParamString("pct") ?? "").Trim().ToLowerInvariant();
                    string pct;
                    // "auto" is accepted only together with buses. Without buses the command
                    // targets the whole machine, and only a number is accepted, as the second
                    // error message explains.
                    if (buses is not null && pctText == "auto") pct = "auto";
                    else if (int.TryParse(pctText, NumberStyles.Integer, CultureInfo.InvariantCulture,
                        out var p) && p >= 1 && p <= 100)
                        pct = p.ToString(CultureInfo.InvariantCulture);
                    else return (false, buses is not null
                        ? "bad params: pct 必须是 1-100 或 auto"
                        : "bad params: pct 必须是 1-100(整机远程不支持切回自动,请在本机操作,或用逐卡)");
                    var (fanErr, fanDetail) = await actions.SetFanAsync(buses, pct);
                    // On success the action's detail is the message; the null-forgiving operator
                    // assumes the action supplies one whenever its error is null.
                    return fanErr is null ? (true, fanDetail!) : (false, fanErr);
                }

                case Rename:
                {
                    // The name is trimmed first, so the 1-64 character limit applies to the
                    // trimmed text. A name of only spaces is rejected as empty.
                    var name = (cmd.ParamString("name") ?? "").Trim();
                    if (name.Length == 0 || name.Length > 64)
                        return (false, "bad params: name 为空或过长");
                    return await ResultAsync(actions.RenameAsync(name));
                }

                case SetAutostart:
                {
                    // 开机自启开关。
                    var enabled = cmd.ParamBool("enabled");
                    if (enabled == null) return (false, "bad params: enabled 必须是 true/false");
                    return await ResultAsync(actions.SetAutostartAsync(enabled.Value));
                }

                case SetAutomine:
                {
                    // "开机自动挖矿"开关;启动和关闭挖矿本身仍走 start/stop。
                    var enabled = cmd.ParamBool("enabled");
                    if (enabled == null) return (false, "bad params: enabled 必须是 true/false");
                    return await ResultAsync(actions.SetAutomineAsync(enabled.Value));
                }

                case "configure_mining":
                    // 挖矿配置是多字段补丁;被拒绝时把原因原样回给群控。
                    if (!FleetMiningConfigPatch.TryParse(cmd.Params, out var miningPatch))
                        return (false, "bad params: mining config patch");
                    // A rejected patch returns the exception's message as-is. It bypasses the
                    // outer catch, so it gets no "error: " prefix, no 200-character cut and no
                    // settings-commit notice.
                    try { return await ResultAsync(actions.ConfigureMiningAsync(miningPatch)); }
                    catch (FleetMiningConfigRejectedException rejected) { return (false, rejected.Message); }

                case "switch_connection_mode":
                    // mode: direct|direct-tls|relay;node 只有 relay 需要,直连两个值忽略它。
                    // 客户端不测节点连通性。
                    {
                        var unknown = cmd.UnknownParams("mode", "node");
                        if (unknown is not null && unknown.Count > 0)
                            return (false, "bad params: unknown field");
                        var mode = cmd.ParamString("mode");
                        var node = cmd.ParamString("node");
                        // Node must be at most 128 characters, contain no CR or LF, and be a JSON
                        // string if the key exists at all. Mode must be one of the three listed
                        // values. Relay additionally needs a non-empty node.
                        if (node is not null && (node.Length > 128 || node.Contains('\r') || node.Contains('\n')) ||
                            mode is not ("direct" or "direct-tls" or "relay") ||
                            (cmd.Params?.TryGetProperty("node", out var nodeProp) == true &&
                                nodeProp.ValueKind != JsonValueKind.String) ||
                            (mode == "relay" && string.IsNullOrEmpty(node)))
                            return (false, "bad params: mode/node");
                        // Node is passed through Trimmed, so a whitespace-only node reaches the
                        // action as null.
                        return await ResultAsync(actions.SwitchConnectionModeAsync(mode, Trimmed(node)));
                    }

                case SwitchPool:
                {
                    var pool = (cmd.ParamString("pool") ?? "").Trim();
                    if (pool.Length == 0) return (false, "bad params: pool 为空");
                    // The pool must be non-empty after trimming. The optional kernel is passed as
                    // null when missing or blank.
                    return await ResultAsync(actions.SwitchPoolAsync(pool, Trimmed(cmd.ParamString("kernel"))));
                }

                case SwitchCoin:
                {
                    var coin = (cmd.ParamString("coin") ?? "").Trim();
                    if (coin.Length == 0) return (false, "bad params: coin 为空");
                    // Only coin is required; pool and kernel are optional and become null when
                    // blank.
                    return await ResultAsync(actions.SwitchCoinAsync(coin, Trimmed(cmd.ParamString("pool")),
                        Trimmed(cmd.ParamString("kernel"))));
                }

                case UploadLogs:
                {
                    // 上传近 N 小时日志。未知字段拒绝(旧客户端必须
                    // 明示不支持,不能静默少传一个参数)。
                    var unknown = cmd.UnknownParams("hours");
                    if (unknown is not null && unknown.Count > 0)
                        return (false, "unsupported: 本客户端不认识这些参数:" + string.Join(",", unknown) + "(请升级客户端)");
                    // When hours is missing, the window defaults to 3 hours. An explicit value
                    // must be in 1-48. cmd.Id is passed on so the upload can be tied to this
                    // command.
                    var hours = cmd.ParamInt("hours") ?? 3;
                    if (hours < 1 || hours > 48) return (false, "bad params: hours 必须是 1-48");
                    var (logErr, logDetail) = await actions.UploadLogsAsync(cmd.Id, hours);
                    return logErr is null ? (true, logDetail!) : (false, logErr);
                }

                case SwitchKernel:
                {
                    var kernel = (cmd.ParamString("kernel") ?? "").Trim();
                    if (kernel.Length == 0) return (false, "bad params: kernel 为空");
                    return await ResultAsync(actions.SwitchKernelAsync(kernel, Trimmed(cmd.ParamString("version"))));
                }

                case SetPowerLimit:
                {
                    // 逐卡(buses/gpu)/整机(all);pct 是百分比(1-100)。
                    var pct = cmd.ParamInt("pct");
                    // A null pct (missing or not an integer) and values outside 1-100 share one
                    // error message.
                    if (pct is null or < 1 or > 100) return (false, "bad params: pct 必须是 1-100");
                    var all = cmd.ParamBool("all") ?? false;
                    var gpu = cmd.ParamInt("gpu");
                    var (bus, eErr) = ParseBuses(cmd);
                    if (eErr is not null) return (false, eErr);
                    // At least one target is required: all=true, a gpu index, or a non-empty buses
                    // list. ParseBuses has already rejected an empty array, so bus is either null
                    // or non-empty here.
                    if (!all && gpu is null && bus is null) return (false, "bad params: 需要 buses、gpu 或 all");
                    var (plErr, plDetail) = await actions.SetPowerLimitAsync(bus, gpu, all, pct.Value);
                    return plErr is null ? (true, plDetail!) : (false, plErr);
                }

                case SetOcAdvanced:
                {
                    // 显存超频高级开关:本地只做参数校验。
                    var unknown = cmd.UnknownParams("enabled");
                    if (unknown is not null && unknown.Count > 0)
                        return (false, "unsupported: 本客户端不认识这些参数:" + string.Join(",", unknown) + "(请升级客户端)");
                    var enabled = cmd.ParamBool("enabled");
                    if (enabled == null) return (false, "bad params: enabled 必须是 true/false");
                    return await ResultAsync(actions.SetOcAdvancedAsync(enabled.Value));
                }

                case SetSmartOc:
                {
                    // 智能 OS 超频开关:打开时必须带群控参数,本地先校验格式再交给动作。
                    var unknown = cmd.UnknownParams("enabled", "target", "params");
                    if (unknown is not null && unknown.Count > 0)
                        return (false, "unsupported: 本客户端不认识这些参数:" + string.Join(",", unknown) + "(请升级客户端)");
                    var enabled = cmd.ParamBool("enabled");
                    if (enabled == null) return (false, "bad params: enabled 必须是 true/false");
                    // target 有键且不是 null 时必须是整数:裸 ParamInt 会把坏值和缺失混成一种。
                    bool hasTargetKey = cmd.Params is { ValueKind: JsonValueKind.Object } p && p.TryGetProperty("target", out var tp)
                                        && tp.ValueKind != JsonValueKind.Null;
                    var target = cmd.ParamInt("target");
                    if (hasTargetKey && target is null)
                        return (false, "bad params: target 必须是整数 MHz");
                    // 打开时 params 必须是对象,且能解析成智能超频配置,否则拒收。
                    string smartRawParams = null;
                    if (enabled.Value)
                    {
                        // When enabling, params must be a nested JSON object. Its raw JSON text is
                        // forwarded only after SmartOcConfig.FromFleetParams accepts it. When
                        // disabling, params is not inspected and the action receives null.
                        if (!(cmd.Params is { ValueKind: JsonValueKind.Object } sp && sp.TryGetProperty("params", out var pel) && pel.ValueKind == JsonValueKind.Object))
                            return (false, "bad params: 打开智能OS超频要带群控参数(请升级群控)");
                        smartRawParams = pel.GetRawText();
                        if (SmartOcConfig.FromFleetParams(smartRawParams) is null)
                            return (false, "bad params: 智能OS超频参数格式不对");
                    }
                    return await ResultAsync(actions.SetSmartOcAsync(enabled.Value, target, smartRawParams));
                }

                case SetManualTuning:
                {
                    // 手动调校:pct 为 1-100,fan 为 auto 或 1-100。
                    var unknown = cmd.UnknownParams("pct", "fan");
                    if (unknown is not null && unknown.Count > 0)
                        return (false, "unsupported: 本客户端不认识这些参数:" + string.Join(",", unknown) + "(请升级客户端)");
                    var pct = cmd.ParamInt("pct");
                    // pct is required here, unlike the optional fields of set_thermal.
                    if (pct is null or < 1 or > 100) return (false, "bad params: pct 必须是 1-100");
                    var fanText = (cmd.ParamString("fan") ?? "").Trim().ToLowerInvariant();
                    string fan;
                    // Fan input is normalized the same way as set_fan's pct: trimmed and
                    // lower-cased, then "auto" or a canonical 1-100 string. Missing fan text
                    // becomes "" and is rejected.
                    if (fanText == "auto") fan = "auto";
                    else if (int.TryParse(fanText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var f) && f >= 1 && f <= 100)
                        fan = f.ToString(CultureInfo.InvariantCulture);
                    else return (false, "bad params: fan 必须是 auto 或 1-100");
                    var (toolErr, toolDetail) = await actions.SetManualTuningAsync(pct.Value, fan);
                    return toolErr is null ? (true, toolDetail!) : (false, toolErr);
                }

                case SetOverclock:
                {
                    // 超频总开关。
                    var enabled = cmd.ParamBool("enabled");
                    if (enabled == null) return (false, "bad params: enabled 必须是 true/false");
                    return await ResultAsync(actions.SetOverclockAsync(enabled.Value));
                }

                case SwitchWallet:
                {
                    // 群控下发 wallet + coin;coin 可空。wallet 长度设上限,只防异常输入。
                    var wallet = (cmd.ParamString("wallet") ?? "").Trim();
                    // The 200-character limit applies after trimming. Coin may be missing and is
                    // forwarded as null.
                    if (wallet.Length == 0 || wallet.Length > 200)
                        return (false, "bad params: wallet 为空或过长");
                    return await ResultAsync(actions.SwitchWalletAsync(Trimmed(cmd.ParamString("coin")), wallet));
                }

                case Reboot:
                    // Reboot and shutdown take no parameters and have no parameter checks. Any
                    // parameters sent are ignored rather than rejected.
                    return await ResultAsync(actions.RebootAsync());

                case Shutdown:
                    return await ResultAsync(actions.ShutdownAsync());

                case SetNetbar:
                {
                    // 网吧模式配置;mode 缺省 = 不动(只改本次带上的项)。未知 mode 拒绝。
                    var cfg = Trimmed(cmd.ParamString("mode"));
                    // This branch accepts "smart" as a mode value.
                    if (cfg is not null && cfg is not ("full" or "avoid" or "sensitive" or "smart" or "manual"))
                        return (false, "bad params: mode 必须是 full/avoid/sensitive/manual");
                    // The numeric fields get no range check here, and the action receives them as
                    // given. A null means the field was absent or not a number; in both cases it
                    // reads as "leave unchanged".
                    var d3dPct = cmd.ParamDouble("d3d_pct");
                    var resumePowerPct = cmd.ParamDouble("resume_power_pct");
                    var smartWatchInput = cmd.ParamBool("smart_watch_input");
                    // 全零是格式错,不是"什么都不改":先拦住,别让调用方以为推送生效了。
                    if (cfg is null && d3dPct is null && resumePowerPct is null && smartWatchInput is null)
                        return (false, "bad params: 至少要给 mode/d3d_pct/resume_power_pct/smart_watch_input 之一");
                    var (nbErr, nbDetail) = await actions.SetNetbarAsync(cfg, d3dPct, resumePowerPct, smartWatchInput);
                    return nbErr is null ? (true, nbDetail!) : (false, nbErr);
                }

                case SetNetbarEnabled:
                {
                    // 网吧模式总开关;mode 可选,lock_hotkey 原样交给动作。
                    var enabled = cmd.ParamBool("enabled");
                    if (enabled == null) return (false, "bad params: enabled 必须是 true/false");
                    var fanMode = Trimmed(cmd.ParamString("mode"));
                    // Unlike set_netbar, this list has no "smart". lock_hotkey may be null and is
                    // passed on without validation.
                    if (fanMode is not null && fanMode is not ("full" or "avoid" or "sensitive" or "manual"))
                        return (false, "bad params: mode 必须是 full/avoid/sensitive/manual");
                    var (nbeErr, nbeDetail) = await actions.SetNetbarEnabledAsync(enabled.Value, fanMode, cmd.ParamBool("lock_hotkey"));
                    return nbeErr is null ? (true, nbeDetail!) : (false, nbeErr);
                }

                case EditNetbarAvoid:
                {
                    var op = (cmd.ParamString("op") ?? "").Trim().ToLowerInvariant();
                    if (op is not ("add" or "remove" or "replace"))
                        return (false, "bad params: op 必须是 add/remove/replace");
                    var exes = cmd.ParamStringList("exes");
                    if (exes is null) return (false, "bad params: exes 必须是字符串数组");
                    // An empty list is allowed only for replace, which lets a replace clear the
                    // avoid list. add and remove with no names are rejected. Any op needs an array
                    // (possibly empty), and more than 500 names are rejected.
                    if (exes.Count == 0 && op is not ("replace"))
                        return (false, "bad params: exes 为空");
                    if (exes.Count > 500) return (false, "bad params: exes 过多(上限 500)");
                    var (avErr, avDetail) = await actions.EditNetbarAvoidListAsync(op, exes);
                    return avErr is null ? (true, avDetail!) : (false, avErr);
                }

                case SetThermal:
                {
                    // 温度调控:mode 缺省 = 不动模式(只改阈值也行);各阈值缺省也不动。
                    var mode = Trimmed(cmd.ParamString("mode"));
                    // The mode is validated before unknown keys are checked, so a bad mode reports
                    // "mode" even when unknown keys are also present.
                    if (mode is not null && mode is not ("auto" or "manual"))
                        return (false, "bad params: mode 必须是 auto/manual");
                    var unknown = cmd.UnknownParams(
                        "mode", "trigger_c", "fallback_c", "power_step", "fan_step",
                        "base_power", "base_fan", "fan_auto");
                    if (unknown is not null && unknown.Count > 0)
                        return (false, "unsupported: 本客户端不认识这些参数:" + string.Join(",", unknown)
                             + "(请升级客户端)");
                    // given records which fields were actually set on patch. Untouched fields keep
                    // ThermalSettings defaults, so the action needs this list to tell a real value
                    // from a default.
                    var given = new System.Collections.Generic.List<string>();
                    var bad = new System.Collections.Generic.List<string>();
                    var patch = new ThermalSettings();
                    // For each key: a numeric value is stored and recorded in given. A key present
                    // with a non-numeric value goes into bad. An absent key is skipped. For
                    // example, trigger_c "hot" adds trigger_c to bad, and the whole command is
                    // then rejected.
                    void Num(string key, Action<double> set)
                    {
                        if (cmd.ParamDouble(key) is { } v) { set(v); given.Add(key); }
                        else if (cmd.HasParam(key)) bad.Add(key);
                    }
                    Num("trigger_c", v => patch.TriggerC = v);
                    Num("fallback_c", v => patch.FallbackC = v);
                    Num("power_step", v => patch.PowerStepPct = v);
                    Num("fan_step", v => patch.FanStepPct = v);
                    Num("base_power", v => patch.BasePowerPct = v);
                    Num("base_fan", v => patch.BaseFanPct = v);
                    if (cmd.ParamBool("fan_auto") is { } fa) { patch.FanAuto = fa; given.Add("fan_auto"); }
                    else if (cmd.HasParam("fan_auto")) bad.Add("fan_auto");
                    // 坏数值不静默吞掉:明确告诉调用者是哪几项,整条不执行。
                    if (bad.Count > 0) return (false, "bad params: 这些项不是有效数字:" + string.Join(",", bad));
                    // A mode on its own is a valid command, and so is a single threshold on its
                    // own. For example, {"trigger_c": 80} gives mode null and given ["trigger_c"],
                    // so it proceeds.
                    if (mode is null && given.Count == 0) return (false, "bad params: 至少要给 mode 或一个阈值");
                    var (haErr, haDetail) = await actions.SetThermalAsync(mode, patch, given);
                    return haErr is null ? (true, haDetail!) : (false, haErr);
                }

                case SetMemOffset:
                case SetGpuOffsets:
                case SetCoreOffset:
                {
                    int? g, m, lockCore = null, lockMem = null;
                    System.Collections.Generic.IReadOnlyList<int>? buses;
                    bool all;
                    if (cmd.Type == SetGpuOffsets)
                    {
                        // 偏移与锁频一起下发;缺省 core/mem 表示本次不改该侧。
                        g = cmd.ParamInt("core");
                        m = cmd.ParamInt("mem");
                        lockCore = cmd.ParamInt("core_lock");
                        lockMem = cmd.ParamInt("mem_lock");
                        // Each field may be absent, but a key that is present with a non-integer
                        // value is rejected. This keeps "leave this side alone" apart from
                        // malformed input.
                        if ((g == null && cmd.HasParam("core")) || (m == null && cmd.HasParam("mem")) ||
                            (lockCore == null && cmd.HasParam("core_lock")) || (lockMem == null && cmd.HasParam("mem_lock")))
                            return (false, "bad params: core / mem / core_lock / mem_lock 必须是整数");
                        // 锁频是绝对频率:上限只挡无意义的输入,显卡不支持的值由驱动在写入时拦下。
                        if (lockCore is < 0 or > 6000 || lockMem is < 0 or > 40000)
                            return (false, "bad params: 锁定频率超出任何显卡的可能范围");
                    }
                    else
                    {
                        // 旧命令名:单侧偏移,mhz 为偏移值。
                        var mhz = cmd.ParamInt("mhz");
                        if (mhz == null) return (false, "bad params: mhz 必须是整数");
                        // The legacy name decides which side mhz lands on. For example,
                        // set_mem_offset with mhz 800 gives g = null and m = 800; the locks stay
                        // null.
                        g = cmd.Type == SetCoreOffset ? mhz : null;
                        m = cmd.Type == SetMemOffset ? mhz : null;
                    }
                    if (g is null && m is null && lockCore is null && lockMem is null)
                        return (false, "bad params: core / mem / core_lock / mem_lock 至少给一个");
                    // 偏移上限只挡无意义的输入。
                    if (g is not null and (< -5000 or > 5000))
                        return (false, "bad params: 偏移值超出任何显卡的可能范围");
                    if (m is not null and (< -5000 or > 10000))
                        return (false, "bad params: 偏移值超出任何显卡的可能范围");
                    // This branch parses buses inline instead of calling ParseBuses. An empty
                    // array is therefore not an error by itself; it only counts as no target in
                    // the check below.
                    buses = cmd.ParamIntList("buses");
                    if (cmd.HasParam("buses") && (buses is null || buses.Count != cmd.ParamArrayLength("buses")))
                        return (false, "bad params: buses 必须是整数数组");
                    var gpu = cmd.ParamInt("gpu");
                    all = cmd.ParamBool("all") ?? false;
                    // At least one target is needed: a non-empty buses list, a gpu index, or
                    // all=true.
                    if ((buses is null || buses.Count == 0) && gpu is null && !all)
                        return (false, "bad params: 需要 buses、gpu 或 all");
                    var (ogErr, ogDetail) = await actions.SetGpuOffsetsAsync(buses, gpu, all, g, m, lockCore, lockMem);
                    return ogErr is null ? (true, ogDetail!) : (false, ogErr);
                }

                case SetAutoUpdate:
                {
                    // 自动更新开关。不认识的字段拒绝。
                    var unknown = cmd.UnknownParams("enabled");
                    if (unknown is not null && unknown.Count > 0)
                        return (false, "unsupported: 本客户端不认识这些参数:" + string.Join(",", unknown) + "(请升级客户端)");
                    // 格式错,不是"什么都不动":先拦住(与 set_netbar 同构)。
                    var enabled = cmd.ParamBool("enabled");
                    if (enabled == null) return (false, "bad params: enabled 必须是 true/false");
                    return await ResultAsync(actions.SetAutoUpdateAsync(enabled.Value));
                }

                case UpdateNow:
                {
                    // 群控"立即更新":不接受任何参数,不认识的字段拒绝。
                    var unknown = cmd.UnknownParams();
                    if (unknown is not null && unknown.Count > 0)
                        return (false, "unsupported: 本客户端不认识这些参数:" + string.Join(",", unknown) + "(请升级客户端)");
                    var (uErr, uDetail) = await actions.UpdateNowAsync();
                    return uErr is null ? (true, uDetail!) : (false, uErr);
                }

                case PrefetchUpdate:
                {
                    // 预取更新包:不接受任何参数,不认识的字段拒绝。
                    var unknown = cmd.UnknownParams();
                    if (unknown is not null && unknown.Count > 0)
                        return (false, "unsupported: 本客户端不认识这些参数:" + string.Join(",", unknown) + "(请升级客户端)");
                    var (pErr, pDetail) = await actions.PrefetchUpdateAsync();
                    return pErr is null ? (true, pDetail!) : (false, pErr);
                }

                case SetFaultRestart:
                {
                    // 卡死硬重启总开关。
                    var unknown = cmd.UnknownParams("enabled");
                    if (unknown is not null && unknown.Count > 0)
                        return (false, "unsupported: 本客户端不认识这些参数:" + string.Join(",", unknown) + "(请升级客户端)");
                    var enabled = cmd.ParamBool("enabled");
                    if (enabled == null) return (false, "bad params: enabled 必须是 true/false");
                    return await ResultAsync(actions.SetFaultRestartAsync(enabled.Value));
                }

                case ShowNotice:
                {
                    // 提示:preset(预设 id,本地文案)和 text 二选一;不认识的 preset 回 unsupported,text 限长。
                    var unknown = cmd.UnknownParams("preset", "text");
                    if (unknown is not null && unknown.Count > 0)
                        return (false, "unsupported: 本客户端不认识这些参数:" + string.Join(",", unknown) + "(请升级客户端)");
                    var preset = Trimmed(cmd.ParamString("preset"));
                    var text = Trimmed(cmd.ParamString("text"));
                    // Exactly one of preset and text must be present after trimming. For example,
                    // both given fails, and neither given fails too.
                    if ((preset is null) == (text is null))
                        return (false, "bad params: preset 和 text 必须给且只给一个");
                    // The preset id must be known locally, so an unknown id returns an
                    // "unsupported" message rather than being shown. Text is limited to 300
                    // characters after trimming.
                    if (preset is not null && !FleetNoticePresets.IsKnown(preset))
                        return (false, "unsupported: 本客户端不认识这个预设提示:" + preset + "(请升级客户端)");
                    if (text is not null && text.Length > 300)
                        return (false, "bad params: text 最长 300 字");
                    // cmd.Id is forwarded along with the notice.
                    var (nErr, nDetail) = await actions.ShowNoticeAsync(cmd.Id, preset, text);
                    return nErr is null ? (true, nDetail!) : (false, nErr);
                }

                default:
                    // Any type not matched above ends here, including an empty or missing type, so
                    // unrecognized commands never reach an action.
                    return (false, "unsupported: 未知命令类型 " + cmd.Type);
            }

        }
        catch (Exception ex) when (!propagateActionExceptions)
        {
            // 任何动作内部异常都收敛成失败结果(执行层不能因为一条命令把自己打挂)。
            var detail = ex.Message;
            // The message is cut to its first 200 characters. For example, a 350-character
            // exception message yields "error: " plus 200 characters. Branches that return an
            // (error, detail) pair skip the notice, so a notice left by their action is only
            // discarded at the start of the next command.
            return (false, "error: " + (detail.Length > 200 ? detail[..200] : detail));
        }

        // 设置提交提示附在结果前;成功且没有提示时回 ok。
        string? ResultText() => actions.TakeSettingsCommitNotice();
        // Awaits the action first and only then takes the notice, so the notice that action
        // produced is included. Success yields the notice or "ok". Failure yields the error, or
        // the notice, a space and the error, e.g. notice "n" and error "x" give "n x".
        async Task<(bool, string)> ResultAsync(Task<string?> actionResult)
        {
            var error = await actionResult;
            string? notice = ResultText();
            return error is null
                ? (true, notice ?? "ok")
                : (false, notice is null ? error : notice + " " + error);
        }
    }
}
