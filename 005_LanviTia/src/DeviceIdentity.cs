using System.Diagnostics;

namespace LanviTia;

/// <summary>How this machine's device id was bound: its id (null when none) and the way it was found.</summary>
internal sealed record FleetDeviceBinding(string? DeviceId, string Identity);

/// <summary>The device a device-identity poll speaks for, and the device the server named back.</summary>
internal sealed record FleetDeviceSnapshot(string? DeviceId, string? ServerDevice)
{
    public string? Source { get; init; }
}

/// <summary>
/// This machine's fleet device id. The mining wrapper owns it (<c>--ensure-device-id</c> prints it,
/// creating it on first use); the id it last printed is the stored one.
/// </summary>
internal static class DeviceIdentity
{
    internal const string ResolutionFailed = "resolution-failed";
    static readonly TimeSpan WrapperTimeout = TimeSpan.FromSeconds(8);
    static string? _deviceId;

    internal static string? ReadDeviceId() => Volatile.Read(ref _deviceId);

    /// <summary>Asks the wrapper for the id again and stores what it printed; null when it could not.</summary>
    internal static async Task<string?> RefreshControlDeviceIdAsync(string wrapperPath)
    {
        var id = await RunWrapperAsync(wrapperPath).ConfigureAwait(false);
        if (id != null) Volatile.Write(ref _deviceId, id);
        return id;
    }

    internal static async Task<string?> ResolveAccountDeviceIdAsync(string wrapperPath)
        => ReadDeviceId() ?? await RefreshControlDeviceIdAsync(wrapperPath).ConfigureAwait(false);

    internal static async Task<FleetDeviceBinding> BindingAsync(string wrapperPath)
    {
        var id = await RefreshControlDeviceIdAsync(wrapperPath).ConfigureAwait(false);
        return new FleetDeviceBinding(id, id == null ? ResolutionFailed : "wrapper");
    }

    internal static async Task<FleetDeviceSnapshot> SnapshotDeviceAsync(string? serverDevice, string wrapperPath,
        FleetDeviceBinding? binding)
    {
        var id = binding?.DeviceId ?? await ResolveAccountDeviceIdAsync(wrapperPath).ConfigureAwait(false);
        return new FleetDeviceSnapshot(id, serverDevice) { Source = binding?.Identity };
    }

    static async Task<string?> RunWrapperAsync(string wrapperPath)
    {
        try
        {
            var start = new ProcessStartInfo(wrapperPath)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true
            };
            foreach (var argument in new[] { "--root", ClientSettingsPaths.ClientRootDir(), "--ensure-device-id" })
                start.ArgumentList.Add(argument);
            using var process = Process.Start(start);
            if (process == null) return null;
            using var deadline = new CancellationTokenSource(WrapperTimeout);
            var output = process.StandardOutput.ReadToEndAsync(deadline.Token);
            _ = process.StandardError.ReadToEndAsync(deadline.Token);
            try { await process.WaitForExitAsync(deadline.Token).ConfigureAwait(false); }
            catch (OperationCanceledException)
            {
                try { process.Kill(true); } catch { }
                return null;
            }
            if (process.ExitCode != 0) return null;
            var id = (await output.ConfigureAwait(false)).Split('\n')
                .Select(line => line.Trim()).FirstOrDefault(line => line.Length > 0);
            return string.IsNullOrEmpty(id) || id.Length > 128 || id.Any(char.IsWhiteSpace) ? null : id;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or IOException or InvalidOperationException)
        {
            return null;
        }
    }
}

/// <summary>Finds the device binding a device-identity poll speaks for.</summary>
internal static class AdminController
{
    /// <summary>
    /// The bound device whose binding is still current wins; else the registered device while the
    /// wrapper still reports it; a registered device the wrapper no longer reports failed to
    /// resolve; nothing registered gives null.
    /// </summary>
    internal static async Task<FleetDeviceBinding?> ResolveDeviceBindingAsync(string wrapperPath,
        string? registeredBinding, string? handoffBoundDevice)
    {
        if (!string.IsNullOrWhiteSpace(handoffBoundDevice)) return new FleetDeviceBinding(handoffBoundDevice, "verified");
        if (string.IsNullOrWhiteSpace(registeredBinding)) return null;
        var local = await DeviceIdentity.ResolveAccountDeviceIdAsync(wrapperPath).ConfigureAwait(false);
        return local == registeredBinding
            ? new FleetDeviceBinding(registeredBinding, "registered")
            : new FleetDeviceBinding(null, DeviceIdentity.ResolutionFailed);
    }
}
