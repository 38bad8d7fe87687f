using System.Text.Json;
using LanviTia;

namespace Torvovo.Control;

/// <summary>
/// Applies the machine settings the host owns: start with the system, as the Windows Run entry
/// under HKCU that reg.exe writes and reads back (on this machine the reg.exe stand-in).
/// </summary>
public sealed class HostSystemSettingsService : IControlDomain
{
    const string RunKey = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Run";
    readonly ControlSettingsOwner _settings;
    readonly string _launcher;
    readonly SemaphoreSlim _serial = new(1, 1);

    public HostSystemSettingsService(ControlSettingsOwner settings, string root)
    {
        _settings = settings;
        _launcher = Path.Combine(root, "Torvovo.exe");
    }

    public bool CanHandle(string action) => action == "system.startup-sync";

    public Task StartAsync(CancellationToken hostLifetime) => Task.CompletedTask;

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    public async Task<ControlResponse> HandleAsync(ControlRequest request, CancellationToken cancellation)
    {
        var autostart = await SyncStartupAsync(cancellation);
        return autostart is null
            ? new ControlResponse(request.Id, false, null, "autostart_apply_failed")
            : new ControlResponse(request.Id, true, null, null) { Payload = JsonSerializer.SerializeToElement(new { autostart }) };
    }

    /// <summary>Applies the saved start-with-system setting; true when the system now holds it.</summary>
    public async Task<bool> ApplyStartupAsync(CancellationToken cancellation)
        => await SyncStartupAsync(cancellation) == _settings.Current.AutoStart;

    /// <summary>Writes or removes the Run entry to match the saved setting and returns what the system reads back.</summary>
    async Task<bool?> SyncStartupAsync(CancellationToken cancellation)
    {
        await _serial.WaitAsync(cancellation);
        try
        {
            var expected = _settings.Current.AutoStart ? "\"" + _launcher + "\" --startup" : null;
            if (await ReadAsync() == expected) return expected is not null;
            var change = expected is null
                ? await RegAsync(["delete", RunKey, "/v", ClientProfile.AutostartName, "/f"])
                : await RegAsync(["add", RunKey, "/v", ClientProfile.AutostartName, "/t", "REG_SZ", "/d", expected, "/f"]);
            if (change.ExitCode != 0) return null;
            var actual = await ReadAsync();
            return actual == expected ? expected is not null : null;
        }
        catch (Exception error) when (error is IOException or System.ComponentModel.Win32Exception or InvalidOperationException) { return null; }
        finally { _serial.Release(); }
    }

    async Task<string?> ReadAsync()
    {
        var query = await RegAsync(["query", RunKey, "/v", ClientProfile.AutostartName]);
        if (query.ExitCode != 0) return null;
        // "    Torvovo    REG_SZ    "C:\...\Torvovo.exe" --startup"
        foreach (var line in query.Output.Split('\n'))
        {
            var at = line.IndexOf("REG_SZ", StringComparison.Ordinal);
            if (at >= 0 && line[..at].Trim() == ClientProfile.AutostartName) return line[(at + 6)..].Trim();
        }
        return null;
    }

    static Task<GpuService.CommandLine> RegAsync(string[] arguments)
        => Task.Run(() => GpuService.RunProcessCapture("reg.exe", arguments, 10000));
}
