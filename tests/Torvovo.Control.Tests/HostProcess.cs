using System.Diagnostics;
using Torvovo.Control;

namespace Torvovo.Control.Tests;

/// <summary>Runs the built control host (Torvovo.Control.dll) as its own process.</summary>
sealed class HostProcess : IAsyncDisposable
{
    public static string Dll => Path.Combine(AppContext.BaseDirectory, "Torvovo.Control.dll");
    readonly Process _process;

    HostProcess(Process process) => _process = process;

    public Process Process => _process;

    public static HostProcess Start(params string[] arguments)
    {
        var start = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Dll);
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        var process = Process.Start(start)!;
        process.BeginErrorReadLine();
        process.BeginOutputReadLine();
        return new HostProcess(process);
    }

    public static async Task<int> RunAsync(params string[] arguments)
    {
        await using var host = Start(arguments);
        return await host.ExitAsync(TimeSpan.FromSeconds(30));
    }

    public async Task<int> ExitAsync(TimeSpan timeout)
    {
        using var deadline = new CancellationTokenSource(timeout);
        await _process.WaitForExitAsync(deadline.Token);
        return _process.ExitCode;
    }

    /// <summary>Sends one request, retrying the connection while the host is still starting.</summary>
    public static async Task<ControlResponse> SendAsync(string pipe, ControlRequest request)
    {
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        return await new ControlPipeClient(pipe).SendAsync(request, deadline.Token);
    }

    public async ValueTask DisposeAsync()
    {
        if (!_process.HasExited) _process.Kill(true);
        await _process.WaitForExitAsync();
        _process.Dispose();
    }
}
