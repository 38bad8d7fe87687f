/*
 * Lets the control channel handle GPU driver crash recovery. Native actions schedule or abort a
 * Windows restart by running shutdown.exe. A control domain routes failure.read, failure.cancel
 * and failure.configure requests to HostDriverCrashService. Every reply carries that service's
 * snapshot.
 */
using System.Text.Json;

using LanviTia;

namespace Torvovo.Control;

public sealed record HostSystemCommandResult(
    int ExitCode,
    string Output = "",
    string Error = "");

public sealed class NativeHostDriverCrashActions : IHostDriverCrashActions
{
    /// <summary>
    /// Runs the blocking process capture on a thread-pool thread. The token is handed only to
    /// Task.Run, which observes it only before the delegate starts.
    /// </summary>
    static async Task<HostSystemCommandResult> Execute(
        string[] arguments,
        CancellationToken cancellation)
    {
        GpuService.CommandLine result = await Task.Run(() =>
            GpuService.RunProcessCapture("shutdown.exe", arguments, 10000),
            cancellation);

        return new(result.ExitCode, result.Output, result.Error);
    }

    /// <summary>
    /// Schedules a restart 60 seconds out with a visible message, which leaves time for
    /// AbortRebootAsync to send /a.
    /// </summary>
    public Task<HostSystemCommandResult> ScheduleRebootAsync(
        CancellationToken cancellation) =>
        Execute(
            ["/r", "/t", "60", "/c",
             "Torvovo: GPU failure, restarting to resume mining"],
            cancellation);

    public Task<HostSystemCommandResult> AbortRebootAsync(
        CancellationToken cancellation) =>
        Execute(["/a"], cancellation);
}

public sealed class HostDriverCrashDomain : IControlDomain, IAsyncDisposable
{
    readonly HostDriverCrashService service;
    readonly ControlRuntime runtime;
    readonly Func<CancellationToken, Task<bool>> enableStartup;

    public HostDriverCrashDomain(
        HostDriverCrashService service,
        ControlRuntime runtime,
        Func<CancellationToken, Task<bool>> enableStartup)
    {
        this.service = service;
        this.runtime = runtime;
        this.enableStartup = enableStartup;
    }

    public bool CanHandle(string action) =>
        action is "failure.read" or "failure.cancel" or "failure.configure";

    public Task StartAsync(CancellationToken cancellation) =>
        service.StartAsync(cancellation);

    public async Task<ControlResponse> HandleAsync(
        ControlRequest request,
        CancellationToken cancellation)
    {
        string? error = null;

        if (request.Action == "failure.cancel")
        {
            if (!await service.CancelAsync(cancellation))
                error = "driver_reboot_abort_failed";
        }
        else if (request.Action == "failure.configure")
        {
            // Only a literal JSON true enables the feature. A missing property, false, null or the
            // string "true" all disable it.
            bool enabled = request.Payload is JsonElement payload
                && payload.TryGetProperty("enabled", out JsonElement element)
                && element.ValueKind == JsonValueKind.True;

            try
            {
                await service.ConfigureAsync(enabled, cancellation);

                // Settings are saved before startup is applied, so a failure here leaves the
                // feature enabled but reports autostart_apply_failed.
                if (enabled && !await enableStartup(cancellation))
                    error = "autostart_apply_failed";
            }
            catch (IOException)
            {
                error = "driver_settings_save_failed";
            }
        }
        else if (request.Action != "failure.read")
        {
            error = "unknown_failure_action";
        }

        // Success means no error code was set. The payload is built even on failure, so callers
        // always see the current recovery state.
        return new(
            request.Id,
            error is null,
            runtime.Snapshot,
            error)
        {
            Payload = JsonSerializer.SerializeToElement(service.Snapshot)
        };
    }

    public ValueTask DisposeAsync() => service.DisposeAsync();
}

public sealed record HostDriverCrashEvent(
    string Code,
    string English,
    string Chinese,
    object? Detail = null,
    bool Error = false);

public sealed record HostDriverCrashSnapshot(
    bool Enabled,
    bool WantsMining,
    bool RebootScheduled,
    DateTime? RebootAtUtc,
    bool Suppressed,
    string ReasonEnglish,
    string ReasonChinese,
    long? PauseRevision,
    string? FaultCode);
