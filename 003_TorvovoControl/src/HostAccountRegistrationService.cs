/*
 * Resolves a locator string and registers it, in one background loop that retries after every
 * failure until registration returns or cancellation arrives. StartAsync launches the loop at most
 * once and returns at once. Each failure goes to the fault callback, tagged with the phase that
 * failed. Disposal cancels the loop and waits at most two seconds for it.
 */
namespace Torvovo.Control;

/// <summary>
/// Resolves the device locator and registers the account in background work, retrying
/// until it succeeds or the host shuts down.
/// </summary>
public sealed class HostAccountRegistrationService : IAsyncDisposable
{
    private readonly Func<CancellationToken, Task<string>> _resolve;
    private readonly Func<string, CancellationToken, Task> _register;
    private readonly Action<string, Exception> _fault;
    private readonly TimeSpan? _retryDelay;
    private readonly CancellationTokenSource _stop = new();
    private Task _background = Task.CompletedTask;
    /// <summary>
    /// 0/1 flags switched with Interlocked, so repeated StartAsync or DisposeAsync calls take
    /// effect only once.
    /// </summary>
    private int _started;
    private int _disposed;

    public HostAccountRegistrationService(
        Func<CancellationToken, Task<string>> resolve,
        Func<string, CancellationToken, Task> register,
        Action<string, Exception> fault,
        TimeSpan? retryDelay = null)
    {
        _resolve = resolve;
        _register = register;
        _fault = fault;
        _retryDelay = retryDelay;
    }

    public Task StartAsync(CancellationToken hostLifetime)
    {
        if (Volatile.Read(ref _disposed) != 0)
            throw new ObjectDisposedException(nameof(HostAccountRegistrationService));
        if (Interlocked.Exchange(ref _started, 1) == 0)
            _background = Task.Run(() => RunAsync(hostLifetime));
        return Task.CompletedTask;
    }

    private async Task RunAsync(CancellationToken hostLifetime)
    {
        using CancellationTokenSource life =
            CancellationTokenSource.CreateLinkedTokenSource(hostLifetime, _stop.Token);
        CancellationToken ct = life.Token;
        while (!ct.IsCancellationRequested)
        {
            string phase = "account-device-locator";
            try
            {
                string locator = await _resolve(ct);
                // A locator that arrives just as cancellation is requested is dropped instead of
                // registered.
                ct.ThrowIfCancellationRequested();
                if (string.IsNullOrWhiteSpace(locator))
                    throw new System.IO.IOException("device_locator_unavailable");
                phase = "account-domain-registration";
                await _register(locator.Trim(), ct);
                return;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception error)
            {
                Report(phase, error);
            }
            // Without a configured retryDelay, the loop waits 10 s between attempts.
            try { await Task.Delay(_retryDelay ?? TimeSpan.FromSeconds(10), ct); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _stop.Cancel();
        // After the 2 s timeout, disposal reports it and returns while the loop may still be
        // finishing.
        try { await _background.WaitAsync(TimeSpan.FromSeconds(2)); }
        catch (TimeoutException)
        {
            Report("account-domain-shutdown", new TimeoutException("account_registration_shutdown_pending"));
        }
    }

    private void Report(string phase, Exception error)
    {
        // Exceptions from the fault callback are swallowed, so reporting cannot end the retry loop
        // or break disposal.
        try { _fault(phase, error); } catch { }
    }
}
