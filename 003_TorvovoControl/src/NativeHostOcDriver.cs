/*
 * Drives GPU hardware for the host overclock controller. Clock samples come from nvidia-smi CSV
 * output, while caps, power and fan work go to library calls run off the caller's thread, and core
 * and memory offsets go through an external helper executable. Each helper call resolves the
 * binding through the injected delegate, checks the executable's SHA-256 against it, then runs it
 * through one shared runner that also exposes pending writes per bus. Write paths take a current
 * delegate, so a request that is no longer current ends as "cancelled" before the write. Failures
 * go to the optional fault sink as redacted JSON, and exceptions thrown by the sink are swallowed.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace Torvovo.Control;

/// <summary>Production hardware driver. Clock and NVAPI work remains inside the Host Agent; OC reaches the native helper through the bundled component.</summary>
public sealed class NativeHostOcDriver(Func<HostOcHelperBinding?> helper, Action<LanviTia.OcRecoveryFault>? fault = null) : IHostOcDriver, LanviTia.IOcHardwareRecoveryDriver
{
    /// <summary>
    /// Runner shared by every helper call of this driver; its error callback publishes the
    /// exception type and message, redacted, as a helper fault.
    /// </summary>
    private readonly HostOcHelperProcessRunner _helpers = new((code, error) =>
    {
        try
        {
            fault?.Invoke(new LanviTia.OcRecoveryFault("helper", code, null,
                LanviTia.LogSanitizer.Redact(error.GetType().Name + ": " + error.Message)));
        }
        catch
        {
            // Fault publication is diagnostic only and must not block recovery.
        }
    });
    public bool HasPendingHardwareWrites => _helpers.HasPendingWrites;
    public bool HasPendingOffsetWrite(int bus) => _helpers.HasPendingWrite(bus);
    public Task<LanviTia.GpuRecoveryInventory?> ReadInventoryAsync()
        => LanviTia.GpuRecoveryInventory.ReadNativeAsync();

    public async Task<IReadOnlyList<HostOcClockSample>> ReadClockSamplesAsync()
    {
        // nvidia-smi runs on the thread pool with a 5000 ms limit and returns bus, current
        // graphics and memory clocks, utilization and UUID as headerless CSV without units.
        var result = await Task.Run(() => LanviTia.GpuService.RunProcessCapture(
            LanviTia.GpuService.ResolveNvidiaSmi(),
            ["--query-gpu=pci.bus,clocks.current.graphics,clocks.current.memory,utilization.gpu,uuid",
             "--format=csv,noheader,nounits"], 5000));
        // A non-zero exit is reported with exit code and captured output and yields an empty list
        // rather than an exception.
        if (result.ExitCode != 0)
        {
            Report("clock_sample_failed", new { result.ExitCode, result.Output, result.Error });
            return [];
        }
        // UUIDs are parsed separately and joined by bus; a row with no matching UUID gets an empty
        // string.
        var uuids = LanviTia.OcBaseClock.ParseUuids(result.Output);
        return LanviTia.OcBaseClock.ParseCurrent(result.Output)
            .Select(row => new HostOcClockSample(row.Bus,
                uuids.GetValueOrDefault(row.Bus) ?? "", row.Core, row.Mem, row.Util)).ToArray();
    }

    public async Task<IReadOnlyDictionary<int, LanviTia.GpuClockCaps>> ReadClockCapsAsync()
        => await Task.Run(LanviTia.GpuClockLock.Query);

    public async Task<IReadOnlyList<LanviTia.GpuService.GpuRow>> ReadPowerAsync()
        => await Task.Run(LanviTia.GpuService.Query);

    /// <summary>Fan work is accountable by physical card, not adapter/bus. Consumers use the inventory even when fan power readback is absent.</summary>
    public async Task<IReadOnlyList<LanviTia.LocalGpu>> ReadFanCardsAsync()
        => (await ReadInventoryAsync())!.Cards;

    /// <summary>
    /// Each result that Apply hands to the callback is reported as clock_driver_output along with
    /// the UUID and domain.
    /// </summary>
    public string? WriteClock(string uuid, bool core, int value)
        => LanviTia.GpuClockLock.Apply(uuid, core, value, result => Report("clock_driver_output", new { uuid, core, result.ExitCode, result.Output, result.Error }));

    public async Task<HostOcWriteResult> WritePowerAsync(LanviTia.GpuService.GpuRow card, double percent, Func<bool> current)
    {
        // current is evaluated on the worker thread just before the write; if it returns false
        // nothing is written and the result is (false, "cancelled"). The card's default and
        // minimum watts go along with the percentage.
        var result = await Task.Run(() => current() ? LanviTia.GpuService.ApplyByUuid(card.uuid, percent, card.defW, card.minW) : (false, "cancelled"));
        return new HostOcWriteResult(result.Item1, result.Item2);
    }

    /// <summary>
    /// Same cancellation rule as WritePowerAsync; the card's default watts are restored by UUID.
    /// </summary>
    public async Task<(bool Ok, string? Detail)> RestorePowerAsync(LanviTia.GpuService.GpuRow card, Func<bool> current)
        => await Task.Run(() => current() ? LanviTia.GpuService.RestoreDefaultPowerByUuid(card.uuid, card.defW) : (false, "cancelled"));

    /// <summary>
    /// Fan writes are addressed by bus; beforeWrite is handed to the fan library rather than
    /// checked here.
    /// </summary>
    public bool WriteFan(int bus, int percent, Func<bool> beforeWrite) => LanviTia.NvapiFanControl.TrySetFanPercentForBus(bus, percent, beforeWrite);
    public bool RestoreFanAuto(int bus, Func<bool> current) => LanviTia.NvapiFanControl.TrySetAutoForBus(bus, current);
    private void Report(string code, object details)
    {
        try
        {
            fault?.Invoke(new LanviTia.OcRecoveryFault("helper", code, null,
                LanviTia.LogSanitizer.Redact(JsonSerializer.Serialize(details))));
        }
        catch
        {
            // A fault sink must not hide the original hardware error.
        }
    }
    /// <summary>
    /// A query passes a current delegate that always returns true and no write bus. Cards with an
    /// unknown bus are dropped. An offset is null when its domain was not found, and it is editable
    /// only when found and editable. On failure the helper's error is kept, and the raw GPU list is
    /// kept as a JsonElement whenever present.
    /// </summary>
    public async Task<HostOcOffsetQuery> ReadOffsetsAsync()
    {
        var result = await InvokeHelperAsync(["query"], () => true);
        var cards = (result.Data?.Gpus ?? []).Where(card => card.BusKnown).Select(card => new HostOcOffsetCard(
            card.BusId, card.Name,
            card.OC.Core.Found ? card.OC.Core.CurMHz : null,
            card.OC.Mem.Found ? card.OC.Mem.CurMHz : null,
            card.OC.Core.Found && card.OC.Core.Editable, card.OC.Mem.Found && card.OC.Mem.Editable,
            card.OC.Core.MinMHz, card.OC.Core.MaxMHz, card.OC.Mem.MinMHz, card.OC.Mem.MaxMHz)).ToArray();
        return new HostOcOffsetQuery(result.Ok, cards, result.Ok ? null : result.Error,
            result.Data?.Gpus is { } gpus ? JsonSerializer.SerializeToElement(gpus) : null);
    }

    public async Task<HostOcWriteResult> WriteOffsetsAsync(int bus, int? core, int? memory, Func<bool> current)
    {
        // Invariant culture keeps the numbers culture-independent; for example bus 3, core 100,
        // memory null gives "set -bus 3 -core 100".
        List<string> arguments = ["set", "-bus", bus.ToString(CultureInfo.InvariantCulture)];
        if (core is { } c) { arguments.Add("-core"); arguments.Add(c.ToString(CultureInfo.InvariantCulture)); }
        if (memory is { } m) { arguments.Add("-mem"); arguments.Add(m.ToString(CultureInfo.InvariantCulture)); }
        // With neither domain requested the helper is not launched and the call counts as a
        // success.
        if (core is null && memory is null) return new HostOcWriteResult(true, null);
        var result = await InvokeHelperAsync(arguments, current, bus);
        return ConfirmOffsetWrite(result, core.HasValue, memory.HasValue);
    }

    /// <summary>
    /// Success needs a successful helper run and a readback that matches the plan for each
    /// requested domain; a domain that was not requested is not checked. Example: core requested,
    /// plan CoreMHz 150, readback 135 returns "core offset: planned 150 MHz, driver readback 135
    /// MHz".
    /// </summary>
    internal static HostOcWriteResult ConfirmOffsetWrite(LanviTia.OcHelperClient.Outcome result,
        bool core, bool memory)
    {
        if (!result.Ok) return new HostOcWriteResult(false, result.Error);
        if (result.Data?.Set is not { Plan: { } plan, After: { } after })
            return new HostOcWriteResult(false, "offset_readback_unavailable");
        // The plan must include the requested domain and the readback must have found it; this
        // also ensures after.Core is present for the comparison below.
        if (core && (!plan.SetCore || after.Core is not { Found: true }))
            return new HostOcWriteResult(false, "core_offset_readback_unavailable");
        if (memory && (!plan.SetMem || after.Mem is not { Found: true }))
            return new HostOcWriteResult(false, "memory_offset_readback_unavailable");
        if (core && after.Core.CurMHz != plan.CoreMHz)
            return new HostOcWriteResult(false,
                $"core offset: planned {plan.CoreMHz} MHz, driver readback {after.Core.CurMHz} MHz");
        if (memory && after.Mem.CurMHz != plan.MemMHz)
            return new HostOcWriteResult(false,
                $"memory offset: planned {plan.MemMHz} MHz, driver readback {after.Mem.CurMHz} MHz");
        return new HostOcWriteResult(true, null);
    }

    /// <summary>
    /// Steps run in order: resolve binding, hash executable, check current, launch. A null binding
    /// yields an Unsupported outcome without touching the file.
    /// </summary>
    private async Task<LanviTia.OcHelperClient.Outcome> InvokeHelperAsync(IReadOnlyList<string> arguments, Func<bool> current, int? writeBus = null)
    {
        var binding = helper();
        if (binding is null) return new LanviTia.OcHelperClient.Outcome { Unsupported = true, Error = "oc_component_unavailable" };
        try
        {
            // The file is hashed on every call and compared case-insensitively with the binding's
            // hex digest, so an executable whose contents differ is never launched.
            using var file = File.OpenRead(binding.Executable);
            var actual = Convert.ToHexString(await SHA256.HashDataAsync(file));
            if (!actual.Equals(binding.Sha256, StringComparison.OrdinalIgnoreCase))
                return new LanviTia.OcHelperClient.Outcome { Error = "oc_component_file_mismatch" };
            // Checked after hashing, so a request that is no longer current stops before the
            // helper starts.
            if (!current()) return new LanviTia.OcHelperClient.Outcome { Error = "cancelled" };
            // The working directory is the executable's folder, or the application base directory
            // when the path has no directory part.
            var plan = new LaunchPlan(binding.Executable, Path.GetDirectoryName(binding.Executable) ?? AppContext.BaseDirectory, [.. arguments]);
            var result = await _helpers.RunAsync(plan, LanviTia.OcHelperClient.DefaultTimeout, writeBus, current);
            // An unconfirmed exit is checked before the timeout, so a run with both reports
            // oc_component_write_unconfirmed and carries TimedOut over.
            if (!result.ExitConfirmed)
            {
                Report("helper_exit_unconfirmed", new { operation = arguments[0], result.Output, result.Error });
                return new LanviTia.OcHelperClient.Outcome { TimedOut = result.TimedOut, RawText = result.Output, Error = "oc_component_write_unconfirmed" };
            }
            if (result.TimedOut)
            {
                Report("helper_timeout", new { operation = arguments[0], result.Output, result.Error });
                return new LanviTia.OcHelperClient.Outcome { TimedOut = true, RawText = result.Output, Error = "oc_component_driver_timeout" };
            }
            // A missing exit code is treated as -1 both for parsing and in the returned outcome.
            var outcome = LanviTia.OcHelperClient.ParseOutcome(result.Output, result.ExitCode ?? -1);
            outcome.RawText = result.Output;
            outcome.ExitCode = result.ExitCode ?? -1;
            if (!outcome.Ok) Report("helper_driver_output", new { result.ExitCode, result.Output, result.Error, OutcomeError = outcome.Error });
            return outcome;
        }
        catch (Exception ex)
        {
            Report("helper_exception", new { ex.GetType().Name, ex.Message });
            return new LanviTia.OcHelperClient.Outcome { Error = "oc_component_call_failed" };
        }
    }
}
